// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): the library names these namespaces only in using lines.
namespace ArcGIS.Core.Data.UtilityNetwork
{
    public sealed class UtilityNetwork { }
}

namespace ArcGIS.Core.Data.UtilityNetwork.Trace
{
    public sealed class TraceManager { }
}
