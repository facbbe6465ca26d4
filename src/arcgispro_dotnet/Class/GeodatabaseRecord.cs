/*
 * Holds the shared, mutable state for one geodatabase session: connection properties, the opened
 * Geodatabase, spatial reference, an optional fence polygon with its spatial relationship, read
 * and write option flags, the current read cursor and row, and name-keyed caches of tables,
 * feature classes, insert cursors and spatial index descriptions. Every member is a plain get/set
 * pair with no validation, so any caller can replace collections or cursors, including with null.
 * The dictionaries and the cursor list start empty, while Model and the ArcGIS objects start null.
 * SchemaBuilder is the only computed member: it is created lazily from Geodatabase, so Geodatabase
 * should be assigned before it is first read.
 */
using System.Collections;
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;

namespace arcgispro_dotnet.Class;

public class GeodatabaseRecord
{
    private double geomcleantol = -1;
    private bool geomclean;
    private bool geomnull;
    private double commitInterval = 250;
    private bool read_m;
    private bool spatial_index_delete;
    private bool compress;
    private DatabaseConnectionProperties geodatabaseConnector;
    private Geodatabase _geodatabase;
    private SpatialReference _spatialReference;
    private Polygon _fence;
    private SpatialRelationship _fenceMode;

    public bool Geomclean
    {
        get => geomclean;
        set => geomclean = value;
    }

    public double Geomcleantol
    {
        get => geomcleantol;
        set => geomcleantol = value;
    }

    public bool Geomnull
    {
        get => geomnull;
        set => geomnull = value;
    }

    public double CommitInterval
    {
        get => commitInterval;
        set => commitInterval = value;
    }

    public bool Read_m
    {
        get => read_m;
        set => read_m = value;
    }

    public bool Spatial_index_delete
    {
        get => spatial_index_delete;
        set => spatial_index_delete = value;
    }

    public bool Compress
    {
        get => compress;
        set => compress = value;
    }

    public DatabaseConnectionProperties GeodatabaseConnector
    {
        get => geodatabaseConnector;
        set => geodatabaseConnector = value;
    }

    public Geodatabase Geodatabase
    {
        get => _geodatabase;
        set => _geodatabase = value;
    }


    public SpatialReference SpatialReference
    {
        get => _spatialReference;
        set => _spatialReference = value;
    }

    public Polygon Fence
    {
        get => _fence;
        set => _fence = value;
    }

    public SpatialRelationship FenceMode
    {
        get => _fenceMode;
        set => _fenceMode = value;
    }

    private string featureReadObjects;

    public string FeatureReadObjects
    {
        get => featureReadObjects;
        set => featureReadObjects = value;
    }

    /// <summary>
    /// Reassigning only swaps the reference; the Row held before is not disposed here.
    /// </summary>
    private Row currentRow;

    public Row CurrentRow
    {
        get => currentRow;
        set => currentRow = value;
    }


    private string readRowCursorName;

    public string ReadRowCursorName
    {
        get => readRowCursorName;
        set => readRowCursorName = value;
    }

    private string readRowCursorDatasetName;

    public string ReadRowCursorDatasetName
    {
        get => readRowCursorDatasetName;
        set => readRowCursorDatasetName = value;
    }

    private RowCursor readRowCursor;

    public RowCursor ReadRowCursor
    {
        get => readRowCursor;
        set => readRowCursor = value;
    }

    /// <summary>
    /// Keys are unique, so a second cursor under an existing name either replaces the first
    /// (indexer) or throws (Add), depending on how callers insert.
    /// </summary>
    private Dictionary<string, MyInsertCursor> insertRowCursor = new();

    public Dictionary<string, MyInsertCursor> InsertRowCursor
    {
        get => insertRowCursor;
        set => insertRowCursor = value;
    }


    private List<RowCursor> cursorRows = new();

    public List<RowCursor> CursorRows
    {
        get => cursorRows;
        set => cursorRows = value;
    }


    private Dictionary<string, Table> tables = new();

    public Dictionary<string, Table> Tables
    {
        get => tables;
        set => tables = value;
    }

    private Dictionary<string, FeatureClass> features = new();

    public Dictionary<string, FeatureClass> Features
    {
        get => features;
        set => features = value;
    }

    /// <summary>
    /// Unlike the collections around it, this starts null until a caller assigns a Hashtable.
    /// </summary>
    private Hashtable model;

    public Hashtable Model
    {
        get => model;
        set => model = value;
    }

    private Dictionary<string, SpatialIndexDescription> spatialIndexDescription = new();

    public Dictionary<string, SpatialIndexDescription> SpatialIndexDescription
    {
        get => spatialIndexDescription;
        set => spatialIndexDescription = value;
    }

    private SchemaBuilder schemaBuilder;

    public SchemaBuilder SchemaBuilder
    {
        get
        {
            // Built once from whatever Geodatabase holds at first access; assigning a different
            // Geodatabase later leaves this builder bound to the earlier one, and there is no
            // setter to reset it.
            schemaBuilder ??= new SchemaBuilder(Geodatabase);

            return schemaBuilder;
        }
    }
}
