/*
 * Runs an action on the calling thread and retries it after any exception, pausing two seconds
 * between tries, for at most three tries; if the last try also fails, the exception's message and
 * full text go to the error handler set on Arcgis.
 */
using System;
using System.Threading;
using arcgispro_dotnet;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.UtilityNetwork;
using System.Diagnostics.Metrics;

namespace arcgispro3_dotnet.Common
{
    internal class TaskUtils
    {
        private static System.Threading.Thread STAThread;
        public static void StartQueuedTask(Action func)
        {
            var attemptToRun = 3;

            while (true)
            {
                try
                {
                    func();
                    break;
                }
                catch (Exception exc)
                {
                    // The counter is decremented before the test, so the first two failures sleep
                    // and retry and the third reports and stops.
                    if (--attemptToRun == 0)
                    {
                        Arcgis.C_MSG_DISPLAY_ERROR_C(exc.Message);
                        Arcgis.C_MSG_DISPLAY_ERROR_C(exc.ToString());
                        break;
                    }

                    Thread.Sleep(TimeSpan.FromSeconds(2));
                }
            }
        }

    }
}
