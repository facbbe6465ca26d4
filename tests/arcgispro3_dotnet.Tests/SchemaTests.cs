/*
 * Checks how Interface_Geodatabase handles schema on schema.gdb, opened for each test. It creates
 * tables and feature classes from records of TABLE, column and type, reports definitions it cannot
 * create, alters classes while keeping their rows, and deletes classes together with a feature
 * dataset that is left empty. Results are read through ReadModel, the definitions on
 * CurrentGeodatabase and the Errors list, and Reopen closes and opens the same path to show what
 * was stored.
 */
using arcgispro_dotnet;
using arcgispro_dotnet.Class;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using Xunit;

namespace arcgispro3_dotnet.Tests;

public class SchemaTests : GeodatabaseTest
{
    public SchemaTests()
    {
        Assert.True(Open("schema.gdb"));
    }

    /// <summary>
    /// Under "FeatureClassDefinition", ReadModel holds records that pair a feature class definition
    /// with its dataset name.
    /// </summary>
    private static List<FeatureDefinitionRecord> FeatureRecords() =>
        (List<FeatureDefinitionRecord>)Interface_Geodatabase.ReadModel()["FeatureClassDefinition"];

    /// <summary>
    /// Tables is looked up with the lowercased class name, and each field is given as name, type
    /// and length.
    /// </summary>
    private static IEnumerable<(string, FieldType, int)> Fields(string name) =>
        Interface_Geodatabase.CurrentGeodatabase.Tables[name].GetDefinition().GetFields().Select(f => (f.Name, f.FieldType, f.Length));

    private static void Reopen(string path)
    {
        Interface_Geodatabase.Close();
        Assert.True(Interface_Geodatabase.Open(path));
    }

    [Fact]
    public void CreateTableFromColumnTypes()
    {
        // CHAR without a length gives 80 characters, NUMBER(10,2) gives a double, and OBJECTID
        // comes first.
        Assert.True(Create("TABLE", "Parcels", "NAME", "CHAR(20)", "REMARK", "CHAR", "AREA", "NUMBER(10,2)",
            "NR", "INTEGER", "FLOOR", "SMALLINT", "SINCE", "DATE"));

        // Only the last part of a qualified name counts, matched without regard to case.
        Assert.True(Interface_Geodatabase.ExistsObjectClass("db.owner.PARCELS"));
        Assert.Equal(new[] { ("OBJECTID", FieldType.OID, 0), ("NAME", FieldType.String, 20), ("REMARK", FieldType.String, 80),
            ("AREA", FieldType.Double, 0), ("NR", FieldType.Integer, 0), ("FLOOR", FieldType.SmallInteger, 0), ("SINCE", FieldType.Date, 0) },
            Fields("parcels"));
        Assert.Contains(((List<TableDefinition>)Interface_Geodatabase.ReadModel()["TableDefinition"]), t => t.GetName() == "Parcels");
    }

    [Fact]
    public void CreateFeatureClassesInAFeatureDataset()
    {
        // GEOMETRY(area) becomes a polygon class, line a polyline and multipoint a multipoint;
        // GDB_DATASET puts Buildings and Points in the same Cadastre dataset.
        Assert.True(Create("TABLE", "Buildings", "GDB_DATASET", "Cadastre", "KIND", "CHAR(10)", "SHAPE", "GEOMETRY(area;3D)"));
        Assert.True(Create("TABLE", "Points", "GDB_DATASET", "Cadastre", "SHAPE", "GEOMETRY(point)"));
        Assert.True(Create("TABLE", "Lines", "SHAPE", "GEOMETRY(line)"));
        Assert.True(Create("TABLE", "Trees", "SHAPE", "GEOMETRY(multipoint)"));
        Reopen(PathOf("schema.gdb"));

        var records = FeatureRecords().ToDictionary(r => r.FeatureClassDefinition.GetName());
        // Records come back in creation order, and classes without a dataset have an empty dataset
        // name.
        Assert.Equal(new[] { "Buildings", "Points", "Lines", "Trees" }, records.Keys);
        Assert.Equal(("Cadastre", "Cadastre", "", ""),
            (records["Buildings"].DatasetName, records["Points"].DatasetName, records["Lines"].DatasetName, records["Trees"].DatasetName));
        FeatureClassDefinition buildings = records["Buildings"].FeatureClassDefinition;
        Assert.Equal((GeometryType.Polygon, true, "SHAPE"), (buildings.GetShapeType(), buildings.HasZ(), buildings.GetShapeField()));
        Assert.Equal((GeometryType.Point, false), (records["Points"].FeatureClassDefinition.GetShapeType(), records["Points"].FeatureClassDefinition.HasZ()));
        Assert.Equal(GeometryType.Polyline, records["Lines"].FeatureClassDefinition.GetShapeType());
        Assert.Equal(GeometryType.Multipoint, records["Trees"].FeatureClassDefinition.GetShapeType());
        Assert.Empty(Errors);
    }

