/*
 * Bundles an insert cursor with its reused row buffer, field list, shape details and the count of
 * rows inserted since the last flush, as WriteObject builds it for one table or feature class.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using System.Collections.Generic;

namespace arcgispro_dotnet.Class
{
  public class MyInsertCursor
  {
    public string FeatureOrTableName { get; set; }
    public RowBuffer RowBuffer { get; set; } = null;
    public bool IsFeature { get; set; } = false;
    public InsertCursor InsertRowCursor { get; set; } = null;
    public int InsertRowCursorCount { get; set; } = 0;
    public IReadOnlyList<Field> Fields { get; set; } = null;
    public string ShapeField { get; set; } = "";
    public GeometryType ShapeType { get; set; } = GeometryType.Unknown;
    public bool ShapeHasZ { get; set; } = false;
  }
}
