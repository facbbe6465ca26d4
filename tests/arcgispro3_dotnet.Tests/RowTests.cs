/*
 * Exercises writing, reading, deleting and querying rows through Interface_Geodatabase on a file
 * geodatabase in the test folder. The constructor opens rows.gdb and creates an Owners table with
 * one column per supported type and a Wells point feature class in the Water dataset, so each test
 * starts from these two empty classes. Tests write records as name and value pairs, call Commit to
 * flush pending rows, and read them back with ReadAll. They check values, conversions and the
 * messages collected in Errors.
 */
using arcgispro_dotnet;
using ArcGIS.Core.Geometry;
using Xunit;

namespace arcgispro3_dotnet.Tests;

public class RowTests : GeodatabaseTest
{
    public RowTests()
    {
        Assert.True(Open("rows.gdb"));
        // The dotted column name ADDR.ZIP is read back under the key ADDR_ZIP.
        Assert.True(Create("TABLE", "Owners", "NAME", "CHAR(5)", "NR", "INTEGER", "FLOOR", "SMALLINT", "SHARE", "NUMBER", "SINCE", "DATE", "ADDR.ZIP", "CHAR(4)"));
        Assert.True(Create("TABLE", "Wells", "GDB_DATASET", "Water", "NAME", "CHAR(10)", "SHAPE", "GEOMETRY(point)"));
    }

    /// <summary>
    /// The four corners are taken in order (x1,y1), (x2,y1), (x2,y2), (x1,y2); the square serves as
    /// a feature geometry and as a fence.
    /// </summary>
    private static Polygon Square(double x1, double y1, double x2, double y2) =>
        PolygonBuilderEx.CreatePolygon(new[] { new Coordinate2D(x1, y1), new Coordinate2D(x2, y1), new Coordinate2D(x2, y2), new Coordinate2D(x1, y2) });

    [Fact]
    public void WrittenObjectsAreReadBackWithEveryField()
    {
        // Text and numbers are mixed on purpose: "12" is stored as integer 12, "0.5" as double
        // 0.5, and the date text comes back in ISO form with a T between date and time.
        Assert.True(Write("TABLE", "Owners", "NAME", "Meier", "NR", "12", "FLOOR", 3, "SHARE", "0.5", "SINCE", "2024-03-01 10:20:30", "ADDR.ZIP", "8000"));
        // Field names match without regard to case, so "name" fills NAME, and integer 2 in a
        // NUMBER column reads back as 2.0.
        Assert.True(Write("TABLE", "Owners", "name", "Mu", "NR", 7, "SHARE", 2));
        Interface_Geodatabase.Commit();

        var rows = ReadAll("Owners");
        Assert.Equal(2, rows.Count);
        // Besides the columns, each read record carries TABLE, GDB_DATASET (empty for a class
        // outside a dataset) and an OBJECTID counted from 1.
        Assert.Equal(new Dictionary<string, object>
        {
            ["TABLE"] = "Owners", ["GDB_DATASET"] = "", ["OBJECTID"] = 1, ["NAME"] = "Meier", ["NR"] = 12, ["FLOOR"] = 3,
            ["SHARE"] = 0.5, ["SINCE"] = "2024-03-01T10:20:30", ["ADDR_ZIP"] = "8000",
        }, rows[0]);
        // Columns left out of the write read back as null.
        Assert.Equal(("Mu", 7, 2.0, null, null), (rows[1]["NAME"], rows[1]["NR"], rows[1]["SHARE"], rows[1]["FLOOR"], rows[1]["SINCE"]));
        Assert.Empty(Errors);
    }

    [Fact]
    public void ValuesThatDoNotFitTheirColumnAreReported()
    {
        // This write still succeeds: the ten-character name is cut to five, and values that do not
        // parse are reported and left null.
        Assert.True(Write("TABLE", "Owners", "NAME", "Meierhofer", "NR", "abc", "SHARE", "half", "FLOOR", "1.5"));
        // A date that does not parse fails the whole write, and that row is not stored.
        Assert.False(Write("TABLE", "Owners", "SINCE", "not a date"));
        Assert.False(Write("TABLE", "Missing", "NAME", "x"));
        Assert.False(Write("NAME", "x"));
        Interface_Geodatabase.Commit();

        // The first four errors come from the write at 229 in the order of its pairs, and the
        // fifth from the bad date.
        Assert.Equal(new[]
        {
            "Attribute string value Owners.NAME too long, shorted from length 10 to 5",
            "Attribute type Owners.NR mismatch, must be integer",
            "Attribute type Owners.SHARE mismatch, must be real",
            "Attribute type Owners.FLOOR mismatch, must be integer",
            "Feature/Table Owners write failure",
        }, Errors.Take(5));
        Assert.Equal(new[] { "Feature/Table Missing not defined", "OUT.TABLE is not defined" }, Errors.TakeLast(2));
        var row = Assert.Single(ReadAll("Owners"));
        // Only the first write reached the table, and its NR and SHARE are null after their
        // mismatches.
        Assert.Equal(("Meier", null, null), (row["NAME"], row["NR"], row["SHARE"]));
    }

