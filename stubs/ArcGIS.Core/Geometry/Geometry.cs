// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): geometries, kept as NetTopologySuite shapes.
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using NtsGeometry = NetTopologySuite.Geometries.Geometry;

namespace ArcGIS.Core.Geometry;

/// <summary>
/// Six kinds only; ArcGIS Pro's GeometryType also has values such as Multipatch and GeometryBag.
/// </summary>
public enum GeometryType { Unknown, Point, Envelope, Multipoint, Polyline, Polygon }

public struct Coordinate2D
{
    public Coordinate2D(double x, double y) { X = x; Y = y; }
    public double X { get; set; }
    public double Y { get; set; }
}

public struct Coordinate3D
{
    public Coordinate3D(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
}

public abstract class Geometry
{
    internal static readonly GeometryFactory Factory = new();

    internal Geometry(NtsGeometry shape, SpatialReference spatialReference)
    {
        Shape = shape;
        SpatialReference = spatialReference;
    }

    internal NtsGeometry Shape { get; }

    public abstract GeometryType GeometryType { get; }

    public bool HasZ => Shape.Coordinates.Any(c => !double.IsNaN(c.Z));

    public SpatialReference SpatialReference { get; }

    public IReadOnlyList<Coordinate2D> Copy2DCoordinatesToList()
    {
        return Shape.Coordinates.Select(c => new Coordinate2D(c.X, c.Y)).ToList();
    }

    internal string ToWkt() => new WKTWriter(HasZ ? 3 : 2).Write(Shape);

    internal static Geometry FromWkt(string wkt, SpatialReference spatialReference)
    {
        NtsGeometry shape = new WKTReader(Factory.GeometryServices).Read(wkt);
        return shape switch
        {
            Point => new MapPoint(shape, spatialReference),
            MultiPoint => new Multipoint(shape, spatialReference),
            LineString or MultiLineString => new Polyline(shape, spatialReference),
            _ => new Polygon(shape, spatialReference)
        };
    }
}

public sealed class MapPoint : Geometry
{
    internal MapPoint(NtsGeometry shape, SpatialReference spatialReference) : base(shape, spatialReference) { }
    public override GeometryType GeometryType => GeometryType.Point;
    public double X => Shape.Coordinate.X;
    public double Y => Shape.Coordinate.Y;
    public double Z => HasZ ? Shape.Coordinate.Z : 0;
    public Coordinate2D Coordinate2D => new(X, Y);
}

public sealed class Multipoint : Geometry
{
    internal Multipoint(NtsGeometry shape, SpatialReference spatialReference) : base(shape, spatialReference) { }
    public override GeometryType GeometryType => GeometryType.Multipoint;
}

public sealed class Polyline : Geometry
{
    internal Polyline(NtsGeometry shape, SpatialReference spatialReference) : base(shape, spatialReference) { }
    public override GeometryType GeometryType => GeometryType.Polyline;
}

public sealed class Polygon : Geometry
{
    internal Polygon(NtsGeometry shape, SpatialReference spatialReference) : base(shape, spatialReference) { }
    public override GeometryType GeometryType => GeometryType.Polygon;
}

/// <summary>
/// No XMin, YMin, XMax or YMax here, unlike ArcGIS Pro's Envelope.
/// </summary>
public sealed class Envelope : Geometry
{
    internal Envelope(NtsGeometry shape, SpatialReference spatialReference) : base(shape, spatialReference) { }
    public override GeometryType GeometryType => GeometryType.Envelope;
}

/// <summary>
/// A straight line segment between two points.
/// </summary>
public class Segment
{
    internal Segment(MapPoint start, MapPoint end)
    {
        Start = start.Shape.Coordinate;
        End = end.Shape.Coordinate;
        SpatialReference = start.SpatialReference;
    }

    internal Coordinate Start { get; }
    internal Coordinate End { get; }
    internal SpatialReference SpatialReference { get; }
}
