/*
 * Keeps a static registry of up to 20 open file or enterprise geodatabases and sends each schema,
 * write and read call to the record selected as CurrentGeodatabase. SetInputOutputParams must come
 * before Open, which reads the parameter dictionaries to set the spatial reference, commit
 * interval and geometry options, then calls ReadModel to cache each table and feature class under
 * the lowercase short name from GetFeatureTableClassName. The schema calls run through the
 * record's SchemaBuilder and then update those caches and the Model lists. Writes go through one
 * buffered insert cursor per class, flushed by WriteObjectFlush once CommitInterval rows are
 * pending and also by Commit or Close. Reads use one shared cursor in ReadObject, or indexed SQL
 * cursors from OpenCursor and FetchRow.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Geometry;
using arcgispro_dotnet.Class;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;

namespace arcgispro_dotnet
{
  public class Interface_Geodatabase
  {
    /// <summary>
    /// This is the cap on open geodatabases. Open compares it with Geodatabases.Count, which still
    /// counts slots emptied by Close, so a closed slot keeps using up the cap until Terminate
    /// clears the list.
    /// </summary>
    private static int GeodatabasesMaxSize = 20;
    /// <summary>
    /// A record's index in this list is its id for GetGDBId and SetGDBId. Close sets the slot to
    /// null instead of removing it, so the other ids keep pointing at the same records.
    /// </summary>
    private static List<GeodatabaseRecord> Geodatabases = new List<GeodatabaseRecord>();
    /// <summary>
    /// Every other public method works on this record. It is null before the first Open and after
    /// Close or Terminate, and in that case most methods return early with a failure value.
    /// </summary>
    public static GeodatabaseRecord CurrentGeodatabase = null;

    /// <summary>
    /// SetInputOutputParams replaces both dictionaries and Open reads them, so they must be set
    /// before Open for READ_M, SRID, COMMIT_INTERVAL and the other options to apply. Each value
    /// that is read is cast to string.
    /// </summary>
    public static Dictionary<string, object> InputParam = new Dictionary<string, object>();
    public static Dictionary<string, object> OutputParam = new Dictionary<string, object>();

    /// <summary>
    /// Only SetInputOutputParams switches this on. It controls the progress and detail messages
    /// printed by Open and ReadModel.
    /// </summary>
    public static bool DEBUG_ENABLED = false;

    /// <summary>
    /// Releases every open record and empties the registry, so afterwards ids start again at 0 and
    /// the cap counts from zero.
    /// </summary>
    public static void Terminate()
    {
      foreach (GeodatabaseRecord gdbr in Geodatabases)
      {
        // Slots emptied by Close are null and are skipped here. Pending rows are flushed before
        // the geodatabase is released.
        if (gdbr == null || gdbr.Geodatabase == null) { continue; }
        foreach (var dict_entry in gdbr.InsertRowCursor)
        {
          dict_entry.Value.InsertRowCursor.Flush();
          dict_entry.Value.InsertRowCursor.Dispose();
        }
        if (gdbr.ReadRowCursor != null) gdbr.ReadRowCursor.Dispose();
        if (gdbr.CurrentRow != null) gdbr.CurrentRow.Dispose();
        gdbr.Geodatabase.Dispose();
        // These are the SQL cursors from OpenCursor. Slots closed by CloseCursor are already null.
        foreach (RowCursor rowc in gdbr.CursorRows)
        {
          if (rowc != null) rowc.Dispose();
        }
        gdbr.CursorRows.Clear();
      }
      Geodatabases.Clear();
      CurrentGeodatabase = null;
    }

    /// <summary>
    /// Opens a file geodatabase, creating it when absent, or an enterprise geodatabase from a
    /// comma-separated connection text. The result becomes current, the parameter options are
    /// applied and its model is cached. On any failure it prints a message and returns false.
    /// </summary>
    public static bool Open(string gdb)
    {
      bool success = false;

      // Example: with 20 slots in the list, even if some were emptied by Close, Count + 1 is 21
      // and the open is refused.
      if ((Geodatabases.Count + 1) > GeodatabasesMaxSize)
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C($"can not open more than {GeodatabasesMaxSize} geodatabases");
        return success;
      }

      string gdb_name = Path.GetFileNameWithoutExtension(gdb);
      string gdb_type = Path.GetExtension(gdb);

      // The parts are read as instance, database, schema, user, password and version. For example,
      // "host,db,gis,editor,pw," has an empty sixth part, which becomes dbo.DEFAULT; with only
      // five parts the version stays empty. A file path without commas lands whole in
      // gdb_instance, and the file branch does not use that value.
      List<string> gdb_cparams = gdb.Split(new[] { ',' }).ToList();
      string gdb_instance = "";
      string gdb_database = "";
      string gdb_schema = "";
      string gdb_user = "";
      string gdb_password = "";
      string gdb_version = "";
      if (gdb_cparams.Count > 0) { gdb_instance = gdb_cparams[0]; }
      if (gdb_cparams.Count > 1) { gdb_database = gdb_cparams[1]; }
      if (gdb_cparams.Count > 2) { gdb_schema = gdb_cparams[2]; }
      if (gdb_cparams.Count > 3) { gdb_user = gdb_cparams[3]; }
      if (gdb_cparams.Count > 4) { gdb_password = gdb_cparams[4]; }
      if (gdb_cparams.Count > 5) { gdb_version = gdb_cparams[5]; 
        if (String.IsNullOrWhiteSpace(gdb_version))
        {
          gdb_version = "dbo.DEFAULT";
        }
      }

      string gdb_filename = "";

      // The extension, compared in any case, picks the branch. .mdb and .geodatabase are refused
      // and .gdb is a file geodatabase. Anything else is taken as an enterprise connection, but
      // only when a user part is present.
      if (String.Equals(gdb_type, ".mdb", StringComparison.CurrentCultureIgnoreCase))
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C("Personal Filegeodatabase is not supported in ArcGIS Pro (*.mdb)");
        return success;
      }
      else if (String.Equals(gdb_type, ".geodatabase", StringComparison.CurrentCultureIgnoreCase))
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C("Mobile Geodatabase is not supported in ArcGIS Pro 2.x (*.geodatabase)");
        return success;
      }
      else if (String.Equals(gdb_type, ".gdb", StringComparison.CurrentCultureIgnoreCase))
      {
        // Only the fact that this value is non-empty matters below: it selects the file branch.
        gdb_filename = gdb_name + '.' + gdb_type;
      }
      else
      {
        if (String.IsNullOrWhiteSpace(gdb_user))
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C($"unknown geodatabase type: {gdb}");
          return success;
        }
      }

      if (gdb_filename.Length > 0)
      {
        if (String.Equals(gdb_type, ".gdb", StringComparison.CurrentCultureIgnoreCase))
        {

          // An empty directory with the .gdb name is removed, so the existence test below treats
          // the path as new and creates a geodatabase there. A non-empty directory is opened as it
          // is.
          if (System.IO.Directory.Exists(gdb))
          {
            if (System.IO.Directory.GetFiles(gdb).Length == 0 && System.IO.Directory.GetDirectories(gdb).Length == 0)
            {
              System.IO.Directory.Delete(gdb);
            }
          }

          if (!System.IO.Directory.Exists(gdb))
          {
            Geodatabase created = null;
            try
            {
              // Any exception here, including one from building the Uri, is reported as a failure
              // to create the geodatabase.
              created = SchemaBuilder.CreateGeodatabase(new FileGeodatabaseConnectionPath(new Uri(gdb)));
            }
            catch
            {
              Arcgis.C_MSG_DISPLAY_ERROR_C($"{gdb} can not be created");
              return success;
            }
            finally
            {
              // The handle from creation is released in every case, including the early return in
              // the catch, and the geodatabase is opened again below.
              if (created != null) created.Dispose();
            }
          }
        }

        if (String.Equals(gdb_type, ".gdb", StringComparison.CurrentCultureIgnoreCase))
        {
          try
          {
            GeodatabaseRecord gdbr = new GeodatabaseRecord();
            // The record is appended and becomes current. Slots nulled by Close are not reused, so
            // the new id is always the last index.
            gdbr.Geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdb)));
            Geodatabases.Add(gdbr);
            CurrentGeodatabase = gdbr;
            success = true;
          }
          catch (Exception ex)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C($"{gdb} can not be opened");
            Arcgis.C_MSG_DISPLAY_ERROR_C(ex.Message);
            if (ex.InnerException != null) Arcgis.C_MSG_DISPLAY_ERROR_C(ex.InnerException.Message);
            return success;
          }
        }
        else
        {
          try
          {
            GeodatabaseRecord gdbr = new GeodatabaseRecord();
            gdbr.Geodatabase = new Geodatabase(new MobileGeodatabaseConnectionPath(new Uri(gdb)));
            Geodatabases.Add(gdbr);
            CurrentGeodatabase = gdbr;
            success = true;
          }
          catch (Exception ex)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C($"{gdb} can not be opened");
            Arcgis.C_MSG_DISPLAY_ERROR_C(ex.Message);
            if (ex.InnerException != null) Arcgis.C_MSG_DISPLAY_ERROR_C(ex.InnerException.Message);
            return success;
          }
        }
      }
      else
      {
        bool ok = false;

        // Example: instance "host" and database "db" give "host/db", and with either part blank
        // only the other is used. The connection's Database property receives the third part, the
        // schema.
        string gdb_instance_name = gdb_instance + "/" + gdb_database;
        if (String.IsNullOrWhiteSpace(gdb_instance))
        {
          gdb_instance_name = gdb_database;
        }
        else if (String.IsNullOrWhiteSpace(gdb_database))
        {
          gdb_instance_name = gdb_instance;
        }

        // The database types are tried in the order PostgreSQL, SQL Server, Oracle with the same
        // settings. The first one whose Geodatabase constructor does not throw becomes current.
        // Exceptions are discarded, so only the final message reports a failure.
        DatabaseConnectionProperties gdbconnector = new ArcGIS.Core.Data.DatabaseConnectionProperties(EnterpriseDatabaseType.PostgreSQL)
        {
          AuthenticationMode = ArcGIS.Core.Data.AuthenticationMode.DBMS,
          Instance = gdb_instance_name,
          Database = gdb_schema,
          User = gdb_user,
          Password = gdb_password,
          Version = gdb_version
        };
        try
        {
          GeodatabaseRecord gdbr = new GeodatabaseRecord();
          gdbr.GeodatabaseConnector = gdbconnector;
          gdbr.Geodatabase = new Geodatabase(gdbconnector);
          Geodatabases.Add(gdbr);
          CurrentGeodatabase = gdbr;
          ok = true;
          success = true;
        }
        catch
        {
        }

        if (!ok)
        {
          gdbconnector = new ArcGIS.Core.Data.DatabaseConnectionProperties(EnterpriseDatabaseType.SQLServer)
          {
            AuthenticationMode = ArcGIS.Core.Data.AuthenticationMode.DBMS,
            Instance = gdb_instance_name,
            Database = gdb_schema,
            User = gdb_user,
            Password = gdb_password,
            Version = gdb_version
          };

          try
          {
            GeodatabaseRecord gdbr = new GeodatabaseRecord();
            gdbr.GeodatabaseConnector = gdbconnector;
            gdbr.Geodatabase = new Geodatabase(gdbconnector);
            Geodatabases.Add(gdbr);
            CurrentGeodatabase = gdbr;
            ok = true;
            success = true;
          }
          catch
          {
          }
        }

        if (!ok)
        {
          gdbconnector = new ArcGIS.Core.Data.DatabaseConnectionProperties(EnterpriseDatabaseType.Oracle)
          {
            AuthenticationMode = ArcGIS.Core.Data.AuthenticationMode.DBMS,
            Instance = gdb_instance_name,
            Database = gdb_schema,
            User = gdb_user,
            Password = gdb_password,
            Version = gdb_version
          };
          try
          {
            GeodatabaseRecord gdbr = new GeodatabaseRecord();
            gdbr.GeodatabaseConnector = gdbconnector;
            gdbr.Geodatabase = new Geodatabase(gdbconnector);
            Geodatabases.Add(gdbr);
            CurrentGeodatabase = gdbr;
            ok = true;
            success = true;
          }
          catch
          {
          }
        }

        if (!ok)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C($"{gdb} can not be opened");
          return success;
        }
      }

      if (success)
      {
        if (DEBUG_ENABLED)
        {
          Arcgis.C_MSG_DISPLAY_C("start SpatialReferenceBuilder");
        }

        // Every record first gets a spatial reference built from factory code -1, with a domain of
        // 0 to 1,000,000 in x, y and z and a false origin of 0. A valid SRID option below replaces
        // it, and CreateFields uses whichever one is set.
        using (SpatialReferenceBuilder spatialReferenceBuilder = new SpatialReferenceBuilder(-1))
        {
          spatialReferenceBuilder.Domain = EnvelopeBuilderEx.CreateEnvelope(new Coordinate3D(0, 0, 0), new Coordinate3D(1000000, 1000000, 1000000), null);
          spatialReferenceBuilder.FalseX = 0;
          spatialReferenceBuilder.FalseY = 0;
          CurrentGeodatabase.SpatialReference = spatialReferenceBuilder.ToSpatialReference();
        }

        // Each ON/OFF option here and below is set only when its value is ON, in any case. Any
        // other value leaves the default false.
        if (InputParam.ContainsKey("READ_M"))
        {
          if(((string)InputParam["READ_M"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
          {
            CurrentGeodatabase.Read_m = true;
          }
        }

        if (OutputParam.ContainsKey("SRID"))
        {
          string srid_local = (string)OutputParam["SRID"];

          string srid_printable = srid_local;

          // Spaces and underscores are removed before matching, so "CH1903+ LV95" and
          // "CH1903+_LV95" both become CH1903+LV95. Names match in any case.
          srid_local = srid_local.Replace(" ", "");
          srid_local = srid_local.Replace("_", "");

          int srid_value = -1;
          if (srid_local.Equals("CH1903", StringComparison.InvariantCultureIgnoreCase))
          {
            srid_value = 21781;
          }
          else if (srid_local.Equals("CH1903LV03", StringComparison.InvariantCultureIgnoreCase))
          {
            srid_value = 21781;
          }
          else if (srid_local.Equals("CH1903+", StringComparison.InvariantCultureIgnoreCase))
          {
            srid_value = 2056;
          }
          else if (srid_local.Equals("CH1903+LV95", StringComparison.InvariantCultureIgnoreCase))
          {
            srid_value = 2056;
          }
          else if (srid_local.Equals("WGS1984", StringComparison.InvariantCultureIgnoreCase))
          {
            srid_value = 4326;
          }
          else if (srid_local.Equals("WGS1984WebMercatorAuxiliarySphere", StringComparison.InvariantCultureIgnoreCase))
          {
            srid_value = 3785;
          }
          else if (srid_local.StartsWith("EPSG:", StringComparison.InvariantCultureIgnoreCase))
          {            
              // This takes the digits after the five-character prefix, so EPSG:2056 gives 2056. If
              // they do not parse, TryParse leaves 0, which still passes the > -1 test below, so a
              // build with code 0 is attempted.
              int.TryParse(srid_local.Substring(5), out srid_value);
          }

          // A name that matched nothing leaves -1; the spatial reference set above is kept and
          // nothing is printed.
          if (srid_value > -1)
          {
            try
            {
              // If the builder throws for this code, the catch reports the code as unknown and the
              // earlier spatial reference stays in place.
              SpatialReferenceBuilder spatialReferenceBuilder = new SpatialReferenceBuilder(srid_value);
              CurrentGeodatabase.SpatialReference = spatialReferenceBuilder.ToSpatialReference();
                spatialReferenceBuilder.Dispose();
              Arcgis.C_MSG_DISPLAY_C($"\nSRID={srid_printable} set to ESRI Spatial Reference System: {CurrentGeodatabase.SpatialReference.Name} {srid_value}\n\n");
            }
            catch
            {
              Arcgis.C_MSG_DISPLAY_C("\n");
              Arcgis.C_MSG_DISPLAY_ERROR_C($"SRID={srid_printable} unknown ESRI Spatial Reference System");
            }
          }
          if (DEBUG_ENABLED)
          {
            Arcgis.C_MSG_DISPLAY_C("end SpatialReferenceBuilder");
          }
        }

        if (DEBUG_ENABLED)
        {
          Arcgis.C_MSG_DISPLAY_C("start OutputParams");
        }

        if (OutputParam.ContainsKey("SPATIAL_GEOM_CLEAN"))
        {
          if (((string)OutputParam["SPATIAL_GEOM_CLEAN"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
          {
            CurrentGeodatabase.Geomclean = true;
          }
        }

        // Example: "0.5" gives 0.5. A missing value, an unparsable one (TryParse leaves 0), or a
        // negative one ends as -1.
        double spatial_geom_clean_tolerance = -1;
        if (OutputParam.ContainsKey("SPATIAL_GEOM_CLEAN_TOLERANCE"))
        {
          double.TryParse((string)OutputParam["SPATIAL_GEOM_CLEAN_TOLERANCE"], out spatial_geom_clean_tolerance);
        }
        if (spatial_geom_clean_tolerance <= 0)
        {
          spatial_geom_clean_tolerance = -1;
        }
        CurrentGeodatabase.Geomcleantol = spatial_geom_clean_tolerance;

        if (OutputParam.ContainsKey("SPATIAL_GEOM_NULL"))
        {
          if (((string)OutputParam["SPATIAL_GEOM_NULL"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
          {
            CurrentGeodatabase.Geomnull = true;
          }
        }

        // Example: "1000" gives 1000. "abc" leaves 0 after TryParse and "-5" is negative, so both
        // fall back to 250.
        int commit_interval = 250;
        if (OutputParam.ContainsKey("COMMIT_INTERVAL"))
        {
          int.TryParse((string)OutputParam["COMMIT_INTERVAL"], out commit_interval);
        }
        if (commit_interval <= 0)
        {
          commit_interval = 250;
        }
        CurrentGeodatabase.CommitInterval = commit_interval;

        if (OutputParam.ContainsKey("COMPRESS"))
        {
          if (((string)OutputParam["COMPRESS"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
          {
            CurrentGeodatabase.Compress = true;
          }
        }

        if (OutputParam.ContainsKey("SPATIAL_INDEX_DELETE"))
        {
          if (((string)OutputParam["SPATIAL_INDEX_DELETE"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
          {
            CurrentGeodatabase.Spatial_index_delete = true;
          }
        }

        if (DEBUG_ENABLED)
        {
          Arcgis.C_MSG_DISPLAY_C("end OutputParams");
        }

      }

      // ReadModel fills the table and feature caches for the new record. Every later lookup by
      // name depends on them, and the schema methods cast its Model lists.
      if (success)
      {
        if (DEBUG_ENABLED)
        {
          Arcgis.C_MSG_DISPLAY_C("start ReadModel");
        }
        ReadModel();
        if (DEBUG_ENABLED)
        {
          Arcgis.C_MSG_DISPLAY_C("end ReadModel");
        }
      }

      return success;
    }

    /// <summary>
    /// Maps the current geodatabase's type to FILE (file system or local database) or SDE (remote
    /// database). Returns null when nothing is current or the type is neither.
    /// </summary>
    public static string GetGdbType()
    {
      string gdbType = null;
      if (CurrentGeodatabase == null)
      {
        return gdbType;
      }
      if (CurrentGeodatabase.Geodatabase.GetGeodatabaseType() == GeodatabaseType.FileSystem || CurrentGeodatabase.Geodatabase.GetGeodatabaseType() == GeodatabaseType.LocalDatabase)
      {
        return "FILE";
      }
      if (CurrentGeodatabase.Geodatabase.GetGeodatabaseType() == GeodatabaseType.RemoteDatabase)
      {
        return "SDE";
      }
      return gdbType;
    }

    /// <summary>
    /// Compares each slot with CurrentGeodatabase by reference and returns the first matching
    /// index, or -1 if no slot matches.
    /// </summary>
    public static int GetGDBId()
    {
      for (int i = 0; i < Geodatabases.Count; i++)
      {
        if (Geodatabases.ElementAt(i) == CurrentGeodatabase)
        {
          return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// Selects a record opened earlier by its id. It fails, leaving the current record unchanged,
    /// for a negative id, an id beyond the cap or the list, or a slot emptied by Close.
    /// </summary>
    public static bool SetGDBId(int gdbid)
    {
      if (gdbid < 0 || gdbid >= GeodatabasesMaxSize || gdbid >= Geodatabases.Count)
      {
        return false;
      }
      GeodatabaseRecord geodatabase = Geodatabases.ElementAt(gdbid);
      if (geodatabase == null)
      {
        return false;
      }
      CurrentGeodatabase = geodatabase;
      return true;
    }

    /// <summary>
    /// Stores the polygon that ReadObject uses as a spatial filter for feature classes; null turns
    /// the filter off. It takes effect only when ReadObject creates a new cursor.
    /// </summary>
    public static void SetFence(Polygon fence)
    {
      if (CurrentGeodatabase == null)
      {
        return;
      }
      CurrentGeodatabase.Fence = fence;
    }

    /// <summary>
    /// OVERLAP maps to Intersects and INSIDE to Contains, in any case. Any other text leaves
    /// Undefined, replacing the record's default of Intersects.
    /// </summary>
    public static void SetFenceMode(string mode)
    {
      if (CurrentGeodatabase == null)
      {
        return;
      }
      CurrentGeodatabase.FenceMode = SpatialRelationship.Undefined;
      if (String.Equals("OVERLAP", mode, StringComparison.CurrentCultureIgnoreCase))
      {
        CurrentGeodatabase.FenceMode = SpatialRelationship.Intersects;
      }
      else if (String.Equals("INSIDE", mode, StringComparison.CurrentCultureIgnoreCase))
      {
        CurrentGeodatabase.FenceMode = SpatialRelationship.Contains;
      }
    }

    public static void SetReadObjects(string objects)
    {
      if (CurrentGeodatabase == null)
      {
        return;
      }
      CurrentGeodatabase.FeatureReadObjects = objects;
    }

    /// <summary>
    /// Flushes the pending rows, releases the current geodatabase's handle and cursors, nulls its
    /// list slot and resets CurrentGeodatabase.
    /// </summary>
    public static void Close()
    {
      if (CurrentGeodatabase == null)
      {
        return;
      }

      WriteObjectFlush(true);

      // pending edits
      CurrentGeodatabase.Geodatabase.ApplyEdits(() => {
      });

      // compress workspace
      if (CurrentGeodatabase.Compress)
      {
        // Compress only prints that it is not supported and returns false, so this flag has no
        // further effect here.
        Compress();
      }

      // dispose geodatabase
      if (CurrentGeodatabase.Geodatabase != null) CurrentGeodatabase.Geodatabase.Dispose();

      // close all RowCursor
      foreach (RowCursor rowc in CurrentGeodatabase.CursorRows)
      {
        if (rowc != null) rowc.Dispose();
      }
      CurrentGeodatabase.CursorRows.Clear();


      // close all InsertRowCursor
      if (CurrentGeodatabase.InsertRowCursor != null)
      {
        foreach (var dict_entry in CurrentGeodatabase.InsertRowCursor)
        {
          dict_entry.Value.InsertRowCursor.Dispose();
        }
      }

      if (CurrentGeodatabase.ReadRowCursor != null)
      {
        CurrentGeodatabase.ReadRowCursor.Dispose();
      }

      if(CurrentGeodatabase.CurrentRow != null)
      {
        CurrentGeodatabase.CurrentRow.Dispose();
      }

      // The slot is nulled rather than removed, so ids held for other open records keep their
      // meaning. Open appends new records, so this slot stays empty until Terminate.
      int removeid = -1;
      for (int i = 0; i < Geodatabases.Count; i++)
      {
        if (Geodatabases[i] == CurrentGeodatabase)
        {
          removeid = i;
          break;
        }
      }

      if(removeid > -1)
      {
        Geodatabases[removeid] = null;
      }
      CurrentGeodatabase = null;

    }

    /// <summary>
    /// Builds a Hashtable once per record with PATH, TableDefinition (a
    /// List&lt;TableDefinition&gt;) and FeatureClassDefinition (a
    /// List&lt;FeatureDefinitionRecord&gt;), and fills the Tables and Features caches. Later calls
    /// return the cached Model, and only the schema methods here keep it in step.
    /// </summary>
    public static Hashtable ReadModel()
    {
      if (CurrentGeodatabase == null)
      {
        return new Hashtable();
      }
      if (CurrentGeodatabase.Model != null)
      {
        return CurrentGeodatabase.Model;
      }

      CurrentGeodatabase.Model = new Hashtable();
      Geodatabase gdb = CurrentGeodatabase.Geodatabase;

      CurrentGeodatabase.Model.Add("PATH", gdb.GetPath().ToString());

      IReadOnlyList<TableDefinition> tableDefinitions = gdb.GetDefinitions<TableDefinition>();
      IReadOnlyList<FeatureClassDefinition> featureClassDefinitions = gdb.GetDefinitions<FeatureClassDefinition>();
      List<TableDefinition> tableDefinitionsList = new List<TableDefinition>();
      List<FeatureDefinitionRecord> featureDefinitionsList = new List<FeatureDefinitionRecord>();

      if (DEBUG_ENABLED)
      {
        Arcgis.C_MSG_DISPLAY_C($"start tableDefinitions");
      }
      foreach (TableDefinition tableDefinition in tableDefinitions)
      {
        try
        {
          // Datasets are opened by their lowercased name and stored under the lowercase short
          // name, so OWNER.Roads is opened as owner.roads and stored as roads.
          Table table = gdb.OpenDataset<Table>(tableDefinition.GetName().ToLowerInvariant());
          table.GetDefinition().GetFields();
          // Dictionary.Add throws on a key that is already present, and the catch then skips that
          // dataset. So when two datasets share a short name, only the first one listed is cached.
          // Any other failure skips the dataset the same way, with a message only in debug mode.
          CurrentGeodatabase.Tables.Add(GetFeatureTableClassName(table.GetName()), table);
          tableDefinitionsList.Add(table.GetDefinition());
        }
        catch (Exception ex)
        {
          if (DEBUG_ENABLED)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C($"could not get fields for tableDefinition: " + tableDefinition.GetName());
            Arcgis.C_MSG_DISPLAY_ERROR_C(ex.ToString());
          }
        }
      }
      if (DEBUG_ENABLED)
      {
        Arcgis.C_MSG_DISPLAY_C($"end tableDefinitions");
      }

      if (DEBUG_ENABLED)
      {
        Arcgis.C_MSG_DISPLAY_C($"start featureDefinitions");
      }
      foreach (FeatureClassDefinition featureClassDefinition in featureClassDefinitions)
      {
        try
        {
          string datasetName = "";
          FeatureClass featureClass = gdb.OpenDataset<FeatureClass>(featureClassDefinition.GetName().ToLowerInvariant());

          try
          {
            // If the feature dataset cannot be read, the name only stays empty; the feature class
            // is still cached.
            using (FeatureDataset featureDataset = featureClass.GetFeatureDataset())
            {
              if (featureDataset != null)
              {
                datasetName = featureDataset.GetName();
              }
            }
          }
          catch (Exception ex)
          {
            if (DEBUG_ENABLED)
            {
              Arcgis.C_MSG_DISPLAY_ERROR_C($"could not featureDataset for feature: " + featureClassDefinition.GetName());
              Arcgis.C_MSG_DISPLAY_ERROR_C(ex.ToString());
            }
          }

          featureClass.GetDefinition().GetFields();
          FeatureDefinitionRecord fdr = new FeatureDefinitionRecord();
          fdr.FeatureClassDefinition = featureClass.GetDefinition();
          fdr.DatasetName = datasetName;
          // The duplicate rule is the same as for tables: a second class with the same short name
          // throws here and is skipped.
          CurrentGeodatabase.Features.Add(GetFeatureTableClassName(featureClass.GetName()), featureClass);
          featureDefinitionsList.Add(fdr);
        }
        catch (Exception ex)
        {
          if (DEBUG_ENABLED)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C($"could not get fields for featureClassDefinition: " + featureClassDefinition.GetName());
            Arcgis.C_MSG_DISPLAY_ERROR_C(ex.ToString());
          }
        }
      }
      if (DEBUG_ENABLED)
      {
        Arcgis.C_MSG_DISPLAY_C($"end featureDefinitions");
      }

      CurrentGeodatabase.Model.Add("TableDefinition", tableDefinitionsList);
      CurrentGeodatabase.Model.Add("FeatureClassDefinition", featureDefinitionsList);

      return CurrentGeodatabase.Model;
    }

    /// <summary>
    /// Checks both caches by short name, so "owner.Roads" and "roads" give the same answer. Only
    /// datasets cached by ReadModel or by the schema methods count.
    /// </summary>
    public static bool ExistsObjectClass(string name)
    {
      bool ok = false;
      if (CurrentGeodatabase == null)
      {
        return ok;
      }
      bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(name));
      bool istable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(name));
      if (!isFeature && !istable)
      {
        return ok;
      }
      ok = true;
      return ok;
    }

    /// <summary>
    /// Splits type text such as NUMBER(10,2) on parentheses and commas, giving NUMBER, 10, 2 and an
    /// empty tail, so length is 10 and scale is 2. A part that does not parse sets its value to 0.
    /// CHAR with a length of 0 or less gets 80, and NUMBER gets 32. Type names match
    /// case-sensitively.
    /// </summary>
    private static void TypeParse(string value, ref string type, ref int length, ref int scale)
    {
      var typesplit = value.Split(new char[] { '(', ')', ',' });
      type = typesplit[0];
      if (typesplit.Count() > 1)
      {
        int.TryParse(typesplit[1], out length);
      }
      if (typesplit.Count() > 2)
      {
        int.TryParse(typesplit[2], out scale);
      }
      if (type == "CHAR")
      {
        if (length <= 0)
          length = 80;
      }
      else if (type == "NUMBER")
      {
        if (length <= 0)
          length = 32;
      }
    }

    /// <summary>
    /// Splits on parentheses and semicolons. For GEOMETRY(area;3D) the parts are GEOMETRY, area, 3D
    /// and an empty tail, which gives subtype area and dimension 3. Any third part other than 3D
    /// gives dimension 2.
    /// </summary>
    private static void TypeGeometryParse(string value, ref string type, ref string subtype, ref int dim, ref bool hasm)
    {
      var typesplit = value.Split(new char[] { '(', ')', ';' });
      type = typesplit[0];
      if (typesplit.Count() > 1)
      {
        subtype = typesplit[1];
      }
      if (typesplit.Count() > 2)
      {
        dim = typesplit[2] == "3D" ? 3 : 2;
      }
      if (typesplit.Count() > 3)
      {
        hasm = typesplit[2] == "TRUE" ? true : false;
      }
    }

    /// <summary>
    /// Turns a dictionary of field name to type text into a table or feature class description.
    /// OBJECTID always comes first, TABLE and GDB_DATASET are not made into fields, and a geometry
    /// type becomes the shape rather than a field. It returns a FeatureClassDescription only when a
    /// valid geometry entry was found. Every value must be a string, since each one is cast.
    /// </summary>
    private static TableDescription CreateFields(Dictionary<string, object> input)
    {
      List<FieldDescription> FieldDescriptions = new List<FieldDescription>();
      ShapeDescription GeometryDescription = null;
      FieldDescription FieldOBJECTID = new FieldDescription("OBJECTID", FieldType.OID);
      FieldDescriptions.Add(FieldOBJECTID);
      int GeometryCounter = 0;
      string FeatureName = (string)input["TABLE"];
      foreach (KeyValuePair<string, object> input_entry in input)
      {
        string key = input_entry.Key;
        string type_length = (string)input_entry.Value;

        if (key == "GDB_DATASET" || key == "TABLE") { continue; }

        // A name already in the list is skipped. The comparison is case-sensitive, so an input key
        // OBJECTID is dropped but objectid is not.
        if (FieldDescriptions.Find(delegate (FieldDescription field) { return field.Name == key; }) != null) { continue; }

        string key_type = "";
        string key_subtype = "";
        int key_length = 0;
        int key_scale = 0;
        int key_dim = 0;
        bool key_hasm = false;
        // TypeParse runs for every entry. Only when the type part is GEOMETRY is the same text
        // parsed again for subtype and dimension.
        TypeParse(type_length, ref key_type, ref key_length, ref key_scale);
        if (key_type == "GEOMETRY")
        {
          TypeGeometryParse(type_length, ref key_type, ref key_subtype, ref key_dim, ref key_hasm);
        }

        if (key_type == "GEOMETRY")
        {
          GeometryType gt = ArcGIS.Core.Geometry.GeometryType.Unknown;
          // Subtypes are lowercase words mapped to geometry types. An unknown subtype is reported
          // and skipped without counting as the geometry.
          if (key_subtype == "point")
          {
            gt = ArcGIS.Core.Geometry.GeometryType.Point;
          }
          else if (key_subtype == "multipoint")
          {
            gt = ArcGIS.Core.Geometry.GeometryType.Multipoint;
          }
          else if (key_subtype == "line")
          {
            gt = ArcGIS.Core.Geometry.GeometryType.Polyline;
          }
          else if (key_subtype == "area")
          {
            gt = ArcGIS.Core.Geometry.GeometryType.Polygon;
          }
          else
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute Geometry Type {0}.{1}.{2}.{3} unknown", FeatureName, key, key_type, key_subtype));
            continue;
          }

          // Only the first valid geometry becomes the shape. Later ones are reported and dropped,
          // so the class keeps a single shape field.
          GeometryCounter++;
          if (GeometryCounter > 1)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute Geometry {0}.{1}.{2} a geometry is alreay definied", FeatureName, key, key_type));
            continue;
          }
          // The shape takes the current record's spatial reference, which the SRID option in Open
          // decides. M values are never enabled, and Z is set only when the dimension parsed as 3.
          GeometryDescription = new ShapeDescription(key, gt, CurrentGeodatabase.SpatialReference);
          GeometryDescription.HasM = false;
          GeometryDescription.HasZ = (key_dim >= 3);
        }
        else if (key_type == "CHAR")
        {
          FieldDescription fieldDescription = new FieldDescription(key, FieldType.String);
          fieldDescription.Length = key_length;
          FieldDescriptions.Add(fieldDescription);
        }
        else if (key_type == "NUMBER")
        {
          // The length and scale parsed for NUMBER are not used; every NUMBER becomes a double
          // field.
          FieldDescription fieldDescription = new FieldDescription(key, FieldType.Double);
          FieldDescriptions.Add(fieldDescription);
        }
        else if (key_type == "INTEGER")
        {
          FieldDescription fieldDescription = new FieldDescription(key, FieldType.Integer);
          FieldDescriptions.Add(fieldDescription);
        }
        else if (key_type == "SMALLINT")
        {
          FieldDescription fieldDescription = new FieldDescription(key, FieldType.SmallInteger);
          FieldDescriptions.Add(fieldDescription);
        }
        else if (key_type == "DATE")
        {
          FieldDescription fieldDescription = new FieldDescription(key, FieldType.Date);
          FieldDescriptions.Add(fieldDescription);
        }
        else
        {
          // An unknown type is reported and the field is left out; the class is still built with
          // the remaining fields.
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute Type {0}.{1}.{2} unknown", FeatureName, key, key_type));
        }
      }

      if (GeometryDescription == null)
      {
        return new TableDescription(FeatureName, FieldDescriptions);
      }
      else
      {
        return new FeatureClassDescription(FeatureName, FieldDescriptions, GeometryDescription);
      }
    }

    /// <summary>
    /// Creates a table or feature class from the field dictionary, inside the feature dataset named
    /// by GDB_DATASET when one is given. It then opens the new dataset and adds it to the caches
    /// and the Model lists. It fails with a message when TABLE is missing, the short name is
    /// already cached, or the build does not succeed.
    /// </summary>
    public static bool CreateObjectClass(Dictionary<string, object> input)
    {
      bool ok = false;

      if (CurrentGeodatabase == null)
      {
        return ok;
      }

      if (!input.ContainsKey("TABLE"))
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C("OUT.TABLE is not defined");
        return ok;
      }

      string tableName = (string)input["TABLE"];

      bool isFeatureAlready = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(tableName));
      bool isTableAlready = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(tableName));
      if (isFeatureAlready || isTableAlready)
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} already defined", tableName));
        return ok;
      }

      Geodatabase gdb = CurrentGeodatabase.Geodatabase;
      TableDescription featureTableDescription = CreateFields(input);
      bool isFeature = featureTableDescription is FeatureClassDescription;
      if (isFeature)
      {
        FeatureClassDescription featureClassDescription = (FeatureClassDescription)featureTableDescription;

        if (input.ContainsKey("GDB_DATASET"))
        {
          string datasetName = (string)input["GDB_DATASET"];
          try
          {
            // If the named feature dataset cannot be read, the catch creates it with the current
            // spatial reference and puts the class into it through the returned token, all in the
            // same build.
            using (FeatureDatasetDefinition featureDatasetDefinition = gdb.GetDefinition<FeatureDatasetDefinition>(datasetName))
            {
              CurrentGeodatabase.SchemaBuilder.Create(new FeatureDatasetDescription(featureDatasetDefinition), featureClassDescription);
            }
          }
          catch
          {
            FeatureDatasetDescription featureDatasetDescription = new FeatureDatasetDescription(datasetName, CurrentGeodatabase.SpatialReference);
            FeatureDatasetToken featureDatasetToken = CurrentGeodatabase.SchemaBuilder.Create(featureDatasetDescription);
            CurrentGeodatabase.SchemaBuilder.Create(new FeatureDatasetDescription(featureDatasetToken), featureClassDescription);
          }
        }
        else
        {
          CurrentGeodatabase.SchemaBuilder.Create(featureClassDescription);
        }
      }
      else
      {
        CurrentGeodatabase.SchemaBuilder.Create(featureTableDescription);
      }

      // Build is tried up to three times, whether it returns false or throws, with a two-second
      // pause between tries. The counter goes 3, 2, 1, 0, so there are at most three builds and
      // two pauses, about four seconds of waiting.
      bool _Build = false;
      int Build_tries = 3;
      while (true)
      {
        try {
          _Build = CurrentGeodatabase.SchemaBuilder.Build();
          if (!_Build)
          {
            Build_tries--;
            if (Build_tries == 0)
            {
              _Build = false;
              break;
            }
            System.Threading.Thread.Sleep(2000);
            continue;
          }
          break;
        } catch {
          Build_tries--;
          if (Build_tries == 0)
          {
            _Build = false;
            break;
          }
          System.Threading.Thread.Sleep(2000);
          continue;
        }
      }

      if (_Build)
      {
        // ok is set before the fetch, so if the new dataset still cannot be opened after three
        // tries the failure is reported but the method returns true.
        ok = true;

        int GetTries = 3;
        while (true)
        {
          try
          {

            if (isFeature)
            {
              // The new dataset is opened by its lowercase short name. Model must already hold its
              // lists, which Open ensures by calling ReadModel.
              FeatureClass featureClass = gdb.OpenDataset<FeatureClass>(GetFeatureTableClassName(tableName));
              featureClass.GetDefinition().GetFields();
              CurrentGeodatabase.Features.Add(GetFeatureTableClassName(featureClass.GetName()), featureClass);
              FeatureDefinitionRecord fdr = new FeatureDefinitionRecord();
              fdr.FeatureClassDefinition = featureClass.GetDefinition();
              if (input.ContainsKey("GDB_DATASET"))
              {
                fdr.DatasetName = (string)input["GDB_DATASET"];
              }
              ((List<FeatureDefinitionRecord>)CurrentGeodatabase.Model["FeatureClassDefinition"]).Add(fdr);
            }
            else
            {
              Table table = gdb.OpenDataset<Table>(GetFeatureTableClassName(tableName));
              table.GetDefinition().GetFields();
              CurrentGeodatabase.Tables.Add(GetFeatureTableClassName(table.GetName()), table);
              ((List<TableDefinition>)CurrentGeodatabase.Model["TableDefinition"]).Add(table.GetDefinition());
            }

            break;
          }
          catch (Exception)
          {
            GetTries--;
            if (GetTries == 0)
            {
              Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} can not be fetched", tableName));
              break;
            }
            System.Threading.Thread.Sleep(2000);
            continue;
          }
        }
      }
      else
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} can not be created", tableName));
        // The builder's ErrorMessages give the reasons for the failed build.
        foreach (string errormsg in CurrentGeodatabase.SchemaBuilder.ErrorMessages)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(errormsg);
        }
        return ok;
      }

      return ok;
    }

    /// <summary>
    /// Passes the whole description built from the dictionary to SchemaBuilder.Modify for an
    /// existing class. After a successful build it reopens the dataset and swaps its cache entry
    /// and Model record for fresh ones.
    /// </summary>
    public static bool AlterObjectClass(Dictionary<string, object> input)
    {
      bool ok = false;

      if (CurrentGeodatabase == null)
      {
        return ok;
      }

      if (!input.ContainsKey("TABLE"))
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C("OUT.TABLE is not defined");
        return ok;
      }

      string tableName = (string)input["TABLE"];

      Geodatabase gdb = CurrentGeodatabase.Geodatabase;

      bool isFeatureAlready = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(tableName));
      bool isTableAlready = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(tableName));
      if (!isFeatureAlready && !isTableAlready)
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} does not exist", tableName));
        return ok;
      }

      TableDescription featureTableDescription = CreateFields(input);

      if (isFeatureAlready)
      {
        // For a feature class, input must define a geometry field. Otherwise CreateFields returns
        // a plain TableDescription and the change is refused.
        FeatureClassDescription featureClassDescription = featureTableDescription as FeatureClassDescription;
        if (featureClassDescription == null)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature {0} geometry not set", tableName));
          return ok;
        }

        // Both paths hand the same description to Modify. The dataset name only ends up in the
        // Model record written below.
        if (input.ContainsKey("GDB_DATASET"))
        {
          string datasetName = (string)input["GDB_DATASET"];
          try
          {
            gdb.GetDefinition<FeatureDatasetDefinition>(datasetName);
            CurrentGeodatabase.SchemaBuilder.Modify(featureClassDescription);
          }
          catch
          {
            FeatureDatasetDescription featureDatasetDescription = new FeatureDatasetDescription(datasetName, CurrentGeodatabase.SpatialReference);
            CurrentGeodatabase.SchemaBuilder.Modify(featureClassDescription);
          }
        }
        else
        {
          CurrentGeodatabase.SchemaBuilder.Modify(featureClassDescription);
        }
      }
      else
      {
        CurrentGeodatabase.SchemaBuilder.Modify(featureTableDescription);
      }


      // Unlike in CreateObjectClass, the build is attempted only once.
      if (CurrentGeodatabase.SchemaBuilder.Build())
      {
        ok = true;

        if (isFeatureAlready)
        {
          // The old cache entry and Model record are removed before the reopened dataset is added,
          // since Dictionary.Add would throw on the existing key. Model records match by name in
          // any case.
          FeatureClass featureClass = gdb.OpenDataset<FeatureClass>(GetFeatureTableClassName(tableName));
          CurrentGeodatabase.Features.Remove(GetFeatureTableClassName(tableName));
          CurrentGeodatabase.Features.Add(GetFeatureTableClassName(featureClass.GetName()), featureClass);

          ((List<FeatureDefinitionRecord>)CurrentGeodatabase.Model["FeatureClassDefinition"]).RemoveAll(item => item.FeatureClassDefinition.GetName().Equals(featureClass.GetName(), StringComparison.InvariantCultureIgnoreCase));
          FeatureDefinitionRecord fdr = new FeatureDefinitionRecord();
          fdr.FeatureClassDefinition = featureClass.GetDefinition();
          if (input.ContainsKey("GDB_DATASET"))
          {
            fdr.DatasetName = (string)input["GDB_DATASET"];
          }
          ((List<FeatureDefinitionRecord>)CurrentGeodatabase.Model["FeatureClassDefinition"]).Add(fdr);
        }
        else
        {
          Table table = gdb.OpenDataset<Table>(GetFeatureTableClassName(tableName));
          CurrentGeodatabase.Tables.Remove(GetFeatureTableClassName(tableName));
          CurrentGeodatabase.Tables.Add(GetFeatureTableClassName(table.GetName()), table);

          ((List<TableDefinition>)CurrentGeodatabase.Model["TableDefinition"]).RemoveAll(item => item.GetName().Equals(table.GetName(), StringComparison.InvariantCultureIgnoreCase));
          ((List<TableDefinition>)CurrentGeodatabase.Model["TableDefinition"]).Add(table.GetDefinition());
        }
      }
      else
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature {0} can not be updated", tableName));
        foreach (string errormsg in CurrentGeodatabase.SchemaBuilder.ErrorMessages)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(errormsg);
        }
        return ok;
      }

      return ok;
    }

    /// <summary>
    /// Deletes a cached table or feature class by short name. For a feature class it also deletes
    /// the feature dataset when that dataset holds fewer than two feature classes: with only this
    /// class the count is 1 and the dataset goes, while with a second class the count is 2 and it
    /// stays.
    /// </summary>
    public static bool DeleteObjectClass(string feature)
    {
      bool ok = false;

      if (CurrentGeodatabase == null)
      {
        return ok;
      }
      Geodatabase gdb = CurrentGeodatabase.Geodatabase;
      bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(feature));
      bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(feature));
      if (!isFeature && !isTable)
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} not defined", feature));
        return ok;

      }

      if (isFeature)
      {
        try
        {
          FeatureClass featureClass = CurrentGeodatabase.Features[GetFeatureTableClassName(feature)];

          // Deletes are only queued in the SchemaBuilder here. Nothing changes in the geodatabase
          // until Build below.
          CurrentGeodatabase.SchemaBuilder.Delete(new FeatureClassDescription(featureClass.GetDefinition()));

          FeatureDataset featureDataset = featureClass.GetFeatureDataset();
          if (featureDataset != null)
          {
            if (gdb.GetRelatedDefinitions(featureDataset.GetDefinition(), DefinitionRelationshipType.DatasetInFeatureDataset).Where(entry => entry.DatasetType == DatasetType.FeatureClass).Count() < 2)
            {
              CurrentGeodatabase.SchemaBuilder.Delete(new FeatureDatasetDescription(featureDataset.GetDefinition()));
            }
          }
        }
        catch (Exception ex)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} can not be deleted", feature));
          Arcgis.C_MSG_DISPLAY_ERROR_C(ex.Message);
          return ok;
        }
      }
      else
      {
        try
        {
          Table table = CurrentGeodatabase.Tables[GetFeatureTableClassName(feature)];
          CurrentGeodatabase.SchemaBuilder.Delete(new TableDescription(table.GetDefinition()));
        }
        catch (Exception ex)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} can not be deleted", feature));
          Arcgis.C_MSG_DISPLAY_ERROR_C(ex.Message);
          return ok;
        }
      }
      // Caches and Model lists are updated only after a successful build, so a failed delete
      // leaves them matching the geodatabase.
      if (CurrentGeodatabase.SchemaBuilder.Build())
      {
        if (isFeature)
        {
          CurrentGeodatabase.Features.Remove(GetFeatureTableClassName(feature));
          ((List<FeatureDefinitionRecord>)CurrentGeodatabase.Model["FeatureClassDefinition"]).RemoveAll(item => GetFeatureTableClassName(item.FeatureClassDefinition.GetName()) == GetFeatureTableClassName(feature));
        }
        else
        {
          CurrentGeodatabase.Tables.Remove(GetFeatureTableClassName(feature));
          ((List<TableDefinition>)CurrentGeodatabase.Model["TableDefinition"]).RemoveAll(item => GetFeatureTableClassName(item.GetName()) == GetFeatureTableClassName(feature));
        }
        ok = true;
      }
      else
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} can not be deleted", feature));
        foreach (string errormsg in CurrentGeodatabase.SchemaBuilder.ErrorMessages)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(errormsg);
        }
        return ok;
      }

      return ok;
    }

    /// <summary>
    /// Copies input values into the cursor's reused row buffer, converting each to the type of the
    /// field it matches. Keys with no matching field, such as TABLE unless a field has that name,
    /// are ignored.
    /// </summary>
    private static void FillRowBuffer(MyInsertCursor cursor, Dictionary<string, object> input)
    {
      RowBuffer rowbuffer = cursor.RowBuffer;

      // Every row written to this class shares the same buffer, so each editable field is reset to
      // null first. Otherwise a value from the previous row would be inserted again when the input
      // omits it.
      foreach (Field field in rowbuffer.GetFields())
      {
        if (field.IsEditable) rowbuffer[field.Name] = null;
      }

      IReadOnlyList<Field> fields = cursor.Fields;

      foreach (KeyValuePair<string, object> input_entry in input)
      {
        string key = input_entry.Key;
        object value = input_entry.Value;

        // Field names match in any case, so the key name matches the field NAME.
        Field field = fields.Where(f => f.Name.ToLower() == key.ToLower()).FirstOrDefault();
        if (field == null) { continue; }

        FieldType fieldType = field.FieldType;
        if (fieldType == FieldType.SmallInteger || fieldType == FieldType.Integer)
        {
          // Values are converted through ToString, so "42" and 42 both work. A null value throws
          // on ToString, which WriteObject's catch reports as a write failure. A value that does
          // not parse is reported and the field stays null.
          if (!int.TryParse(value.ToString(), out int valuenum))
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute type {0}.{1} mismatch, must be integer", cursor.FeatureOrTableName, key));
            continue;
          }
          rowbuffer[field.Name] = valuenum;
        }
        else if (fieldType == FieldType.Single || fieldType == FieldType.Double)
        {
          if (!double.TryParse(value.ToString(), out double valuenum))
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute type {0}.{1} mismatch, must be real", cursor.FeatureOrTableName, key));
            continue;
          }
          rowbuffer[field.Name] = valuenum;
        }
        else if (fieldType == FieldType.String)
        {
          // The cast throws for a value that is not a string, which ends the row in WriteObject's
          // catch. A null string is reported and skipped.
          string valuetext = (string)value;
          if (valuetext == null)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute type {0}.{1} mismatch, must be text", cursor.FeatureOrTableName, key));
            continue;
          }
          // Text that is too long is cut to the field length and reported. For example, 14
          // characters into a length-10 field keep the first 10.
          if (valuetext.Length > field.Length)
          {
            int valuelength = valuetext.Length;
            valuetext = valuetext.Substring(0, field.Length);
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute string value {0}.{1} too long, shorted from length {2} to {3}", cursor.FeatureOrTableName, key, valuelength, field.Length));
          }
          rowbuffer[field.Name] = valuetext;
        }
        else if (fieldType == FieldType.Date)
        {
          string valuedate = (string)value;
          if (valuedate == null)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute type {0}.{1} mismatch, must be date", cursor.FeatureOrTableName, key));
            continue;
          }
          // The date is stored as the string it arrived as.
          rowbuffer[field.Name] = valuedate;
        }
        else if (fieldType == FieldType.Geometry)
        {
          // Whatever key matched the geometry field, the value goes to the class's shape field.
          // Its type must equal the class's shape type exactly.
          string featureShapeField = cursor.ShapeField;
          GeometryType featureShapeType = cursor.ShapeType;
          Geometry valuegeometry = (Geometry)value;
          if (valuegeometry == null)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute type {0}.{1} mismatch, must be geometry", cursor.FeatureOrTableName, key));
            continue;
          }
          if (valuegeometry.GeometryType != featureShapeType)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute type {0}.{1} mismatch, must be {2}", cursor.FeatureOrTableName, key, featureShapeType.ToString()));
            continue;
          }
          // When the class has no Z but the geometry does, the geometry is rebuilt from its 2D
          // coordinates in the same spatial reference, dropping the Z values.
          if (!cursor.ShapeHasZ && valuegeometry.HasZ)
          {
            if (valuegeometry.GeometryType == GeometryType.Point)
            {
              MapPoint tmp = (MapPoint)valuegeometry;
              valuegeometry = MapPointBuilderEx.CreateMapPoint(tmp.Coordinate2D, tmp.SpatialReference);
            }
            else if (valuegeometry.GeometryType == GeometryType.Multipoint)
            {
              Multipoint tmp = (Multipoint)valuegeometry;
              valuegeometry = MultipointBuilderEx.CreateMultipoint(tmp.Copy2DCoordinatesToList(), tmp.SpatialReference);
            }
            else if (valuegeometry.GeometryType == GeometryType.Polyline)
            {
              Polyline tmp = (Polyline)valuegeometry;
              valuegeometry = PolylineBuilderEx.CreatePolyline(tmp.Copy2DCoordinatesToList(), tmp.SpatialReference);
            }
            else if (valuegeometry.GeometryType == GeometryType.Polygon)
            {
              Polygon tmp = (Polygon)valuegeometry;
              valuegeometry = PolygonBuilderEx.CreatePolygon(tmp.Copy2DCoordinatesToList(), tmp.SpatialReference);
            }
          }
          rowbuffer[featureShapeField] = valuegeometry;
        }
        else
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Attribute type {0}.{1} not supported", cursor.FeatureOrTableName, key));
        }
      }
    }

    /// <summary>
    /// Flushes each insert cursor of the current record that has pending rows, once the pending
    /// rows of all cursors together reach CommitInterval, or always when forced. Example with an
    /// interval of 250: counts of 200 and 60 sum to 260, so both flush, while 200 and 40 sum to 240
    /// and nothing is written. Callers must make sure CurrentGeodatabase is set.
    /// </summary>
    private static void WriteObjectFlush(bool force = false)
    {

      int sum_inserts = 0;
      foreach (var dict_entry in CurrentGeodatabase.InsertRowCursor)
      {
        sum_inserts += dict_entry.Value.InsertRowCursorCount;
      }

      if (sum_inserts < CurrentGeodatabase.CommitInterval && force == false)
      {
        return;
      }

      foreach (var dict_entry in CurrentGeodatabase.InsertRowCursor)
      {
        if (dict_entry.Value.InsertRowCursor == null) continue;
        if (dict_entry.Value.InsertRowCursorCount == 0) continue;

        // The count is reset before Flush, so rows whose flush fails are reported once and do not
        // count toward the next flush.
        dict_entry.Value.InsertRowCursorCount = 0;

        try
        {
          dict_entry.Value.InsertRowCursor.Flush();
        }
        catch (Exception ex)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} write failure", dict_entry.Key));
          Arcgis.C_MSG_DISPLAY_ERROR_C(ex.Message);
          if (ex.InnerException != null) Arcgis.C_MSG_DISPLAY_ERROR_C(ex.InnerException.Message);
        }
      }
    }

    /// <summary>
    /// Inserts one row into the class named by input["TABLE"], creating that class's insert cursor
    /// on first use. The flush check runs before the insert, so it sees the count without this row.
    /// Returns true when the row was handed to the cursor; the ref parameter is only read.
    /// </summary>
    public static bool WriteObject(ref Dictionary<string, object> input)
    {
      bool ok = false;

      if (CurrentGeodatabase == null)
      {
        return ok;
      }

      if (!input.ContainsKey("TABLE"))
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C("OUT.TABLE is not defined");
        return ok;
      }

      string featureOrTableName = (string)input["TABLE"];

      WriteObjectFlush();

      // Cursors are keyed by short name, so writes to "owner.roads" and "roads" share one cursor
      // and one buffer.
      if (!CurrentGeodatabase.InsertRowCursor.ContainsKey(GetFeatureTableClassName(featureOrTableName)))
      {
        bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(featureOrTableName));
        bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(featureOrTableName));
        if (!isFeature && !isTable)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} not defined", featureOrTableName));
          return ok;
        }

        if (isFeature)
        {
          FeatureClass featureClass = CurrentGeodatabase.Features[GetFeatureTableClassName(featureOrTableName)];
          // The field list and shape details are read once here, and FillRowBuffer reuses them for
          // every later row of this class.
          CurrentGeodatabase.InsertRowCursor.Add(GetFeatureTableClassName(featureOrTableName), new MyInsertCursor() {
            InsertRowCursor = featureClass.CreateInsertCursor(),
            InsertRowCursorCount = 0,
            IsFeature = true,
            FeatureOrTableName = featureClass.GetDefinition().GetName(),
            Fields = featureClass.GetDefinition().GetFields(),
            ShapeField = featureClass.GetDefinition().GetShapeField(),
            ShapeType = featureClass.GetDefinition().GetShapeType(),
            ShapeHasZ = featureClass.GetDefinition().HasZ(),
            RowBuffer = featureClass.CreateRowBuffer()
          });
        }
        else
        {
          Table table = CurrentGeodatabase.Tables[GetFeatureTableClassName(featureOrTableName)];
          CurrentGeodatabase.InsertRowCursor.Add(GetFeatureTableClassName(featureOrTableName), new MyInsertCursor() {
            InsertRowCursor = table.CreateInsertCursor(),
            InsertRowCursorCount = 0,            
            FeatureOrTableName = table.GetDefinition().GetName(),
            Fields = table.GetDefinition().GetFields(),
            RowBuffer = table.CreateRowBuffer()
          });
        }
      }

      MyInsertCursor MyIC = CurrentGeodatabase.InsertRowCursor[GetFeatureTableClassName(featureOrTableName)];

      try
      {
        FillRowBuffer(MyIC, input);
        if (MyIC.IsFeature)
        {
          // A missing geometry is always reported. With SPATIAL_GEOM_NULL on, the row is not
          // written and false is returned; otherwise the row is inserted without a shape.
          if (MyIC.RowBuffer[MyIC.ShapeField] == null)
          {
            Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature {0} geometry not set", featureOrTableName));
            if (CurrentGeodatabase.Geomnull)
            {
              Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} write failure", featureOrTableName));
              return ok;
            }
          }
        }
        // The count rises only after a successful Insert, so WriteObjectFlush sums only rows that
        // were actually queued.
        MyIC.InsertRowCursor.Insert(MyIC.RowBuffer);
        MyIC.InsertRowCursorCount++;
        ok = true;
      }
      catch (Exception ex)
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} write failure", featureOrTableName));
        Arcgis.C_MSG_DISPLAY_ERROR_C(ex.Message);
        if (ex.InnerException != null) Arcgis.C_MSG_DISPLAY_ERROR_C(ex.InnerException.Message);
      }

      return ok;
    }

    /// <summary>
    /// An interval of zero or less falls back to 250, as in Open. The new value applies from the
    /// next WriteObject.
    /// </summary>
    public static void SetCommitInterval(int interval)
    {
      if (CurrentGeodatabase == null)
      {
        return;
      }
      if (interval <= 0)
      {
        interval = 250;
      }
      CurrentGeodatabase.CommitInterval = interval;
    }

    /// <summary>
    /// Writes all pending rows of the current record now, whatever their count.
    /// </summary>
    public static void Commit()
    {
      if (CurrentGeodatabase == null)
      {
        return;
      }
      WriteObjectFlush(true);
    }

    /// <summary>
    /// Copies every field of a row into output under its name with dots turned into underscores, so
    /// SHAPE.LEN becomes SHAPE_LEN. Integers and OIDs become int, singles and doubles become
    /// double, text-like types become string, dates become text, and geometries pass through. A
    /// field whose value cannot be read is reported and skipped, and other field types are left
    /// out.
    /// </summary>
    private static void ReadRow(Row input, Dictionary<string, object> output)
    {

      IReadOnlyList<Field> fields = input.GetFields();

      for (int i = 0; i < fields.Count; ++i)
      {
        Field field = fields[i];
        string keyName = field.Name.Replace('.', '_');

        object value = null;

        try
        {
          value = input[i];
        }
        catch (Exception)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Could not retrieve field: {0} for table: {1}", field.Name, input.GetTable().GetName()));
          continue;
        }

        // A null value is stored under its key. A value that fails to parse, or a field of a type
        // not listed below, gets no key at all.
        if (value == null)
        {
          output[keyName] = value;
          continue;
        }

        FieldType fieldType = field.FieldType;
        if (fieldType == FieldType.SmallInteger || fieldType == FieldType.Integer || fieldType == FieldType.OID)
        {
          // The integer goes through its text form; a value that does not parse leaves the key
          // out.
          if (int.TryParse(value.ToString(), out int pint))
          {
            output[keyName] = pint;
          }
        }
        else if (fieldType == FieldType.Single || fieldType == FieldType.Double)
        {
          if (double.TryParse(value.ToString(), out double pdouble))
          {
            output[keyName] = pdouble;
          }
        }
        else if (fieldType == FieldType.String || fieldType == FieldType.GUID || fieldType == FieldType.GlobalID || fieldType == FieldType.XML)
        {
          string pstring = (string)value;
          if (pstring == null)
          {
            continue;
          }
          output[keyName] = pstring;
        }
        else if (fieldType == FieldType.Date)
        {
          DateTime pdate = (DateTime)value;
          // Dates become text in the form yyyy-MM-ddTHH:mm:ss, with no fraction of a second and no
          // time zone.
          output[keyName] = pdate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
        }
        else if (fieldType == FieldType.Geometry)
        {
          Geometry pgeometry = (Geometry)value;
          if (pgeometry != null)
          {
            output[keyName] = pgeometry;
          }
        }
      }
    }

    /// <summary>
    /// Returns the next row of a table or feature class as a dictionary with TABLE and GDB_DATASET
    /// added, or null at the end or for an unknown name. One read cursor per record serves all
    /// calls. It is created on the first call for a name and reused while the same name is passed,
    /// so the where clause and the fence count only when a cursor is created.
    /// </summary>
    public static Dictionary<string, object> ReadObject(string feature, string whereClause)
    {
      Dictionary<string, object> readrow = null;

      if (CurrentGeodatabase == null)
      {
        return readrow;
      }

      bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(feature));
      bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(feature));
      if (!isFeature && !isTable)
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} not defined", feature));
        return readrow;
      }

      if (isFeature)
      {
        bool rowCursorReady = false;
        // The stored name is compared as it was passed, in any case, not in its short form. So
        // switching between "owner.roads" and "roads" restarts the read.
        if (CurrentGeodatabase.ReadRowCursor != null && CurrentGeodatabase.ReadRowCursorName.Equals(feature, StringComparison.CurrentCultureIgnoreCase))
        {
          rowCursorReady = true;
        }

        if (!rowCursorReady)
        {
          FeatureClass featureClass = CurrentGeodatabase.Features[GetFeatureTableClassName(feature)];
          SpatialQueryFilter spatialQueryFilter = new SpatialQueryFilter() {
            SubFields = "*",
          };
          if (!string.IsNullOrWhiteSpace(whereClause))
          {

            spatialQueryFilter.WhereClause = whereClause;
          }
          if (CurrentGeodatabase.Fence != null)
          {
            // The fence and mode from SetFence and SetFenceMode filter feature classes only; the
            // table branch below has no spatial filter.
            spatialQueryFilter.FilterGeometry = CurrentGeodatabase.Fence;
            spatialQueryFilter.SpatialRelationship = CurrentGeodatabase.FenceMode;
          }

          FeatureDataset datasetFromFeature = featureClass.GetFeatureDataset();

          CurrentGeodatabase.ReadRowCursorName = feature;
          CurrentGeodatabase.ReadRowCursorDatasetName = datasetFromFeature != null ? datasetFromFeature.GetName() : null;
          // Starting a read on another name discards the previous cursor, so reads of two classes
          // cannot be interleaved. Each switch starts again at the first matching row.
          if (CurrentGeodatabase.ReadRowCursor != null) CurrentGeodatabase.ReadRowCursor.Dispose();
          // Recycling is off, so each Current is its own row object, disposed below after its
          // values are copied.
          CurrentGeodatabase.ReadRowCursor = featureClass.Search(spatialQueryFilter, false);
        }

        bool read = false;
        try
        {
          read = CurrentGeodatabase.ReadRowCursor.MoveNext();
        }
        catch (Exception ex)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} read failure", feature));
          Arcgis.C_MSG_DISPLAY_ERROR_C(ex.Message);
        }

        // A failed MoveNext counts as the end. The cursor is released and the name cleared, so the
        // next call for the same name starts over from the first row.
        if (!read)
        {
          CurrentGeodatabase.ReadRowCursor.Dispose();
          CurrentGeodatabase.ReadRowCursor = null;
          CurrentGeodatabase.ReadRowCursorName = "";
          CurrentGeodatabase.ReadRowCursorDatasetName = "";
          return null;
        }

        using (Feature feat = (ArcGIS.Core.Data.Feature)CurrentGeodatabase.ReadRowCursor.Current)
        {

          readrow = new Dictionary<string, object>();
          readrow["TABLE"] = feature;
          // A feature class outside any feature dataset gets an empty GDB_DATASET.
          readrow["GDB_DATASET"] = CurrentGeodatabase.ReadRowCursorDatasetName != null ? CurrentGeodatabase.ReadRowCursorDatasetName : "";
          ReadRow(feat, readrow);
        }

      }
      else
      {
        bool rowCursorReady = false;
        if (CurrentGeodatabase.ReadRowCursor != null && CurrentGeodatabase.ReadRowCursorName.Equals(feature, StringComparison.CurrentCultureIgnoreCase))
        {
          rowCursorReady = true;
        }

        if (!rowCursorReady)
        {
          Table table = CurrentGeodatabase.Tables[GetFeatureTableClassName(feature)];
          // Here the where clause is set even when it is blank or null, unlike the feature branch,
          // which sets it only when it is not blank.
          QueryFilter queryFilter = new QueryFilter() {
            WhereClause = whereClause,
            SubFields = "*"
          };
          CurrentGeodatabase.ReadRowCursorName = feature;
          if (CurrentGeodatabase.ReadRowCursor != null) CurrentGeodatabase.ReadRowCursor.Dispose();
          CurrentGeodatabase.ReadRowCursor = table.Search(queryFilter, false);
        }

        bool read = false;
        try
        {
          read = CurrentGeodatabase.ReadRowCursor.MoveNext();
        }
        catch (Exception ex)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} read failure", feature));
          Arcgis.C_MSG_DISPLAY_ERROR_C(ex.Message);
        }

        if (!read)
        {
          CurrentGeodatabase.ReadRowCursor.Dispose();
          CurrentGeodatabase.ReadRowCursor = null;
          CurrentGeodatabase.ReadRowCursorName = "";
          CurrentGeodatabase.ReadRowCursorDatasetName = "";
          return null;
        }

        using (ArcGIS.Core.Data.Row row = CurrentGeodatabase.ReadRowCursor.Current)
        {

          readrow = new Dictionary<string, object>();
          readrow["TABLE"] = feature;
          readrow["GDB_DATASET"] = "";
          ReadRow(row, readrow);
        }
      }

      return readrow;
    }

    /// <summary>
    /// Deletes the rows of a cached table or feature class that match the where clause. A blank
    /// clause is not set on the filter, and the fence is not applied. Errors are reported with the
    /// full exception text and return false.
    /// </summary>
    public static bool DeleteObject(string feature, string whereClause)
    {
      bool ok = false;

      if (CurrentGeodatabase == null)
      {
        return ok;
      }
      bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(feature));
      bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(feature));
      if (!isFeature && !isTable)
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Feature/Table {0} not defined", feature));
        return ok;
      }


      if (isFeature)
      {
        FeatureClass featureClass = CurrentGeodatabase.Features[GetFeatureTableClassName(feature)];
        SpatialQueryFilter spatialQueryFilter = new SpatialQueryFilter() {
          SubFields = "*"
        };
        if (!string.IsNullOrWhiteSpace(whereClause))
        {
          spatialQueryFilter.WhereClause = whereClause;
        }

        try
        {
          featureClass.DeleteRows(spatialQueryFilter);
          ok = true;
        }
        catch (Exception ex)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Could not delete rows for feature/table: {0} with query: {1}", feature, whereClause));
          Arcgis.C_MSG_DISPLAY_ERROR_C(ex.ToString());
        }
      }
      else
      {
        Table table = CurrentGeodatabase.Tables[GetFeatureTableClassName(feature)];
        QueryFilter queryFilter = new QueryFilter() {
          SubFields = "*"
        };
        if (!string.IsNullOrWhiteSpace(whereClause))
        {
          queryFilter.WhereClause = whereClause;
        }
        try
        {
          table.DeleteRows(queryFilter);
          ok = true;
        }
        catch (Exception ex)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Could not delete rows for feature/table: {0} with query: {1}", feature, whereClause));
          Arcgis.C_MSG_DISPLAY_ERROR_C(ex.ToString());
        }
      }

      return ok;
    }

    /// <summary>
    /// Runs a statement on the current geodatabase through DatabaseClient. Any exception returns
    /// false with no message.
    /// </summary>
    public static bool ExecuteSQL(string statement)
    {
      if (CurrentGeodatabase == null)
      {
        return false;
      }
      try
      {
        DatabaseClient.ExecuteStatement(CurrentGeodatabase.Geodatabase, statement);
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Runs a select-style statement as a QueryDef and stores the resulting cursor, returning its
    /// index in CursorRows as the cursor id, or -1 on failure. Ids are not reused while the record
    /// is open, since CloseCursor only nulls a slot and new cursors go to the end.
    /// </summary>
    public static int OpenCursor(string statement)
    {
      int cid = -1;

      if (CurrentGeodatabase == null)
      {
        return cid;
      }

      Geodatabase gdb = CurrentGeodatabase.Geodatabase;

      QueryDef queryDef = new QueryDef();
      // The statement is split on the whole words select, from and where, in any case; literals
      // and names keep their spelling.
      string[] sqlSplit = Regex.Split(statement, @"\b(?:select|from|where)\b", RegexOptions.IgnoreCase).Where(part => part.Length > 0).ToArray();
      // Empty parts are dropped first, so "select a, b from roads where id > 3" gives " a, b ", "
      // roads " and " id > 3 " as sub fields, tables and where clause. Parts after the third are
      // ignored. The word boundaries keep names such as selected_by from being split.
      if (sqlSplit.Count() > 0)
      {
        queryDef.SubFields = sqlSplit[0];
      }
      if (sqlSplit.Count() > 1)
      {
        queryDef.Tables = sqlSplit[1];
      }
      if (sqlSplit.Count() > 2)
      {
        queryDef.WhereClause = sqlSplit[2];
      }
      try
      {
        RowCursor rowc = gdb.Evaluate(queryDef, false);
        if (rowc != null)
        {
          // The next id is the list length. For example, with two cursors opened and one of them
          // closed, the list still has 2 slots and the new cursor gets id 2.
          cid = CurrentGeodatabase.CursorRows.Count;
          CurrentGeodatabase.CursorRows.Insert(cid, rowc);
          return cid;
        }
      }
      catch
      {
        return cid;
      }

      return cid;
    }

    /// <summary>
    /// Releases the cursor with this id and nulls its slot, keeping the other ids valid. Closing an
    /// id that is already closed does nothing.
    /// </summary>
    public static void CloseCursor(int cid)
    {
      if (CurrentGeodatabase == null)
      {
        return;
      }
      RowCursor rowc = CurrentGeodatabase.CursorRows.ElementAt(cid);
      if (rowc != null)
      {
        rowc.Dispose();
        CurrentGeodatabase.CursorRows[cid] = null;
      }
    }

    /// <summary>
    /// Returns the next row of an OpenCursor cursor as a dictionary without TABLE or GDB_DATASET.
    /// Returns null when the slot is closed, the cursor is exhausted, or MoveNext throws. An
    /// exhausted cursor stays in its slot until CloseCursor, Close or Terminate releases it.
    /// </summary>
    public static Dictionary<string, object> FetchRow(int cid)
    {
      Dictionary<string, object> readrow = null;

      if (CurrentGeodatabase == null || CurrentGeodatabase.CursorRows[cid] == null)
      {
        return readrow;
      }

      try
      {
        RowCursor rowc = CurrentGeodatabase.CursorRows[cid];

        bool read = false;
        try
        {
          read = rowc.MoveNext();
        }
        catch (Exception ex)
        {
          Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Fetch error cid: {0}", cid));
          Arcgis.C_MSG_DISPLAY_ERROR_C(ex.Message);
        }
        if (!read)
        {
          return null;
        }
        using (ArcGIS.Core.Data.Row row = rowc.Current)
        {
          readrow = new Dictionary<string, object>();
          ReadRow(row, readrow);
          return readrow;
        }
      }
      catch
      {
        Arcgis.C_MSG_DISPLAY_ERROR_C(string.Format("Fetch error cid: {0}", cid));
      }

      return readrow;
    }

    /// <summary>
    /// Always prints that compress is not supported and returns false. With a current geodatabase
    /// it only queries the type and discards the result.
    /// </summary>
    public static bool Compress()
    {
      bool ok = false;

      Arcgis.C_MSG_DISPLAY_C("compress is not supported in ArcGIS Pro (CoreHost Applications)");

      if (CurrentGeodatabase == null)
      {
        return ok;
      }

      CurrentGeodatabase.Geodatabase.GetGeodatabaseType();

      return ok;
    }

    /// <summary>
    /// Keeps the text after the last dot and lowercases it, so "sde.OWNER.Roads" and "Roads" both
    /// give "roads". This is the key for every cache and cursor lookup. A null name throws.
    /// </summary>
    public static string GetFeatureTableClassName(string name)
    {
      string FeatureTableClassName = name;
      int lastDot = name.LastIndexOf('.');
      if (lastDot > -1)
      {
        FeatureTableClassName = name.Substring(lastDot + 1);
      }
      return FeatureTableClassName.ToLowerInvariant();
    }

    /// <summary>
    /// Replaces both parameter dictionaries with the given ones by reference, and turns
    /// DEBUG_ENABLED on when either one has DEBUG set to ON; nothing here turns it off again. Open
    /// reads these dictionaries, so this must run before Open.
    /// </summary>
    public static void SetInputOutputParams(Dictionary<string, object> input_param, Dictionary<string, object> output_param)
    {
      InputParam = input_param;
      OutputParam = output_param;

      if (InputParam.ContainsKey("DEBUG"))
      {
        if (((string)InputParam["DEBUG"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
        {
          DEBUG_ENABLED = true;
        }
      }

      if (OutputParam.ContainsKey("DEBUG"))
      {
        if (((string)OutputParam["DEBUG"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
        {
          DEBUG_ENABLED = true;
        }
      }

    }

  }
}
