// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): geodatabases kept in SQLite files.
using ArcGIS.Core.Data.Exceptions;
using Microsoft.Data.Sqlite;

namespace ArcGIS.Core.Data;

public enum GeodatabaseType { FileSystem, LocalDatabase, RemoteDatabase }

public enum EnterpriseDatabaseType { Oracle, Informix, SQLServer }

public enum AuthenticationMode { DBMS, OSA }

public sealed class FileGeodatabaseConnectionPath
{
    public FileGeodatabaseConnectionPath(Uri path) { Path = path; }
    public Uri Path { get; }
}

public sealed class MobileGeodatabaseConnectionPath
{
    public MobileGeodatabaseConnectionPath(Uri path) { Path = path; }
    public Uri Path { get; }
}

public sealed class DatabaseConnectionProperties
{
    public DatabaseConnectionProperties(EnterpriseDatabaseType databaseType) { DBMS = databaseType; }
    public EnterpriseDatabaseType DBMS { get; }
    public AuthenticationMode AuthenticationMode { get; set; }
    public string Instance { get; set; }
    public string Database { get; set; }
    public string User { get; set; }
    public string Password { get; set; }
    public string Version { get; set; }
}

public sealed class QueryDef
{
    public string SubFields { get; set; } = "*";
    public string Tables { get; set; }
    public string WhereClause { get; set; }
}

public class Geodatabase : IDisposable
{
    /// <summary>
    /// The SQLite file that holds a file geodatabase, inside its folder.
    /// </summary>
    internal const string DataFileName = "geodatabase.sqlite";

    private readonly Uri path;
    private readonly GeodatabaseType type;
    internal readonly string ConnectionString;

    public Geodatabase(FileGeodatabaseConnectionPath path)
        : this(path.Path, GeodatabaseType.FileSystem, System.IO.Path.Combine(path.Path.LocalPath, DataFileName), false) { }

    public Geodatabase(MobileGeodatabaseConnectionPath path)
        : this(path.Path, GeodatabaseType.LocalDatabase, path.Path.LocalPath, false) { }

    /// <summary>
    /// The enterprise server is replaced by one SQLite file per instance and database under the
    /// system's temp folder; the connection needs a user.
    /// </summary>
    public Geodatabase(DatabaseConnectionProperties properties)
        : this(null, GeodatabaseType.RemoteDatabase, ServerFile(properties), true) { }

    private Geodatabase(Uri path, GeodatabaseType type, string file, bool create)
    {
        if (!create && !File.Exists(file))
        {
            throw new GeodatabaseException($"{path?.LocalPath} is not a geodatabase");
        }
        this.path = path ?? new Uri(file);
        this.type = type;
        ConnectionString = new SqliteConnectionStringBuilder
        {
            DataSource = file,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
        }.ToString();
        try
        {
            using Session session = Open();
            if (create)
            {
                session.Exec(Session.SchemaSql);
            }
            session.Exec("SELECT count(*) FROM GDB_Items");
            session.Commit();
        }
        catch (SqliteException e)
        {
            throw new GeodatabaseException($"{this.path.LocalPath} is not a geodatabase", e);
        }
    }

    private static string ServerFile(DatabaseConnectionProperties properties)
    {
        if (string.IsNullOrWhiteSpace(properties.User))
        {
            throw new GeodatabaseException("connection refused: no user");
        }
        string folder = Path.Combine(Path.GetTempPath(), "arcgis-core-standin-server");
        Directory.CreateDirectory(folder);
        string name = $"{properties.Instance}_{properties.Database}";
        foreach (char c in Path.GetInvalidFileNameChars().Append('\\').Append(':'))
        {
            name = name.Replace(c, '_');
        }
        return Path.Combine(folder, name + ".sqlite");
    }

    internal Session Open() => new(ConnectionString);

    /// <summary>
    /// Creates the SQLite file with an empty schema; for a file geodatabase, its folder too.
    /// </summary>
    internal static void Create(string file, string folder)
    {
        if (File.Exists(file) || Directory.Exists(file) || (folder != null && Directory.Exists(folder)))
        {
            throw new GeodatabaseException($"{folder ?? file} already exists");
        }
        if (folder != null)
        {
            Directory.CreateDirectory(folder);
        }
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = Session.SchemaSql;
        command.ExecuteNonQuery();
    }

    public GeodatabaseType GetGeodatabaseType() => type;

    public Uri GetPath() => path;

