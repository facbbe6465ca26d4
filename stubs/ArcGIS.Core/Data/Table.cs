// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): datasets, row buffers, cursors and rows.
using System.Globalization;
using ArcGIS.Core.Data.Exceptions;
using ArcGIS.Core.Geometry;
using Microsoft.Data.Sqlite;

namespace ArcGIS.Core.Data;

/// <summary>
/// Only three relations exist here; ArcGIS Pro's SpatialRelationship also has values such as
/// Touches, Within and Crosses.
/// </summary>
public enum SpatialRelationship { Undefined, Intersects, Contains }

public class QueryFilter
{
    public string WhereClause { get; set; } = "";
    /// <summary>
    /// SubFields is kept but never read here, so every search returns all fields; ArcGIS Pro
    /// returns only the listed ones.
    /// </summary>
    public string SubFields { get; set; } = "*";

    internal string Where => string.IsNullOrWhiteSpace(WhereClause) ? "" : $" WHERE {WhereClause}";
}

public sealed class SpatialQueryFilter : QueryFilter
{
    public Geometry.Geometry FilterGeometry { get; set; }
    public SpatialRelationship SpatialRelationship { get; set; }
}

public abstract class Dataset : IDisposable
{
    internal Dataset(Geodatabase geodatabase, ItemInfo info)
    {
        Geodatabase = geodatabase;
        Name = info.Name;
    }

    internal Geodatabase Geodatabase { get; }
    internal string Name { get; }

    public string GetName() => Name;

    internal static Dataset From(Geodatabase geodatabase, ItemInfo info) => info.Type switch
    {
        DatasetType.FeatureClass => new FeatureClass(geodatabase, info),
        DatasetType.FeatureDataset => new FeatureDataset(geodatabase, info),
        _ => new Table(geodatabase, info)
    };

    /// <summary>
    /// Dispose does nothing here, unlike ArcGIS Pro, where it releases the dataset's underlying
    /// resources.
    /// </summary>
    public void Dispose() { }
}

public sealed class FeatureDataset : Dataset
{
    internal FeatureDataset(Geodatabase geodatabase, ItemInfo info) : base(geodatabase, info) { }

    public FeatureDatasetDefinition GetDefinition() => Geodatabase.GetDefinition<FeatureDatasetDefinition>(Name);
}

public class Table : Dataset
{
    internal Table(Geodatabase geodatabase, ItemInfo info) : base(geodatabase, info) { }

    public TableDefinition GetDefinition()
    {
        using Session session = Geodatabase.Open();
        return (TableDefinition)Definition.From(session.GetItem(Name, DatasetType.Table, DatasetType.FeatureClass));
    }

    public RowBuffer CreateRowBuffer() => new(GetDefinition().GetFields());

    public InsertCursor CreateInsertCursor() => new(this);

    /// <summary>
    /// The rows that the where clause selects, in OID order; a spatial filter with a geometry keeps
    /// those whose shape intersects it, or lies inside it. The query runs at the first MoveNext.
    /// </summary>
    public RowCursor Search(QueryFilter queryFilter) => new(Deferred(() => Query(queryFilter)));

    private static IEnumerable<Row> Deferred(Func<List<Row>> query)
    {
        foreach (Row row in query())
        {
            yield return row;
        }
    }

