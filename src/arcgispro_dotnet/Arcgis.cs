/*
 * Starts the ArcGIS Pro runtime for this process and routes its messages to host-supplied
 * callbacks. Init finds the Pro install folder and version in the registry and accepts only major
 * version 3 with minor 1 or higher. It then hooks an assembly resolver that loads Pro DLLs from
 * that folder and an unhandled-exception reporter, and calls Interface_System.Init.
 * SetMessageHandlers has to run before Init, because Init and the handlers invoke the delegates
 * without a null check. Terminate shuts down the geodatabase and system interfaces in that order.
 */
using System;
using System.Reflection;

using System.Linq;

using ArcGIS.Core.Data.UtilityNetwork.Trace;
using ArcGIS.Core.Data.UtilityNetwork;
using ArcGIS.Core.Data;

using ArcGIS.Core.Geometry; // Contains spatial classes
using System.IO;
using Microsoft.Win32;

namespace arcgispro_dotnet
{
    // global variables

    public class Arcgis
    {
        /// <summary>
        /// The resolver builds its probe paths from this folder; Init sets it before attaching the
        /// resolver.
        /// </summary>
        private static string _arcgisProPath = "";
        private static string _arcgisProVersion = "";
        /// <summary>
        /// Set only after Interface_System.Init succeeds; from then on Init returns true at once
        /// without repeating any step.
        /// </summary>
        private static bool initialized = false;
        public static bool coInitialized = false;

        /// <summary>
        /// The info and error callbacks are invoked directly here and in TaskUtils, so a null one
        /// throws NullReferenceException at its first message.
        /// </summary>
        public static Action<string> C_MSG_ABORT_C;
        public static Action<string> C_MSG_DISPLAY_C;
        public static Action<string> C_MSG_DISPLAY_ERROR_C;

        /// <summary>
        /// Only the simple name of the requested assembly is used, without version or culture, so
        /// "ArcGIS.Core, Version=…, Culture=neutral" is looked up as ArcGIS.Core.dll.
        /// </summary>
        private static Assembly ResolveProAssemblyPath(object sender, ResolveEventArgs args)
        {
        
            // This will only work for ArcGIS Pro assemblies
            // Check in the bin folder
            string potentialPath = Path.Combine(_arcgisProPath, "bin", new AssemblyName(args.Name).Name + ".dll");

            // If it is not there, then check in the Extensions\Core folder
            if (!File.Exists(potentialPath))
            {
                // The second probe location is bin\Extensions\Core under the same install folder.
                potentialPath = Path.Combine(_arcgisProPath, "bin", "Extensions", "Core", new System.Reflection.AssemblyName(args.Name).Name + ".dll");
            }

            if (!File.Exists(potentialPath))
            {
                System.Console.WriteLine(string.Format("could not load assembly: {0}", potentialPath));
                // Returning null hands the load failure back to the runtime, which then raises its
                // usual load exception.
                return null;
            }

            // Found it in either of the two spots, now load from that path
            return System.Reflection.Assembly.LoadFrom(potentialPath);
        }

        /// <summary>
        /// Returns the install folder as Item1 and the version string as Item2; neither is ever
        /// returned empty.
        /// </summary>
        private static Tuple<string, string> GetInstallDirAndVersionFromReg()
        {
            string keyName = string.Format(@"SOFTWARE\ESRI\{0}", "ArcGISPro");
            string installDirErrorMsg = string.Format("Install location of ArcGIS Pro cannot be found. Please check your registry for {0}",
                                                      string.Format(@"HKLM\{0}\{1}", keyName, "InstallDir"));
            string versionErrorMsg = string.Format("Version of ArcGIS Pro cannot be determined. Please check your registry for {0}.",
                                                   string.Format(@"HKLM\{0}\{1}", keyName, "Version"));
            var productInstallDir = "";
            var version = "";
            try
            {
                // The 64-bit view of LocalMachine is read first, with CurrentUser as fallback; a
                // missing key, InstallDir or Version throws with a message naming that registry
                // value. The keys are released when this block is left.
                using RegistryKey localMachine = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry64);
                using RegistryKey currentUser = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.CurrentUser,
                        Microsoft.Win32.RegistryView.Registry64);
                using RegistryKey subKey = localMachine.OpenSubKey(keyName) ?? currentUser.OpenSubKey(keyName);

                // Neither hive has the key, so the install-folder message is thrown.
                if (subKey == null)
                {
                    throw new InvalidOperationException(installDirErrorMsg);
                }

                productInstallDir = subKey.GetValue("InstallDir") as string;
                if (productInstallDir == null || productInstallDir == string.Empty)
                {
                    throw new InvalidOperationException(installDirErrorMsg);
                }