    private static DatasetType TypeOf<T>() where T : Definition
    {
        if (typeof(T) == typeof(FeatureClassDefinition)) return DatasetType.FeatureClass;
        if (typeof(T) == typeof(FeatureDatasetDefinition)) return DatasetType.FeatureDataset;
        return DatasetType.Table;
    }

    public IReadOnlyList<T> GetDefinitions<T>() where T : Definition
    {
        using Session session = Open();
        return session.Items("WHERE Type = @p0", (int)TypeOf<T>()).Select(item => (T)Definition.From(item)).ToList();
    }

    public T GetDefinition<T>(string name) where T : Definition
    {
        using Session session = Open();
        return (T)Definition.From(session.GetItem(name, TypeOf<T>()));
    }

    /// <summary>
    /// The feature classes in a feature dataset.
    /// </summary>
    public IReadOnlyList<Definition> GetRelatedDefinitions(Definition definition, DefinitionRelationshipType relationshipType)
    {
        using Session session = Open();
        return session.Items("WHERE Dataset = @p0 AND Type = @p1", definition.GetName(), (int)DatasetType.FeatureClass)
            .Select(Definition.From).ToList();
    }

    public T OpenDataset<T>(string name) where T : Dataset
    {
        using Session session = Open();
        DatasetType kind = typeof(T) == typeof(FeatureClass) ? DatasetType.FeatureClass
            : typeof(T) == typeof(FeatureDataset) ? DatasetType.FeatureDataset : DatasetType.Table;
        return (T)Dataset.From(this, session.GetItem(name, kind));
    }

    /// <summary>
    /// The action is just called, with no edit operation around it, so edits made before an
    /// exception stay; ArcGIS Pro runs them as one edit operation.
    /// </summary>
    public void ApplyEdits(Action action) => action();

    /// <summary>
    /// Runs SELECT SubFields FROM Tables [WHERE WhereClause]; result columns that name a field of
    /// those tables take its type.
    /// </summary>
    public RowCursor Evaluate(QueryDef queryDef, bool useRecyclingCursor)
    {
        using Session session = Open();
        List<ItemInfo> tables = queryDef.Tables.Split(',')
            .Select(t => session.FindItem(t.Trim().Split(' ')[0]))
            .Where(item => item != null).ToList();
        Table table = tables.Count > 0 ? (Table)Dataset.From(this, tables[0]) : null;
        string sql = $"SELECT {queryDef.SubFields} FROM {queryDef.Tables}";
        if (!string.IsNullOrWhiteSpace(queryDef.WhereClause))
        {
            sql += $" WHERE {queryDef.WhereClause}";
        }
        // useRecyclingCursor is ignored: every row is read into its own new Row before the cursor
        // is returned, unlike ArcGIS Pro, where a recycling cursor reuses one row object.
        List<Row> rows = new();
        try
        {
            using SqliteCommand command = session.Command(sql);
            using SqliteDataReader reader = command.ExecuteReader();
            List<Field> fields = null;
            List<ItemInfo> owners = new();
            while (reader.Read())
            {
                if (fields == null)
                {
                    fields = new();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        string name = reader.GetName(i);
                        ItemInfo owner = tables.FirstOrDefault(t => t.Fields.Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
                        Field field = owner?.Fields.First(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                        FieldType fieldType = field?.FieldType ?? (reader.GetFieldType(i) == typeof(long) ? FieldType.Integer
                            : reader.GetFieldType(i) == typeof(double) ? FieldType.Double : FieldType.String);
                        fields.Add(new Field(name, fieldType, field?.Length ?? 0));
                        owners.Add(owner);
                    }
                }
                object[] values = new object[reader.FieldCount];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = Session.FromStorage(fields[i].FieldType, reader.GetValue(i), owners[i]?.SpatialReference);
                }
                rows.Add(new Row(fields, values, table));
            }
        }
        catch (SqliteException e)
        {
            throw new GeodatabaseException($"query failed: {sql}", e);
        }
        return new RowCursor(rows);
    }

    /// <summary>
    /// Dispose does nothing here, since each call opens and closes its own Session; in ArcGIS Pro
    /// it releases the connection to the geodatabase.
    /// </summary>
    public void Dispose() { }
}

public static class DatabaseClient
{
    public static void ExecuteStatement(Geodatabase geodatabase, string statement)
    {
        using Session session = geodatabase.Open();
        try
        {
            session.Exec(statement);
        }
        catch (SqliteException e)
        {
            throw new GeodatabaseException($"statement failed: {statement}", e);
        }
        session.Commit();
    }
}