    [Fact]
    public void CreateReportsWhatItCanNotCreate()
    {
        Assert.False(Interface_Geodatabase.CreateObjectClass(Record("NAME", "CHAR(5)")));
        // The create succeeds although parts are skipped: BLOB and circle are reported unknown and
        // dropped, and SHAPE2 is refused because SHAPE already holds the geometry.
        Assert.True(Create("TABLE", "Odd", "PIC", "BLOB", "WHERE", "GEOMETRY(circle)", "SHAPE", "GEOMETRY(point)", "SHAPE2", "GEOMETRY(line)"));
        // Class names compare without regard to case, so ODD collides with Odd.
        Assert.False(Create("TABLE", "ODD", "NAME", "CHAR(5)"));

        Assert.Equal(new[]
        {
            "OUT.TABLE is not defined",
            "Attribute Type Odd.PIC.BLOB unknown",
            "Attribute Geometry Type Odd.WHERE.GEOMETRY.circle unknown",
            "Attribute Geometry Odd.SHAPE2.GEOMETRY a geometry is alreay definied",
            "Feature/Table ODD already defined",
        }, Errors);
        FeatureClassDefinition odd = Interface_Geodatabase.CurrentGeodatabase.Features["odd"].GetDefinition();
        Assert.Equal(GeometryType.Point, odd.GetShapeType());
        Assert.Equal(new[] { "OBJECTID", "SHAPE" }, odd.GetFields().Select(f => f.Name));
    }

    [Fact]
    public void AlterAddsAndDropsColumnsAndKeepsTheRows()
    {
        Assert.True(Create("TABLE", "Owners", "NAME", "CHAR(20)", "OLD", "INTEGER"));
        Assert.True(Write("TABLE", "Owners", "NAME", "Meier", "OLD", "1"));
        Interface_Geodatabase.Commit();

        // Alter makes the columns match the record: OLD is dropped with its values, CITY is added
        // empty, and NAME keeps its values.
        Assert.True(Interface_Geodatabase.AlterObjectClass(Record("TABLE", "Owners", "NAME", "CHAR(20)", "CITY", "CHAR(30)")));

        Assert.Equal(new[] { ("OBJECTID", FieldType.OID, 0), ("NAME", FieldType.String, 20), ("CITY", FieldType.String, 30) }, Fields("owners"));
        var row = Assert.Single(ReadAll("Owners"));
        Assert.Equal(("Meier", null, false), (row["NAME"], row["CITY"], row.ContainsKey("OLD")));
        Assert.False(Interface_Geodatabase.AlterObjectClass(Record("TABLE", "Missing", "NAME", "CHAR(20)")));
        Assert.Equal(new[] { "Feature/Table Missing does not exist" }, Errors);
    }

    [Fact]
    public void AlterKeepsTheShapeOfAFeatureClass()
    {
        Assert.True(Create("TABLE", "Wells", "DEPTH", "NUMBER", "SHAPE", "GEOMETRY(point)"));
        Assert.True(Write("TABLE", "Wells", "DEPTH", "12.5", "SHAPE", MapPointBuilderEx.CreateMapPoint(1, 2)));
        Interface_Geodatabase.Commit();

        // DEPTH is dropped and NAME added, while the stored point survives.
        Assert.True(Interface_Geodatabase.AlterObjectClass(Record("TABLE", "Wells", "NAME", "CHAR(10)", "SHAPE", "GEOMETRY(point)")));

        var row = Assert.Single(ReadAll("Wells"));
        Assert.Equal((1.0, 2.0), (((MapPoint)row["SHAPE"]).X, ((MapPoint)row["SHAPE"]).Y));
        Assert.Equal(new[] { "OBJECTID", "NAME", "SHAPE" }, FeatureRecords().Single().FeatureClassDefinition.GetFields().Select(f => f.Name));
    }

    [Fact]
    public void DeleteRemovesTheClassAndItsFeatureDatasetWithTheLastClass()
    {
        Assert.True(Create("TABLE", "Owners", "NAME", "CHAR(20)"));
        Assert.True(Create("TABLE", "Buildings", "GDB_DATASET", "Cadastre", "SHAPE", "GEOMETRY(area)"));
        Assert.True(Create("TABLE", "Points", "GDB_DATASET", "Cadastre", "SHAPE", "GEOMETRY(point)"));
        // The handle is taken once and reused after the deletes to count the feature datasets.
        Geodatabase gdb = Interface_Geodatabase.CurrentGeodatabase.Geodatabase;

        Assert.True(Interface_Geodatabase.DeleteObjectClass("Owners"));
        Assert.True(Interface_Geodatabase.DeleteObjectClass("Buildings"));
        Assert.Single(gdb.GetDefinitions<FeatureDatasetDefinition>());
        // Deleting Buildings leaves Cadastre, and deleting its last class, Points, removes the
        // dataset too.
        Assert.True(Interface_Geodatabase.DeleteObjectClass("Points"));

        Assert.Empty(gdb.GetDefinitions<FeatureDatasetDefinition>());
        Assert.False(Interface_Geodatabase.ExistsObjectClass("Owners") || Interface_Geodatabase.ExistsObjectClass("Points"));
        // Deleting a class a second time fails and reports it as not defined.
        Assert.False(Interface_Geodatabase.DeleteObjectClass("Points"));
        Assert.Equal(new[] { "Feature/Table Points not defined" }, Errors);
        Reopen(PathOf("schema.gdb"));
        Assert.Empty(FeatureRecords());
    }
}