                version = subKey.GetValue("Version") as string;
                if (version == null || version == string.Empty)
                {
                    throw new InvalidOperationException(versionErrorMsg);
                }
            }
            catch (InvalidOperationException e)
            {
                // Exceptions carrying one of the specific messages above are passed on as they
                // are.
                throw e; // re-throw the specific error messages
            }

            catch (Exception e)
            {
                // Any other registry failure is wrapped under the install-folder message, with the
                // original exception kept as the inner exception.
                throw new Exception(installDirErrorMsg, e);
            }

            return new Tuple<string, string>(productInstallDir, version);
        }

        public static bool Init()
        {
            if (initialized == true)
                return true;

            bool comInitializeNeeded = IsComInitializeNeeded();

            // Get the install folder and version from the registry
            Tuple<string, string> installDirAndVersion = new Tuple<string, string>("", "");
            // A registry failure is swallowed and leaves both values empty, so the check below
            // reports "not installed" and returns false.
            try
            {
                installDirAndVersion = GetInstallDirAndVersionFromReg();
            }
            catch { }

            _arcgisProPath = installDirAndVersion.Item1;
            _arcgisProVersion = installDirAndVersion.Item2;

            if (String.IsNullOrEmpty(_arcgisProPath))
            {
                C_MSG_DISPLAY_C("ArcGIS Pro > 3.1 is not installed.");
                return false;
            }

            int arcgisMajorVersion = 0;
            int arcgisMinorVersion = 0;
            // Examples: "3.2.1" gives major 3 and minor 2 and is accepted; "3.0" gives minor 0 and
            // is rejected. A version without a dot or with a non-numeric part throws here, and the
            // zeros that remain fail the major check.
            try
            {
                arcgisMajorVersion = Convert.ToInt32(_arcgisProVersion.Split(".")[0]);
                arcgisMinorVersion = Convert.ToInt32(_arcgisProVersion.Split(".")[1]);
            }
            catch { }

            if (arcgisMajorVersion != 3)
            {
                C_MSG_DISPLAY_C("ArcGIS Pro > 3.1 is not installed.");
                return false;
            }
            if (arcgisMinorVersion < 1)
            {
                C_MSG_DISPLAY_C("ArcGIS Pro > 3.1 is not installed.");
                return false;
            }

            // The resolver has to be attached before Interface_System.Init so Pro assemblies can
            // be found in the install folder. A retry after a failed start attaches the handlers
            // only once.
            var executingDomain = AppDomain.CurrentDomain; // this domain
            executingDomain.AssemblyResolve -= new ResolveEventHandler(ResolveProAssemblyPath);
            executingDomain.AssemblyResolve += new ResolveEventHandler(ResolveProAssemblyPath);

            // Catch unhandled exceptions so .NET doesn't bomb arcgisPro
            executingDomain.UnhandledException -= new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            executingDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            try
            {
                Interface_System.Init();
                // The flag is set only on success, so after a failure a later Init call runs the
                // whole sequence again.
                initialized = true;
                C_MSG_DISPLAY_C("Successfully loaded ArcGIS Pro Version: " + _arcgisProVersion);
            }
            catch (Exception e)
            {
                C_MSG_DISPLAY_ERROR_C("ArcGIS Pro Version " + _arcgisProVersion + " could not be initialized.");
                C_MSG_DISPLAY_ERROR_C(e.Message);
                C_MSG_DISPLAY_ERROR_C(e.ToString());
                // The resolver and exception handlers stay attached after this failure.
                return false;
            }
            return initialized;
        }

        /// <summary>
        /// ExceptionObject need not be an Exception, so the header line is always reported and the
        /// message and stack text only when the cast succeeds.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            C_MSG_DISPLAY_ERROR_C(String.Format("Unhandled exception:"));
            if (ex != null)
            {
                C_MSG_DISPLAY_ERROR_C(ex.Message);
                C_MSG_DISPLAY_ERROR_C(ex.ToString());
            }
        }

        /// <summary>
        /// Any exception during shutdown is swallowed. The initialized flag is not reset here, so a
        /// later Init call returns true without restarting the runtime.
        /// </summary>
        public static void Terminate()
        {
            try
            {
                
                Interface_Geodatabase.Terminate();
                Interface_System.Terminate();
            }
            catch { }
        }

        private static bool IsComInitializeNeeded()
        {
            // The comparison ignores case and requires the trailing backslash, so a base directory
            // ending in "Bin_Net\" returns false but one ending in "bin_net" without the separator
            // returns true.
            if (System.AppContext.BaseDirectory.ToLower().EndsWith("bin_net\\"))
                return false;
            return true;
        }

        // SET C_MessageHandlers
        public static void SetMessageHandlers(Action<string> abort, Action<string> info, Action<string> error)
        {
            C_MSG_ABORT_C = abort;
            C_MSG_DISPLAY_C = info;
            C_MSG_DISPLAY_ERROR_C = error;
        }
    }
} // module arcgispro_dotnet
