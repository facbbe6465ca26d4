// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): CoreHost's start.
namespace ArcGIS.Core.Hosting;

public static class Host
{
    /// <summary>
    /// CoreHost's start needs a licensed ArcGIS Pro, which the stand-in does not have: it always refuses.
    /// </summary>
    public static void Initialize()
    {
        throw new InvalidOperationException("ArcGIS Pro is not licensed on this machine (stand-in for ArcGIS.Core).");
    }
}
