/*
 * Checks Arcgis and the static Interface_Geodatabase and Interface_Geometry members that need no
 * open geodatabase. It covers a failed start that reports one info message, class names cut from
 * qualified table names, a refused compress, and a polyline built part by part. Messages are read
 * from the Info list that GeodatabaseTest fills.
 */
using arcgispro_dotnet;
using ArcGIS.Core.Geometry;
using Xunit;

namespace arcgispro3_dotnet.Tests;

public class ArcgisTests : GeodatabaseTest
{
    [Fact]
    public void InitWithoutArcgisProReportsNotInstalled()
    {
        Assert.False(Arcgis.Init());
        Assert.Equal(new[] { "ArcGIS Pro > 3.1 is not installed." }, Info);
    }

    [Fact]
    public void ClassNameIsTheLowercasedLastPart()
    {
        // Only the text after the last dot counts, and it is lowercased; a name without dots is
        // just lowercased.
        Assert.Equal("parcels", Interface_Geodatabase.GetFeatureTableClassName("db.owner.Parcels"));
        Assert.Equal("roads", Interface_Geodatabase.GetFeatureTableClassName("Roads"));
    }

    [Fact]
    public void CompressIsNotSupported()
    {
        Assert.False(Interface_Geodatabase.Compress());
        Assert.Contains("compress is not supported", Info.Single());
    }

    [Fact]
    public void TestPolylineHasOnePathAPartInOrder()
    {
        Segment Line(double x1, double y1, double x2, double y2) =>
            LineBuilderEx.CreateLineSegment(MapPointBuilderEx.CreateMapPoint(x1, y1), MapPointBuilderEx.CreateMapPoint(x2, y2));
        var parts = new List<List<Segment>>
        {
            new() { Line(0, 0, 1, 0), Line(1, 0, 1, 1) },
            new() { Line(1, 1, 2, 2) },
        };

        Polyline polyline = Interface_Geometry.TestPolyline(parts);

        // The second part starts where the first ends; as its own path it repeats that point.
        Assert.Equal(new[] { (0.0, 0.0), (1.0, 0.0), (1.0, 1.0), (1.0, 1.0), (2.0, 2.0) },
            polyline.Copy2DCoordinatesToList().Select(c => (c.X, c.Y)));
    }
}
