/*
 * Shows the About dialog: once InitializeComponent has built VersionText from the XAML, the
 * running assembly's version is written into it, and OK closes the window.
 */
using System.Reflection;
using System.Windows;

namespace icsw
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void OkButton_Click(object sender, RoutedEventArgs args)
        {
            Close();
        }
    }
}
