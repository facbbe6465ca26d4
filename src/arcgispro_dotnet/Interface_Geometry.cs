/*
 * Returns a polyline built from caller-supplied lists of segments, with one part per inner list.
 */
using ArcGIS.Core.Geometry;

namespace arcgispro_dotnet;

public class Interface_Geometry
{
    public static Polyline TestPolyline(List<List<Segment>> parts)
    {
        var polygonBuilder = new PolygonBuilderEx();
        var segments = new List<Segment>();

        var mapPoint1 = MapPointBuilderEx.CreateMapPoint(2752560.917, 1262523.404);
        var mapPoint2 = MapPointBuilderEx.CreateMapPoint(2752561.676, 1262510.211);
        var seg1 = LineBuilderEx.CreateLineSegment(mapPoint1, mapPoint2);
        segments.Add(seg1);

        var mapPoint3 = MapPointBuilderEx.CreateMapPoint(2752561.676, 1262510.211);
        var mapPoint4 = MapPointBuilderEx.CreateMapPoint(2752562.676, 1262520.211);
        var seg2 = LineBuilderEx.CreateLineSegment(mapPoint3, mapPoint4);
        segments.Add(seg2);

        polygonBuilder.AddPart(segments);

        polygonBuilder.ToGeometry();

        // The returned polyline comes only from parts; each inner list of segments becomes one
        // part, in list order.
        return PolylineBuilderEx.CreatePolyline(parts);
    }
}
