/*
 * Base fixture that plays the host for Interface_Geodatabase tests. Each test instance sends the
 * library's messages into its own lists, hands over input and output parameter dictionaries, and
 * works in a new temporary folder. Dispose calls Arcgis.Terminate and then deletes that folder, so
 * every test starts with empty lists and an empty folder.
 */
using arcgispro_dotnet;
using Xunit;

// Interface_Geodatabase keeps its state in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace arcgispro3_dotnet.Tests;

/// <summary>
/// Does the host's part: message handlers, parameters, a temporary folder, and Arcgis.Terminate at the end.
/// </summary>
public abstract class GeodatabaseTest : IDisposable
{
    protected readonly List<string> Info = new();
    protected readonly List<string> Errors = new();
    protected readonly Dictionary<string, object> Input = new();
    protected readonly Dictionary<string, object> Output = new();
    protected readonly string Dir = Directory.CreateTempSubdirectory("gdbtest").FullName;

    protected GeodatabaseTest()
    {
        // The first and third handlers both append to Errors, so tests that check Errors see
        // messages from both; Info receives the second.
        Arcgis.SetMessageHandlers(Errors.Add, Info.Add, Errors.Add);
        Interface_Geodatabase.DEBUG_ENABLED = false;
        Interface_Geodatabase.SetInputOutputParams(Input, Output);
    }

    protected string PathOf(string name) => Path.Combine(Dir, name);

    protected bool Open(string name) => Interface_Geodatabase.Open(PathOf(name));

    /// <summary>
    /// A record from name, value pairs.
    /// </summary>
    protected static Dictionary<string, object> Record(params object[] pairs)
    {
        var record = new Dictionary<string, object>();
        // Pairs must come as key then value with an even count; a repeated key overwrites the
        // earlier value.
        for (int i = 0; i < pairs.Length; i += 2)
        {
            record[(string)pairs[i]] = pairs[i + 1];
        }
        return record;
    }

    protected bool Create(params object[] pairs) => Interface_Geodatabase.CreateObjectClass(Record(pairs));

    protected bool Write(params object[] pairs)
    {
        var record = Record(pairs);
        // WriteObject takes its record by ref, which needs a local variable rather than the Record
        // call itself.
        return Interface_Geodatabase.WriteObject(ref record);
    }

    protected static List<Dictionary<string, object>> ReadAll(string name, string where = "")
    {
        var rows = new List<Dictionary<string, object>>();
        // ReadObject keeps its position between calls and returns null after the last row, so
        // looping until null collects each matching row once.
        for (var row = Interface_Geodatabase.ReadObject(name, where); row != null; row = Interface_Geodatabase.ReadObject(name, where))
        {
            rows.Add(row);
        }
        return rows;
    }

    public void Dispose()
    {
        // Terminate runs first, while the folder still exists, and only then is the folder removed
        // with all its contents.
        Arcgis.Terminate();
        Directory.Delete(Dir, true);
    }
}
