// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): geometry builders.
using NetTopologySuite.Geometries;

namespace ArcGIS.Core.Geometry;

public static class MapPointBuilderEx
{
    public static MapPoint CreateMapPoint(double x, double y, SpatialReference spatialReference = null)
    {
        return new MapPoint(Geometry.Factory.CreatePoint(new Coordinate(x, y)), spatialReference);
    }

    public static MapPoint CreateMapPoint(double x, double y, double z, SpatialReference spatialReference = null)
    {
        return new MapPoint(Geometry.Factory.CreatePoint(new CoordinateZ(x, y, z)), spatialReference);
    }

    public static MapPoint CreateMapPoint(Coordinate2D coordinate, SpatialReference spatialReference = null)
    {
        return CreateMapPoint(coordinate.X, coordinate.Y, spatialReference);
    }
}

public static class MultipointBuilderEx
{
    public static Multipoint CreateMultipoint(IEnumerable<Coordinate2D> coordinates, SpatialReference spatialReference = null)
    {
        return new Multipoint(Geometry.Factory.CreateMultiPointFromCoords(ToCoordinates(coordinates)), spatialReference);
    }

    internal static Coordinate[] ToCoordinates(IEnumerable<Coordinate2D> coordinates)
    {
        return coordinates.Select(c => new Coordinate(c.X, c.Y)).ToArray();
    }
}

public static class LineBuilderEx
{
    public static Segment CreateLineSegment(MapPoint startPoint, MapPoint endPoint)
    {
        // Returns a plain Segment here, whereas ArcGIS Pro returns a LineSegment.
        return new Segment(startPoint, endPoint);
    }

    /// <summary>
    /// The coordinates of one path: each segment's start where it does not continue the previous one, and its end.
    /// </summary>
    internal static List<Coordinate> Path(IEnumerable<Segment> segments)
    {
        List<Coordinate> path = new();
        foreach (Segment segment in segments)
        {
            if (path.Count == 0 || !path[^1].Equals2D(segment.Start))
            {
                path.Add(segment.Start);
            }
            path.Add(segment.End);
        }
        return path;
    }
}

public static class PolylineBuilderEx
{
    public static Polyline CreatePolyline(IEnumerable<Coordinate2D> coordinates, SpatialReference spatialReference = null)
    {
        return new Polyline(Geometry.Factory.CreateLineString(MultipointBuilderEx.ToCoordinates(coordinates)), spatialReference);
    }

    /// <summary>
    /// One path a part, in the parts' order.
    /// </summary>
    public static Polyline CreatePolyline(IEnumerable<IEnumerable<Segment>> parts, SpatialReference spatialReference = null)
    {
        List<IEnumerable<Segment>> partList = parts.ToList();
        LineString[] paths = partList.Select(part => Geometry.Factory.CreateLineString(LineBuilderEx.Path(part).ToArray())).ToArray();
        spatialReference ??= partList.SelectMany(part => part).FirstOrDefault()?.SpatialReference;
        NetTopologySuite.Geometries.Geometry shape = paths.Length == 1 ? paths[0] : Geometry.Factory.CreateMultiLineString(paths);
        return new Polyline(shape, spatialReference);
    }
}

public sealed class PolygonBuilderEx
{
    private readonly List<List<Segment>> parts = new();

    public void AddPart(IEnumerable<Segment> segments)
    {
        parts.Add(segments.ToList());
    }

    public Polygon ToGeometry()
    {
        // Each part becomes its own polygon here, so an inner ring is never a hole, unlike ArcGIS
        // Pro, which takes ring orientation into account.
        NetTopologySuite.Geometries.Polygon[] rings = parts.Select(part => Ring(LineBuilderEx.Path(part))).ToArray();
        NetTopologySuite.Geometries.Geometry shape = rings.Length == 1 ? rings[0] : Geometry.Factory.CreateMultiPolygon(rings);
        return new Polygon(shape, parts.SelectMany(part => part).FirstOrDefault()?.SpatialReference);
    }

    /// <summary>
    /// One ring, closed for the caller.
    /// </summary>
    public static Polygon CreatePolygon(IEnumerable<Coordinate2D> coordinates, SpatialReference spatialReference = null)
    {
        return new Polygon(Ring(MultipointBuilderEx.ToCoordinates(coordinates).ToList()), spatialReference);
    }

    private static NetTopologySuite.Geometries.Polygon Ring(List<Coordinate> coordinates)
    {
        if (coordinates.Count > 0 && !coordinates[0].Equals2D(coordinates[^1]))
        {
            coordinates.Add(coordinates[0].Copy());
        }
        return Geometry.Factory.CreatePolygon(coordinates.ToArray());
    }
}

public static class EnvelopeBuilderEx
{
    public static Envelope CreateEnvelope(Coordinate3D corner1, Coordinate3D corner2, SpatialReference spatialReference = null)
    {
        // Only X and Y are used here; ArcGIS Pro's envelope built from 3D coordinates keeps the Z
        // range.
        var extent = new NetTopologySuite.Geometries.Envelope(corner1.X, corner2.X, corner1.Y, corner2.Y);
        return new Envelope(Geometry.Factory.ToGeometry(extent), spatialReference);
    }
}
