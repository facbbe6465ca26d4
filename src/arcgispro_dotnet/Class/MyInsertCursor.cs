/*
 * Bundles an ArcGIS insert cursor with its row buffer, field list, shape field, geometry type and
 * Z flag for one target table or feature class.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;

namespace arcgispro_dotnet.Class;

public class MyInsertCursor
{
    /// <summary>
    /// Starts at 0; nothing here increments it, so callers maintain the count.
    /// </summary>
    private int insertRowCursorCount;

    public int InsertRowCursorCount
    {
        get => insertRowCursorCount;
        set => insertRowCursorCount = value;
    }

    private InsertCursor insertRowCursor;

    public InsertCursor InsertRowCursor
    {
        get => insertRowCursor;
        set => insertRowCursor = value;
    }

    /// <summary>
    /// A public field defaulting to false.
    /// </summary>
    public bool IsFeature;

    public string FeatureOrTableName { set; get; }
    public IReadOnlyList<Field> Fields { set; get; }
    public string ShapeField { set; get; }
    public GeometryType ShapeType { set; get; }
    public RowBuffer RowBuffer { set; get; }
    public bool ShapeHasZ { set; get; }
}
