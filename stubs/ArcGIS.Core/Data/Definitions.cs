// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): definitions and fields, read from the schema.
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data;

public enum DatasetType { Table, FeatureClass, FeatureDataset }

public enum DefinitionRelationshipType { DatasetInFeatureDataset }

public enum FieldType { SmallInteger, Integer, Single, Double, String, Date, OID, Geometry, Blob, Raster, GUID, GlobalID, XML }

public sealed class Field
{
    internal Field(string name, FieldType fieldType, int length)
    {
        Name = name;
        FieldType = fieldType;
        Length = length;
    }

    public string Name { get; }
    public FieldType FieldType { get; }
    public int Length { get; }
    public bool IsEditable => FieldType != FieldType.OID;
}

public abstract class Definition : IDisposable
{
    internal Definition(ItemInfo info) { Info = info; }

    internal ItemInfo Info { get; }

    public string GetName() => Info.Name;

    public DatasetType DatasetType => Info.Type;

    internal static Definition From(ItemInfo info) => info.Type switch
    {
        DatasetType.FeatureClass => new FeatureClassDefinition(info),
        DatasetType.FeatureDataset => new FeatureDatasetDefinition(info),
        _ => new TableDefinition(info)
    };

    /// <summary>
    /// Dispose does nothing here, since a definition only wraps ItemInfo; in ArcGIS Pro it releases
    /// the definition's underlying resources.
    /// </summary>
    public void Dispose() { }
}

public class TableDefinition : Definition
{
    internal TableDefinition(ItemInfo info) : base(info) { }

    public IReadOnlyList<Field> GetFields() => Info.Fields;
}

public sealed class FeatureClassDefinition : TableDefinition
{
    internal FeatureClassDefinition(ItemInfo info) : base(info) { }

    public string GetShapeField() => Info.ShapeField;
    public GeometryType GetShapeType() => Info.ShapeType;
    public bool HasZ() => Info.HasZ;
    public bool HasSpatialIndex() => Info.SpatialIndex;
    internal SpatialReference GetSpatialReference() => Info.SpatialReference;
}

public sealed class FeatureDatasetDefinition : Definition
{
    internal FeatureDatasetDefinition(ItemInfo info) : base(info) { }
}