    /// <summary>
    /// All matching rows are read, converted and filtered in memory in one go here, unlike ArcGIS
    /// Pro's cursors, which fetch rows as they are moved through.
    /// </summary>
    private List<Row> Query(QueryFilter queryFilter)
    {
        TableDefinition definition = GetDefinition();
        IReadOnlyList<Field> fields = definition.GetFields();
        SpatialReference spatialReference = definition.Info.SpatialReference;
        string columns = string.Join(", ", fields.Select(f => Session.Quote(f.Name)));
        string oid = fields.First(f => f.FieldType == FieldType.OID).Name;
        string sql = $"SELECT {columns} FROM {Session.Quote(Name)}{queryFilter?.Where} ORDER BY {Session.Quote(oid)}";
        var spatialFilter = queryFilter as SpatialQueryFilter;
        bool spatial = spatialFilter?.FilterGeometry != null && spatialFilter.SpatialRelationship != SpatialRelationship.Undefined
            && definition is FeatureClassDefinition;
        int shapeIndex = spatial ? fields.ToList().FindIndex(f => f.FieldType == FieldType.Geometry) : -1;

        List<Row> rows = new();
        using Session session = Geodatabase.Open();
        try
        {
            using SqliteCommand command = session.Command(sql);
            using SqliteDataReader reader = command.ExecuteReader();
            while (reader.Read())
            {
                object[] values = new object[fields.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    values[i] = Session.FromStorage(fields[i].FieldType, reader.GetValue(i), spatialReference);
                }
                if (spatial)
                {
                    var shape = (Geometry.Geometry)values[shapeIndex];
                    NetTopologySuite.Geometries.Geometry fence = spatialFilter.FilterGeometry.Shape;
                    bool keep = shape != null && (spatialFilter.SpatialRelationship == SpatialRelationship.Intersects
                        ? fence.Intersects(shape.Shape) : fence.Contains(shape.Shape));
                    if (!keep)
                    {
                        continue;
                    }
                }
                rows.Add(this is FeatureClass ? new Feature(fields, values, this) : new Row(fields, values, this));
            }
        }
        catch (SqliteException e)
        {
            throw new GeodatabaseException($"search failed: {sql}", e);
        }
        return rows;
    }

    /// <summary>
    /// Deletes the rows that the where clause selects; every row without one.
    /// </summary>
    public void DeleteRows(QueryFilter queryFilter)
    {
        using Session session = Geodatabase.Open();
        try
        {
            session.Exec($"DELETE FROM {Session.Quote(Name)}{queryFilter?.Where}");
        }
        catch (SqliteException e)
        {
            throw new GeodatabaseException($"delete failed on {Name}", e);
        }
        session.Commit();
    }
}

public sealed class FeatureClass : Table
{
    internal FeatureClass(Geodatabase geodatabase, ItemInfo info) : base(geodatabase, info) { }

    public new FeatureClassDefinition GetDefinition() => (FeatureClassDefinition)base.GetDefinition();

    /// <summary>
    /// The feature dataset that holds this class, or null.
    /// </summary>
    public FeatureDataset GetFeatureDataset()
    {
        string dataset = GetDefinition().Info.Dataset;
        return dataset == null ? null : Geodatabase.OpenDataset<FeatureDataset>(dataset);
    }
}

public sealed class RowBuffer
{
    private readonly IReadOnlyList<Field> fields;
    internal readonly object[] Values;

    internal RowBuffer(IReadOnlyList<Field> fields)
    {
        this.fields = fields;
        Values = new object[fields.Count];
    }

    public IReadOnlyList<Field> GetFields() => fields;

