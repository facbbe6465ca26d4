/*
 * Holds all state kept for one open geodatabase: its handle, the shared SchemaBuilder, cached
 * tables and feature classes, pending insert cursors, the single read cursor, SQL cursors and the
 * options that Open reads from the parameters.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using System.Collections.Generic;
using System.Collections;

namespace arcgispro_dotnet.Class
{
  public class GeodatabaseRecord
  {
    public Geodatabase Geodatabase { get; set; }
    public DatabaseConnectionProperties GeodatabaseConnector { get; set; }
    /// <summary>
    /// This is the number of pending inserts, summed over all insert cursors, that triggers a
    /// flush. Open and SetCommitInterval replace a value of zero or less with 250.
    /// </summary>
    public double CommitInterval { get; set; } = 250;
    public SchemaBuilder SchemaBuilder { get; set; } = new SchemaBuilder();
    public Polygon Fence { get; set; } = null;
    public SpatialRelationship FenceMode { get; set; } = SpatialRelationship.Intersects;
    public string FeatureReadObjects { get; set; } = "current";
    public RowCursor ReadRowCursor { get; set; } = null;
    public string ReadRowCursorName { get; set; } = "";
    public string ReadRowCursorDatasetName { get; set; } = "";
    public Row CurrentRow { get; set; } = null;
    public Dictionary<string, FeatureClass> Features { get; set; } = new Dictionary<string, FeatureClass>();
    public Dictionary<string, Table> Tables { get; set; } = new Dictionary<string, Table>();
    public Hashtable Model { get; set; } = null;
    /// <summary>
    /// Keyed by the lowercase short class name. WriteObject creates an entry on the first write to
    /// a class.
    /// </summary>
    public Dictionary<string, MyInsertCursor> InsertRowCursor { get; set; } = new Dictionary<string, MyInsertCursor>();
    public List<RowCursor> CursorRows { get; set; } = new List<RowCursor>();
    public SpatialReference SpatialReference { get; set; } = null;
    public bool Read_m { get; set; } = false;
    public bool Geomnull { get; set; } = false;
    public bool Geomclean { get; set; } = false;
    /// <summary>
    /// Open stores -1 here whenever the configured tolerance is missing, does not parse, or is not
    /// positive.
    /// </summary>
    public double Geomcleantol { get; set; } = -1.0;
    public bool Compress { get; set; } = false;
    public bool Spatial_index_delete { get; set; } = false;
  }
}
