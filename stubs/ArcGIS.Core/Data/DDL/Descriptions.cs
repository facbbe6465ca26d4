// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): the descriptions that SchemaBuilder takes.
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Data.DDL;

public abstract class Description
{
    public string Name { get; protected init; }
}

public sealed class FieldDescription
{
    public FieldDescription(string name, FieldType fieldType)
    {
        Name = name;
        FieldType = fieldType;
    }

    public string Name { get; set; }
    public FieldType FieldType { get; set; }
    public int Length { get; set; }
}

public sealed class ShapeDescription
{
    public ShapeDescription(string name, GeometryType geometryType, SpatialReference spatialReference)
    {
        Name = name;
        GeometryType = geometryType;
        SpatialReference = spatialReference;
    }

    internal string Name { get; }
    internal GeometryType GeometryType { get; }
    internal SpatialReference SpatialReference { get; }
    public bool HasZ { get; set; }
    public bool HasM { get; set; }
}

public class TableDescription : Description
{
    public TableDescription(string name, IEnumerable<FieldDescription> fieldDescriptions)
    {
        Name = name;
        FieldDescriptions = fieldDescriptions.ToList();
    }

    /// <summary>
    /// Names an existing table or feature class, with its fields but the shape.
    /// </summary>
    public TableDescription(TableDefinition definition)
        : this(definition.GetName(), definition.GetFields().Where(f => f.FieldType != FieldType.Geometry)
            .Select(f => new FieldDescription(f.Name, f.FieldType) { Length = f.Length })) { }

    public IReadOnlyList<FieldDescription> FieldDescriptions { get; }
}

public sealed class FeatureClassDescription : TableDescription
{
    public FeatureClassDescription(string name, IEnumerable<FieldDescription> fieldDescriptions, ShapeDescription shapeDescription)
        : base(name, fieldDescriptions)
    {
        ShapeDescription = shapeDescription;
    }

    public FeatureClassDescription(FeatureClassDefinition definition) : base(definition)
    {
        ShapeDescription = new ShapeDescription(definition.GetShapeField(), definition.GetShapeType(), definition.GetSpatialReference())
        {
            HasZ = definition.HasZ()
        };
    }

    public ShapeDescription ShapeDescription { get; }
}

public sealed class FeatureDatasetToken
{
    internal FeatureDatasetToken(string name) { Name = name; }
    internal string Name { get; }
}

public sealed class FeatureDatasetDescription : Description
{
    public FeatureDatasetDescription(string name, SpatialReference spatialReference)
    {
        Name = name;
        SpatialReference = spatialReference;
    }

    /// <summary>
    /// Only the name is taken, so SpatialReference stays null here, unlike ArcGIS Pro, where a
    /// description made from a definition carries the dataset's spatial reference.
    /// </summary>
    public FeatureDatasetDescription(FeatureDatasetDefinition definition) { Name = definition.GetName(); }

    /// <summary>
    /// The feature dataset that an earlier Create of the same builder makes.
    /// </summary>
    public FeatureDatasetDescription(FeatureDatasetToken token) { Name = token.Name; }

    internal SpatialReference SpatialReference { get; }
}

public sealed class SpatialIndexDescription : Description
{
    public SpatialIndexDescription(FeatureClassDescription featureClassDescription) { Name = featureClassDescription.Name; }
}