    [Fact]
    public void GeometriesMustHaveTheClassTypeAndLoseZInA2DClass()
    {
        // The ";3D" suffix makes Peaks a Z-aware class, unlike Wells.
        Assert.True(Create("TABLE", "Peaks", "SHAPE", "GEOMETRY(point;3D)"));
        Assert.True(Write("TABLE", "Wells", "NAME", "a", "SHAPE", MapPointBuilderEx.CreateMapPoint(1, 2, 3)));
        // A polygon in a point class is reported twice, yet the write returns true and the row is
        // stored with a null shape.
        Assert.True(Write("TABLE", "Wells", "NAME", "b", "SHAPE", Square(0, 0, 1, 1)));
        Assert.True(Write("TABLE", "Peaks", "SHAPE", MapPointBuilderEx.CreateMapPoint(4, 5, 6)));
        Interface_Geodatabase.Commit();

        Assert.Equal(new[] { "Attribute type Wells.SHAPE mismatch, must be Point", "Feature Wells geometry not set" }, Errors);
        var wells = ReadAll("Wells");
        Assert.Equal(("Water", "a", "b", null), (wells[0]["GDB_DATASET"], wells[0]["NAME"], wells[1]["NAME"], wells[1]["SHAPE"]));
        var well = (MapPoint)wells[0]["SHAPE"];
        // Wells is 2D, so the point's Z of 3 is dropped; in Peaks the Z of 6 is kept.
        Assert.Equal((1.0, 2.0, false), (well.X, well.Y, well.HasZ));
        var peak = (MapPoint)Assert.Single(ReadAll("Peaks"))["SHAPE"];
        Assert.Equal((6.0, true), (peak.Z, peak.HasZ));
    }

    [Fact]
    public void RowsAreWrittenWhenThePendingRowsReachTheCommitInterval()
    {
        // With an interval of 3, rows stay pending, and after three writes nothing can be read
        // yet.
        Interface_Geodatabase.SetCommitInterval(3);
        Assert.True(Write("TABLE", "Owners", "NAME", "a"));
        Assert.True(Write("TABLE", "Wells", "NAME", "b"));
        Assert.True(Write("TABLE", "Owners", "NAME", "c"));
        Assert.Empty(ReadAll("Owners"));

        // The interval counts the rows of all classes; the next write flushes them.
        Assert.True(Write("TABLE", "Owners", "NAME", "d"));
        // The fourth write flushes the three pending rows a, b and c across both classes, while d
        // stays pending until Commit.
        Assert.Equal(new[] { "a", "c" }, ReadAll("Owners").Select(r => r["NAME"]));
        Assert.Single(ReadAll("Wells"));

        Interface_Geodatabase.Commit();
        Assert.Equal(3, ReadAll("Owners").Count);

        Assert.True(Write("TABLE", "Owners", "NAME", "e"));
        // Close also writes the pending row e, as the read after reopening shows.
        Interface_Geodatabase.Close();
        Assert.True(Open("rows.gdb"));
        Assert.Equal(new[] { "a", "c", "d", "e" }, ReadAll("Owners").Select(r => r["NAME"]));
    }