    public int FindField(string fieldName)
    {
        return fields.ToList().FindIndex(f => f.Name.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets or sets a field; setting converts the value the way a geodatabase does. A value that
    /// does not convert, or an unknown field, throws ArgumentException.
    /// </summary>
    public object this[string fieldName]
    {
        get => Values[IndexOf(fieldName)];
        set
        {
            int index = IndexOf(fieldName);
            Values[index] = Convert(fields[index], value);
        }
    }

    private int IndexOf(string fieldName)
    {
        int index = FindField(fieldName);
        if (index < 0)
        {
            throw new ArgumentException($"field {fieldName} does not exist");
        }
        return index;
    }

    private static object Convert(Field field, object value)
    {
        if (value == null)
        {
            return null;
        }
        bool integral = value is sbyte or byte or short or ushort or int or uint or long or ulong;
        try
        {
            switch (field.FieldType)
            {
                case FieldType.SmallInteger when integral:
                    return System.Convert.ToInt16(value);
                case FieldType.Integer when integral:
                    return System.Convert.ToInt32(value);
                case FieldType.Single when integral || value is float or double or decimal:
                    return System.Convert.ToSingle(value);
                case FieldType.Double when integral || value is float or double or decimal:
                    return System.Convert.ToDouble(value);
                case FieldType.Date when value is DateTime:
                    return value;
                case FieldType.Date when value is string text:
                    return DateTime.Parse(text, CultureInfo.InvariantCulture);
                case FieldType.Geometry when value is Geometry.Geometry:
                    return value;
                case FieldType.String or FieldType.GUID or FieldType.GlobalID or FieldType.XML when value is string:
                    return value;
            }
        }
        catch (Exception e) when (e is FormatException or OverflowException)
        {
            throw new ArgumentException($"value {value} does not fit field {field.Name}", e);
        }
        throw new ArgumentException($"value {value} does not fit field {field.Name} of type {field.FieldType}");
    }
}

public sealed class InsertCursor : IDisposable
{
    private readonly Table table;
    private readonly List<object[]> pending = new();

    internal InsertCursor(Table table) { this.table = table; }

    /// <summary>
    /// Insert returns nothing and writes nothing here, and rows wait in the list until Flush or
    /// Dispose; ArcGIS Pro's Insert returns the new row's object ID.
    /// </summary>
    public void Insert(RowBuffer rowBuffer) => pending.Add((object[])rowBuffer.Values.Clone());

    /// <summary>
    /// Writes all pending rows in one transaction.
    /// </summary>
    public void Flush()
    {
        if (pending.Count == 0)
        {
            return;
        }
        IReadOnlyList<Field> fields = table.GetDefinition().GetFields();
        List<int> columns = Enumerable.Range(0, fields.Count).Where(i => fields[i].IsEditable).ToList();
        string sql = $"INSERT INTO {Session.Quote(table.GetName())} ({string.Join(", ", columns.Select(i => Session.Quote(fields[i].Name)))}) " +
            $"VALUES ({string.Join(", ", columns.Select((_, n) => "@p" + n))})";
        using Session session = table.Geodatabase.Open();
        try
        {
            foreach (object[] row in pending)
            {
                session.Exec(sql, columns.Select(i => Session.ToStorage(row[i])).ToArray());
            }
        }
        catch (SqliteException e)
        {
            throw new GeodatabaseException($"insert into {table.GetName()} failed", e);
        }
        session.Commit();
        pending.Clear();
    }

    public void Dispose() => Flush();
}

public sealed class RowCursor : IDisposable
{
    private readonly IEnumerator<Row> rows;

    internal RowCursor(IEnumerable<Row> rows) { this.rows = rows.GetEnumerator(); }

    public bool MoveNext() => rows.MoveNext();

    public Row Current => rows.Current;

    public void Dispose() => rows.Dispose();
}

/// <summary>
/// Rows here are read-only and indexed by position only; ArcGIS Pro's Row also takes field names,
/// can be set and is saved with Store.
/// </summary>
public class Row : IDisposable
{
    private readonly IReadOnlyList<Field> fields;
    private readonly object[] values;
    private readonly Table table;

    internal Row(IReadOnlyList<Field> fields, object[] values, Table table)
    {
        this.fields = fields;
        this.values = values;
        this.table = table;
    }

    public IReadOnlyList<Field> GetFields() => fields;

    public object this[int index] => values[index];

    public Table GetTable() => table;

    public void Dispose() { }
}

/// <summary>
/// No GetShape here, unlike ArcGIS Pro's Feature, so the shape is read by its field position.
/// </summary>
public sealed class Feature : Row
{
    internal Feature(IReadOnlyList<Field> fields, object[] values, Table table) : base(fields, values, table) { }
}
