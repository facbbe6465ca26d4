/*
 * Main window of a script tool: it creates an ICS_Worker, binds it as the data context and
 * forwards the run, cancel and compile commands to it. On startup it calls Startup and compiles
 * the worker's Script if that is not empty. Buttons let the user pick a .cfg script from the user
 * or system script folder and compile it, or open the current script or the log file in the
 * configured editor. Help menu handlers open PDF manuals found relative to the application
 * directory. Editor and file failures are reported through the worker's Status, and help failures
 * through a message box.
 */
using System.IO;
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;

namespace icsw
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared state for every handler; the window only delegates to it or reads its paths and
        /// settings.
        /// </summary>
        private ICS_Worker worker;

        public MainWindow()
        {
            InitializeComponent();
            this.worker = new ICS_Worker();
            this.DataContext = this.worker;
            // Script is read only after Startup, so a script that Startup leaves set is compiled
            // as soon as the window opens.
            this.worker.Startup();
            if (!string.IsNullOrEmpty(this.worker.Script)) {
                this.compile(this.worker.Script);
            }
        }

        private void openPDF(string path) {
            try
            {
                // GetFullPath resolves the "..", so "../doc/ics/ICSCONFIG.pdf" points to a doc
                // folder beside the executable's folder, not below it.
                var fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(AppContext.BaseDirectory, path));
                var psi = new ProcessStartInfo
                {
                    FileName = fullPath,
                    UseShellExecute = true
                };
                new Process { StartInfo = psi }.Start();
            }
            catch
            {
                MessageBox.Show("Could not open file: " + path, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Show_InterlisTools_Help(object sender, RoutedEventArgs e)
        {
            openPDF("../doc/iltools/ILTOOLS.pdf");
        }
        private void Show_Igcheck1_Help(object sender, RoutedEventArgs e)
        {
            openPDF("../doc/iltools/IGCHECK1.pdf");
        }
        private void Show_Igcheck2_Help(object sender, RoutedEventArgs e)
        {
            openPDF("../doc/iltools/IGCHECK2_de.pdf");
        }
        private void Show_Icsconfig_Help(object sender, RoutedEventArgs e)
        {
            openPDF("../doc/ics/ICSCONFIG.pdf");
        }
        private void Show_Igscript_Help(object sender, RoutedEventArgs e)
        {
            openPDF("../doc/ics/IGSCRIPT.pdf");
        }
        private void Show_Igscriptdebug_Help(object sender, RoutedEventArgs e)
        {
            openPDF("../doc/ics/igscript_debug.pdf");
        }

        private void Show_About_Window(object sender, RoutedEventArgs args)
        {
            AboutWindow about = new AboutWindow();
            about.Owner = this;
            about.ShowDialog();
        }
        private void UserScript_Button_Click(object sender, RoutedEventArgs args)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = false;
            dlg.Filter = "Config Files (*.cfg)|*.cfg|All Files (*.*)|*.*";
            // The dialog starts in the script subfolder of the user directory; the system button
            // below does the same with the system directory.
            dlg.InitialDirectory = ICS_Worker.user_dir + "\\script";

            Nullable<bool> result = dlg.ShowDialog();
            // ShowDialog returns a nullable bool, and only true means a file was chosen; cancel or
            // close leaves the current script unchanged.
            if (result == true) {
                this.compile(dlg.FileName);
            }
        }

        private void SystemScript_Button_Click(object sender, RoutedEventArgs args)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Multiselect = false;
            dlg.Filter = "Config Files (*.cfg)|*.cfg|All Files (*.*)|*.*";
            dlg.InitialDirectory = ICS_Worker.system_dir + "\\script";

            Nullable<bool> result = dlg.ShowDialog();
            if (result == true) {
                this.compile(dlg.FileName);
            }
        }

        private void compile(string filename)
        {
            this.worker.Compile(filename);
        }

        private void ShowScriptButton_Click(object sender, RoutedEventArgs args)
        {
            // File.Exists is also false for a null or empty Script, so the editor is never started
            // without a file.
            if (!System.IO.File.Exists(this.worker.Script)) {
                this.worker.Status = "unable to open script " + this.worker.Script;
                return;
            }
            var psi = new ProcessStartInfo();
            // Shell execution must be off because standard error is redirected, and the editor is
            // run directly as an executable.
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.WindowStyle = ProcessWindowStyle.Normal;
            psi.CreateNoWindow = false;
            // ArgumentList passes the path as one argument, so spaces in it need no manual
            // quoting.
            psi.ArgumentList.Add(this.worker.Script);
            psi.FileName = ICS_Worker.ics_editor;
            try {
                Process.Start(psi);
            } catch {
                // A missing or invalid editor path ends here and is reported in the status instead
                // of throwing.
                this.worker.Status = "unable to invoke editor " + psi.FileName;
            }
        }

        private void RunButton_Click(object sender, RoutedEventArgs args)
        {
            this.worker.Run();
        }

        private void ShowLogButton_Click(object sender, RoutedEventArgs args)
        {
            // Same checks and launch as the script button, applied to the worker's log file.
            if (!System.IO.File.Exists(ICS_Worker.log_file)) {
                this.worker.Status = "unable to open log file " + ICS_Worker.log_file;
                return;
            }
            var psi = new ProcessStartInfo();
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.WindowStyle = ProcessWindowStyle.Normal;
            psi.CreateNoWindow = false;
            psi.ArgumentList.Add(ICS_Worker.log_file);
            psi.FileName = ICS_Worker.ics_editor;
            try {
                Process.Start(psi);
            } catch {
                this.worker.Status = "unable to invoke editor " + psi.FileName;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs args)
        {
            this.worker.Cancel();
        }
   }
}
