/*
 * Provides one shared helper for a Contacts background service. It decrypts both connection
 * strings from the config file and reads the other settings. It coordinates peer service instances
 * through their Contacts_SrvDetails rows: each instance stamps its own row, and an instance can
 * take over from a stale one by priority or raise a back-office notification. It also reads and
 * writes the contact, registered-contact, config, mobile-format and allow-list tables. Each
 * database method opens its own SqlConnection, writes START, END or ERROR rows through Log, and
 * turns exceptions into null, false or "error". checkSrvMaintenanceAndProcess reads srv_autoSwitch
 * and srv_minutesToNotifyMaintenance, which only setContactsConfigUtilities assigns, so until that
 * runs they stay false and 0.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using ralteNex.Models;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ralteNex
{
    class Functions
    {
        #region GlobalVariables
        /// <summary>
        /// Assigned only by setContactsConfigUtilities and not read anywhere in this class.
        /// </summary>
        public double srv_TimerDelay;
        /// <summary>
        /// Grace period in minutes after a service's last srv_dateProcessed stamp before that
        /// service counts as stale. For example, with 5 and a last stamp at 10:00, the service
        /// counts as stale from 10:05 on.
        /// </summary>
        public double srv_minutesToNotifyMaintenance;
        /// <summary>
        /// Chooses the branch in checkSrvMaintenanceAndProcess: when true, a stale ON service can
        /// be taken over; when false, stale services only trigger notifications.
        /// </summary>
        public bool srv_autoSwitch;

        public double defaultTimerDelay;
        public string JSONContent;
        public string URLEncodedContent;
        /// <summary>
        /// This instance's identity. It selects the instance's own Contacts_SrvDetails row in
        /// updateService and is written into every log row.
        /// </summary>
        public String srvName;
        /// <summary>
        /// When true, the database methods add extra "DBConnection" Opened/Closed log rows around
        /// their own connection use; the connection is opened either way.
        /// </summary>
        public bool isTrace;
        public String conString;
        /// <summary>
        /// Log writes go through this separate connection string, so logging can reach a different
        /// database from the business data.
        /// </summary>
        public String conStringLogs;
        public List<Stream> renderedReportStreams = new List<Stream>();
        public int reportCurrentPageIndex = 0;
        /// <summary>
        /// The length cap is lifted because whole result lists are serialized into log
        /// descriptions, and a large list would otherwise make Serialize throw.
        /// </summary>
        public JavaScriptSerializer JSONserializer;
        /// <summary>
        /// Filled lazily by getInstance; later calls return the same object.
        /// </summary>
        public static Functions SelfInstance;
        /// <summary>
        /// Used both for the two connection strings and for the mobile numbers stored in
        /// Users_Registered_Contacts and User_AllowList.
        /// </summary>
        public AESEncDecryption encDec;
        #endregion
        #region CONSTRUCTOR/DE-CONSTRUCTOR
        /// <summary>
        /// The constructor is private, so instances come only from getInstance. If either named
        /// connection string is absent, the ConnectionStrings lookup yields null and reading
        /// .ConnectionString throws, so getInstance fails.
        /// </summary>
        private Functions()
        {
            encDec = new AESEncDecryption();

            // Both connection strings are decrypted with the same key argument before any database
            // call can succeed.
            conString = encDec.AesDecryptString(ConfigurationManager.ConnectionStrings["ConnectionString"].ConnectionString, "CONNECTION_STRING_KEY_PLACEHOLDER");
            conStringLogs = encDec.AesDecryptString(ConfigurationManager.ConnectionStrings["ConnectionStringLogs"].ConnectionString, "CONNECTION_STRING_KEY_PLACEHOLDER");

            defaultTimerDelay = Convert.ToDouble(ConfigurationManager.AppSettings["defaultTimerDelay"]);

            srvName = Convert.ToString(ConfigurationManager.AppSettings["srvName"]);
            // Convert.ToBoolean of a missing entry gives false, so tracing is off unless the
            // setting is present and parses.
            isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);

            JSONContent = Convert.ToString(ConfigurationManager.AppSettings["JSONContent"]);
            URLEncodedContent = Convert.ToString(ConfigurationManager.AppSettings["URLEncodedContent"]);

            JSONserializer = new JavaScriptSerializer();
            JSONserializer.MaxJsonLength = int.MaxValue;
        }
        /// <summary>
        /// Builds the instance on the first call and returns that same object afterwards, so
        /// settings loaded from config are shared by all callers.
        /// </summary>
        public static Functions getInstance()
        {
            if (SelfInstance == null)
            {
                SelfInstance = new Functions();
            }
            return SelfInstance;
        }
        #endregion
        #region NON_HTTPACCESSIBLE

        /// <summary>
        /// Sets one column of this instance's own service row. When downSrvName is given, the same
        /// batch also marks that other service OFF. Returns "True" or "False" from the affected-row
        /// count, or "error" on any exception. Callers compare after ToLower, since bool.ToString
        /// gives capitalised text.
        /// </summary>
        private string updateService(string field, string value,string downSrvName="")
        {
            SqlCommand cmd = null;
            SqlConnection con = null;

            try
            {
                // The downSrvName part is appended only when a second service is named; the
                // default empty string leaves it out.
                Log("updateService", "START", "Parameters : field = " + field + ", value = " + value +", srvName = "+srvName+ (downSrvName.Equals("")?"":", downSrvName  = "+downSrvName), DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                cmd.Connection = con;

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
                // Both branches open the connection; isTrace only adds the log row first. The same
                // pattern recurs in the other data methods.
                if (isTrace)
                {
                    Log("updateService", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                int result;
                string response;
                // The column name cannot be a parameter, so it is bracket-quoted with any ']'
                // doubled. For example, srv_dateProcessed becomes [srv_dateProcessed]. The value
                // and the service names stay as parameters.
                string column = "[" + field.Replace("]", "]]") + "]";
                if(downSrvName.Equals(""))
                {
                    string query = "update Contacts_SrvDetails set " + column + " =@value where srv_name=@srvName";
                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                }
                else
                {
                    // Two UPDATE statements sent as one batch: the first writes the value into
                    // this service's row, and the second sets the named down service's srv_status
                    // to OFF.
                    string query = "update Contacts_SrvDetails set " + column + " =@value where srv_name=@srvName\r\n                              update Contacts_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    cmd.CommandText = query;
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.Parameters.AddWithValue("@OFF",  "OFF");
                    cmd.Parameters.AddWithValue("@srvName", srvName);
                    cmd.Parameters.AddWithValue("@downSrvName", downSrvName);
                }
               

                // For the two-statement batch the count covers both updates, so a result of 1 or
                // more means at least one row changed, not that both did.
                result = cmd.ExecuteNonQuery();
                con.Close();

                response = (result >= 1).ToString();


                if (isTrace)
                {
                    Log("updateService", "DBConnection", "Closed", DateTime.Now);
                }
                Log("updateService", "END", "Update Status : "+response, DateTime.Now);

                return response;

            }
            catch (Exception ec)
            {
                Log("updateService", "ERROR", "Exception message : " + ec.Message, DateTime.Now);
                // "error" is kept distinct from "False", which means the statement ran but no row
                // matched srvName.
                return "error";
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// The status is trimmed and compared without regard to case. " on " gives true; "OFF", an
        /// empty string, or any other text gives false.
        /// </summary>
        private bool doContinueProcess(String status)
        {
            return status.Trim().ToUpper().Equals("ON");
        }

        /// <summary>
        /// Run once per cycle. It stamps this instance's row with the current time, reloads every
        /// service row, and works out whether this instance should do its work: that is true when
        /// its own row is ON, or when it has just taken over from a stale service. Every stale row
        /// is then either taken over (auto-switch) or reported. Any exception returns the value of
        /// isServiceOn reached so far.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            bool isServiceOn = false;
            try
            {
                Log("checkSrvMaintenanceAndProcess", "START", "service name = "+srvName, DateTime.Now);

                // Written in yyyyMMddHHmmssfff, the same format getContactsServicesDetails parses
                // back, so this instance's own row reads as fresh below. With a grace period of 0,
                // even this fresh stamp is not later than now, so every row, including this
                // instance's own, counts as stale.
                string response = updateService("srv_dateProcessed", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
                // A failed stamp is only logged. The check goes on, but other instances will see
                // this row ageing.
                if (response.Trim().ToLower().Equals("error") || response.Trim().ToLower().Equals("false"))
                {
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update dateProcessed for "+srvName, DateTime.Now);
                }

                // A null result (database error) and an empty list both fall to the else branch,
                // and the method returns false.
                List<WindowsServiceDescription> lstWindowsServicesDescriptions = getContactsServicesDetails();
                if (lstWindowsServicesDescriptions != null && lstWindowsServicesDescriptions.Count > 0)
                {
                    foreach (WindowsServiceDescription item in lstWindowsServicesDescriptions)
                    {
                        if (item.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))
                        {
                            // Once true, isServiceOn stays true for the rest of the loop,
                            // including after a takeover on a later row.
                            if (!isServiceOn)
                                isServiceOn = doContinueProcess(item.srv_status);
                        }
                        // With auto-switch on, only rows that are stale and still ON are acted on;
                        // a stale row already OFF is left alone. With auto-switch off, any stale
                        // row is reported whatever its status.
                        if (srv_autoSwitch)
                        {
                            if (item.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now && item.srv_status.Trim().ToUpper().Equals("ON"))
                            {
                                Predicate<WindowsServiceDescription> match = delegate (WindowsServiceDescription s) { return s.srv_name == srvName; };
                                WindowsServiceDescription currentSrv = lstWindowsServicesDescriptions.Find(match);
                                string responseAfterSwitch = "";
                                if (currentSrv != null)
                                {
                                    // Priority 1 takes over from any stale ON service without
                                    // checking other services. For example, if service B was last
                                    // stamped 20 minutes ago with a 5-minute grace period, B is
                                    // set OFF and this service is set ON in one batch.
                                    if (currentSrv.priority == 1)
                                    {
                                        Log("checkSrvMaintenanceAndProcess", "Contacts SERVICES STATUS BEFORE SWITCH", serializeToJSON(lstWindowsServicesDescriptions), DateTime.Now);
                                        responseAfterSwitch = updateService("srv_status", "ON", item.srv_name);
                                        if (responseAfterSwitch.Trim().ToLower().Equals("error") || responseAfterSwitch.Trim().ToLower().Equals("false"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + item.srv_name, DateTime.Now);
                                        }
                                        // Set even when the update failed, so this instance runs
                                        // for this cycle regardless of what the database holds.
                                        isServiceOn = true;
                                    }
                                    else if (currentSrv.priority == 0)
                                    {
                                        Log("checkSrvMaintenanceAndProcess", "ERROR", "Invalid Priority 0 for current service srvname = " + srvName, DateTime.Now);
                                    }
                                    else
                                    {
                                        // Priority 2 or higher may take over only if the checked
                                        // higher levels do not block it. A negative priority skips
                                        // the loop and leaves this false, so no takeover happens.
                                        bool isPriorityValide = false;
                                        Predicate<WindowsServiceDescription> matchPriority = null;
                                        WindowsServiceDescription higherPrioritySrv = null;
                                        // Walks levels 1 to priority-1. Each level found must be
                                        // stale, and the first fresh level stops the walk with
                                        // false. For example, at priority 3: if levels 1 and 2 are
                                        // both stale, the result is true; if level 1 is stale and
                                        // level 2 is fresh, the result is false. Only staleness is
                                        // checked, not the higher service's status, and when
                                        // several services share a level only the first found
                                        // counts.
                                        for (int i = 1; i < currentSrv.priority; i++)
                                        {
                                            // Find runs inside the loop body, so the lambda reads
                                            // the current i. A level that no service holds does not
                                            // block the takeover.
                                            matchPriority = delegate (WindowsServiceDescription s) { return s.priority == i; };
                                            higherPrioritySrv = lstWindowsServicesDescriptions.Find(matchPriority);
                                            if (higherPrioritySrv != null)
                                            {
                                                if (higherPrioritySrv.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)
                                                    isPriorityValide = true;
                                                else
                                                {
                                                    isPriorityValide = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                Log("checkSrvMaintenanceAndProcess", "WARNING", "Invalid Priority Sequence - No services with priority between 1 and " + (currentSrv.priority - 1) + " were found and current service priority is not 1 - Current service will be turned ON", DateTime.Now);
                                                isPriorityValide = true;
                                            }
                                        }
                                        if (isPriorityValide)
                                        {
                                            // Same two-row batch as the priority-1 path: this
                                            // service is set ON and the stale item is set OFF.
                                            responseAfterSwitch = updateService("srv_status", "ON", item.srv_name);
                                            if (responseAfterSwitch.Trim().ToLower().Equals("error") || responseAfterSwitch.Trim().ToLower().Equals("false"))
                                            {

                                                Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + item.srv_name, DateTime.Now);
                                            }
                                            isServiceOn = true;
                                        }
                                    }
                                    // responseAfterSwitch stays "" when no takeover was attempted,
                                    // and holds "False" or "error" when the batch failed; only a
                                    // confirmed update leads to the notification below.
                                    if (responseAfterSwitch.Trim().ToLower().Equals("true"))
                                    {
                                        // Re-read only so the after-switch state can be logged;
                                        // the result is not used for any decision.
                                        List<WindowsServiceDescription> lstWindowsServicesDescriptionsAfterSwitch = getContactsServicesDetails();
                                        Log("checkSrvMaintenanceAndProcess", "Contacts SERVICES STATUS AFTER SWITCH", lstWindowsServicesDescriptionsAfterSwitch == null ? "getRefreshServicesDetailsReturned NULL" : serializeToJSON(lstWindowsServicesDescriptionsAfterSwitch), DateTime.Now);
                                        ModuleNotification notification = new ModuleNotification();
                                        notification.subject = "Service " + srvName + " Maintenance";
                                        // The elapsed time is built from the TimeSpan's Days,
                                        // Hours and Minutes parts. For example, 1 day, 2 hours and
                                        // 5 minutes gives "1 Days 2 Hours 5 Minutes". A row with
                                        // no stamp parses to DateTime.MinValue, so it is always
                                        // stale and reports a very large day count.
                                        notification.body = "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + currentSrv.priority;
                                        notification.date = DateTime.Now;
                                        notification.module_name = "Contacts";
                                        notification.priority = 1;

                                        string responseResult = pushBOModuleNotification(notification);
                                        // Success and failure are both logged under the ERROR
                                        // event type; the NOTIFIED / NOT NOTIFIED prefix tells
                                        // them apart.
                                        if (responseResult.ToLower().Trim().Equals("false") || responseResult.ToLower().Equals("error"))
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + currentSrv.priority, DateTime.Now);
                                        }
                                        else
                                        {
                                            Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " Minutes. Service " + srvName + " is turned ON instead at priority : " + currentSrv.priority, DateTime.Now);
                                        }
                                    }

                                }
                                else
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Couldnt find current service with srvname = " + srvName, DateTime.Now);

                                }
                            }

                        }
                        else
                        {
                            // Notify-only path. Nothing records that a notification has been sent,
                            // so each call pushes another one for as long as the row stays stale.
                            if (item.srv_dateProcessed.AddMinutes(srv_minutesToNotifyMaintenance) <= DateTime.Now)
                            {
                                ModuleNotification notification = new ModuleNotification();
                                notification.subject = "Service Maintenance";
                                notification.body = "AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " Minutes. Service " + item.srv_name + " status is currently " + item.srv_status;
                                notification.date = DateTime.Now;
                                notification.module_name = "Contacts";
                                notification.priority = 1;

                                string responseResult = pushBOModuleNotification(notification);
                                if (responseResult.ToLower().Trim().Equals("false") || responseResult.ToLower().Equals("error"))
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " Minutes. Service " + item.srv_name + " status is currently " + item.srv_status, DateTime.Now);
                                }
                                else
                                {
                                    Log("checkSrvMaintenanceAndProcess", "ERROR", "NOTIFIED => AutoSwitch Mode " + (srv_autoSwitch ? "ON" : "OFF") + " : Service " + item.srv_name + " not running since " + (DateTime.Now - item.srv_dateProcessed).Days + " Days " + (DateTime.Now - item.srv_dateProcessed).Hours + " Hours " + (DateTime.Now - item.srv_dateProcessed).Minutes + " Minutes. Service " + item.srv_name + " status is currently " + item.srv_status, DateTime.Now);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No service rows, or a failed read, leaves isServiceOn false, so the caller
                    // does no work this cycle.
                    Log("checkSrvMaintenanceAndProcess", "ERROR", "Process will not run : services list nullOrEmpty", DateTime.Now);
                }
                Log("checkSrvMaintenanceAndProcess", "END", "Is Service On = "+isServiceOn.ToString(), DateTime.Now);

                return isServiceOn;
            }
            catch (Exception ec)
            {
                Log("checkSrvMaintenanceAndProcess", "ERROR", "Is Service On = "+ isServiceOn.ToString()+ " - Exception message : " + ec.Message, DateTime.Now);
                return isServiceOn;
            }
            finally
            {

            }
        }


        #endregion
        /// <summary>
        /// Inserts one back-office notification flagged as a pop-up and unread, and reads the new
        /// id through the OUTPUT clause. Returns "True" when the id is 1 or more, "False"
        /// otherwise, and "error" on any exception.
        /// </summary>
        public string pushBOModuleNotification(ModuleNotification notification)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;

            try
            {
                Log("pushBOModuleNotification", "START", "notification : "+serializeToJSON(notification), DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();

                string query = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead,dateGenerated)  output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead,@dateGenerated) ";
                cmd.Connection = con;

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
                if (isTrace)
                {
                    Log("pushBOModuleNotification", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                cmd.CommandText = query;
                cmd.Parameters.Clear();

                cmd.Parameters.AddWithValue("@module_name", notification.module_name);

                cmd.Parameters.AddWithValue("@subject", notification.subject);

                cmd.Parameters.AddWithValue("@body", notification.body);
                cmd.Parameters.AddWithValue("@priority", notification.priority);
                cmd.Parameters.AddWithValue("@date", notification.date);

                cmd.Parameters.AddWithValue("@isNotificationPopUp", true);
                cmd.Parameters.AddWithValue("@isRead", false);
                // dateGenerated is stored as a yyyyMMddHHmmssfff string, while the date column
                // receives the DateTime from the notification object.
                cmd.Parameters.AddWithValue("@dateGenerated", DateTime.Now.ToString("yyyyMMddHHmmssfff"));



                // The (int) unboxing requires the id column to be SQL int. Any other type throws
                // here and the method returns "error" even though the row was inserted.
                int result = (int) cmd.ExecuteScalar();

                con.Close();

                string response = (result >= 1).ToString();


                if (isTrace)
                {
                    Log("pushBOModuleNotification", "DBConnection", "Closed", DateTime.Now);
                }
                Log("pushBOModuleNotification", "END", "Notification Added :  "+response+", GeneratedID : "+result, DateTime.Now);

                return response;

            }
            catch (Exception ec)
            {
                Log("pushBOModuleNotification", "ERROR", "Exception message : " + ec.Message, DateTime.Now);
                return "error";
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }

            }
        }

        /// <summary>
        /// Reads the newest Contacts_Config row (highest id). An empty table returns a
        /// ContactsConfig with default field values rather than null; null comes back only after an
        /// exception.
        /// </summary>
        public ContactsConfig getContactsConfig()
        {
            ContactsConfig cc = null;
            SqlCommand cmd = null;

            SqlConnection con = null;
            SqlDataReader dr = null;
            try
            {
                Log("getContactsConfig", "START", "No Parameters are available", DateTime.Now);



                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                cc = new ContactsConfig();





                String strsql = "select top 1 * from Contacts_Config order by id desc";
                cmd.Connection = con;

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
                if (isTrace)
                {
                    Log("getContactsConfig", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = strsql;

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    // TOP 1 limits the query to one row, so the loop body runs at most once.
                    while (dr.Read())
                    {
                        cc.id = dr["id"] == DBNull.Value ? 0 : int.Parse(dr["id"].ToString());
                        cc.srv_MsTimeDelay = dr["srv_MsTimeDelay"] == DBNull.Value ? 0 : int.Parse(dr["srv_MsTimeDelay"].ToString());
                        // Config dates use the 14-character yyyyMMddHHmmss form, unlike the
                        // millisecond form of the service table. NULL or empty values become
                        // DateTime.MinValue, and any other shape makes ParseExact throw.
                        cc.DateCreated = dr["dateCreated"] == DBNull.Value ? DateTime.MinValue : dr["dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["dateCreated"].ToString(), "yyyyMMddHHmmss", null);
                        cc.DateTreated = dr["dateTreated"] == DBNull.Value ? DateTime.MinValue : dr["dateTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["dateTreated"].ToString(), "yyyyMMddHHmmss", null);
                        cc.srv_minutesToNotifyMaintenance = dr["srv_minutesToNotifyMaintenance"] == DBNull.Value ? 0 : int.Parse(dr["srv_minutesToNotifyMaintenance"].ToString());
                        // A bit column's ToString gives "True" or "False", which bool.Parse
                        // accepts. NULL maps to false.
                        cc.srv_autoSwitch = dr["srv_autoSwitch"] == DBNull.Value ? false : bool.Parse(dr["srv_autoSwitch"].ToString());
                        cc.LastIDRead = dr["LastIDRead"] == DBNull.Value ? 0 : int.Parse(dr["LastIDRead"].ToString());
                        cc.LastUserIDRead = dr["LastUserIDRead"] == DBNull.Value ? 0 : int.Parse(dr["LastUserIDRead"].ToString());
                    }
                }

                con.Close();


                if (isTrace)
                {
                    Log("getContactsConfig", "DBConnection", "Closed", DateTime.Now);
                }


                Log("getContactsConfig", "END", "Returned Configuration : " + serializeToJSON(cc), DateTime.Now);


                return cc;
            }
            catch (Exception ec)
            {

                Log("getContactsConfig", "ERROR", "Exception message : " + ec.Message, DateTime.Now);

                return null;
            }
            finally
            {

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Moves the read markers forward. Every Contacts_Config row gets the current maximum
        /// Users_Contacts ID and user_master UserID, and the OUTPUT clause returns the new values,
        /// which are only logged. Returns true even when the table has no rows.
        /// </summary>
        public bool UpdateContactsConfig()
        {
            ContactsConfig cc = null;
            SqlCommand cmd = null;

            SqlConnection con = null;
            SqlDataReader dr = null;
            try
            {
                Log("UpdateContactsConfig", "START", "No Parameters are available", DateTime.Now);



                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                cc = new ContactsConfig();





                // If either source table is empty, MAX yields NULL, the marker is set to NULL, and
                // it reads back below as 0.
                String strsql = "update Contacts_Config set lastIDRead = (select Max(ID) from Users_Contacts) , LastUserIDRead = (Select Max(UserID) from user_master) output INSERTED.lastIDRead,inserted.LastUserIDRead";
                cmd.Connection = con;

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
                if (isTrace)
                {
                    Log("UpdateContactsConfig", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = strsql;

                dr = cmd.ExecuteReader();
                int LastIDRead = 0;
                int LastUserIDRead = 0;
                if (dr.HasRows)
                {
                    // OUTPUT returns one row per updated config row; only the first is read, since
                    // all of them carry the same values.
                    if (dr.Read())
                    {
                        LastIDRead = dr["lastIDRead"] == DBNull.Value ? 0 : int.Parse(dr["lastIDRead"].ToString());
                        LastUserIDRead = dr["LastUserIDRead"] == DBNull.Value ? 0 : int.Parse(dr["LastUserIDRead"].ToString());
                    }
                }

                con.Close();


                if (isTrace)
                {
                    Log("UpdateContactsConfig", "DBConnection", "Closed", DateTime.Now);
                }


                Log("UpdateContactsConfig", "END", "Returned LastIDRead : " + LastIDRead + " and LastUserIDRead : " + LastUserIDRead, DateTime.Now);


                return true;
            }
            catch (Exception ec)
            {

                Log("UpdateContactsConfig", "ERROR", "Exception message : " + ec.Message, DateTime.Now);

                return false;
            }
            finally
            {

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Copies three scheduling settings from a dictionary into the fields read by
        /// checkSrvMaintenanceAndProcess. All three keys must be present; a missing key or an
        /// unparsable value throws to the caller. Values go through ToString, so 5 and "5" both
        /// work, while a 1 for srv_autoSwitch fails because bool.Parse accepts only "True" or
        /// "False" in any case.
        /// </summary>
        public void setContactsConfigUtilities(Dictionary<string, object> ContactsConfigUtilities)
        {
            this.srv_TimerDelay = double.Parse(ContactsConfigUtilities["srv_TimerDelay"].ToString());
            this.srv_autoSwitch = bool.Parse(ContactsConfigUtilities["srv_autoSwitch"].ToString());
            this.srv_minutesToNotifyMaintenance = double.Parse(ContactsConfigUtilities["srv_minutesToNotifyMaintenance"].ToString());

        }

        /// <summary>
        /// Loads every Contacts_SrvDetails row. Returns an empty list when the table is empty and
        /// null when an exception occurs; checkSrvMaintenanceAndProcess treats both as "do not
        /// run".
        /// </summary>
        List<WindowsServiceDescription> getContactsServicesDetails()
        {
            List<WindowsServiceDescription> ls = null;
            WindowsServiceDescription ws = null;
            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;
            try
            {
                Log("getContactsServicesDetails", "START", "No Parameters are available", DateTime.Now);


                con = new SqlConnection(conString);
                cmd = new SqlCommand();
                ls = new List<WindowsServiceDescription>();
                string strsql = "select * from Contacts_SrvDetails ";
                cmd.Connection = con;

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }

                if (isTrace)
                {
                    Log("getContactsServicesDetails", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }

                cmd.CommandText = strsql;

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        ws = new WindowsServiceDescription();
                        ws.id = dr["id"] == DBNull.Value ? 0 : int.Parse(dr["id"].ToString());
                        ws.srv_dateCreated = dr["srv_dateCreated"] == DBNull.Value ? DateTime.MinValue : dr["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null);
                        // This stamp must be in the yyyyMMddHHmmssfff form that
                        // checkSrvMaintenanceAndProcess writes; NULL or empty becomes
                        // DateTime.MinValue, which always looks stale.
                        ws.srv_dateProcessed = dr["srv_dateProcessed"] == DBNull.Value ? DateTime.MinValue : dr["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(dr["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null);
                        ws.srv_name = dr["srv_name"] == DBNull.Value ? "" : dr["srv_name"].ToString();
                        ws.srv_status = dr["srv_status"] == DBNull.Value ? "" : dr["srv_status"].ToString();
                        ws.srv_TreatedBy = dr["srv_TreatedBy"] == DBNull.Value ? 0 : int.Parse(dr["srv_TreatedBy"].ToString());
                        // A NULL priority becomes 0, which the takeover logic treats as an invalid
                        // priority.
                        ws.priority = dr["priority"] == DBNull.Value ? 0 : int.Parse(dr["priority"].ToString());


                        ls.Add(ws);
                    }
                }

                con.Close();


                if (isTrace)
                {
                    Log("getContactsServicesDetails", "DBConnection", "Closed", DateTime.Now);
                }


                Log("getContactsServicesDetails", "END", "Returned services : " + serializeToJSON(ls), DateTime.Now);


                return ls;
            }
            catch (Exception ec)
            {

                Log("getContactsServicesDetails", "ERROR", "Exception message : " + ec.Message, DateTime.Now);

                return null;
            }
            finally
            {

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        public string serializeToJSON(object obj)
        {
            return JSONserializer.Serialize(obj);
        }
        /// <summary>
        /// Serialization and deserialization errors are not caught here; they reach the caller.
        /// </summary>
        public T deserializeJSON<T>(String str)
        {
            return JSONserializer.Deserialize<T>(str);
        }




        /// <summary>
        /// Writes one log row to the log database. It never calls itself, so logging cannot
        /// recurse. If the insert affects a row count other than 1, or throws, the entry goes to
        /// the daily text file instead. On the exception path, a line carrying the exception
        /// message is written first, then the original entry is retried.
        /// </summary>
        public void Log(string eventName, string eventType, string description, DateTime date)
        {
            SqlCommand cmd = null;
            SqlConnection con = null;
            // Shared by both fallback loops, but at most one of them runs per call: the first loop
            // follows the last database step, and logTextFile does not throw. With 3, the original
            // entry gets at most three file attempts.
            int textFileTries = 3;
            try
            {
                con = new SqlConnection(@conStringLogs);
                cmd = new SqlCommand();
                string query = "insert into Contacts_Logs (srv_Name,eventName,eventType,description,date) values (@srv_Name,@eventName,@eventType,@description,@date) ";
                cmd.CommandText = query;
                cmd.Connection = con;
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@srv_Name", srvName);
                cmd.Parameters.AddWithValue("@eventName", eventName);
                cmd.Parameters.AddWithValue("@eventType", eventType);
                cmd.Parameters.AddWithValue("@description", description);
                // The date is stored as a yyyyMMddHHmmssfff string.
                cmd.Parameters.AddWithValue("@date", date.ToString("yyyyMMddHHmmssfff"));

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }

                con.Open();
                int i = cmd.ExecuteNonQuery();
                con.Close();

                // logTextFile returns true on failure. These loops therefore retry the file write
                // up to textFileTries times, after which the line is lost.
                if (i != 1)
                {
                    //Trying to log Into the text file untill it succeeds or the tries run out
                    while (logTextFile(eventName, eventType, description, date) && --textFileTries > 0) { }
                }
            }
            catch (Exception ec)
            {
                logTextFile("ERROR", "Exception in LogService Function", ec.Message, DateTime.Now);
                //Trying to log Into the text file untill it succeeds or the tries run out
                while (logTextFile(eventName, eventType, description, date) && --textFileTries > 0) { }
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }

        /// <summary>
        /// Appends one line to a per-day text file and returns false on success or true on any
        /// failure, which is the reverse of the usual sense, and Log relies on it.
        /// </summary>
        public bool logTextFile(string eventName, string eventType, string description, DateTime date)
        {
            try
            {
                string path = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                // The folder follows the current clock, not the date argument, giving <exe
                // folder>/Contacts/yyyy/MM/dd; the file inside is named by the day number.
                string root_directory = path + "/Contacts/" + DateTime.Now.ToString("yyyy") + "/" + DateTime.Now.ToString("MM") + "/" + DateTime.Now.ToString("dd") + "";
                //Fails silently if it already exists
                System.IO.Directory.CreateDirectory(root_directory);
                string file_name = root_directory + "/" + DateTime.Now.ToString("dd") + ".txt";
                // FileMode.Append creates the file if it is missing and adds to its end otherwise.
                using (FileStream fs = new FileStream(@file_name, FileMode.Append, FileAccess.Write))
                {
                    StringBuilder sb = new StringBuilder();
                    // The entry's date is written with DateTime's default ToString, so its format
                    // follows the process culture rather than the fixed formats used in the
                    // database.
                    sb.Append("eventName : ").Append(eventName).Append(", eventType : ").Append(eventType).Append(", description : \"").Append(description).Append("\", date : ").Append(date);

                    StreamWriter streamWriter = new StreamWriter(fs);
                    streamWriter.WriteLine(sb.ToString());
                    streamWriter.Close();
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }


        /// <summary>
        /// Returns, for each UserID, only that user's newest Users_Contacts row, and only if its ID
        /// is above LastIDRead, in ascending ID order. For example, user 7 has rows 10 and 15 and
        /// user 8 has row 12; with LastIDRead 11, the result is rows 12 and 15, and row 10 is
        /// dropped because it is not user 7's newest. Returns null on any exception.
        /// </summary>
        public List<Contacts> GetContacts(int LastIDRead)
        {
            SqlConnection Con = new SqlConnection(@conString);
            List<Contacts> LstContacts = null;
            Contacts contact = null;
            try
            {
                Log("GetContacts", "START", "Parameters : LastIDRead = " + LastIDRead, DateTime.Now);
                string Str =
                        "Select c.ID,c.UserID,c.ContactJson from Users_Contacts c where c.ID > @ID and c.ID in (select MAX(ID) from Users_Contacts u where c.UserID = u.UserID) order by ID Asc "
                        ;
                SqlCommand cmd = new SqlCommand(Str, Con);
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@ID", LastIDRead);
                cmd.Connection = Con;




                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
                if (isTrace)
                {
                    Log("GetContacts", "DBConnection", "Opened", DateTime.Now);
                    Con.Open();
                }
                else
                {
                    Con.Open();
                }
                LstContacts = new List<Contacts>();
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        contact = new Contacts();
                        // A NULL id or UserID gives an empty string here, int.Parse throws, and
                        // the whole call returns null. A NULL ContactJson becomes "".
                        contact.ID = int.Parse(dr["id"].ToString());
                        contact.UserID = int.Parse(dr["UserID"].ToString());
                        contact.ContactJson = dr["ContactJson"].ToString();

                        LstContacts.Add(contact);

                    }
                }
                Log("GetContacts", "END", "Returned Contacts : " + serializeToJSON(LstContacts), DateTime.Now);

                return LstContacts;
            }
            catch (Exception ec)
            {
                Log("GetContacts", "ERROR", "Exception message : " + ec.Message, DateTime.Now);
                return null;
            }
            finally
            {

                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
            }

        }

        /// <summary>
        /// Lists a user's registered contacts whose Status is not "Removed". Under SQL comparison
        /// rules, rows with a NULL Status also fail &lt;&gt; and are left out. Mobile numbers are
        /// decrypted with the same key InsertIntoRegisteredContacts uses to encrypt them.
        /// </summary>
        public List<UserContacts> GetUserContacts(int UserID)
        {
            SqlConnection Con = new SqlConnection(@conString);
            List<UserContacts> LstUsersContacts = null;
            UserContacts UserContact = null;
            try
            {
                Log("GetUserContacts", "START", "Parameters : UserID = " + UserID, DateTime.Now);

                string Str = "Select ID,UserID,Name,FormattedMobileNo,MobileNo,Status,DateCreated from Users_Registered_Contacts where UserID = @UserID and Status <> @Status ";

                SqlCommand cmd = new SqlCommand(Str, Con);
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Status", "Removed");
                cmd.Connection = Con;



                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
                if (isTrace)
                {
                    Log("GetUserContacts", "DBConnection", "Opened", DateTime.Now);
                    Con.Open();
                }
                else
                {
                    Con.Open();
                }
                LstUsersContacts = new List<UserContacts>();
                SqlDataReader dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    while (dr.Read())
                    {
                        UserContact = new UserContacts();
                        UserContact.ID = int.Parse(dr["id"].ToString());
                        UserContact.UserID = int.Parse(dr["UserID"].ToString());
                        UserContact.Name = dr["Name"].ToString();
                        UserContact.MobileNo = encDec.AesDecryptString(dr["MobileNo"].ToString(), "MOBILE_NUMBER_KEY_PLACEHOLDER");
                        UserContact.FormattedMobileNo = encDec.AesDecryptString(dr["FormattedMobileNo"].ToString(), "MOBILE_NUMBER_KEY_PLACEHOLDER");
                        UserContact.Status = dr["Status"].ToString();
                        // Kept as the raw stored string, which InsertIntoRegisteredContacts writes
                        // in the yyMMddHHmmss form.
                        UserContact.DateCreated = dr["DateCreated"].ToString();
                        LstUsersContacts.Add(UserContact);

                    }
                }
                if (isTrace)
                {
                    Log("GetUserContacts", "DBConnection", "Closed", DateTime.Now);
                }
                Log("GetUserContacts", "END", "Returned Contacts : " + serializeToJSON(LstUsersContacts), DateTime.Now);
                Con.Close();
                return LstUsersContacts;


            }
            catch (Exception ec)
            {
                Log("GetUserContacts", "ERROR", "Exception message : " + ec.Message, DateTime.Now);
                return null;
            }
            finally
            {

                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
            }

        }




        /// <summary>
        /// Marks registered contacts as Enrolled once their number appears for a user newer than
        /// LastUserID. For example, with LastUserID 100 and a new user 101 whose MobileNo is X,
        /// every NotEnrolled row whose FormattedMobileNo is X becomes Enrolled. The changed IDs are
        /// only logged, and the method returns true even when nothing matched.
        /// </summary>
        public bool UpdateNotRegisteredContacts(int LastUserID)
        {
            SqlConnection Con = new SqlConnection(@conString);
            try
            {
                Log("UpdateNotRegisteredContacts", "START", "Parameters : LastUserID = " + LastUserID, DateTime.Now);


                // The table variable captures the updated IDs through OUTPUT, and the trailing
                // SELECT returns them as the reader's result. The match compares the stored
                // FormattedMobileNo, which InsertIntoRegisteredContacts writes encrypted, with
                // user_master.MobileNo directly, so the two columns must hold the same form.
                string Str = "declare @mytable as TABLE (Id int) update users_Registered_Contacts set Status = @Status OUTPUT INSERTED.Id into @mytable " +
                        " where FormattedMobileNo in (select MobileNo from user_master where UserID > @UserID) and status = @Status2 Select * from @myTable"
                        ;
                SqlCommand cmd = new SqlCommand(Str, Con);
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@Status", "Enrolled");
                cmd.Parameters.AddWithValue("@Status2", "NotEnrolled");
                cmd.Parameters.AddWithValue("@UserID", LastUserID);
                cmd.Connection = Con;




                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
                if (isTrace)
                {
                    Log("UpdateNotRegisteredContacts", "DBConnection", "Opened", DateTime.Now);
                    Con.Open();
                }
                else
                {
                    Con.Open();
                }


                SqlDataReader dr = cmd.ExecuteReader();
                List<int> UpdatedIds = new List<int>();
                while (dr.Read())
                {
                    UpdatedIds.Add(int.Parse(dr["Id"].ToString()));
                }


                Log("UpdateNotRegisteredContacts", "END", "Returned updated Ids : " + serializeToJSON(UpdatedIds), DateTime.Now);

                return true;
            }
            catch (Exception ec)
            {
                Log("UpdateNotRegisteredContacts", "ERROR", "Exception message : " + ec.Message, DateTime.Now);
                return false;
            }
            finally
            {

                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
            }
        }

        /// <summary>
        /// Inserts one registered contact with both numbers encrypted under the mobile key. The new
        /// ID is read through OUTPUT and only logged; the method returns true after any successful
        /// insert and false on exception.
        /// </summary>
        public bool InsertIntoRegisteredContacts(int UserID, string MobileNo, string Name, string FormattedMobile, string Status)
        {
            SqlConnection Con = new SqlConnection(@conString);
            try
            {
                Log("InsertIntoRegisteredContacts", "START", "Parameters : UserID = " + UserID + " MobileNo = " + MobileNo + " Name = " +Name+ " FormattedMobile = "+FormattedMobile+ " Status = "+Status, DateTime.Now);


                string Str = "Insert Into users_Registered_Contacts (UserID,Name,MobileNo,FormattedMobileNo,Status,DateCreated) OUTPUT INSERTED.ID " +
                              "Values (@UserID,@Name,@MobileNo,@FormattedMobileNo,@Status,@DateCreated)"
                        ;
                SqlCommand cmd = new SqlCommand(Str, Con);
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@Name", Name);
                cmd.Parameters.AddWithValue("@MobileNo", encDec.AesEncryptString(MobileNo, "MOBILE_NUMBER_KEY_PLACEHOLDER"));
                cmd.Parameters.AddWithValue("@FormattedMobileNo", encDec.AesEncryptString(FormattedMobile, "MOBILE_NUMBER_KEY_PLACEHOLDER"));
                cmd.Parameters.AddWithValue("@Status", Status);
                // DateCreated uses a two-digit-year yyMMddHHmmss string, unlike the other tables'
                // formats.
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmss"));
                cmd.Connection = Con;
                
                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
                if (isTrace)
                {
                    Log("InsertIntoRegisteredContacts", "DBConnection", "Opened", DateTime.Now);
                    Con.Open();
                }
                else
                {
                    Con.Open();
                }



                SqlDataReader dr = cmd.ExecuteReader();
                int InsertedID = 0;
                if (dr.Read())
                {
                    InsertedID = int.Parse(dr["Id"].ToString());
                }
                Con.Close();
                if (isTrace)
                {
                    Log("InsertIntoRegisteredContacts", "DBConnection", "Closed", DateTime.Now);
                }


                Log("InsertIntoRegisteredContacts", "END", "Returned Inserted ID : " + InsertedID, DateTime.Now);


                return true;
            }
            catch (Exception ec)
            {
                Log("InsertIntoRegisteredContacts", "ERROR", "Exception message : " + ec.Message, DateTime.Now);
                return false;
            }
            finally
            {

                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
            }
        }

        /// <summary>
        /// Sets the status of a user's contact by matching the encrypted MobileNo. A row is found
        /// only if encrypting the same number again yields the stored text. Returns true even when
        /// no row matched; the affected count is only logged.
        /// </summary>
        public bool UpdateRegisteredContacts(int UserID, string MobileNo, string Status)
        {
            SqlConnection Con = new SqlConnection(@conString);
            try
            {
                Log("UpdateRegisteredContacts", "START", "Parameters: UserID = " + UserID + " MobileNo = " + MobileNo + " Status = " + Status, DateTime.Now);


                string Str = "Update users_Registered_Contacts Set Status = @Status where UserID = @UserID and MobileNo = @MobileNo"
                             ;
                SqlCommand cmd = new SqlCommand(Str, Con);
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("@UserID", UserID);
                cmd.Parameters.AddWithValue("@MobileNo", encDec.AesEncryptString(MobileNo, "MOBILE_NUMBER_KEY_PLACEHOLDER"));
                cmd.Parameters.AddWithValue("@Status", Status);
                cmd.Parameters.AddWithValue("@DateCreated", DateTime.Now.ToString("yyMMddHHmmss"));
                cmd.Connection = Con;




                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
                if (isTrace)
                {
                    Log("UpdateRegisteredContacts", "DBConnection", "Opened", DateTime.Now);
                    Con.Open();
                }
                else
                {
                    Con.Open();
                }



                int AffectedRows = cmd.ExecuteNonQuery();
                Con.Close();
                if (isTrace)
                {
                    Log("UpdateRegisteredContacts", "DBConnection", "Closed", DateTime.Now);
                }



                Log("UpdateRegisteredContacts", "END", "Returned Affected Rows : " + AffectedRows, DateTime.Now);

                return true;
            }
            catch (Exception ec)
            {
                Log("UpdateRegisteredContacts", "ERROR", "Exception message : " + ec.Message, DateTime.Now);
                return false;
            }
            finally
            {
                if (Con.State == System.Data.ConnectionState.Open)
                {
                    Con.Close();
                }
            }
        }

        /// <summary>
        /// Loads every mobile number format rule. Unlike the other readers, an empty table returns
        /// null, because the list is created only when rows exist. Null also comes back after an
        /// exception.
        /// </summary>
        public List<MobilesConfig> getMobilesConfigs()
        {
            List<MobilesConfig> mobileConfigs = null;
            MobilesConfig mobileConfig = null;

            SqlCommand cmd = null;
            SqlConnection con = null;
            SqlDataReader dr = null;
            try
            {
                Log("getMobilesConfigs", "START", "No Parameters are available", DateTime.Now);


                con = new SqlConnection(conString);
                cmd = new SqlCommand();


                String strsql = "select * from MobilesConfig";
                cmd.Connection = con;

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                    Log("getMobilesConfigs", "DBConnection", "Opened", DateTime.Now);
                    con.Open();
                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = strsql;
                cmd.Parameters.Clear();

                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    mobileConfigs = new List<MobilesConfig>();
                    while (dr.Read())
                    {
                        mobileConfig = new MobilesConfig();

                        mobileConfig.ID = dr["ID"] == DBNull.Value ? 0 : int.Parse(dr["ID"].ToString());
                        mobileConfig.InternationalCode = dr["InternationalCode"] == DBNull.Value ? 0 : int.Parse(dr["InternationalCode"].ToString());
                        mobileConfig.AreaCode = dr["AreaCode"] == DBNull.Value ? 0 : int.Parse(dr["AreaCode"].ToString());
                        mobileConfig.MobileLength = dr["MobileLength"] == DBNull.Value ? 0 : int.Parse(dr["MobileLength"].ToString());
                        mobileConfigs.Add(mobileConfig);

                    }
                }
                con.Close();
                // These two log rows are written whether or not isTrace is set.
                Log("getMobilesConfigs", "DBConnection", "Closed", DateTime.Now);
                Log("getMobilesConfigs", "END", "Returned list : " + serializeToJSON(mobileConfigs), DateTime.Now);


                return mobileConfigs;
            }
            catch (Exception ec)
            {
                Log("getMobilesConfigs", "Error", "Error occured: " + ec.Message, DateTime.Now);

                return null;
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }



        /// <summary>
        /// Returns the string "true" when User_AllowList has any row for the given number, "false"
        /// when it has none, and "error" on an exception. FormatMobile passes the number already
        /// encrypted, so the stored values must use the same encryption.
        /// </summary>
        public string isUserAllowed(String MobileNo)
        {
            string isUserAllowed = "false";
            SqlCommand cmd = null;

            SqlConnection con = null;
            SqlDataReader dr = null;
            try
            {
                Log("isUserAllowed", "START", "Parameters : mobileNbr = " + MobileNo, DateTime.Now);

                con = new SqlConnection(conString);
                cmd = new SqlCommand();



                String strsql = "select MobileNo from User_AllowList where MobileNo=@MobileNo";
                cmd.Connection = con;

                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                    Log("isUserAllowed", "DBConnection", "Opened", DateTime.Now);

                }
                else
                {
                    con.Open();
                }
                cmd.CommandText = strsql;
                cmd.Parameters.AddWithValue("@MobileNo", MobileNo);



                dr = cmd.ExecuteReader();
                if (dr.HasRows)
                {
                    isUserAllowed = "true";
                }


                con.Close();
                Log("isUserAllowed", "DBConnection", "Closed", DateTime.Now);
                Log("isUserAllowed", "END", "Returned result : " + isUserAllowed, DateTime.Now);


                return isUserAllowed;
            }
            catch (Exception ec)
            {

                Log("isUserAllowed", "Error", "Error occured: " + ec.Message, DateTime.Now);

                return "error";
            }
            finally
            {
                if (con.State == System.Data.ConnectionState.Open)
                {
                    con.Close();
                }
            }
        }



        /// <summary>
        /// Normalises a mobile number to international digits. It keeps only the digits and drops
        /// leading zeros, then tries each MobilesConfig rule in order. A local number (area code
        /// plus MobileLength digits) gets the international code prepended; a number that already
        /// has both prefixes and the right length is returned unchanged; otherwise the allow list
        /// decides. Returns null for no usable digits, no rules, no match, or an exception.
        /// </summary>
        public string FormatMobile(string strMobile)
        {
            try
            {
                Log("FormatMobile", "START", "Parameters: MobileNo = "+ strMobile, DateTime.Now);

                string str = null;
                // Non-digits are skipped, and a '0' is kept only after the first non-zero digit.
                // For example, "00 3 123-456" becomes "3123456". Input that is all zeros or has no
                // digits leaves str null.
                foreach (char c in strMobile)
                    if (c >= '0' && c <= '9')
                        if (str != null || c != '0')
                            str += c;

                if (str == null)
                    return null;
                  
                List<MobilesConfig> allMobilesConfigs = getMobilesConfigs();
                
                if (allMobilesConfigs !=null && allMobilesConfigs.Count>0)
                {
                    for (int i = 0; i <= allMobilesConfigs.Count-1; i++)
                    {
                        // Local form. With InternationalCode 12, AreaCode 3 and MobileLength 6,
                        // "3123456" starts with "3" and has length 1+6, so the method returns
                        // "123123456". Codes are ints, so their text never has leading zeros,
                        // which matches the stripped input.
                        if (str.StartsWith(allMobilesConfigs[i].AreaCode.ToString())  && str.Length==(allMobilesConfigs[i].AreaCode.ToString().Length+allMobilesConfigs[i].MobileLength))
                        {
                            Log("FormatMobile", "END", "FormatMobile for MobileNo: " + strMobile + " return: " + allMobilesConfigs[i].InternationalCode + str, DateTime.Now);
                            return allMobilesConfigs[i].InternationalCode + str;
                        }
                        // International form, checked against the same rule. "123123456" starts
                        // with "12", the rest starts with "3", and the 6 digits left after both
                        // prefixes equal MobileLength, so it is returned as is. The first rule
                        // that matches either form wins.
                        if(str.StartsWith(allMobilesConfigs[i].InternationalCode.ToString()) 
                            && str.Substring(allMobilesConfigs[i].InternationalCode.ToString().Length, (str.Length - allMobilesConfigs[i].InternationalCode.ToString().Length)).StartsWith(allMobilesConfigs[i].AreaCode.ToString())
                            && str.Substring(allMobilesConfigs[i].InternationalCode.ToString().Length + allMobilesConfigs[i].AreaCode.ToString().Length, (str.Length - (allMobilesConfigs[i].InternationalCode.ToString().Length + allMobilesConfigs[i].AreaCode.ToString().Length))).Length == allMobilesConfigs[i].MobileLength)
                        {
                            Log("FormatMobile", "END", "FormatMobile for MobileNo: " + strMobile + " return: " + str, DateTime.Now);
                            return str;
                        }
                            
                    }


                    // Reached only when MobilesConfig has rules and none matched; when no rules
                    // load, the method returns null without checking the allow list. Both "false"
                    // and "error" lead to null.
                    string allowedUser = isUserAllowed(encDec.AesEncryptString(str, "MOBILE_NUMBER_KEY_PLACEHOLDER"));
                    if (allowedUser.ToLower().Trim().Equals("true"))
                    {
                        Log("FormatMobile", "END", "FormatMobile for MobileNo: " + strMobile + " return: " + str+". User in allow list", DateTime.Now);
                        return str;
                    }
                }

                return null;
            }
            catch(Exception ex)
            {
                Log("FormatMobile", "ERROR", "Exception message : " + ex.Message, DateTime.Now);
                return null;
            }
        }

    }
}
