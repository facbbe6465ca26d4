// Stand-in for ArcGIS Pro's ArcGIS.Core (see README.md): schema changes, queued and built in one transaction.
using ArcGIS.Core.Data.Exceptions;

namespace ArcGIS.Core.Data.DDL;

public sealed class SchemaBuilder
{
    private readonly Geodatabase geodatabase;
    private readonly List<Action<Session>> operations = new();
    private readonly List<string> errorMessages = new();

    public SchemaBuilder(Geodatabase geodatabase) { this.geodatabase = geodatabase; }

    public IReadOnlyList<string> ErrorMessages => errorMessages;

    public static Geodatabase CreateGeodatabase(FileGeodatabaseConnectionPath path)
    {
        string folder = path.Path.LocalPath;
        Geodatabase.Create(Path.Combine(folder, Geodatabase.DataFileName), folder);
        return new Geodatabase(path);
    }

    public static Geodatabase CreateGeodatabase(MobileGeodatabaseConnectionPath path)
    {
        Geodatabase.Create(path.Path.LocalPath, null);
        return new Geodatabase(path);
    }

    public void Create(TableDescription description) => operations.Add(s => CreateClass(s, description, null));

    public FeatureDatasetToken Create(FeatureDatasetDescription description)
    {
        operations.Add(s =>
        {
            Exists(s, description.Name);
            s.Exec("INSERT INTO GDB_Items (Name, Type, Wkid) VALUES (@p0, @p1, @p2)",
                description.Name, (int)DatasetType.FeatureDataset, description.SpatialReference?.Wkid ?? 0);
        });
        return new FeatureDatasetToken(description.Name);
    }

    public void Create(FeatureDatasetDescription featureDatasetDescription, FeatureClassDescription featureClassDescription)
    {
        operations.Add(s => CreateClass(s, featureClassDescription, s.GetItem(featureDatasetDescription.Name, DatasetType.FeatureDataset).Name));
    }

    /// <summary>
    /// This only sets the SpatialIndex flag in GDB_Items and builds no index structure, unlike
    /// ArcGIS Pro, which builds a spatial index on the shape field.
    /// </summary>
    public void Create(SpatialIndexDescription description) => operations.Add(s => SetSpatialIndex(s, description.Name, true));

    /// <summary>
    /// The class keeps its rows, OID and shape, and gets exactly the description's other fields.
    /// </summary>
    public void Modify(TableDescription description)
    {
        operations.Add(s =>
        {
            ItemInfo item = s.GetItem(description.Name, DatasetType.Table, DatasetType.FeatureClass);
            List<FieldDescription> wanted = description.FieldDescriptions
                .Where(d => d.FieldType != FieldType.OID && !d.Name.Equals(item.ShapeField, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (Field field in item.Fields.Where(f => f.FieldType is not (FieldType.OID or FieldType.Geometry)))
            {
                if (!wanted.Any(d => d.Name.Equals(field.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    s.Exec($"ALTER TABLE {Session.Quote(item.Name)} DROP COLUMN {Session.Quote(field.Name)}");
                }
            }
            foreach (FieldDescription d in wanted.Where(d => !item.Fields.Any(f => f.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase))))
            {
                s.Exec($"ALTER TABLE {Session.Quote(item.Name)} ADD COLUMN {Session.Quote(d.Name)} {Session.SqlType(d.FieldType)}");
            }
            List<Field> fields = item.Fields.Where(f => f.FieldType == FieldType.OID).ToList();
            fields.AddRange(wanted.Select(d => new Field(d.Name, d.FieldType, d.Length)));
            fields.AddRange(item.Fields.Where(f => f.FieldType == FieldType.Geometry));
            s.WriteFields(item.Name, fields);
        });
    }

    public void Delete(Description description)
    {
        operations.Add(s =>
        {
            switch (description)
            {
                case SpatialIndexDescription:
                    SetSpatialIndex(s, description.Name, false);
                    break;
                case FeatureDatasetDescription:
                    s.GetItem(description.Name, DatasetType.FeatureDataset);
                    if (s.Items("WHERE Dataset = @p0", description.Name).Count > 0)
                    {
                        throw new GeodatabaseException($"feature dataset {description.Name} is not empty");
                    }
                    s.Exec("DELETE FROM GDB_Items WHERE Name = @p0", description.Name);
                    break;
                default:
                    ItemInfo item = s.GetItem(description.Name, DatasetType.Table, DatasetType.FeatureClass);
                    s.Exec($"DROP TABLE {Session.Quote(item.Name)}");
                    s.Exec("DELETE FROM GDB_Fields WHERE Item = @p0", item.Name);
                    s.Exec("DELETE FROM GDB_Items WHERE Name = @p0", item.Name);
                    break;
            }
        });
    }

    /// <summary>
    /// Runs the queue in order in one transaction and empties it; on the first failure the
    /// geodatabase stays as it was, and its message is in ErrorMessages.
    /// </summary>
    public bool Build()
    {
        errorMessages.Clear();
        List<Action<Session>> queue = new(operations);
        operations.Clear();
        using Session session = geodatabase.Open();
        foreach (Action<Session> operation in queue)
        {
            try
            {
                operation(session);
            }
            catch (Exception e)
            {
                errorMessages.Add(e.Message);
                return false;
            }
        }
        session.Commit();
        return true;
    }

    private static void Exists(Session session, string name)
    {
        if (session.FindItem(name) != null)
        {
            throw new GeodatabaseException($"{name} already exists");
        }
    }

    private static void CreateClass(Session session, TableDescription description, string dataset)
    {
        Exists(session, description.Name);
        List<Field> fields = description.FieldDescriptions.Select(d => new Field(d.Name, d.FieldType, d.Length)).ToList();
        if (!fields.Any(f => f.FieldType == FieldType.OID))
        {
            fields.Insert(0, new Field("OBJECTID", FieldType.OID, 0));
        }
        ShapeDescription shape = (description as FeatureClassDescription)?.ShapeDescription;
        if (shape != null)
        {
            fields.Add(new Field(shape.Name, FieldType.Geometry, 0));
        }
        session.Exec($"CREATE TABLE {Session.Quote(description.Name)} ({string.Join(", ", fields.Select(f => $"{Session.Quote(f.Name)} {Session.SqlType(f.FieldType)}"))})");
        // ShapeDescription.HasM is never stored, so every feature class here is created without M
        // values, unlike ArcGIS Pro, which makes the class M-aware when HasM is set.
        session.Exec("INSERT INTO GDB_Items (Name, Type, Dataset, ShapeField, ShapeType, HasZ, Wkid, SpatialIndex) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
            description.Name, (int)(shape == null ? DatasetType.Table : DatasetType.FeatureClass), dataset,
            shape?.Name, (int?)shape?.GeometryType, shape?.HasZ, shape?.SpatialReference?.Wkid ?? 0, shape != null);
        session.WriteFields(description.Name, fields);
    }

    private static void SetSpatialIndex(Session session, string name, bool on)
    {
        ItemInfo item = session.GetItem(name, DatasetType.FeatureClass);
        if (item.SpatialIndex == on)
        {
            throw new GeodatabaseException(on ? $"{name} already has a spatial index" : $"{name} has no spatial index");
        }
        session.Exec("UPDATE GDB_Items SET SpatialIndex = @p0 WHERE Name = @p1", on, item.Name);
    }
}
