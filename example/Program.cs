// Does a host's part for arcgispro3_dotnet: write a few objects into a geodatabase and read them back.
// Arcgis.Init needs a licensed ArcGIS Pro 3.x, which the ArcGIS.Core stand-in refuses, so this begins
// behind it.
using arcgispro_dotnet;
using ArcGIS.Core.Geometry;

// Opens the geodatabase given on the command line, creates the Wells point class and the Owners
// table if they are missing, writes three wells and one owner, commits, then reads both back and
// prints each row. All calls act on the facade's current geodatabase, so the parameters are set
// before Open.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: example PATH.gdb | PATH.geodatabase | host,instance,database,user,password,version");
    return 1;
}

Arcgis.SetMessageHandlers(Console.Error.WriteLine, Console.WriteLine, Console.Error.WriteLine);
// SRID "CH1903+" maps to code 2056 in Open and becomes the spatial reference of the Wells shape.
Interface_Geodatabase.SetInputOutputParams(new(), new() { ["SRID"] = "CH1903+" });
// A file path is made absolute because Open builds a Uri from it.
string gdb = args[0].Contains(',') ? args[0] : Path.GetFullPath(args[0]);
if (!Interface_Geodatabase.Open(gdb))
{
    Arcgis.Terminate();
    return 1;
}

if (!Interface_Geodatabase.ExistsObjectClass("Wells"))
{
    Interface_Geodatabase.CreateObjectClass(new() { ["TABLE"] = "Wells", ["NAME"] = "CHAR(20)", ["DEPTH"] = "NUMBER", ["SHAPE"] = "GEOMETRY(point)" });
}
if (!Interface_Geodatabase.ExistsObjectClass("Owners"))
{
    Interface_Geodatabase.CreateObjectClass(new() { ["TABLE"] = "Owners", ["NAME"] = "CHAR(20)", ["SINCE"] = "DATE" });
}

for (int i = 1; i <= 3; i++)
{
    // Well i lies at x 2600000+10i, so depths run 12.5, 25, 37.5.
    var well = new Dictionary<string, object>
    {
        ["TABLE"] = "Wells", ["NAME"] = $"Well {i}", ["DEPTH"] = 12.5 * i,
        ["SHAPE"] = MapPointBuilderEx.CreateMapPoint(2600000 + 10 * i, 1200000)
    };
    Interface_Geodatabase.WriteObject(ref well);
}
// Date fields take the value as a string.
var owner = new Dictionary<string, object> { ["TABLE"] = "Owners", ["NAME"] = "Meier", ["SINCE"] = "2024-03-01" };
Interface_Geodatabase.WriteObject(ref owner);
// Four rows stay below the default interval of 250, so this flush writes them.
Interface_Geodatabase.Commit();

foreach (string name in new[] { "Wells", "Owners" })
{
    for (var row = Interface_Geodatabase.ReadObject(name, ""); row != null; row = Interface_Geodatabase.ReadObject(name, ""))
    {
        // Date values come back as yyyy-MM-ddTHH:mm:ss text.
        Console.WriteLine(string.Join(", ", row.Select(field => $"{field.Key}={(field.Value is MapPoint p ? $"POINT ({p.X} {p.Y})" : field.Value)}")));
    }
}

Interface_Geodatabase.Close();
Arcgis.Terminate();
return 0;
