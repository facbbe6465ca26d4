// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): spatial references from a small table of WKIDs.
namespace ArcGIS.Core.Geometry;

public sealed class SpatialReference
{
    internal static readonly Dictionary<int, string> Known = new()
    {
        [21781] = "CH1903_LV03",
        [2056] = "CH1903+_LV95",
        [32601] = "WGS_1984_UTM_Zone_1N",
        [3785] = "WGS_1984_Web_Mercator",
        [4326] = "GCS_WGS_1984",
        [3857] = "WGS_1984_Web_Mercator_Auxiliary_Sphere",
    };

    private SpatialReference(int wkid, string name)
    {
        Wkid = wkid;
        Name = name;
    }

    public int Wkid { get; }
    public string Name { get; }

    /// <summary>
    /// The system of a stored WKID; 0, or a WKID not in the table, is the unknown system.
    /// </summary>
    internal static SpatialReference FromWkid(int wkid)
    {
        return Known.TryGetValue(wkid, out string name) ? new SpatialReference(wkid, name) : new SpatialReference(0, "Unknown");
    }
}

public sealed class SpatialReferenceBuilder : IDisposable
{
    private readonly int wkid;

    /// <summary>
    /// -1 makes an unknown spatial reference; any other WKID must be in the table.
    /// </summary>
    public SpatialReferenceBuilder(int wkid)
    {
        if (wkid != -1 && !SpatialReference.Known.ContainsKey(wkid))
        {
            throw new ArgumentException($"unknown spatial reference {wkid}", nameof(wkid));
        }
        this.wkid = wkid;
    }

    public Envelope Domain { get; set; }
    public double FalseX { get; set; }
    public double FalseY { get; set; }

    public SpatialReference ToSpatialReference() => SpatialReference.FromWkid(wkid);

    public void Dispose() { }
}