    [Fact]
    public void TheFirstWriteDropsTheSpatialIndexAndCloseBuildsItAgain()
    {
        // Creating the class builds a spatial index, the first write removes it, and after Close
        // and reopen it is there again.
        Assert.True(Interface_Geodatabase.CurrentGeodatabase.Features["wells"].GetDefinition().HasSpatialIndex());

        Assert.True(Write("TABLE", "Wells", "NAME", "a", "SHAPE", MapPointBuilderEx.CreateMapPoint(1, 2)));
        Assert.False(Interface_Geodatabase.CurrentGeodatabase.Features["wells"].GetDefinition().HasSpatialIndex());
        Interface_Geodatabase.Close();

        Assert.True(Open("rows.gdb"));
        Assert.True(Interface_Geodatabase.CurrentGeodatabase.Features["wells"].GetDefinition().HasSpatialIndex());
        Assert.Single(ReadAll("Wells"));
    }

    [Fact]
    public void AnEnterpriseGeodatabaseKeepsItsSpatialIndex()
    {
        // A comma-separated connection string instead of a path opens an enterprise geodatabase; a
        // new GUID in the instance part makes each run's connection distinct.
        Assert.True(Interface_Geodatabase.Open($"srv,inst{Guid.NewGuid():N},db,editor,secret,"));
        Assert.True(Create("TABLE", "Wells", "SHAPE", "GEOMETRY(point)"));

        Assert.True(Write("TABLE", "Wells", "SHAPE", MapPointBuilderEx.CreateMapPoint(1, 2)));

        // Here the write leaves the spatial index in place, and SpatialIndexDescription stays
        // empty.
        Assert.True(Interface_Geodatabase.CurrentGeodatabase.Features["wells"].GetDefinition().HasSpatialIndex());
        Assert.Empty(Interface_Geodatabase.CurrentGeodatabase.SpatialIndexDescription);
    }

    [Fact]
    public void ReadObjectSelectsByWhereClauseAndFence()
    {
        Assert.True(Write("TABLE", "Owners", "NAME", "a", "NR", 1));
        Assert.True(Write("TABLE", "Owners", "NAME", "b", "NR", 2));
        Assert.True(Write("TABLE", "Wells", "NAME", "inside", "SHAPE", MapPointBuilderEx.CreateMapPoint(5, 5)));
        Assert.True(Write("TABLE", "Wells", "NAME", "edge", "SHAPE", MapPointBuilderEx.CreateMapPoint(10, 5)));
        Assert.True(Write("TABLE", "Wells", "NAME", "outside", "SHAPE", MapPointBuilderEx.CreateMapPoint(20, 5)));
        Interface_Geodatabase.Commit();

        Assert.Equal(new[] { "b" }, ReadAll("Owners", "NR > 1").Select(r => r["NAME"]));
        Assert.Equal(new[] { "outside" }, ReadAll("Wells", "NAME = 'outside'").Select(r => r["NAME"]));

        // While no mode is set, the fence keeps all three wells. "inside" keeps only the point
        // strictly within, and "OVERLAP", matched without case, adds the point on the edge at x =
        // 10.
        Interface_Geodatabase.SetFence(Square(0, 0, 10, 10));
        Assert.Equal(3, ReadAll("Wells").Count);
        Interface_Geodatabase.SetFenceMode("inside");
        Assert.Equal(new[] { "inside" }, ReadAll("Wells").Select(r => r["NAME"]));
        Interface_Geodatabase.SetFenceMode("OVERLAP");
        Assert.Equal(new[] { "inside", "edge" }, ReadAll("Wells").Select(r => r["NAME"]));
        // A where clause narrows the fence result further.
        Assert.Equal(new[] { "edge" }, ReadAll("Wells", "NAME <> 'inside'").Select(r => r["NAME"]));
    }

    [Fact]
    public void ReadObjectContinuesItsCursorUntilTheEnd()
    {
        Assert.True(Write("TABLE", "Owners", "NAME", "a"));
        Assert.True(Write("TABLE", "Owners", "NAME", "b"));
        Interface_Geodatabase.Commit();

        Assert.Equal("a", Interface_Geodatabase.ReadObject("Owners", "")["NAME"]);
        // The call returns b, not a, because the cursor opened by the previous call continues,
        // although the class name's case and the where clause differ.
        Assert.Equal("b", Interface_Geodatabase.ReadObject("OWNERS", "NAME = 'a'")["NAME"]);
        Assert.Null(Interface_Geodatabase.ReadObject("Owners", ""));
        // A where clause naming an unknown column reports a read failure and returns null.
        Assert.Null(Interface_Geodatabase.ReadObject("Owners", "NO SUCH COLUMN = 1"));
        Assert.Null(Interface_Geodatabase.ReadObject("Missing", ""));
        Assert.Equal(new[] { "Feature/Table Owners read failure", "Feature/Table Missing not defined" }, Errors.Where(e => e.StartsWith("Feature")));
    }

