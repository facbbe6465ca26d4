// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): one SQLite connection and transaction,
// and the schema kept beside the data (GDB_Items, GDB_Fields).
using ArcGIS.Core.Data.Exceptions;
using ArcGIS.Core.Geometry;
using Microsoft.Data.Sqlite;

namespace ArcGIS.Core.Data;

/// <summary>
/// A table, feature class or feature dataset as the schema records it.
/// </summary>
internal sealed class ItemInfo
{
    public string Name;
    public DatasetType Type;
    public string Dataset;
    public string ShapeField;
    public GeometryType ShapeType;
    public bool HasZ;
    public int Wkid;
    public bool SpatialIndex;
    public List<Field> Fields = new();

    public SpatialReference SpatialReference => SpatialReference.FromWkid(Wkid);
}

internal sealed class Session : IDisposable
{
    internal const string SchemaSql =
        "CREATE TABLE IF NOT EXISTS GDB_Items (Name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, Type INTEGER NOT NULL, " +
        "Dataset TEXT COLLATE NOCASE, ShapeField TEXT, ShapeType INTEGER, HasZ INTEGER, Wkid INTEGER, SpatialIndex INTEGER);" +
        "CREATE TABLE IF NOT EXISTS GDB_Fields (Item TEXT NOT NULL COLLATE NOCASE, Position INTEGER NOT NULL, " +
        "Name TEXT NOT NULL, Type INTEGER NOT NULL, Length INTEGER NOT NULL);";

    private readonly SqliteConnection connection;
    private readonly SqliteTransaction transaction;

    internal Session(string connectionString)
    {
        connection = new SqliteConnection(connectionString);
        connection.Open();
        transaction = connection.BeginTransaction(deferred: true);
    }

    internal static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

    internal SqliteCommand Command(string sql, params object[] args)
    {
        SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        for (int i = 0; i < args.Length; i++)
        {
            command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        }
        return command;
    }

    internal void Exec(string sql, params object[] args)
    {
        using SqliteCommand command = Command(sql, args);
        command.ExecuteNonQuery();
    }

    internal void Commit() => transaction.Commit();

    public void Dispose()
    {
        transaction.Dispose();
        connection.Dispose();
    }

    internal ItemInfo FindItem(string name)
    {
        return Items("WHERE Name = @p0", name).FirstOrDefault();
    }

    /// <summary>
    /// The item of that name and kind; throws when there is none.
    /// </summary>
    internal ItemInfo GetItem(string name, params DatasetType[] types)
    {
        ItemInfo item = FindItem(name);
        if (item == null || !types.Contains(item.Type))
        {
            throw new GeodatabaseException($"{string.Join(" or ", types)} {name} does not exist");
        }
        return item;
    }

    internal List<ItemInfo> Items(string where, params object[] args)
    {
        List<ItemInfo> items = new();
        using (SqliteCommand command = Command($"SELECT Name, Type, Dataset, ShapeField, ShapeType, HasZ, Wkid, SpatialIndex FROM GDB_Items {where} ORDER BY rowid", args))
        using (SqliteDataReader reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                items.Add(new ItemInfo
                {
                    Name = reader.GetString(0),
                    Type = (DatasetType)reader.GetInt32(1),
                    Dataset = reader.IsDBNull(2) ? null : reader.GetString(2),
                    ShapeField = reader.IsDBNull(3) ? null : reader.GetString(3),
                    ShapeType = reader.IsDBNull(4) ? GeometryType.Unknown : (GeometryType)reader.GetInt32(4),
                    HasZ = !reader.IsDBNull(5) && reader.GetBoolean(5),
                    Wkid = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                    SpatialIndex = !reader.IsDBNull(7) && reader.GetBoolean(7),
                });
            }
        }
        foreach (ItemInfo item in items)
        {
            using SqliteCommand command = Command("SELECT Name, Type, Length FROM GDB_Fields WHERE Item = @p0 ORDER BY Position", item.Name);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                item.Fields.Add(new Field(reader.GetString(0), (FieldType)reader.GetInt32(1), reader.GetInt32(2)));
            }
        }
        return items;
    }

    internal void WriteFields(string item, IEnumerable<Field> fields)
    {
        Exec("DELETE FROM GDB_Fields WHERE Item = @p0", item);
        int position = 0;
        foreach (Field field in fields)
        {
            Exec("INSERT INTO GDB_Fields (Item, Position, Name, Type, Length) VALUES (@p0, @p1, @p2, @p3, @p4)",
                item, position++, field.Name, (int)field.FieldType, field.Length);
        }
    }

    internal static string SqlType(FieldType type) => type switch
    {
        FieldType.OID => "INTEGER PRIMARY KEY AUTOINCREMENT",
        FieldType.SmallInteger or FieldType.Integer => "INTEGER",
        FieldType.Single or FieldType.Double => "REAL",
        _ => "TEXT"
    };

    /// <summary>
    /// A stored value as a row gives it: dates as DateTime, the shape as a Geometry.
    /// </summary>
    internal static object FromStorage(FieldType type, object value, SpatialReference spatialReference)
    {
        if (value == null || value is DBNull)
        {
            return null;
        }
        return type switch
        {
            FieldType.OID or FieldType.Integer => Convert.ToInt32(value),
            FieldType.SmallInteger => Convert.ToInt16(value),
            FieldType.Double => Convert.ToDouble(value),
            FieldType.Single => Convert.ToSingle(value),
            FieldType.Date => DateTime.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture),
            FieldType.Geometry => Geometry.Geometry.FromWkt((string)value, spatialReference),
            _ => value
        };
    }

    internal static object ToStorage(object value) => value switch
    {
        null => DBNull.Value,
        DateTime date => date.ToString("yyyy'-'MM'-'dd' 'HH':'mm':'ss", System.Globalization.CultureInfo.InvariantCulture),
        Geometry.Geometry geometry => geometry.ToWkt(),
        _ => value
    };
}
