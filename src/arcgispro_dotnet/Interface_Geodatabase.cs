/*
 * Keeps a static list of open file, mobile and enterprise geodatabases. Most operations act on
 * whichever one is current. Open creates a missing file or mobile geodatabase and opens it. It
 * then applies options from the shared InputParam and OutputParam dictionaries and caches tables
 * and feature classes through ReadModel. Those caches, keyed by GetFeatureTableClassName, back the
 * existence checks in the schema, write and read methods. Writes go through per-class insert
 * cursors flushed in batches of CommitInterval. Reads use one shared search cursor per geodatabase
 * or numbered SQL cursors. SetInputOutputParams has to run before Open for its options to apply.
 */
using ArcGIS.Core.Data;
using ArcGIS.Core.Data.DDL;
using ArcGIS.Core.Data.Exceptions;
using ArcGIS.Core.Geometry;
using arcgispro3_dotnet.Common;
using arcgispro_dotnet.Class;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace arcgispro_dotnet
{
    /// <summary>
    /// All members are static, so the registry, the current geodatabase, the parameter dictionaries
    /// and the debug switch are shared by every caller in the process. No locking is used; callers
    /// must not interleave calls from several threads.
    /// </summary>
    public class Interface_Geodatabase
    {
        /// <summary>
        /// The maximum number of Geodatabases that me be open
        /// </summary>
        private static readonly int GeodatabasesMaxSize = 20;

        /// <summary>
        /// List of open geodatabases
        /// </summary>
        private static List<GeodatabaseRecord> Geodatabases = new List<GeodatabaseRecord>();

        /// <summary>
        /// The current geodatabase
        /// </summary>
        public static GeodatabaseRecord CurrentGeodatabase = null;

        /// <summary>
        /// Input params
        /// </summary>
        public static Dictionary<string, object> InputParam = new Dictionary<string, object>();

        /// <summary>
        /// Output params
        /// </summary>
        public static Dictionary<string, object> OutputParam = new Dictionary<string, object>();

        /// <summary>
        /// Terminate the interface
        /// </summary>
        public static void Terminate()
        {
            // Closed slots are null and are skipped. Pending rows are flushed before the
            // geodatabase is released. After this the list is empty, so ids start again from 0.
            foreach(GeodatabaseRecord gd in Interface_Geodatabase.Geodatabases)
            {
                if (gd != null && gd.Geodatabase != null)
                {
                    foreach (MyInsertCursor cursor in gd.InsertRowCursor.Values)
                    {
                        cursor.InsertRowCursor.Flush();
                        cursor.InsertRowCursor.Dispose();
                    }
                    // The shared read cursor and its current row exist only after reads, so
                    // null-conditional disposal covers records that never read anything.
                    gd.ReadRowCursor?.Dispose();
                    gd.CurrentRow?.Dispose();
                    gd.Geodatabase.Dispose();
                    // SQL cursors from OpenCursor become null slots after CloseCursor, hence the
                    // null check before disposing.
                    foreach(RowCursor rc in gd.CursorRows)
                    {
                        if (rc != null)
                        {
                            rc.Dispose();
                        }
                    }
                    gd.CursorRows.Clear();
                }
            }
            Interface_Geodatabase.Geodatabases.Clear();
            Interface_Geodatabase.CurrentGeodatabase = null;
        }

        /// <summary>
        /// Open persistent Geodatabase from given file or SDE database
        /// </summary>
        /// <param name="gdb"></param>
        /// <returns></returns>
        public static bool Open(string gdb)
        {
            bool ret = false;

            // Count includes null slots left by Close. Twenty Open calls in total, not twenty live
            // geodatabases, therefore fill the list, and Open then fails until Terminate.
            if ((Geodatabases.Count + 1) > GeodatabasesMaxSize)
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"can not open more than {GeodatabasesMaxSize} geodatabases");
                return ret;
            }

            // For a plain path these give the file name and its extension, e.g. ".gdb". For a
            // comma-separated connection string the extension is whatever follows the last dot. A
            // version such as dbo.DEFAULT gives ".DEFAULT", which falls to the enterprise branch.
            string name = Path.GetFileNameWithoutExtension(gdb);
            string ext = Path.GetExtension(gdb);
            // The argument is read as host,instance,database,user,password,version. A path without
            // commas yields one element, so host holds the whole path and the other fields stay
            // empty. For example "h,i,d,u,p," has a blank sixth field, so version becomes
            // dbo.DEFAULT. With only five fields, version stays empty.
            List<string> param = gdb.Split(',').ToList();
            string host = "";
            string instance = "";
            string db = "";
            string user = "";
            string pass = "";
            string version = "";
            if (param.Count > 0)
            {
                host = param[0];
            }
            if (param.Count > 1)
            {
                instance = param[1];
            }
            if (param.Count > 2)
            {
                db = param[2];
            }
            if (param.Count > 3)
            {
                user = param[3];
            }
            if (param.Count > 4)
            {
                pass = param[4];
            }
            if (param.Count > 5)
            {
                version = param[5];
                if (string.IsNullOrWhiteSpace(version))
                {
                    version = "dbo.DEFAULT";
                }
            }

            // Only tested for being non-empty below; a non-empty value selects the file and mobile
            // geodatabase branch over the enterprise one.
            string fileName = "";

            // Extensions are compared ignoring case, so ".MDB", ".GDB" and ".Geodatabase" are
            // recognised as well.
            if (string.Equals(ext, ".mdb", StringComparison.CurrentCultureIgnoreCase))
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"Personal Filegeodatabase is not supported in ArcGIS Pro (*.mdb)");
                return ret;
            }
            else if (string.Equals(ext, ".geodatabase", StringComparison.CurrentCultureIgnoreCase))
            {
                fileName = name + "." + ext;
            }
            else if (string.Equals(ext, ".gdb", StringComparison.CurrentCultureIgnoreCase))
            {
                fileName = name + "." + ext;
            }
            else
            {
                // Any other extension is treated as an enterprise connection, but only if a user
                // (the fourth comma field) is present. A single path with an unknown extension has
                // no user and is rejected here with false.
                if (string.IsNullOrWhiteSpace(user))
                {
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"unknown geodatabase type: {gdb}");
                    return ret;
                }
            }

            if (fileName.Length > 0)
            {
                if (string.Equals(ext, ".gdb", StringComparison.CurrentCultureIgnoreCase))
                {
                    // An existing .gdb folder with no files and no subfolders is removed, so the
                    // next check sees it as missing and creates a fresh geodatabase in its place.
                    if (Directory.Exists(gdb) && Directory.GetFiles(gdb).Length == 0 && Directory.GetDirectories(gdb).Length == 0)
                    {
                        Directory.Delete(gdb);
                    }
                    if (!Directory.Exists(gdb))
                    {
                        // The new file geodatabase is created and disposed at once; it is reopened
                        // below through the same connection path type. A creation failure is
                        // reported and Open returns false before any record is added.
                        Geodatabase? newGdb = null;
                        try
                        {
                            Uri uri = new Uri(gdb);
                            // new Uri throws for a relative path, which is caught and reported as
                            // a creation failure, so gdb has to be an absolute path.
                            newGdb = SchemaBuilder.CreateGeodatabase(new FileGeodatabaseConnectionPath(uri));
                        }
                        catch (Exception)
                        {
                            Arcgis.C_MSG_DISPLAY_ERROR_C($"{gdb} can not be created");
                            return ret;
                        }
                        finally
                        {
                            if (newGdb != null)
                            {
                                newGdb.Dispose();
                            }
                        }
                    }
                }
                else
                {
                    // A .geodatabase file that does not yet exist is created as a mobile
                    // geodatabase, with the same create, dispose and reopen pattern as the folder
                    // case.
                    if (!File.Exists(gdb))
                    {
                        Geodatabase? newGdb = null;
                        try
                        {
                            Uri uri = new Uri(gdb);
                            newGdb = SchemaBuilder.CreateGeodatabase(new MobileGeodatabaseConnectionPath(uri));
                        }
                        catch (Exception)
                        {
                            Arcgis.C_MSG_DISPLAY_ERROR_C($"{gdb} can not be created");
                            return ret;
                        }
                        finally 
                        {
                            if (newGdb != null)
                            {
                                newGdb.Dispose();
                            }
                        }
                    }
                }
                if (string.Equals(ext, ".gdb", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Inside the queued task the record is appended to the list and made current.
                    // The ret flag set here is what the later option setup and ReadModel steps
                    // test.
                    TaskUtils.StartQueuedTask(() =>
                    {
                        try
                        {
                            GeodatabaseRecord gdbRecord = new GeodatabaseRecord();
                            gdbRecord.Geodatabase = new Geodatabase(new FileGeodatabaseConnectionPath(new Uri(gdb)));
                            Geodatabases.Add(gdbRecord);
                            CurrentGeodatabase = gdbRecord;
                            ret = true;
                        }
                        catch (Exception ex)
                        {
                            // An open failure is rethrown wrapped with the path. In that case the
                            // record is not appended and CurrentGeodatabase keeps its previous
                            // value.
                            throw new System.Exception($"{gdb} can not be opened", ex);
                        }
                        return;
                    });
                }
                else
                {
                    TaskUtils.StartQueuedTask(() =>
                    {
                        try
                        {
                            GeodatabaseRecord gdbRecord = new GeodatabaseRecord();
                            gdbRecord.Geodatabase = new Geodatabase(new MobileGeodatabaseConnectionPath(new Uri(gdb)));
                            Geodatabases.Add(gdbRecord);
                            CurrentGeodatabase = gdbRecord;
                            ret = true;
                        }
                        catch (Exception ex)
                        {
                            throw new System.Exception($"{gdb} can not be opened", ex);
                        }
                        return;
                    });
                }
            }
            else
            {
                bool ok = false;
                // The instance is host/instance, or just the non-blank one of the two. For example
                // host "srv" with a blank instance gives "srv", and both present give "srv/inst".
                string iname = host + "/" + instance;
                if (string.IsNullOrWhiteSpace(host))
                {
                    iname = instance;
                }
                else if (string.IsNullOrWhiteSpace(instance))
                {
                    iname = host;
                }
                
                // The same DBMS-authenticated properties are tried with each
                // EnterpriseDatabaseType in the order written. The first type whose Geodatabase
                // constructor does not throw is kept, with its properties saved as
                // GeodatabaseConnector. Exceptions are swallowed so that the next type can be
                // tried.
                DatabaseConnectionProperties dcp = new(EnterpriseDatabaseType.Oracle)
                {
                    AuthenticationMode = AuthenticationMode.DBMS,
                    Instance = iname,
                    Database = db,
                    User = user,
                    Password = pass,
                    Version = version
                };

                try
                {
                    GeodatabaseRecord gdbRecord = new GeodatabaseRecord();
                    gdbRecord.GeodatabaseConnector = dcp;
                    gdbRecord.Geodatabase = new Geodatabase(dcp);
                    Geodatabases.Add(gdbRecord);
                    CurrentGeodatabase = gdbRecord;
                    ok = true;
                    ret = true;
                }
                catch
                {
                }
                if (!ok)
                {
                    dcp = new(EnterpriseDatabaseType.Informix)
                    {
                        AuthenticationMode = AuthenticationMode.DBMS,
                        Instance = iname,
                        Database = db,
                        User = user,
                        Password = pass,
                        Version = version
                    };
                    try
                    {
                        GeodatabaseRecord gdbRecord = new GeodatabaseRecord();
                        gdbRecord.GeodatabaseConnector = dcp;
                        gdbRecord.Geodatabase = new Geodatabase(dcp);
                        Geodatabases.Add(gdbRecord);
                        CurrentGeodatabase = gdbRecord;
                        ok = true;
                        ret = true;
                    }
                    catch
                    {
                    }
                }
                if (!ok)
                {
                    dcp = new(EnterpriseDatabaseType.SQLServer)
                    {
                        AuthenticationMode = AuthenticationMode.DBMS,
                        Instance = iname,
                        Database = db,
                        User = user,
                        Password = pass,
                        Version = version
                    };
                    try
                    {
                        GeodatabaseRecord gdbRecord = new GeodatabaseRecord();
                        gdbRecord.GeodatabaseConnector = dcp;
                        gdbRecord.Geodatabase = new Geodatabase(dcp);
                        Geodatabases.Add(gdbRecord);
                        CurrentGeodatabase = gdbRecord;
                        ok = true;
                        ret = true;
                    }
                    catch
                    {
                    }
                }
                // Only reached when all three database types failed; the message shows the full
                // argument string, including every comma field.
                if (!ok)
                {
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"{gdb} can not be opened");
                }
            }

            // Everything below runs only after a successful open and acts on the newly current
            // record, so it overrides nothing on other open geodatabases.
            if (ret)
            {
                if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("start SpatialReferenceBuilder"); }

                // A default spatial reference is built first, with a domain from (0,0,0) to
                // (1000000,1000000,1000000) and a zero false origin. An SRID option below may
                // replace it. CreateFields and new feature datasets use whatever reference ends up
                // here.
                using (SpatialReferenceBuilder sr = new(-1))
                {
                    Envelope envelop = EnvelopeBuilderEx.CreateEnvelope(new Coordinate3D(0, 0, 0), new Coordinate3D(1000000, 1000000, 1000000));
                    sr.Domain = envelop;
                    sr.FalseX = 0.0;
                    sr.FalseY = 0.0;
                    CurrentGeodatabase.SpatialReference = sr.ToSpatialReference();
                }

                if (Interface_Geodatabase.InputParam.ContainsKey("READ_M"))
                {
                    // Only the text ON, in any case, turns Read_m on; any other value or a missing
                    // key leaves the record default.
                    if (((String)Interface_Geodatabase.InputParam["READ_M"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
                    {
                        CurrentGeodatabase.Read_m = true;
                    }
                }

                if (Interface_Geodatabase.OutputParam.ContainsKey("SRID"))
                {
                    string SRID = (string)Interface_Geodatabase.OutputParam["SRID"];
                    string SRID0 = SRID;
                    // Spaces and underscores are removed before matching, so "CH1903 LV03",
                    // "CH1903_LV03" and "ch1903lv03" all select 21781. SRID0 keeps the text as
                    // given for the messages.
                    SRID = SRID.Replace(" ", "");
                    SRID = SRID.Replace("_", "");
                    int srId_wkid = -1;
                    if (SRID.Equals("CH1903", StringComparison.InvariantCultureIgnoreCase))
                    {
                        srId_wkid = 21781;
                    }
                    else if (SRID.Equals("CH1903LV03", StringComparison.InvariantCultureIgnoreCase))
                    {
                        srId_wkid = 21781;
                    }
                    else if (SRID.Equals("CH1903+", StringComparison.InvariantCultureIgnoreCase))
                    {
                        srId_wkid = 2056;
                    }
                    else if (SRID.Equals("CH1903+LV95", StringComparison.InvariantCultureIgnoreCase))
                    {
                        srId_wkid = 2056;
                    }
                    else if (SRID.Equals("WGS1984", StringComparison.InvariantCultureIgnoreCase))
                    {
                        srId_wkid = 4326;
                    }
                    else if (SRID.Equals("WGS1984WebMercatorAuxiliarySphere", StringComparison.InvariantCultureIgnoreCase))
                    {
                        srId_wkid = 3785;
                    }
                    else if (SRID.StartsWith("EPSG:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The number after the prefix is used, so "EPSG: 2056" becomes "EPSG:2056"
                        // after space removal and gives 2056. A non-numeric rest makes TryParse
                        // set 0, which still passes the check below and is tried.
                        int.TryParse(SRID.Substring(5), out srId_wkid);
                    }
                    // Names not listed above leave -1, so the default reference from above stays
                    // in place and no message is shown.
                    if (srId_wkid > -1)
                    {
                        try
                        {
                            // If the builder rejects the wkid, the exception is caught, the
                            // default reference stays, and an unknown-reference message is shown
                            // instead.
                            SpatialReferenceBuilder sr = new(srId_wkid);
                            CurrentGeodatabase.SpatialReference = sr.ToSpatialReference();
                            sr.Dispose();

                            Arcgis.C_MSG_DISPLAY_C($"\nSRID={SRID0} set to ESRI Spatial Reference System: {CurrentGeodatabase.SpatialReference.Name} {srId_wkid}\n\n");
                        }
                        catch
                        {
                            Arcgis.C_MSG_DISPLAY_C("\n");
                            Arcgis.C_MSG_DISPLAY_C($"SRID={SRID0} unknown ESRI Spatial Reference System");
                        }
                    }

                    if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("end SpatialReferenceBuilder"); }
                }

                /* Setup Global Parameters */
                if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("start OutputParams"); }

                if (Interface_Geodatabase.OutputParam.ContainsKey("SPATIAL_GEOM_CLEAN"))
                {
                    if (((String)Interface_Geodatabase.OutputParam["SPATIAL_GEOM_CLEAN"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
                    {
                        CurrentGeodatabase.Geomclean = true;
                    }
                }

                double tol = -1.0;
                if (Interface_Geodatabase.OutputParam.ContainsKey("SPATIAL_GEOM_CLEAN_TOLERANCE"))
                {
                    // A missing, unparsable, zero or negative tolerance is stored as -1. For
                    // example "0.5" stays 0.5, while "abc" parses to 0 and becomes -1.
                    double.TryParse((string)Interface_Geodatabase.OutputParam["SPATIAL_GEOM_CLEAN_TOLERANCE"], out tol);
                }
                if (tol <= 0.0)
                {
                    tol = -1;
                }
                CurrentGeodatabase.Geomcleantol = tol;

                if (Interface_Geodatabase.OutputParam.ContainsKey("SPATIAL_GEOM_NULL"))
                {
                    if (((String)Interface_Geodatabase.OutputParam["SPATIAL_GEOM_NULL"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // WriteObject reads this flag: when it is on, a feature whose geometry is
                        // missing is refused rather than inserted.
                        CurrentGeodatabase.Geomnull = true;
                    }
                }

                int commit = 250;
                if (Interface_Geodatabase.OutputParam.ContainsKey("COMMIT_INTERVAL"))
                {
                    // A missing, unparsable or non-positive interval gives 250; for example "abc"
                    // gives 0 and then 250, and "1000" gives 1000. WriteObjectFlush compares the
                    // total number of buffered rows against this value.
                    int.TryParse((string)Interface_Geodatabase.OutputParam["COMMIT_INTERVAL"], out commit);
                }
                if (commit <= 0)
                {
                    commit = 250;
                }
                CurrentGeodatabase.CommitInterval = commit;

                if (Interface_Geodatabase.OutputParam.ContainsKey("COMPRESS"))
                {
                    if (((String)Interface_Geodatabase.OutputParam["COMPRESS"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
                    {
                        CurrentGeodatabase.Compress = true;
                    }
                }

                if (Interface_Geodatabase.OutputParam.ContainsKey("SPATIAL_INDEX_DELETE"))
                {
                    if (((String)Interface_Geodatabase.OutputParam["SPATIAL_INDEX_DELETE"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
                    {
                        CurrentGeodatabase.Spatial_index_delete = true;
                    }
                }

                if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("end OutputParams"); }
            }

            TaskUtils.StartQueuedTask(() =>
            {
                return;
            });

            // The model is built only after the options above are set. The Hashtable that
            // ReadModel returns is cached on the record and not used here.
            if (ret)
            {
                if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("start ReadModel"); }
                Interface_Geodatabase.ReadModel();
                if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("end ReadModel"); }
            }

            return ret;
        }

        /// <summary>
        /// Get GeodatabaseType
        /// </summary>
        /// <returns></returns>
        public static string GetGdbType()
        {
            if (CurrentGeodatabase == null)
            {
                return "";
            }
            // FileSystem and LocalDatabase both map to FILE, RemoteDatabase maps to SDE, and
            // anything else gives an empty string. WriteObject uses FILE to decide whether spatial
            // indexes are dropped before inserting.
            if (CurrentGeodatabase.Geodatabase.GetGeodatabaseType() == GeodatabaseType.FileSystem)
            {
                return "FILE";
            }
            else if (CurrentGeodatabase.Geodatabase.GetGeodatabaseType() == GeodatabaseType.LocalDatabase)
            {
                return "FILE";
            }
            else if (CurrentGeodatabase.Geodatabase.GetGeodatabaseType() == GeodatabaseType.RemoteDatabase)
            {
                return "SDE";
            }
            return "";
        }

        // Id of the current open geodatabase

        /// <summary>
        /// Get Geodatabase Id
        /// </summary>
        /// <returns></returns>
        public static int GetGDBId()
        {
            // Linear search by reference, returning the list index of the current record, or -1
            // when no entry matches.
            for (int gdbid=0; gdbid < Geodatabases.Count; gdbid++)
            {
                GeodatabaseRecord gdbRecord = Geodatabases.ElementAt(gdbid);
                if (gdbRecord == CurrentGeodatabase)
                {
                    return gdbid;
                }
            }
            return -1;
        }

        /// <summary>
        /// Set Geodatabase Id
        /// </summary>
        /// <param name="gdbid"></param>
        /// <returns></returns>
        public static bool SetGDBId(int gdbid)
        {
            // Ids outside 0 to 19 fail at once. ElementAtOrDefault yields null past the list end,
            // and a slot closed by Close is also null, so a closed id cannot be selected again.
            if (gdbid < 0 || gdbid >= GeodatabasesMaxSize)
            {
                return false;
            }
            GeodatabaseRecord? gdbRecord = Geodatabases.ElementAtOrDefault(gdbid);
            if (gdbRecord == null)
            {
                return false;
            }
            CurrentGeodatabase = gdbRecord;
            return true;
        }

        /// <summary>
        /// Set the fence
        /// </summary>
        /// <param name="fence"></param>
        public static void SetFence(ArcGIS.Core.Geometry.Polygon fence)
        {
            if (CurrentGeodatabase == null)
            {
                return;
            }
            // ReadObject uses the polygon as FilterGeometry for feature-class searches it starts
            // afterwards; a search that is already open keeps its old filter. Setting null turns
            // spatial filtering off.
            CurrentGeodatabase.Fence = fence;
        }

        /// <summary>
        /// Set the fence mode - default is undefined
        /// </summary>
        /// <param name="mode"></param>
        public static void SetFenceMode(string mode)
        {
            if (CurrentGeodatabase == null)
            {
                return;
            }
            // The mode is reset to Undefined first. Any text other than OVERLAP (Intersects) or
            // INSIDE (Contains), null included, therefore leaves Undefined, which ReadObject
            // passes along as the spatial relationship.
            CurrentGeodatabase.FenceMode = SpatialRelationship.Undefined;
            if (string.Equals("OVERLAP", mode, StringComparison.CurrentCultureIgnoreCase))
            {
                CurrentGeodatabase.FenceMode = SpatialRelationship.Intersects;
            }
            else if (string.Equals("INSIDE", mode, StringComparison.CurrentCultureIgnoreCase))
            {
                CurrentGeodatabase.FenceMode = SpatialRelationship.Contains;
            }
        }

        /// <summary>
        /// Set the read objects mode
        /// </summary>
        /// <param name="objects"></param>
        public static void SetReadObjects(string objects)
        {
            if (CurrentGeodatabase == null)
            {
                return;
            }
            // The text is stored as given, with no validation.
            CurrentGeodatabase.FeatureReadObjects = objects;
        }

        /// <summary>
        /// Close the geodatabase
        /// </summary>
        /// <returns></returns>
        public static void Close()
        {
            if (CurrentGeodatabase == null)
            {
                return;
            }

            /* Flush Buffers */
            Interface_Geodatabase.WriteObjectFlush(force: true);

            /* Apply any pending edits */
            TaskUtils.StartQueuedTask(() =>
            {
                CurrentGeodatabase.Geodatabase.ApplyEdits(()=>{ 
                    return; 
                });
                return;
            });

            /* Create pending spatial-indexes */
            bool sichanged = false;
            // WriteObject adds one entry here for each feature class written to in a file-type
            // geodatabase. A non-null value is an index it deleted before inserting, and is queued
            // here for recreation. A null value marks a class that had no index or whose index
            // could not be deleted, and is skipped.
            foreach (KeyValuePair<string, SpatialIndexDescription?> entry in CurrentGeodatabase.SpatialIndexDescription)
            {
                if (entry.Value != null)
                {
                    CurrentGeodatabase.SchemaBuilder.Create(entry.Value);
                    sichanged = true;
                }
            }
            if (sichanged)
            {
                // A failed build is reported only when DEBUG_ENABLED is set, and Close continues
                // with releasing resources either way.
                bool buildStatus = false;
                TaskUtils.StartQueuedTask(() =>
                {
                    buildStatus = CurrentGeodatabase.SchemaBuilder.Build();
                    return;
                });
                if (!buildStatus)
                {
                    if (Interface_Geodatabase.DEBUG_ENABLED) 
                    { Arcgis.C_MSG_DISPLAY_ERROR_C($"could not create spatial-indexes"); }
                    foreach (string eMsg in CurrentGeodatabase.SchemaBuilder.ErrorMessages)
                    {
                        if (Interface_Geodatabase.DEBUG_ENABLED) 
                        { Arcgis.C_MSG_DISPLAY_ERROR_C(eMsg); }
                    }
                }
            }

            /* Close them all */
            if (CurrentGeodatabase.Geodatabase != null)
            {
                CurrentGeodatabase.Geodatabase.Dispose();
            }
            foreach(RowCursor rc in CurrentGeodatabase.CursorRows)
            {
                if (rc != null)
                {
                    rc.Dispose();
                }
            }
            CurrentGeodatabase.CursorRows.Clear();

            if (CurrentGeodatabase.InsertRowCursor != null)
            {
                // Insert cursors are disposed without a flush of their own; their buffered rows
                // were written by the forced WriteObjectFlush at the start of Close.
                foreach (KeyValuePair<string, MyInsertCursor> cursor in CurrentGeodatabase.InsertRowCursor)
                {
                    cursor.Value.InsertRowCursor.Dispose();
                }
            }
            if (CurrentGeodatabase.ReadRowCursor != null)
            {
                CurrentGeodatabase.ReadRowCursor.Dispose();
            }
            if (CurrentGeodatabase.CurrentRow != null)
            {
                CurrentGeodatabase.CurrentRow.Dispose();
            }

            /* Invalidate id for current open geodatabase */
            int gdb = -1;
            // The slot is set to null rather than removed, so the other open geodatabases keep
            // their ids. The slot still counts toward GeodatabasesMaxSize.
            for (int i = 0; i < Geodatabases.Count; i++)
            {
                if (Geodatabases[i] == CurrentGeodatabase)
                {
                    gdb = i;
                    break;
                }
            }
            if (gdb > -1)
            {
                Geodatabases[gdb] = null;
            }
            // No other geodatabase becomes current; callers have to pick one with SetGDBId before
            // further calls act on anything.
            CurrentGeodatabase = null;

        }

        /// <summary>
        /// Read Model of the Geodabase
        /// </summary>
        /// <returns></returns>
        public static Hashtable ReadModel()
        {
            // With no current geodatabase an empty Hashtable is returned and nothing is cached.
            if(CurrentGeodatabase == null)
            {
                return new Hashtable();
            }
            // The model is built once per record and cached. CreateObjectClass, AlterObjectClass
            // and DeleteObjectClass keep it in step by editing its two lists directly instead of
            // rebuilding it.
            if (CurrentGeodatabase.Model != null)
            {
                return CurrentGeodatabase.Model;
            }

            CurrentGeodatabase.Model = new Hashtable();
            Geodatabase gdb = CurrentGeodatabase.Geodatabase;

            // The model holds three keys: PATH with the geodatabase path as text, TableDefinition
            // with a List<TableDefinition>, and FeatureClassDefinition with a
            // List<FeatureDefinitionRecord>. Other methods cast to exactly these list types.
            CurrentGeodatabase.Model.Add("PATH", gdb.GetPath().ToString());

            /* process all table definitions */
            IReadOnlyList<TableDefinition> tableDefinitions = gdb.GetDefinitions<TableDefinition>();
            IReadOnlyList<FeatureClassDefinition> featureDefinitions = gdb.GetDefinitions<FeatureClassDefinition>();

            List<TableDefinition> validTableDefinitions = new List<TableDefinition>();
            List<FeatureDefinitionRecord> validFeatureClasses = new List<FeatureDefinitionRecord>();

            if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("start tableDefinitions"); }

            // Each table is opened by its lower-cased name and its fields are read inside a try. A
            // table that fails is skipped, and the failure is reported only when DEBUG_ENABLED is
            // set. Successful tables go into Tables under their GetFeatureTableClassName key and
            // into the TableDefinition list.
            foreach (TableDefinition tableDefinition in tableDefinitions)
            {
                TaskUtils.StartQueuedTask(() =>
                {
                    try
                    {
                        ArcGIS.Core.Data.Table table = gdb.OpenDataset<Table>(tableDefinition.GetName().ToLowerInvariant());
                        table.GetDefinition().GetFields();
                        CurrentGeodatabase.Tables.Add(GetFeatureTableClassName(table.GetName()), table);
                        validTableDefinitions.Add(table.GetDefinition());
                    }
                    catch (Exception e)
                    {
                        if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_ERROR_C($"could not get fields for tableDefinition: {tableDefinition.GetName()}"); }
                        if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_ERROR_C(e.ToString()); }
                    }
                    return;
                });
            }

            if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("end tableDefinitions"); }

            /* process all feature definitions */

            if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("start featureDefinitions"); }

            // Each feature class goes through three queued steps: open it, find the name of its
            // feature dataset, then read its fields and register it. A failure in any step is
            // reported only in debug mode.
            foreach (FeatureClassDefinition featureClassDefinition in featureDefinitions)
            {
                string datasetName = "";
                ArcGIS.Core.Data.FeatureClass? featureClass = null;
                TaskUtils.StartQueuedTask(() =>
                {
                    try
                    {
                        featureClass = gdb.OpenDataset<FeatureClass>(featureClassDefinition.GetName().ToLowerInvariant());
                    }
                    catch (Exception e)
                    {
                        if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_ERROR_C($"could not get featureDataset for feature: {featureClassDefinition.GetName()}"); }
                        if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_ERROR_C(e.ToString()); }
                    }
                    return;
                });
                // If the open failed, featureClass is null and the call below throws inside the
                // try. That failure is reported in debug mode, and the null check further down
                // then skips the class.
                TaskUtils.StartQueuedTask(() =>
                {
                    try
                    {
                        using (FeatureDataset featureDataset = featureClass.GetFeatureDataset())
                        {
                            if (featureDataset != null)
                            {
                                // datasetName stays empty for a feature class that is not inside a
                                // feature dataset.
                                datasetName = featureDataset.GetName();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_ERROR_C($"could not get featureDataset for feature: {featureClassDefinition.GetName()}"); }
                        if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_ERROR_C(e.ToString()); }
                    }
                    return;
                });

                if (featureClass != null)
                {
                    TaskUtils.StartQueuedTask(() =>
                    {
                        try
                        {
                            // Fields are read first, so a class whose definition cannot be read is
                            // left out of both the Features dictionary and the model.
                            featureClass.GetDefinition().GetFields();
                            FeatureDefinitionRecord fdefr = new FeatureDefinitionRecord();
                            fdefr.FeatureClassDefinition = featureClass.GetDefinition();
                            fdefr.DatasetName = datasetName;
                            CurrentGeodatabase.Features.Add(GetFeatureTableClassName(featureClass.GetName()), featureClass);
                            validFeatureClasses.Add(fdefr);
                        }
                        catch (Exception e)
                        {
                            if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_ERROR_C($"could not get fields for featureClassDefinition: {featureClassDefinition.GetName()}"); }
                            if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_ERROR_C(e.ToString()); }
                        }
                        return;
                    });
                }
            }

            if (Interface_Geodatabase.DEBUG_ENABLED) { Arcgis.C_MSG_DISPLAY_C("end featureDefinitions"); }

            CurrentGeodatabase.Model.Add("TableDefinition", validTableDefinitions);
            CurrentGeodatabase.Model.Add("FeatureClassDefinition", validFeatureClasses);

            return CurrentGeodatabase.Model;
        }

        /// <summary>
        /// Check if an object (tabele or feature) exists
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static bool ExistsObjectClass(string name)
        {
            bool exists = false;
            if (CurrentGeodatabase == null)
            {
                return exists;
            }

            // The lookup goes through GetFeatureTableClassName, so owner prefixes and case are
            // ignored: "OWNER.Roads" and "roads" are the same class. Only classes cached by
            // ReadModel or added by the schema methods here are known.
            bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(name));
            bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(name));
            if (!isFeature && !isTable)
            {
                return exists;
            }

            exists = true;

            return exists;
        }

        /// <summary>
        /// Parse type
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <param name="length"></param>
        /// <param name="scale"></param>
        private static void TypeParse(string value, ref string type, ref int length, ref int scale)
        {
            // "CHAR(40)" splits on '(' ')' ',' into "CHAR", "40" and "", giving type CHAR and
            // length 40. "NUMBER(10,2)" gives length 10 and scale 2. An unparsable part makes
            // TryParse write 0. CHAR without a positive length becomes 80, NUMBER becomes 32, and
            // type names are matched case-sensitively.
            string[] attribs = value.Split(new char[] { '(', ')', ',' });
            type = attribs[0];
            if (attribs.Count() > 1)
            {
                int.TryParse(attribs[1], out length);
            }
            if (attribs.Count() > 2)
            {
                int.TryParse(attribs[2], out scale);
            }
            if (type == "CHAR")
            {
                if (length <= 0)
                {
                    length = 80;
                }
            }
            else if (type == "NUMBER")
            {
                if (length <= 0)
                {
                    length = 32;
                }
            }
        }

        /// <summary>
        /// Parse type of geometry
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <param name="subtype"></param>
        /// <param name="dim"></param>
        /// <param name="hasm"></param>
        private static void TypeGeometryParse(string value, ref string type, ref string subtype, ref int dim, ref bool hasm)
        {
            // "GEOMETRY(line;3D)" splits on '(' ')' ';' into "GEOMETRY", "line", "3D" and "",
            // giving subtype line and dim 3. Any other third part gives dim 2, and with no third
            // part dim keeps the caller's 0.
            string[] attribs = value.Split(new char[] { '(', ')', ';' });
            type = attribs[0];
            if (attribs.Count() > 1)
            {
                subtype = attribs[1];
            }
            if (attribs.Count() > 2)
            {
                dim = attribs[2] == "3D" ? 3 : 2;
            }
            if (attribs.Count() > 3)
            {
                hasm = attribs[2] == "TRUE" ? true : false;
            }
        }

        /// <summary>
        /// Create DDL for Feature/Table
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static TableDescription CreateFields(Dictionary<string, object> input)
        {
            // Every table gets an OBJECTID field of type OID first, followed by one description
            // for each entry of input that names a column.
            List<FieldDescription> fields = new List<FieldDescription>();
            ShapeDescription shape = null;

            /* ObjectID mandatory */
            FieldDescription fdOID = new FieldDescription("OBJECTID", FieldType.OID);
            fields.Add(fdOID);

            int nGeom = 0;
            // The TABLE entry is required here; callers check for it before calling. Every input
            // value is cast to string, so column types have to be given as text.
            string name = (string)input["TABLE"];
            foreach (KeyValuePair<string, object> element in input)
            {
                string column = element.Key;
                string value = (string)element.Value;

                // TABLE and GDB_DATASET are control keys, not columns. Any key equal to a field
                // name already added, compared exactly, is skipped too, e.g. a key OBJECTID, or a
                // key that repeats a non-geometry column.
                if (column == "GDB_DATASET" || column == "TABLE" || fields.Find(field => field.Name == column) != null)
                {
                    continue;
                }

                string type = "";
                string subtype = "";
                int length = 0;
                int scale = 0;
                int dim = 0;
                bool hasm = false;

                TypeParse(value, ref type, ref length, ref scale);
                // TypeParse runs on every value first; only when its type is GEOMETRY is the same
                // string parsed again for subtype and dimension.
                if (type == "GEOMETRY")
                {
                    TypeGeometryParse(value, ref type, ref subtype, ref dim, ref hasm);
                }
                if (type == "GEOMETRY")
                {
                    GeometryType geomType = GeometryType.Unknown;
                    // Subtypes map point, multipoint, line and area to the four geometry types,
                    // matched case-sensitively. An unknown subtype is reported, its column is
                    // dropped, and it does not count toward the one-geometry limit.
                    if (subtype == "point")
                    {
                        geomType = GeometryType.Point;
                    }
                    else if (subtype == "multipoint")
                    {
                        geomType = GeometryType.Multipoint;
                    }
                    else if (subtype == "line")
                    {
                        geomType = GeometryType.Polyline;
                    }
                    else if (subtype == "area")
                    {
                        geomType = GeometryType.Polygon;
                    }
                    else
                    {
                        Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute Geometry Type {name}.{column}.{type}.{subtype} unknown");
                        continue;
                    }
                    // Only the first valid geometry column becomes the shape; every later one is
                    // reported and dropped.
                    nGeom++;
                    if (nGeom > 1)
                    {
                        Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute Geometry {name}.{column}.{type} a geometry is alreay definied");
                        continue;
                    }
                    // The shape uses the current geodatabase's spatial reference as set by Open.
                    // HasM is always false here, and HasZ is true only for dim 3, so dim 2 or 0
                    // gives a 2D shape.
                    shape = new ShapeDescription(column, geomType, CurrentGeodatabase.SpatialReference);
                    shape.HasM = false;
                    shape.HasZ = dim >= 3 ? true : false;
                    continue;
                }
                else if (type == "CHAR")
                {
                    // CHAR becomes a String field with the parsed length, which defaults to 80
                    // when none is given.
                    FieldDescription fd = new FieldDescription(column, FieldType.String);
                    fd.Length = length;
                    fields.Add(fd);
                    continue;
                }
                else if (type == "NUMBER")
                {
                    FieldDescription fd = new FieldDescription(column, FieldType.Double);
                    fields.Add(fd);
                    continue;
                }
                else if (type == "INTEGER")
                {
                    FieldDescription fd = new FieldDescription(column, FieldType.Integer);
                    fields.Add(fd);
                    continue;
                }
                else if (type == "SMALLINT")
                {
                    FieldDescription fd = new FieldDescription(column, FieldType.SmallInteger);
                    fields.Add(fd);
                    continue;
                }
                else if (type == "DATE")
                {
                    FieldDescription fd = new FieldDescription(column, FieldType.Date);
                    fields.Add(fd);
                    continue;
                }
                else
                {
                    // A column with an unknown type is reported and dropped, but the table or
                    // feature class is still built from the remaining columns.
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute Type {name}.{column}.{type} unknown");
                    continue;
                }
            }

            // A shape makes the result a FeatureClassDescription; callers tell the two kinds apart
            // with is and as.
            if (shape == null)
            {
                return new TableDescription(name, fields);
            }
            else
            {
                return new FeatureClassDescription(name, fields, shape);
            }
        }

        /// <summary>
        /// Create new Feature/Table
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool CreateObjectClass(Dictionary<string, object> input)
        {
            bool ok = false;

            if (CurrentGeodatabase == null)
            {
                return ok;
            }

            // Missing TABLE is reported with the OUT.TABLE wording, as in the other methods that
            // take an input dictionary.
            if (!input.ContainsKey("TABLE"))
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"OUT.TABLE is not defined");
                return ok;
            }
            string name = (string)input["TABLE"];

            /* check if Feature or Table exists */
            bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(name));
            bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(name));
            if (isFeature || isTable)
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {name} already defined");
                return ok;
            }

            Geodatabase gdb = CurrentGeodatabase.Geodatabase;
            
            /* create DLL for Feature/Table */
            TableDescription tableDescription = CreateFields(input);

            bool isFeatureClass = tableDescription is FeatureClassDescription;
            if (isFeatureClass)
            {
                FeatureClassDescription fcDescription = (FeatureClassDescription)tableDescription;
                // With GDB_DATASET the class is placed in a feature dataset. An existing dataset
                // is looked up and reused. If anything in that try throws, a new dataset is queued
                // with the current spatial reference and the class is created inside its token.
                // The record's shared SchemaBuilder collects everything for a single Build.
                if (input.ContainsKey("GDB_DATASET"))
                {
                    string? dataset = (string)input["GDB_DATASET"];
                    try
                    {
                        /* check if dataset already exists */
                        using FeatureDatasetDefinition datasetDefinition = gdb.GetDefinition<FeatureDatasetDefinition>(dataset);
                        FeatureDatasetDescription fdDefinition = new FeatureDatasetDescription(datasetDefinition);
                        CurrentGeodatabase.SchemaBuilder.Create(fdDefinition, fcDescription);
                    }
                    catch
                    {
                        /* new one */
                        FeatureDatasetDescription fdDescription = new FeatureDatasetDescription(dataset, CurrentGeodatabase.SpatialReference);
                        FeatureDatasetToken fdToken = CurrentGeodatabase.SchemaBuilder.Create(fdDescription);
                        FeatureDatasetDescription fdDefinition = new FeatureDatasetDescription(fdToken);
                        CurrentGeodatabase.SchemaBuilder.Create(fdDefinition, fcDescription);
                    }
                }
                else
                {
                    CurrentGeodatabase.SchemaBuilder.Create(fcDescription);
                }
            }
            else
            {
                CurrentGeodatabase.SchemaBuilder.Create(tableDescription);
            }

            bool buildStatus = false;
            // Build applies the pending operations on the record's SchemaBuilder. On an exception
            // its error messages are shown and a new exception is thrown. A false result leaves ok
            // false and the caches unchanged.
            TaskUtils.StartQueuedTask(() =>
            {
                try
                {
                    buildStatus = CurrentGeodatabase.SchemaBuilder.Build();
                }
                catch
                {
                    foreach (string eMsg in CurrentGeodatabase.SchemaBuilder.ErrorMessages)
                    {
                        Arcgis.C_MSG_DISPLAY_ERROR_C(eMsg);
                    }
                    throw new System.Exception($"Feature/Table {name} can not be created");
                }
                return;
            });
            // On success the new dataset is opened by its normalized name, its fields are read,
            // and it is added to Features or Tables and to the matching model list. Later writes
            // and existence checks then see it without running ReadModel again.
            if (buildStatus)
            {
                ok = true;
                if (isFeatureClass)
                {
                    ArcGIS.Core.Data.FeatureClass? featureClass = null;
                    TaskUtils.StartQueuedTask(() =>
                    {
                        featureClass = gdb.OpenDataset<FeatureClass>(GetFeatureTableClassName(name));
                        return;
                    });
                    if (featureClass != null)
                    {
                        TaskUtils.StartQueuedTask(() =>
                        {
                            featureClass.GetDefinition().GetFields();
                            return;
                        });
                        CurrentGeodatabase.Features.Add(GetFeatureTableClassName(featureClass.GetName()), featureClass);
                        FeatureDefinitionRecord fdefr = new FeatureDefinitionRecord();
                        fdefr.FeatureClassDefinition = featureClass.GetDefinition();
                        if (input.ContainsKey("GDB_DATASET"))
                        {
                            // The dataset name recorded in the model comes from input. A class
                            // created without GDB_DATASET keeps the record's default dataset name.
                            fdefr.DatasetName = (string)input["GDB_DATASET"];
                        }
                        ((List<FeatureDefinitionRecord>)CurrentGeodatabase.Model["FeatureClassDefinition"]).Add(fdefr);
                    }
                }
                else
                {
                    ArcGIS.Core.Data.Table? table = null;
                    TaskUtils.StartQueuedTask(() =>
                    {
                        table = gdb.OpenDataset<Table>(GetFeatureTableClassName(name));
                        return;
                    });
                    if (table != null)
                    {
                        TaskUtils.StartQueuedTask(() =>
                        {
                            table.GetDefinition().GetFields();
                            return;
                        });
                        CurrentGeodatabase.Tables.Add(GetFeatureTableClassName(table.GetName()), table);
                        ((List<TableDefinition>)CurrentGeodatabase.Model["TableDefinition"]).Add(table.GetDefinition());
                    }
                }
            }

            return ok;
        }

        /// <summary>
        /// Modify existing Feature/Table
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool AlterObjectClass(Dictionary<string, object> input)
        {
            bool ok = false;

            if (CurrentGeodatabase == null)
            {
                return ok;
            }

            if (!input.ContainsKey("TABLE"))
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"OUT.TABLE is not defined");
                return ok;
            }
            string name = (string)input["TABLE"];

            Geodatabase gdb = CurrentGeodatabase.Geodatabase;

            /* check if Feature or Table exists */
            bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(name));
            bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(name));
            // Altering requires a cached class with this name; otherwise a message is shown and
            // false is returned before any description is built.
            if (!isFeature && !isTable)
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {name} does not exist");
                return ok;
            }

            /* create DLL for Feature/Table */
            TableDescription tableDescription = CreateFields(input);

            // For a feature class, input must include a geometry column. CreateFields returns a
            // FeatureClassDescription only in that case, and otherwise the change is refused.
            if (isFeature)
            {
                FeatureClassDescription fcDescription = tableDescription as FeatureClassDescription;
                if (fcDescription == null)
                {
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature {name} geometry not set");
                    return ok;
                }
                if (input.ContainsKey("GDB_DATASET"))
                {
                    string? dataset = (string)input["GDB_DATASET"];
                    try
                    {
                        /* check if dataset already exists */
                        gdb.GetDefinition<FeatureDatasetDefinition>(dataset);
                        CurrentGeodatabase.SchemaBuilder.Modify(fcDescription);
                    }
                    catch
                    {
                        /* new one */
                        FeatureDatasetDescription fdDescription = new FeatureDatasetDescription(dataset, CurrentGeodatabase.SpatialReference);
                        CurrentGeodatabase.SchemaBuilder.Modify(fcDescription);
                    }
                }
                else
                {
                    CurrentGeodatabase.SchemaBuilder.Modify(fcDescription);
                }
            }
            else
            {
                CurrentGeodatabase.SchemaBuilder.Modify(tableDescription);
            }

            bool buildStatus = false;
            // Build runs on the shared SchemaBuilder in the same way as in CreateObjectClass,
            // showing its error messages and rethrowing when it throws.
            TaskUtils.StartQueuedTask(() =>
            {
                try
                {
                    buildStatus = CurrentGeodatabase.SchemaBuilder.Build();
                }
                catch
                {
                    foreach (string eMsg in CurrentGeodatabase.SchemaBuilder.ErrorMessages)
                    {
                        Arcgis.C_MSG_DISPLAY_ERROR_C(eMsg);
                    }
                    throw new System.Exception($"Feature/Table {name} can not be updated");
                }
                return;
            });
            // After a successful build the cached dataset, its dictionary entry and its model
            // record are replaced with freshly opened ones, so later reads see the new field list.
            // Old model entries are matched by name, ignoring case.
            if (buildStatus)
            {
                ok = true;
                if (isFeature)
                {
                    ArcGIS.Core.Data.FeatureClass? featureClass = null;
                    TaskUtils.StartQueuedTask(() =>
                    {
                        featureClass = gdb.OpenDataset<FeatureClass>(GetFeatureTableClassName(name));
                        return;
                    });
                    if (featureClass != null)
                    {
                        CurrentGeodatabase.Features.Remove(GetFeatureTableClassName(name));
                        CurrentGeodatabase.Features.Add(GetFeatureTableClassName(featureClass.GetName()), featureClass);
                        ((List<FeatureDefinitionRecord>)CurrentGeodatabase.Model["FeatureClassDefinition"]).RemoveAll(item => item.FeatureClassDefinition.GetName().Equals(featureClass.GetName(), StringComparison.InvariantCultureIgnoreCase));
                        FeatureDefinitionRecord fdefr = new FeatureDefinitionRecord();
                        TaskUtils.StartQueuedTask(() =>
                        {
                            fdefr.FeatureClassDefinition = featureClass.GetDefinition();
                            return;
                        });
                        // The dataset name again comes only from input, so a class altered without
                        // GDB_DATASET is recorded with the default dataset name.
                        if (input.ContainsKey("GDB_DATASET"))
                        {
                            fdefr.DatasetName = (string)input["GDB_DATASET"];
                        }
                        ((List<FeatureDefinitionRecord>)CurrentGeodatabase.Model["FeatureClassDefinition"]).Add(fdefr);
                    }
                }
                else
                {
                    ArcGIS.Core.Data.Table? table = null;
                    TaskUtils.StartQueuedTask(() =>
                    {
                        table = gdb.OpenDataset<Table>(GetFeatureTableClassName(name));
                        return;
                    });
                    if (table != null)
                    {
                        CurrentGeodatabase.Tables.Remove(GetFeatureTableClassName(name));
                        CurrentGeodatabase.Tables.Add(GetFeatureTableClassName(table.GetName()), table);
                        ((List<TableDefinition>)CurrentGeodatabase.Model["TableDefinition"]).RemoveAll(item => item.GetName().Equals(table.GetName(), StringComparison.InvariantCultureIgnoreCase));
                        ((List<TableDefinition>)CurrentGeodatabase.Model["TableDefinition"]).Add(table.GetDefinition());
                    }
                }

            }
            return ok;
        }

        /// <summary>
        /// Delete Feature/Table
        /// </summary>
        /// <param name="feature"></param>
        /// <returns></returns>
        public static bool DeleteObjectClass(string feature)
        {
            bool ok = false;

            if (CurrentGeodatabase == null)
            {
                return ok;
            }

            Geodatabase gdb = CurrentGeodatabase.Geodatabase;

            /* check if Feature or Table exists */
            bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(feature));
            bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(feature));
            if (!isFeature && !isTable)
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} not defined");
                return ok;
            }

            /* delete DLL for Feature/Table */

            if (isFeature)
            {
                // An error while queuing the delete is reported and nothing is built.
                try
                {
                    // The class is queued for deletion. If it sits in a feature dataset holding
                    // fewer than two feature classes, counting itself, the dataset is queued for
                    // deletion as well. A dataset with one class therefore loses both, and a
                    // dataset with three loses only this class.
                    FeatureClass featureClass = CurrentGeodatabase.Features[GetFeatureTableClassName(feature)];
                    FeatureClassDescription fcDescription = new FeatureClassDescription(featureClass.GetDefinition());
                    CurrentGeodatabase.SchemaBuilder.Delete(fcDescription);
                    FeatureDataset featureDataset = featureClass.GetFeatureDataset();
                    if (featureDataset != null)
                    {
                        IEnumerable<Definition> dependentDefinitions = gdb.GetRelatedDefinitions(featureDataset.GetDefinition(), DefinitionRelationshipType.DatasetInFeatureDataset);
                        int nFeature = dependentDefinitions.Where(entry => entry.DatasetType == DatasetType.FeatureClass).Count();
                        if (nFeature < 2)
                        {
                            FeatureDatasetDescription fdDescription = new FeatureDatasetDescription(featureDataset.GetDefinition());
                            CurrentGeodatabase.SchemaBuilder.Delete(fdDescription);
                        }
                    }
                }
                catch (Exception e)
                {
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} can not be deleted");
                    Arcgis.C_MSG_DISPLAY_ERROR_C(e.ToString());
                    return ok;
                }
            }
            else
            {
                try
                {
                    // Tables are deleted through a description built from their current
                    // definition; any exception while queuing is reported and false is returned.
                    ArcGIS.Core.Data.Table table = CurrentGeodatabase.Tables[GetFeatureTableClassName(feature)];
                    TableDescription tableDescription = new TableDescription(table.GetDefinition());
                    CurrentGeodatabase.SchemaBuilder.Delete(tableDescription);
                }
                catch (Exception e)
                {
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} can not be deleted");
                    Arcgis.C_MSG_DISPLAY_ERROR_C(e.ToString());
                    return ok;
                }
            }

            bool buildStatus = false;
            // Nothing is removed from the geodatabase until this Build runs, and a build exception
            // shows the builder's messages before it is rethrown.
            TaskUtils.StartQueuedTask(() =>
            {
                try
                {
                    buildStatus = CurrentGeodatabase.SchemaBuilder.Build();
                }
                catch
                {
                    foreach (string eMsg in CurrentGeodatabase.SchemaBuilder.ErrorMessages)
                    {
                        Arcgis.C_MSG_DISPLAY_ERROR_C(eMsg);
                    }
                    throw new System.Exception($"Feature/Table {feature} can not be updated");
                }
                return;
            });
            // Caches are updated only after a successful build. Model entries are removed by
            // comparing names through GetFeatureTableClassName, so prefixed and unprefixed names
            // match.
            if (buildStatus)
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

            return ok;
        }

        /// <summary>
        /// Clear Row-Buffer of unused fields
        /// Fill in this objects value of the row
        /// </summary>
        /// <param name="cursor"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        private static void FillRowBuffer(MyInsertCursor cursor, Dictionary<string, object> input)
        {
            // Each class has one RowBuffer that is reused for every row. Every editable field is
            // cleared first, so no value carries over from the previous row of that class.
            RowBuffer rowBuffer = cursor.RowBuffer;

            /* clear mandatory fields */
            foreach (Field field in rowBuffer.GetFields())
            {
                if (field.IsEditable)
                {
                    rowBuffer[field.Name] = null;
                }
            }

            // Each input key is matched to a field by lower-cased name. Keys that match no field,
            // such as TABLE or GDB_DATASET, are ignored. A mismatched value is reported and its
            // field stays null, and WriteObject still inserts the row.
            IReadOnlyList<Field> dataSetFields = cursor.Fields;
            foreach (KeyValuePair<string, object> element in input)
            {
                string column = element.Key;
                object value = element.Value;
                Field field = dataSetFields.Where(f => f.Name.ToLower() == column.ToLower()).FirstOrDefault();
                if (field != null)
                {
                    FieldType fieldType = field.FieldType;
                    if (fieldType == FieldType.SmallInteger || fieldType == FieldType.Integer)
                    {
                        int ivalue;
                        // Integers are parsed from the value's text, so 42 and "42" both work,
                        // while "4.2" fails and is reported. A null value throws on ToString,
                        // which WriteObject reports as a write failure.
                        if (!int.TryParse(value.ToString(), out ivalue))
                        {
                            Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute type {cursor.FeatureOrTableName}.{column} mismatch, must be integer");
                            continue;
                        }
                        else
                        {
                            rowBuffer[field.Name] = ivalue;
                            continue;
                        }
                    }
                    else if (fieldType == FieldType.Single || fieldType == FieldType.Double)
                    {
                        double dvalue;
                        // double.TryParse without a culture argument uses the current culture, so
                        // the decimal separator follows the machine settings; e.g. "1,5" may or
                        // may not parse.
                        if (!double.TryParse(value.ToString(), out dvalue))
                        {
                            Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute type {cursor.FeatureOrTableName}.{column} mismatch, must be real");
                            continue;
                        }
                        else
                        {
                            rowBuffer[field.Name] = dvalue;
                            continue;
                        }
                    }
                    else if (fieldType == FieldType.String)
                    {
                        // A non-string value makes this cast throw, which WriteObject reports as a
                        // write failure. A null value is reported here and the field is left
                        // empty.
                        string? svalue = (string?)value;
                        if (svalue == null)
                        {
                            Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute type {cursor.FeatureOrTableName}.{column} mismatch, must be text");
                            continue;
                        }
                        else
                        {
                            // Text longer than the field is cut to the field length and reported;
                            // for example a 100-character value for a length-80 field keeps its
                            // first 80 characters.
                            if (svalue.Length > field.Length)
                            {
                                int originalLength = svalue.Length;
                                svalue = svalue.Substring(0, field.Length);
                                Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute string value {cursor.FeatureOrTableName}.{column} too long, shorted from length {originalLength} to {field.Length}");
                            }
                            rowBuffer[field.Name] = svalue;
                            continue;
                        }
                    }
                    else if (fieldType == FieldType.Date)
                    {
                        string? svalue = (string?)value;
                        if (svalue == null)
                        {
                            Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute type {cursor.FeatureOrTableName}.{column} mismatch, must be date");
                            continue;
                        }
                        else
                        {
                            // Dates are assigned as the given text, without parsing here; the row
                            // buffer receives the string itself.
                            rowBuffer[field.Name] = svalue;
                        }
                    }
                    else if (fieldType == FieldType.Geometry)
                    {
                        // The value must be a Geometry object whose GeometryType equals the
                        // class's shape type, e.g. a Polyline for a line class. It is always
                        // written to the class's shape field.
                        string shapeFieldName = cursor.ShapeField;
                        GeometryType shapeType = cursor.ShapeType;
                        Geometry geomValue = (Geometry)value;
                        if (geomValue == null)
                        {
                            Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute type {cursor.FeatureOrTableName}.{column} mismatch, must be geometry");
                            continue;
                        }
                        else if (geomValue.GeometryType != shapeType)
                        {
                            Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute type {cursor.FeatureOrTableName}.{column} mismatch, must be {shapeType.ToString()}");
                            continue;
                        }
                        else
                        {
                            // For a class without Z, a Z-aware geometry is rebuilt from its 2D
                            // coordinates in the same spatial reference. Z-less input, or any
                            // input for a Z-enabled class, is written unchanged.
                            if (cursor.ShapeHasZ == false && geomValue.HasZ)
                            {
                                if (geomValue.GeometryType == GeometryType.Point)
                                {
                                    MapPoint g = (MapPoint)geomValue;
                                    geomValue = MapPointBuilderEx.CreateMapPoint(g.Coordinate2D, g.SpatialReference);
                                }
                                else if (geomValue.GeometryType == GeometryType.Multipoint)
                                {
                                    ArcGIS.Core.Geometry.Multipoint g = (ArcGIS.Core.Geometry.Multipoint)geomValue;
                                    geomValue = MultipointBuilderEx.CreateMultipoint(g.Copy2DCoordinatesToList(), g.SpatialReference);
                                }
                                else if (geomValue.GeometryType == GeometryType.Polyline)
                                {
                                    ArcGIS.Core.Geometry.Polyline g = (ArcGIS.Core.Geometry.Polyline)geomValue;
                                    geomValue = PolylineBuilderEx.CreatePolyline(g.Copy2DCoordinatesToList(), g.SpatialReference);
                                }
                                else if (geomValue.GeometryType == GeometryType.Polygon)
                                {
                                    ArcGIS.Core.Geometry.Polygon g = (ArcGIS.Core.Geometry.Polygon)geomValue;
                                    geomValue = PolygonBuilderEx.CreatePolygon(g.Copy2DCoordinatesToList(), g.SpatialReference);
                                }
                            }
                            rowBuffer[shapeFieldName] = geomValue;
                        }
                    }
                    else
                    {
                        // Every other field type is reported as unsupported, including the OID
                        // field when input carries an OBJECTID key.
                        Arcgis.C_MSG_DISPLAY_ERROR_C($"Attribute type {cursor.FeatureOrTableName}.{column} not supported");
                        continue;
                    }
                }
            }

        }

        /// <summary>
        /// Write pending buffered objects to database
        /// </summary>
        /// <param name="force"></param>
        private static void WriteObjectFlush(bool force = false)
        {
            // Rows inserted since the last flush are summed over every insert cursor of the
            // current geodatabase. Unless force is set, nothing happens until the total reaches
            // CommitInterval. With 250 and 100 plus 150 pending rows in two classes, both cursors
            // are flushed. Callers check CurrentGeodatabase for null first.
            int count = 0;
            foreach (KeyValuePair<string, MyInsertCursor> cursor in CurrentGeodatabase.InsertRowCursor)
            {
                count += cursor.Value.InsertRowCursorCount;
            }
            if (count < CurrentGeodatabase.CommitInterval && !force)
            {
                return;
            }

            foreach (KeyValuePair<string, MyInsertCursor> insertCursor in CurrentGeodatabase.InsertRowCursor)
            {
                if (insertCursor.Value.InsertRowCursor != null)
                {
                    if (insertCursor.Value.InsertRowCursorCount != 0)
                    {
                        // Each counter is reset before its queued Flush, and cursors with no
                        // pending rows are skipped.
                        insertCursor.Value.InsertRowCursorCount = 0;
                        TaskUtils.StartQueuedTask(() =>
                        {
                            try
                            {
                                insertCursor.Value.InsertRowCursor.Flush();
                            }
                            catch( Exception e)
                            {
                                throw new System.Exception($"Feature/Table {insertCursor.Key} write failure", e);
                            }
                            return;
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Write object
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static bool WriteObject(ref Dictionary<string, object> input)
        {
            bool ok = false;

            if (CurrentGeodatabase == null)
            {
                return ok;
            }

            if (!input.ContainsKey("TABLE"))
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"OUT.TABLE is not defined");
                return ok;
            }
            string? feature = (string)input["TABLE"];

            // The flush runs before this row is inserted. With an interval of 250, the batch
            // holding the 250th row is flushed on the next WriteObject call, or by Commit or
            // Close.
            Interface_Geodatabase.WriteObjectFlush();

            // An insert cursor is created on the first write to a class and reused afterwards,
            // keyed by the normalized class name.
            if (!CurrentGeodatabase.InsertRowCursor.ContainsKey(GetFeatureTableClassName(feature)))
            {
                /* check if Feature or Table exists */
                bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(feature));
                bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(feature));
                if (!isFeature && !isTable)
                {
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} not defined");
                    return ok;
                }

                if (isFeature)
                {
                    FeatureClass featureClass = CurrentGeodatabase.Features[GetFeatureTableClassName(feature)];
                    // In a file-type geodatabase each feature class is checked once. An existing
                    // spatial index is deleted through a separate SchemaBuilder, and its
                    // description is kept so Close can recreate it. A failed delete is reported
                    // and recorded as null, as is a class without an index.
                    if (GetGdbType().Equals("FILE"))
                    {
                        if (!CurrentGeodatabase.SpatialIndexDescription.ContainsKey(GetFeatureTableClassName(feature)))
                        {
                            if (featureClass.GetDefinition().HasSpatialIndex())
                            {
                                SpatialIndexDescription sid = new SpatialIndexDescription(new FeatureClassDescription(featureClass.GetDefinition()));
                                SchemaBuilder schemaBuilder = new SchemaBuilder(CurrentGeodatabase.Geodatabase);
                                schemaBuilder.Delete(sid);
                                if (schemaBuilder.Build())
                                {
                                    CurrentGeodatabase.SpatialIndexDescription.Add(GetFeatureTableClassName(feature), sid);
                                }
                                else
                                {
                                    CurrentGeodatabase.SpatialIndexDescription.Add(GetFeatureTableClassName(feature), null);
                                    Arcgis.C_MSG_DISPLAY_C($"Feature/Table {feature}: could not delete spatial-index");
                                    foreach (string eMsg in schemaBuilder.ErrorMessages)
                                    {
                                        Arcgis.C_MSG_DISPLAY_C(eMsg);
                                    }
                                }
                            }
                            else
                            {
                                CurrentGeodatabase.SpatialIndexDescription.Add(GetFeatureTableClassName(feature), null);
                            }
                        }
                    }

                    // The cursor record caches the definition data (name, fields, shape field,
                    // shape type, Z flag) and a row buffer, so later writes to this class read
                    // none of it again.
                    CurrentGeodatabase.InsertRowCursor.Add(GetFeatureTableClassName(feature), new MyInsertCursor()
                    {
                        InsertRowCursor = featureClass.CreateInsertCursor(),
                        InsertRowCursorCount = 0,
                        IsFeature = true,
                        FeatureOrTableName = featureClass.GetDefinition().GetName(),
                        Fields = featureClass.GetDefinition().GetFields(),
                        ShapeField = featureClass.GetDefinition().GetShapeField(),
                        ShapeType = featureClass.GetDefinition().GetShapeType(),
                        ShapeHasZ = featureClass.GetDefinition().HasZ(),
                        RowBuffer = featureClass.CreateRowBuffer()
                    }) ;

                }
                else
                {
                    ArcGIS.Core.Data.Table table = CurrentGeodatabase.Tables[GetFeatureTableClassName(feature)];
                    // Table cursors leave IsFeature at its default, so the geometry check below is
                    // skipped for them.
                    CurrentGeodatabase.InsertRowCursor.Add(GetFeatureTableClassName(feature), new MyInsertCursor()
                    {
                        InsertRowCursor = table.CreateInsertCursor(),
                        InsertRowCursorCount = 0,
                        FeatureOrTableName = table.GetDefinition().GetName(),
                        Fields = table.GetDefinition().GetFields(),
                        RowBuffer = table.CreateRowBuffer()
                    });
                }
            }
            MyInsertCursor insertCursor = CurrentGeodatabase.InsertRowCursor[GetFeatureTableClassName(feature)];

            /* write it */
            try
            {
                FillRowBuffer(insertCursor, input);
                if (insertCursor.IsFeature)
                {
                    // A feature without geometry is reported. It is still inserted unless
                    // SPATIAL_GEOM_NULL was ON, in which case the row is refused and false is
                    // returned.
                    if (insertCursor.RowBuffer[insertCursor.ShapeField] == null)
                    {
                        Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature {feature} geometry not set");
                        if (CurrentGeodatabase.Geomnull)
                        {
                            Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} write failure");
                            return ok;
                        }
                    }
                }
                // Only a successful insert counts toward the commit interval. Any exception in
                // filling or inserting is reported with the class name and leaves the counter
                // unchanged.
                insertCursor.InsertRowCursor.Insert(insertCursor.RowBuffer);
                insertCursor.InsertRowCursorCount++;
                ok = true;
            }
            catch (Exception ex)
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} write failure");
                Arcgis.C_MSG_DISPLAY_ERROR_C( ex.ToString());
            }

            return ok;
        }


        /// <summary>
        /// Setcommit interval
        /// </summary>
        /// <param name="interval"></param>
        public static void SetCommitInterval(int interval)
        {
            if (CurrentGeodatabase == null)
            {
                return;
            }
            // A zero or negative interval falls back to 250, the same default that Open uses.
            if(interval <= 0)
            {
                interval = 250;
            }
            CurrentGeodatabase.CommitInterval = interval;
        }

        /// <summary>
        /// Do a commit
        /// </summary>
        public static void Commit()
        {
            if (CurrentGeodatabase == null)
            {
                return;
            }
            // Forces a flush of every insert cursor that has pending rows. ApplyEdits is not
            // called here; Close is where that happens.
            WriteObjectFlush(force : true);
        }


        /// <summary>
        /// Read fields from current row
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        private static void ReadRow(Row input, Dictionary<string, object> output)
        {
            // Every field of the row is copied into output by position. Dots in field names become
            // underscores, e.g. "t.NAME" becomes "t_NAME". A field whose value cannot be read is
            // reported and left out.
            IReadOnlyList<Field> fields = input.GetFields();
            for (int i = 0; i < fields.Count; i++)
            {
                Field f = fields[i];
                string fname = f.Name.Replace('.', '_');
                object value = null;
                try
                {
                    value = input[i];
                }
                catch (Exception)
                {
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"Could not retrieve field: {f.Name} for table: {input.GetTable().GetName()}");
                    continue;
                }
                if (value == null)
                {
                    // Null values are stored as null under the field name, so the key is present
                    // even for empty fields.
                    output[fname] = value;
                    continue;
                }
                FieldType fieldType = f.FieldType;
                // Integer and OID values are parsed again from text. A value that does not fit an
                // int fails TryParse and no key is written for it.
                if (fieldType == FieldType.SmallInteger || fieldType == FieldType.Integer || fieldType == FieldType.OID)
                {
                    int ivalue;
                    if (int.TryParse(value.ToString(), out ivalue))
                    {
                        output[fname] = ivalue;
                    };
                }
                else if (fieldType == FieldType.Single || fieldType == FieldType.Double)
                {
                    double dvalue;
                    if (double.TryParse(value.ToString(), out dvalue))
                    {
                        output[fname] = dvalue;
                    };
                }
                else if (fieldType == FieldType.String || fieldType == FieldType.GUID || fieldType == FieldType.GlobalID || fieldType == FieldType.XML)
                {
                    // String-like types are cast to string, and only non-null results are stored.
                    string? svalue = (string?)value;
                    if (svalue != null)
                    {
                        output[fname] = svalue;
                    }
                }
                else if (fieldType == FieldType.Date)
                {
                    DateTime dvalue = (DateTime)value;
                    // Dates are written as text in the yyyy-MM-ddTHH:mm:ss pattern, with no
                    // fraction of a second and no time zone.
                    output[fname] = dvalue.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss");
                }
                else if (fieldType == FieldType.Geometry)
                {
                       // Geometry is stored as the object itself, not as text. Field types not
                       // handled above get no entry in output.
                       ArcGIS.Core.Geometry.Geometry? g = (ArcGIS.Core.Geometry.Geometry?)value;
                        if (g != null)
                        {
                            output[fname] = g;
                        }
                }
            }
        }


        /// <summary>
        /// Read and answer one object from database
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public static Dictionary<string, object> ReadObject(string feature, string whereClause)
        {
            // Null is returned when there is no current geodatabase, when the class is unknown, at
            // the end of the rows, or after a read failure. Otherwise the result is one row plus
            // TABLE and GDB_DATASET entries.
            Dictionary<string, object> output = null;

            if (CurrentGeodatabase == null)
            {
                return output;
            }

            /* check if Feature or Table exists */
            bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(feature));
            bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(feature));
            if (!isFeature && !isTable)
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} not defined");
                return output;
            }

            if (isFeature)
            {
                // There is one shared read cursor per geodatabase. Calling again with the same
                // name, compared ignoring case and as passed, continues the open search and
                // ignores the new whereClause and fence. A different name disposes it and starts
                // over, so alternating between two names restarts each from its first row.
                bool openCursor = false;
                if (CurrentGeodatabase.ReadRowCursor != null)
                {
                    if (CurrentGeodatabase.ReadRowCursorName.Equals(feature, StringComparison.CurrentCultureIgnoreCase))
                    {
                        openCursor = true;
                    }
                }
                if (!openCursor)
                {
                    FeatureClass featureClass = CurrentGeodatabase.Features[GetFeatureTableClassName(feature)];
                    ArcGIS.Core.Data.SpatialQueryFilter queryFilter = new ArcGIS.Core.Data.SpatialQueryFilter();
                    queryFilter.SubFields = "*";
                    if (!string.IsNullOrWhiteSpace(whereClause))
                    {
                        queryFilter.WhereClause = whereClause;
                    }
                    // The fence from SetFence applies only to feature-class searches, with the
                    // relationship from SetFenceMode; table reads ignore it.
                    if (CurrentGeodatabase.Fence != null)
                    {
                        queryFilter.FilterGeometry = CurrentGeodatabase.Fence;
                        queryFilter.SpatialRelationship = CurrentGeodatabase.FenceMode;
                    }
                    ArcGIS.Core.Data.FeatureDataset fd = featureClass.GetFeatureDataset();
                    CurrentGeodatabase.ReadRowCursorName = feature;
                    // The dataset name is cached with the cursor so that every row of the search
                    // can report it; it is null for a class outside any feature dataset.
                    CurrentGeodatabase.ReadRowCursorDatasetName = fd != null ? fd.GetName() : null;
                    CurrentGeodatabase.ReadRowCursor?.Dispose();
                    CurrentGeodatabase.ReadRowCursor = featureClass.Search(queryFilter);
                }

                bool moved = false;
                try
                {
                    moved = CurrentGeodatabase.ReadRowCursor.MoveNext();
                }
                catch (Exception e)
                {
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} read failure");
                    Arcgis.C_MSG_DISPLAY_ERROR_C(e.ToString());
                }
                // When the cursor is exhausted, or MoveNext throws and the failure is reported, the
                // cursor is disposed and its state cleared. The next call with any name then starts
                // a fresh search.
                if (!moved)
                {
                    CurrentGeodatabase.ReadRowCursor.Dispose();
                    CurrentGeodatabase.ReadRowCursor = null;
                    CurrentGeodatabase.ReadRowCursorName = "";
                    CurrentGeodatabase.ReadRowCursorDatasetName = "";
                    return null;
                }

                // The row is disposed after its values are copied; GDB_DATASET is empty when the
                // class has no feature dataset.
                using (ArcGIS.Core.Data.Feature featureRow = (ArcGIS.Core.Data.Feature)CurrentGeodatabase.ReadRowCursor.Current)
                {
                    if (featureRow != null)
                    {
                        output = new Dictionary<string, object>();
                        output["TABLE"] = feature;
                        output["GDB_DATASET"] = CurrentGeodatabase.ReadRowCursorDatasetName != null ? CurrentGeodatabase.ReadRowCursorDatasetName : "";
                        ReadRow(featureRow, output);
                    }
                }

            }
            else
            {
                bool openCursor = false;
                if (CurrentGeodatabase.ReadRowCursor != null)
                {
                    if (CurrentGeodatabase.ReadRowCursorName.Equals(feature, StringComparison.CurrentCultureIgnoreCase))
                    {
                        openCursor = true;
                    }
                }
                if (!openCursor)
                {
                    ArcGIS.Core.Data.Table table = CurrentGeodatabase.Tables[GetFeatureTableClassName(feature)];
                    ArcGIS.Core.Data.QueryFilter queryFilter = new ArcGIS.Core.Data.QueryFilter();
                    queryFilter.WhereClause = whereClause;
                    queryFilter.SubFields = "*";
                    CurrentGeodatabase.ReadRowCursorName = feature;
                    CurrentGeodatabase.ReadRowCursor?.Dispose();
                    CurrentGeodatabase.ReadRowCursor = table.Search(queryFilter);
                }
                bool moved = false;
                try
                {
                    moved = CurrentGeodatabase.ReadRowCursor.MoveNext();
                }
                catch (Exception e)
                {
                    Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} read failure");
                    Arcgis.C_MSG_DISPLAY_ERROR_C(e.ToString());
                }
                if (!moved)
                {
                    CurrentGeodatabase.ReadRowCursor.Dispose();
                    CurrentGeodatabase.ReadRowCursor = null;
                    CurrentGeodatabase.ReadRowCursorName = "";
                    CurrentGeodatabase.ReadRowCursorDatasetName = "";
                    return null;
                }
                // Table rows carry an empty GDB_DATASET, since tables are not placed in feature
                // datasets here.
                using (Row row = CurrentGeodatabase.ReadRowCursor.Current)
                {
                    output = new Dictionary<string, object>();
                    output["TABLE"] = feature;
                    output["GDB_DATASET"] = "";
                    ReadRow(row, output);
                }

            }

            return output;
        }


        /// <summary>
        /// Delete rows
        /// </summary>
        /// <param name="feature"></param>
        /// <param name="whereClause"></param>
        /// <returns></returns>
        public static bool DeleteObject(string feature, string whereClause)
        {
            // Matching rows are deleted in a queued task. A blank whereClause sets no WhereClause,
            // so the filter matches every row of the class. The result is the flag set inside that
            // task.
            bool deleted = false;

            if (CurrentGeodatabase == null)
            {
                return deleted;
            }

            /* check if Feature or Table exists */
            bool isFeature = CurrentGeodatabase.Features.ContainsKey(GetFeatureTableClassName(feature));
            bool isTable = CurrentGeodatabase.Tables.ContainsKey(GetFeatureTableClassName(feature));
            if (!isFeature && !isTable)
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"Feature/Table {feature} not defined");
                return deleted;
            }

            /* delete them all */
            
            if (isFeature)
            {
                FeatureClass featureClass = CurrentGeodatabase.Features[GetFeatureTableClassName(feature)];
                SpatialQueryFilter queryFilter = new SpatialQueryFilter();
                queryFilter.SubFields = "*";
                if (!string.IsNullOrWhiteSpace(whereClause))
                {
                    queryFilter.WhereClause = whereClause;
                }
                TaskUtils.StartQueuedTask(() =>
                {
                    try
                    {
                        featureClass.DeleteRows(queryFilter);
                        deleted = true;
                    }
                    catch (Exception e)
                    {
                        throw new System.Exception($"Could not delete rows for feature/table: {feature} with query: {whereClause}", e);
                    }
                    return;
                });
            }
            else
            {
                ArcGIS.Core.Data.Table table = CurrentGeodatabase.Tables[GetFeatureTableClassName(feature)];
                QueryFilter queryFilter = new QueryFilter();
                queryFilter.SubFields = "*";
                if (!string.IsNullOrWhiteSpace(whereClause))
                {
                    queryFilter.WhereClause = whereClause;
                }
                TaskUtils.StartQueuedTask(() =>
                {
                    try
                    {
                        table.DeleteRows(queryFilter);
                        deleted = true;
                    }
                    catch (Exception e)
                    {
                        throw new System.Exception($"Could not delete rows for feature/table: {feature} with query: {whereClause}", e);
                    }
                    return;
                });
            }
            return deleted;
        }


        /// <summary>
        /// Execute a SQL statement
        /// </summary>
        /// <param name="statement"></param>
        /// <returns></returns>
        public static bool ExecuteSQL(string statement)
        {
            if (CurrentGeodatabase == null)
            {
                return false;
            }

            bool executed = false;

            // The statement runs through DatabaseClient.ExecuteStatement on the current
            // geodatabase. Any exception is swallowed and only shows as a false result.
            TaskUtils.StartQueuedTask(() =>
            {
                try
                {
                    DatabaseClient.ExecuteStatement(CurrentGeodatabase.Geodatabase, statement);
                    executed = true;
                }
                catch
                {
                    executed = false;
                }
                return;
            });

            return executed;
        }


        /// <summary>
        /// Open a cursor based on a sql statement
        /// </summary>
        /// <param name="statement"></param>
        /// <returns></returns>
        public static int OpenCursor(string statement)
        {
            int ret = -1;

            if (CurrentGeodatabase == null)
            {
                return ret;
            }
            Geodatabase gdb = CurrentGeodatabase.Geodatabase;

            QueryDef query = new QueryDef();
            // The statement is split on the whole words select, from and where, in any case.
            // Example: "SELECT a,b FROM t WHERE x=1" gives " a,b ", " t " and " x=1" as
            // sub-fields, tables and where clause. Without "where", only the first two are set.
            string[] parts = Regex.Split(statement, @"\b(?:select|from|where)\b", RegexOptions.IgnoreCase).Where(part => part.Length > 0).ToArray();
            if (parts.Count() > 0)
            {
                query.SubFields = parts[0];
            }
            if (parts.Count() > 1)
            {
                query.Tables = parts[1];
            }
            if (parts.Count() > 2)
            {
                query.WhereClause = parts[2];
            }

            RowCursor rowCursor = null;
            TaskUtils.StartQueuedTask(() =>
            {
                try
                {
                    // The false argument asks for a non-recycling cursor, so each row taken from
                    // Current is a separate object that ReadRow can copy after the cursor moves
                    // on.
                    rowCursor = gdb.Evaluate(query, false);
                }
                catch( Exception ex)
                {
                    throw new System.Exception($"could not open cursor:", ex);
                }
                return;
            });
            if (rowCursor != null)
            {
                // Ids are list positions and are never reused. Closed cursors stay as null slots,
                // so the next id is always the list length. After opening 0 and 1 and closing 0,
                // the next id is 2.
                int id = CurrentGeodatabase.CursorRows.Count;
                CurrentGeodatabase.CursorRows.Insert(id, rowCursor);
                return id;
            }

            return ret;
        }


        /// <summary>
        /// Close a cursor
        /// </summary>
        /// <param name="cid"></param>
        public static void CloseCursor(int cid)
        {
            if (CurrentGeodatabase == null)
            {
                return;
            }
            // ElementAt throws for an id outside the list. An id that is already closed holds null
            // and is ignored.
            RowCursor rowCursor = CurrentGeodatabase.CursorRows.ElementAt(cid);
            if (rowCursor != null)
            {
                rowCursor.Dispose();
                CurrentGeodatabase.CursorRows[cid] = null;
            }
        }


        /// <summary>
        /// Fetch the next record from a cursor
        /// </summary>
        /// <param name="cid"></param>
        /// <returns></returns>
        public static Dictionary<string, object> FetchRow(int cid)
        {
            Dictionary<string, object> ret = null;

            // The indexer throws for an id outside the list. The method returns null for a closed
            // cursor or when no row is left, and for a MoveNext exception, which is reported. An
            // exhausted cursor stays open until CloseCursor.
            if (CurrentGeodatabase == null || CurrentGeodatabase.CursorRows[cid] == null)
            {
                return ret;
            }
            RowCursor rowCursor = CurrentGeodatabase.CursorRows[cid];
            bool moved = false;
            try
            {
                moved = rowCursor.MoveNext();
            }
            catch (Exception e)
            {
                Arcgis.C_MSG_DISPLAY_ERROR_C($"Fetch error cid: {cid}");
                Arcgis.C_MSG_DISPLAY_ERROR_C(e.ToString());
            }
            if (!moved)
            {
                return null;
            }
            // The current row is copied through ReadRow and then disposed. Field names from joined
            // tables such as "t.col" become "t_col". No TABLE or GDB_DATASET entry is added.
            TaskUtils.StartQueuedTask(() =>
            {
                try
                {
                    using (Row row = rowCursor.Current)
                    {
                        ret = new Dictionary<string, object>();
                        ReadRow(row, ret);
                    }
                }
                catch
                {
                    throw new System.Exception($"Fetch error cid: {cid}");
                }
                return;
            });

            return ret;
        }


        /// <summary>
        /// Compress the database
        /// </summary>
        public static bool Compress()
        {
            bool ok = false;

            // Always returns false after a message, whatever the COMPRESS option says.
            Arcgis.C_MSG_DISPLAY_C($"compress is not supported in ArcGIS Pro (CoreHost Applications)");
            return ok;
        }

        /// <summary>
        /// Get feature or table name (object class)
        /// </summary>
        /// <returns></returns>
        public static string GetFeatureTableClassName(string name)
        {
            // Keeps only the part after the last dot and lower-cases it, e.g. "OWNER.DB.Roads"
            // gives "roads" and "Roads" gives "roads". All dictionary keys for tables, feature
            // classes, insert cursors and spatial indexes come from it, so names that differ only
            // in prefix or case are the same entry.
            string clsname = name;
            int pos = name.LastIndexOf('.');
            if (pos > -1)
            {
                clsname = name.Substring(pos + 1);
            }
            return clsname.ToLowerInvariant();
        }

        /// <summary>
        /// Set Parameters
        /// </summary>
        /// <param name="input_param"></param>
        /// <param name="output_param"></param>
        public static void SetInputOutputParams(Dictionary<string, object> input_param, Dictionary<string, object> output_param)
        {
            // Both dictionaries are replaced by reference, so later changes by the caller are seen
            // too. Call this before Open, which reads them.
            Interface_Geodatabase.InputParam = input_param;
            Interface_Geodatabase.OutputParam = output_param;

            // DEBUG set to ON in either dictionary enables debug output. Nothing here turns it
            // off, so a later call without DEBUG leaves it on.
            if (Interface_Geodatabase.InputParam.ContainsKey("DEBUG"))
            {
                if (((String)Interface_Geodatabase.InputParam["DEBUG"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
                {
                    Interface_Geodatabase.DEBUG_ENABLED = true;
                }
            }

            if (Interface_Geodatabase.OutputParam.ContainsKey("DEBUG"))
            {
                if (((String)Interface_Geodatabase.OutputParam["DEBUG"]).Equals("ON", StringComparison.InvariantCultureIgnoreCase))
                {
                    Interface_Geodatabase.DEBUG_ENABLED = true;
                }
            }
        }

        /// <summary>
        /// Gates the progress messages and most error details in Open, Close and ReadModel; other
        /// error messages are shown regardless.
        /// </summary>
        public static bool DEBUG_ENABLED = false;

    }
}