    [Fact]
    public void DeleteObjectRemovesTheSelectedRowsOrAll()
    {
        foreach (string name in new[] { "a", "b", "c" })
        {
            Assert.True(Write("TABLE", "Owners", "NAME", name));
            Assert.True(Write("TABLE", "Wells", "NAME", name));
        }
        Interface_Geodatabase.Commit();

        // With a where clause only matching rows are removed; a blank clause such as " " removes
        // every row, and an unknown class returns false.
        Assert.True(Interface_Geodatabase.DeleteObject("Owners", "NAME <> 'b'"));
        Assert.True(Interface_Geodatabase.DeleteObject("Wells", "NAME = 'a'"));
        Assert.Equal(new[] { "b" }, ReadAll("Owners").Select(r => r["NAME"]));
        Assert.Equal(new[] { "b", "c" }, ReadAll("Wells").Select(r => r["NAME"]));

        Assert.True(Interface_Geodatabase.DeleteObject("Wells", " "));
        Assert.Empty(ReadAll("Wells"));
        Assert.False(Interface_Geodatabase.DeleteObject("Missing", ""));
    }

    [Fact]
    public void ExecuteSqlRunsAStatement()
    {
        Assert.True(Write("TABLE", "Owners", "NAME", "a", "NR", 1));
        Interface_Geodatabase.Commit();

        // The statement runs directly on the table, so NR goes from 1 to 1 + 41 = 42; a statement
        // that fails returns false.
        Assert.True(Interface_Geodatabase.ExecuteSQL("UPDATE Owners SET NR = NR + 41"));
        Assert.False(Interface_Geodatabase.ExecuteSQL("UPDATE NoSuchTable SET NR = 1"));

        Assert.Equal(42, Assert.Single(ReadAll("Owners"))["NR"]);
    }

    [Fact]
    public void CursorsFetchTheRowsOfASelect()
    {
        Assert.True(Write("TABLE", "Owners", "NAME", "a", "NR", 1, "SINCE", "2020-01-02"));
        Assert.True(Write("TABLE", "Owners", "NAME", "b", "NR", 2, "SINCE", "2021-01-02"));
        Assert.True(Write("TABLE", "Wells", "NAME", "Well", "SHAPE", MapPointBuilderEx.CreateMapPoint(1, 2)));
        Interface_Geodatabase.Commit();

        // Cursor ids count from 0 in opening order; lowercase keywords and names are accepted, and
        // row keys come back in upper case.
        int cid = Interface_Geodatabase.OpenCursor("SELECT name, nr, since FROM owners WHERE nr > 1");
        int wells = Interface_Geodatabase.OpenCursor("select shape, name from wells");
        Assert.Equal((0, 1), (cid, wells));

        // Only the selected columns appear, and the date is ISO text.
        Assert.Equal(new Dictionary<string, object> { ["NAME"] = "b", ["NR"] = 2, ["SINCE"] = "2021-01-02T00:00:00" }, Interface_Geodatabase.FetchRow(cid));
        Assert.Null(Interface_Geodatabase.FetchRow(cid));
        Assert.Equal(1.0, ((MapPoint)Interface_Geodatabase.FetchRow(wells)["SHAPE"]).X);

        Interface_Geodatabase.CloseCursor(cid);
        // A closed cursor fetches null, and the next cursor gets id 2 rather than reusing 0.
        Assert.Null(Interface_Geodatabase.FetchRow(cid));
        Assert.Equal(2, Interface_Geodatabase.OpenCursor("select count(*) as n from owners"));
        // An alias keeps its own case, so the count is found under "n".
        Assert.Equal(2, Interface_Geodatabase.FetchRow(2)["n"]);
        // A failing select returns -1 and puts "could not open cursor:" first in Errors.
        Assert.Equal(-1, Interface_Geodatabase.OpenCursor("select x from missing"));
        Assert.Equal("could not open cursor:", Errors.First());

        // Text literals keep their case, and names that hold a keyword stay whole.
        int selected = Interface_Geodatabase.OpenCursor("SELECT NAME AS Selected FROM Wells WHERE NAME = 'Well'");
        Assert.Equal("Well", Interface_Geodatabase.FetchRow(selected)?["Selected"]);
    }
}
