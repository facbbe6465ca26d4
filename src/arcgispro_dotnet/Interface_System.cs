/*
 * Init starts the ArcGIS Core host, which must precede other ArcGIS Core calls.
 */
using ArcGIS.Core.Hosting;

namespace arcgispro_dotnet;

internal class Interface_System
{
    public static void Init()
    {
        Host.Initialize();
    }

    public static void Terminate()
    {
    }
}
