/*
 * Loads cameras and their rules from a SQL Server database, starts one CameraThread for each
 * camera that has rules, and routes incoming device events to those threads. Open must run first,
 * because it fills _rules and _cameraThreads, which InsertEvent scans and Close tears down. When a
 * thread produces an image, ct_CameraEvent stores it through the SaveObrazek stored procedure. Log
 * output goes to the APS400LogFile passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using APS400.LogFile;
using System.Data;
using APS400.DeviceInterface;
using System.Drawing.Imaging;

namespace CameraServer
{
    /// <summary>
    /// CameraServer
    /// </summary>
    public class CameraServer
    {
        /// <summary>
        /// Gets connected camera threads list
        /// </summary>
        public List<CameraThread> CameraThreads
        {
            get
            {
                // Returns the live list itself, which is null before Open and after Close.
                return _cameraThreads;
            }
        }
        private string _connectionString = string.Empty;
        private List<CameraThread> _cameraThreads = null;
        /// <summary>
        /// A flat list holding the rules of every camera that got a thread. InsertEvent matches
        /// events against this list.
        /// </summary>
        private List<CameraRule> _rules = null;
        private APS400LogFile _logFile = null;
        /// <summary>
        /// Constructs CameraServer class
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="logFile"></param>
        public CameraServer(string connectionString, APS400LogFile logFile)
        {
            _connectionString = connectionString;
            _logFile = logFile;
        }
        /// <summary>
        /// Prepare cameraserver for work
        /// </summary>
        public void Open()
        {
            _cameraThreads = new List<CameraThread>();
            _rules = new List<CameraRule>();
            SqlConnection conn = new SqlConnection(_connectionString);
            try
            {
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                conn.Open();
                comm.CommandText = @"select [Hodnota] from [Promenne] where [Nazev] = 'Verze'";
                int dbVersion = 0;
                object scalar = comm.ExecuteScalar();
                // The cast needs the column to hold an int. A missing row leaves dbVersion at 0.
                if (scalar != null) dbVersion = (int)scalar;
                // Version 24 or higher is required. Otherwise only an error is logged and no
                // camera thread is created.
                if (dbVersion > 23)
                {
                    // Only cameras whose deleted bit 0x01 is clear are loaded. GetString on a NULL
                    // column throws, and the catch below logs it, which ends the load.
                    comm.CommandText = @"select [IdKamera], [Nazev], [Poznamka], [OdkazObrazek], [Odkaz], [Jmeno], [Heslo], [Priznaky], [RequestTimeout] from [Kamera] where ([Priznaky] & 0x01) = 0x00";
                    List<Camera> cameraList = new List<Camera>();
                    SqlDataReader dr = comm.ExecuteReader();
                    while (dr.Read())
                    {
                        Camera camera = new Camera(dr.GetInt32(0),
                                                   dr.GetString(1),
                                                   dr.GetString(2),
                                                   dr.GetString(3),
                                                   dr.GetString(4),
                                                   dr.GetString(5),
                                                   dr.GetString(6),
                                                   dr.GetInt32(7),
                                                   dr.GetInt32(8)
                                                   );
                        // Clears the flag that the constructor leaves true, so a freshly loaded
                        // camera counts as unchanged.
                        camera.Changed = false;
                        cameraList.Add(camera);
                    }
                    // The reader must be closed before the next ExecuteReader on this connection.
                    // A connection allows only one open reader unless multiple active result sets
                    // are enabled.
                    dr.Close();
                    comm.CommandText = @"select [IdKameraPravidlo], [Nazev], [Poznamka], [Id_Kamera], [HW_RidiciModul], [HW_SitovyModul], [KodUdalosti], [Zpozdeni], [Priznaky] from [KameraPravidlo] where [Id_Kamera] = @Id_Kamera and ([Priznaky] & 0x01) = 0x00";
                    // The parameter is added once and its value is replaced for each camera, so
                    // one command serves every rule query.
                    comm.Parameters.AddWithValue("@Id_Kamera", 0);
                    foreach (Camera camera in cameraList)
                    {
                        comm.Parameters["@Id_Kamera"].Value = camera.Id;
                        dr = comm.ExecuteReader();
                        List<CameraRule> ruleList = new List<CameraRule>();
                        while (dr.Read())
                        {
                            ruleList.Add(new CameraRule(dr.GetInt32(0),
                                                        dr.GetString(1),
                                                        dr.GetString(2),
                                                        dr.GetInt32(3),
                                                        dr.GetInt32(4),
                                                        dr.GetInt32(5),
                                                        dr.GetInt32(6),
                                                        dr.GetInt32(7),
                                                        dr.GetInt32(8)
                                                        ));
                        }
                        dr.Close();
                        // A camera without active rules gets no thread and is only logged, so it
                        // is never polled.
                        if (ruleList.Count > 0)
                        {
                            CameraThread ct = new CameraThread(camera, _logFile);
                            foreach (CameraRule rule in ruleList)
                            {
                                _rules.Add(rule);
                                _logFile.Add(new APS400LogItem(EventLevel.Information, this, "Rule added - " + rule.ToString()));
                            }
                            _cameraThreads.Add(ct);
                        }
                        else
                        {
                            _logFile.Add(new APS400LogItem(EventLevel.Information, this, camera.ToString() + " - no rules found."));
                        }
                    }
                }
                else
                {
                    _logFile.Add(new APS400LogItem(EventLevel.Error, this, string.Format("Dabase upgrade required (min. version = 24, current version = {0})", dbVersion)));
                }
                // Threads are subscribed and started only after the connection is closed. If
                // loading throws, the catch runs instead and no thread is started, although the
                // lists keep whatever was added before the failure.
                conn.Close();
                foreach (CameraThread ct in _cameraThreads)
                {
                    // Subscribing before Open ensures that no image raised by the new working
                    // thread is missed.
                    ct.CameraEvent += new CameraEventHandler(ct_CameraEvent);
                    ct.Open();
                }
            }
            catch (Exception ex)
            {
                conn.Close();
                _logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
            }
        }
        /// <summary>
        /// Handles CameraEvent
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="e">CameraEventArgs</param>
        void ct_CameraEvent(object sender, CameraEventArgs e)
        {
            // Runs on the camera's working thread, inside its request loop. It opens its own
            // connection for each image, so threads never share a connection.
            SqlConnection conn = new SqlConnection(_connectionString);
            SqlCommand comm = new SqlCommand();
            comm.Connection = conn;
            comm.CommandText = "SaveObrazek";
            comm.CommandType = CommandType.StoredProcedure;
            comm.Parameters.AddWithValue("@IdObrazek", 0);
            comm.Parameters.AddWithValue("@Id_KameraPravidlo", e.RuleId);
            comm.Parameters.AddWithValue("@Id_Udalost", e.EventId);
            comm.Parameters.AddWithValue("@DatumACas", e.DateTime);
            // These are the JPEG bytes that CameraEventArgs produced when its Bitmap was set.
            comm.Parameters.AddWithValue("@Data", e.BitmapData);
            try
            {
                conn.Open();
                comm.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a failed save does not stop the working
                // thread. In that case the image is simply not stored.
                conn.Close();
                _logFile.Add(new APS400LogItem(EventLevel.Error, this, ex.Message));
            }
        }
        /// <summary>
        /// Properly close the server
        /// </summary>
        public void Close()
        {
            // Each thread is unsubscribed and closed in turn, and every Close can block for its
            // wait time, so the total time grows with the number of cameras. Calling Close before
            // Open throws because the list is still null.
            foreach (CameraThread ct in _cameraThreads)
            {
                // A new delegate for the same method and target compares equal, so -= removes the
                // handler added in Open.
                ct.CameraEvent -= new CameraEventHandler(ct_CameraEvent);
                ct.Close();
            }
            // From here on, InsertEvent would throw on the null list until Open runs again.
            _cameraThreads = null;
            _rules = null;
        }
        /// <summary>
        /// Insert DeviceInterface.Event to cameras to watch it for rules
        /// </summary>
        /// <param name="ev"></param>
        public void InsertEvent(Event ev)
        {
            foreach (CameraRule rule in _rules)
            {
                // A rule matches on system id, on the event's DeviceID against the rule's
                // ModuleId, and on event code. Every matching rule queues its own request, so one
                // event can produce several images.
                if (rule.SystemId == ev.SystemID &&
                    rule.ModuleId == ev.DeviceID &&
                    rule.EventCode == ev.EventID)
                {
                    foreach (CameraThread ct in _cameraThreads)
                    {
                        // Only threads for the rule's camera receive the request. A rule whose
                        // camera has no thread is ignored.
                        if (ct.Camera.Id == rule.IdCamera)
                        {
                            ct.InsertEvent(ev, rule);
                        }
                    }
                }
                
            }
        }
    }
}
