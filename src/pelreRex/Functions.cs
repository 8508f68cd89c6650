/*
 * Keeps a heartbeat row for each service instance, switches work between instances by priority
 * when one goes quiet, and, for enrolled users, counts recent actions, builds reminder and reward
 * texts from stored templates, sends push notifications and credits balances. Every method opens
 * its own SqlConnection from a connection string that the constructor decrypts. Most methods log
 * their start, query, result or exception through InsertLogs into a separate logs database. Most
 * catch their own exceptions and report failure through the return value (null, false, 0, "error"
 * or "-1"), so callers check results instead of catching. PushUserNotification and
 * PushAmbassadorReward drive the user flow: they gather user IDs and templates and call Push,
 * which sends the messages and then stamps DateNotified, while UpdateUserList stamps DateTreated
 * for rewarded users and for users whose counts fall below the weekly target.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using pelreRex.Models;
using Models;
using CyrolinFunction;
using pelreRex.Push;
using System.Web;
using System.Web.Helpers;
using System.Net;
using System.Web.Script.Serialization;

namespace pelreRex
{
    /// <summary>
    /// Each call builds and closes its own connection, so the instance holds only settings read at
    /// construction. The error paths create fresh instances, and each one reads the settings and
    /// decrypts both connection strings again.
    /// </summary>
    class Functions
    {
        #region global variables

        /// <summary>
        /// Used only by the constructor to decrypt the two configured connection strings.
        /// </summary>
        private clsEncryption encDec = new clsEncryption();
        /// <summary>
        /// Main database connection string, set in the constructor and used by every data method
        /// except the three log writers.
        /// </summary>
        readonly string connection = "";
        /// <summary>
        /// Connection string for the logs database; only InsertLogs, InsertErrorLogs and
        /// InsertTraces use it.
        /// </summary>
        readonly string Logsconnection = "";
        /// <summary>
        /// Used by deserializeJSON for reading. serializeToJSON writes with Newtonsoft instead, so
        /// reading and writing go through different libraries.
        /// </summary>
        readonly JavaScriptSerializer JSONserializer = new JavaScriptSerializer();
        readonly string LogTrace = ConfigurationManager.AppSettings["LogTrace"];

        readonly string LogError = ConfigurationManager.AppSettings["LogError"];
        /// <summary>
        /// Name of this service instance. It is matched against srv_name rows in the heartbeat and
        /// failover logic, and stored as ApplicationName on every log row.
        /// </summary>
        readonly string srvName = ConfigurationManager.AppSettings["srvName"];
        /// <summary>
        /// Convert.ToBoolean on a missing setting (null) gives false, while text other than True or
        /// False throws FormatException when the instance is built. When true, methods add
        /// "DBConnection Opened/Closed" log lines; the connection is opened the same way either
        /// way.
        /// </summary>
        readonly bool isTrace = Convert.ToBoolean(ConfigurationManager.AppSettings["isTrace"]);
        /// <summary>
        /// Endpoint handed to the MP push client in Push; it also decides whether Push installs a
        /// certificate validation callback.
        /// </summary>
        readonly string PushURL = ConfigurationManager.AppSettings["PushURL"];
        #endregion
        /// <summary>
        /// Both connection strings are stored encrypted in configuration and decrypted here with
        /// the same key argument. A missing connection string entry throws NullReferenceException
        /// here, before any method can run.
        /// </summary>
        public Functions()
        {
            connection = encDec.AesDecryptString(System.Configuration.ConfigurationManager.ConnectionStrings["DataContext"].ConnectionString, "REPLACE_WITH_AES_KEY");

            Logsconnection = encDec.AesDecryptString(System.Configuration.ConfigurationManager.ConnectionStrings["LogsConnection"].ConnectionString, "REPLACE_WITH_AES_KEY");
        }
       
        /// <summary>
        /// Writes one row to Ambassador_Logs and returns true, or false when the write fails. Most
        /// methods in this class report their progress through it.
        /// </summary>
        public bool InsertLogs(string Function, string Text)
        {

            try
            {
                // The stamp has whole-second resolution (yyMMddHHmmss, 12 digits), so several rows
                // logged within one second share the same Date value.
                string strNow = System.DateTime.Now.ToString("yyMMddHHmmss");
                SqlConnection logConn = new SqlConnection(Logsconnection);

                string strQuery = "Insert into Ambassador_Logs(ApplicationName,FunctionName,Description,Date) Values(@ApplicationName,@FunctionName,@Description,@DateLog)";

                SqlCommand Cmd = new SqlCommand(strQuery, logConn);

                if (logConn.State == ConnectionState.Open)
                {
                    logConn.Close();
                }
                logConn.Open();

                Cmd.CommandText = strQuery;
                Cmd.Parameters.Clear();
                Cmd.Parameters.AddWithValue("@ApplicationName", srvName);
                Cmd.Parameters.AddWithValue("@FunctionName", Function);
                Cmd.Parameters.AddWithValue("@Description", Text);
                Cmd.Parameters.AddWithValue("@DateLog", strNow);
                Cmd.ExecuteNonQuery();
                logConn.Close();
                return true;
            }
            catch (Exception exception)
            {
                // A failed log write is reported through InsertErrorLogs on a fresh instance.
                // InsertErrorLogs catches its own failure and returns false, so a broken logs
                // database stops the chain there and does not recurse.
                Functions functions = new Functions();
                functions.InsertErrorLogs("Error Log", exception);
                return false;
            }
        }

        /// <summary>
        /// Writes to the same table and columns as InsertLogs, but stores only the exception's
        /// Message, so the stack trace and inner exceptions are not kept.
        /// </summary>
        public bool InsertErrorLogs(string FunctionName, Exception exception)
        {
            try
            {

                string strNow = System.DateTime.Now.ToString("yyMMddHHmmss");

                SqlConnection logConn = new SqlConnection(Logsconnection);

                string strQuery = "Insert into Ambassador_Logs(ApplicationName,FunctionName,Description,Date) Values(@ApplicationName,@FunctionName,@Description,@DateLog)";

                SqlCommand Cmd = new SqlCommand(strQuery, logConn);

                if (logConn.State == ConnectionState.Open)
                {
                    logConn.Close();
                }

                logConn.Open();

                Cmd.CommandText = strQuery;
                Cmd.Parameters.Clear();
                Cmd.Parameters.AddWithValue("@ApplicationName", srvName);
                Cmd.Parameters.AddWithValue("@FunctionName", FunctionName);
                Cmd.Parameters.AddWithValue("@Description", exception.Message);
                Cmd.Parameters.AddWithValue("@DateLog", strNow);
                Cmd.ExecuteNonQuery();
                logConn.Close();


                return true;

            }
            catch (Exception)
            {

                // End of the logging chain: a failure here returns false and is recorded nowhere.
                return false;
            }
        }

        /// <summary>
        /// Writes a trace row into BO_Logs with the user ID, event type, description text and a
        /// yyMMddHHmmss stamp. Push uses it to record before and after sending a bulk notification.
        /// </summary>
        public bool InsertTraces(string UserID, string EventName, string EventType, string Description)
        {
            try
            {
                SqlConnection logConn = new SqlConnection(Logsconnection);
                string strQuery = "Insert into BO_Logs(UserID,EventType,EventLog,DateLog) Values(@UserID,@EventType,@Text,@strNow)";

                string strNow = System.DateTime.Now.ToString("yyMMddHHmmss");

                SqlCommand Cmd = new SqlCommand(strQuery, logConn);

                if (logConn.State == ConnectionState.Open)
                {
                    logConn.Close();
                }

                logConn.Open();

                Cmd.CommandText = strQuery;
                Cmd.Parameters.Clear();
                Cmd.Parameters.AddWithValue("@UserID", UserID);
                Cmd.Parameters.AddWithValue("@EventType", EventType);
                Cmd.Parameters.AddWithValue("@Text", Description);
                Cmd.Parameters.AddWithValue("@strNow", strNow);
                Cmd.ExecuteNonQuery();
                logConn.Close();
                return true;
            }
            catch (Exception ex)
            {
                // Falls back to InsertErrorLogs on this same instance, which writes to the other
                // log table in the same logs database.
                InsertErrorLogs("Error Log", ex);
                return false;
            }
        }
        #region Database Managemnet
        /// <summary>
        /// Wraps the statement in BEGIN TRANSACTION … ROLLBACK TRANSACTION. The server runs it in
        /// full, checking syntax, object names and constraints, and then undoes its changes. For
        /// example, "delete from T" deletes inside the transaction and is rolled back, and the
        /// method returns true. A statement that raises an error makes ExecuteQuery return false.
        /// </summary>
        public bool ValidQuery(string Query)
        {
            try
            {

                Query = "BEGIN TRANSACTION "
                        + Query
                        + " ROLLBACK TRANSACTION";

                // ExecuteQuery catches and logs its own exceptions, so this result carries the
                // outcome and the catch below is reached only for errors outside that call.
                return (ExecuteQuery(Query));
            }
            catch (Exception ex)
            {
                Functions functions = new Functions();
                functions.InsertErrorLogs("Error Log", ex);
                return false;
            }
        }
        /// <summary>
        /// Runs the text exactly as given against the main database, with no parameters, and
        /// returns true when ExecuteNonQuery completes. The number of rows affected is discarded.
        /// </summary>
        public bool ExecuteQuery(string Query)
        {
            SqlConnection conn = null;
            try
            {
                conn = new SqlConnection(connection);
                
                SqlCommand Cmd = new SqlCommand(Query, conn);

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                conn.Open();

                Cmd.ExecuteNonQuery();
                conn.Close();
                return true;
            }
            catch (Exception ex)
            {
                // This method has no finally block, so the error path closes the connection itself
                // before logging through a fresh instance.
                if (conn != null)
                {
                    conn.Close();
                }
                Functions functions = new Functions();
                functions.InsertErrorLogs("Error Log", ex);
                return false;
            }
        }

        private string AddListParameters(SqlCommand command, string prefix, string values)
        {
            List<string> names = new List<string>();
            // Null or empty input adds no parameters and returns "", so the caller's SQL ends up
            // with an empty "in ()", which SQL Server rejects. The caller's catch path then runs.
            if (!string.IsNullOrEmpty(values))
            {
                // Split keeps empty entries, so "1,,2" binds a middle parameter of "" and a
                // trailing comma binds one more "" item.
                string[] items = values.Split(',');
                for (int i = 0; i < items.Length; i++)
                {
                    string name = prefix + i;
                    command.Parameters.AddWithValue(name, items[i].Trim());
                    names.Add(name);
                }
            }
            return string.Join(",", names);
        }
        #endregion     
        

        #region Serialization and Deserialization
        /**
         * Serialization and Deserialization
         */
        public string serializeToJSON(Object obj)
        {
            // Used throughout for log text and for logging notification and service lists. It uses
            // Newtonsoft's default settings.
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);

        }
        #endregion
        #region Functions
        /// <summary>
        /// Heartbeat and failover check, run by each instance. It returns true when this instance
        /// should do its work this cycle: either its own row's status is ON, or it has just taken
        /// over from a stale service. It first stamps its own srv_dateProcessed, then reads every
        /// service row. With srv_autoSwitch on, a stale service that is still ON is taken over
        /// according to this instance's priority. With it off, each stale service only produces a
        /// maintenance notification.
        /// </summary>
        public bool checkSrvMaintenanceAndProcess()
        {
            bool doContinue = false;
            try
            {

                // The config is used only inside the loop. If it is null, the first access there
                // throws and the catch returns doContinue as it stood.
                Ambassador_Config config = GetAmbassadorConfig();

                InsertLogs("checkSrvMaintenanceAndProcess", "START service name = " + srvName);

                // The heartbeat is written before the list is read, so this instance's own row
                // looks fresh in the staleness tests below unless this update failed.
                string updateProcessDateResult = updateService("srv_dateProcessed", System.DateTime.Now.ToString("yyyyMMddHHmmssfff"));

                // updateService returns bool.ToString() text ("True" or "False") or "error", so
                // the checks compare lowercase and trimmed values.
                if (updateProcessDateResult.Trim().ToLower().Equals("error") || updateProcessDateResult.Trim().ToLower().Equals("false"))
                {
                    //error or false on update
                    InsertLogs("ERROR", "Couldnt update dateProcessed for " + srvName);
                }

                // Null (read error) and an empty list both skip all processing, and the method
                // then returns false.
                List<WindowsServiceDescription> Ambassador_Services_Descriptions = getAmbassadorServicesDetails();

                if (Ambassador_Services_Descriptions != null && Ambassador_Services_Descriptions.Count != 0)
                {
                    foreach (WindowsServiceDescription service in Ambassador_Services_Descriptions)
                    {
                        // Trimmed, case-insensitive name match. The own row's stored status
                        // decides doContinue unless a takeover below sets it to true.
                        if (service.srv_name.Trim().ToLower().Equals(srvName.Trim().ToLower()))
                        {
                            doContinue = doContinueProcess(service.srv_status);

                        }

                        // Autoswitch on: a stale service may be taken over. Autoswitch off: the
                        // else branch only raises a notification.
                        if (config.srv_autoSwitch)
                        {

                            // Stale means the last heartbeat plus the configured minutes is now or
                            // earlier. Example: with 10 minutes configured and a heartbeat 12
                            // minutes old, the threshold passed 2 minutes ago, so the service is
                            // stale. Only services whose status is still ON are taken over here.
                            if (service.srv_dateProcessed.AddMinutes(config.srv_minutesToNotifyMaintenance) <= System.DateTime.Now && service.srv_status.Trim().ToUpper().Equals("ON"))
                            {

                                // Exact, case-sensitive match on srvName to find this instance's
                                // own row and its priority.
                                WindowsServiceDescription curentService = Ambassador_Services_Descriptions.Find(s => s.srv_name == srvName);

                                string updateStatus = "";
                                if (curentService != null)
                                {
                                    // Priority 1 takes over any stale ON service at once, without
                                    // looking at other services.
                                    if (curentService.priority == 1)
                                    {

                                       
                                        InsertLogs("checkSrvMaintenanceAndProcess", "Contact Ambassador SERVICES STATUS BEFORE SWITCH "+serializeToJSON(Ambassador_Services_Descriptions));
                                        // Passing the stale service's name makes updateService set
                                        // this instance ON and that service OFF in one batch.
                                        updateStatus = updateService("srv_status", "ON", service.srv_name);

                                        if (updateStatus.Trim().ToLower().Equals("error") || updateStatus.Trim().ToLower().Equals("false"))
                                        {
                                            //error or false on update
                                            InsertLogs("ERROR", "Couldnt update STATUS for " + srvName + " and Down Sevice : " + service.srv_name);

                                        }
                                        // Set to true even when the status update failed, so this
                                        // instance runs this cycle whatever was stored.
                                        doContinue = true;

                                      
                                    }

                                    else if (curentService.priority == 0)
                                    {
                                        // Priority 0 is treated as invalid: the event is logged,
                                        // no takeover happens and updateStatus stays "".
                                        InsertLogs("Error", "ERROR Invalid Priority 0 for current service srvname = " + srvName);

                                    }
                                    else
                                    {
                                        // Walks priorities 1 to p−1 in order, stopping at the
                                        // first higher-priority service that is still fresh.
                                        // Example with p = 3: if priorities 1 and 2 are both
                                        // stale, the flag ends true and this instance takes over.
                                        // If priority 1 is fresh, the loop breaks at once with
                                        // false. This instance takes over only when no
                                        // higher-priority service is still alive.
                                        bool previousPriorityServicesAreDown = false;
                                        WindowsServiceDescription previousPriorityService = null;
                                        for (int i=1;i<curentService.priority; i++)
                                        {
                                            // Find returns the first row with that priority, so
                                            // other rows sharing a priority number are never
                                            // checked.
                                            previousPriorityService = Ambassador_Services_Descriptions.Find(s => s.priority == i);

                                            if (previousPriorityService != null)
                                            {
                                                // Unlike the outer test, this check ignores the
                                                // other service's status: a quiet service counts as
                                                // down whether it is ON or OFF.
                                                if (previousPriorityService.srv_dateProcessed.AddMinutes(config.srv_minutesToNotifyMaintenance) <= System.DateTime.Now )
                                                {
                                                    previousPriorityServicesAreDown = true;
                                                   

                                                }
                                                else
                                                {
                                                    previousPriorityServicesAreDown = false;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                // When a priority number has no row, the flag keeps
                                                // the value from the last priority that was found.
                                                // Example with p = 3: priority 1 stale and priority
                                                // 2 missing leaves the flag true.
                                                InsertLogs("checkSrvMaintenanceAndProcess", "WARNING Invalid Priority Sequence - No services with priority between 1 and " + (curentService.priority-1) +  " were found and current service priority is not 1 - Current service will be turned ON " + service);
                                            }

                                        }

                                        // Reached with true only when every higher priority that
                                        // was found is stale.
                                        if (previousPriorityServicesAreDown)
                                        {
                                            updateStatus = updateService("srv_status", "ON", service.srv_name);

                                            if (updateStatus.Trim().ToLower().Equals("error") || updateStatus.Trim().ToLower().Equals("false"))
                                            {
                                                //error or false on update
                                                InsertLogs("ERROR", "Couldnt update STATUS for " + srvName + " and Down Service : " + service.srv_name);

                                            }

                                            doContinue = true;
                                        }


                                    }

                                    // A notification goes out only when the status update changed
                                    // rows. updateStatus is still "" when no takeover was
                                    // attempted, so nothing is sent then.
                                    if (updateStatus.Trim().ToLower().Equals("true"))
                                    {

                                        // The list is read again so the log shows the stored
                                        // statuses after the takeover.
                                        List<WindowsServiceDescription> Ambassador_Services_Descriptions2 = getAmbassadorServicesDetails();

                                        InsertLogs("Ambassador  SERVICES STATUS AFTER SWITCH", Ambassador_Services_Descriptions2 == null ? "Get Ambassador ServicesDetailsReturned NULL" : serializeToJSON(Ambassador_Services_Descriptions2));

                                        Modules_Notifications not = new Modules_Notifications();
                                        not.subject = "Service " + srvName + " Maintenance";
                                        // The elapsed time is split into the TimeSpan's Days,
                                        // Hours and Minutes parts. Example: 1 day, 3 hours and 5
                                        // minutes since the last heartbeat gives "1 Days 3 Hours 5
                                        // minutes".
                                        not.body = "AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + srvName + " is turned ON instead at priority : " + curentService.priority;

                                        not.date = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                        not.module_name = "Ambassador";
                                        not.priority = 1;

                                        // Returns "True" or "False" from the insert, or "error"
                                        // when it fails.
                                        String PushNotificationResult = pushBOModuleNotification(not);

                                        // Both outcomes are logged with the same text, differing
                                        // only in the NOTIFIED or NOT NOTIFIED prefix.
                                        if (PushNotificationResult.ToLower().Trim().Equals("false") || PushNotificationResult.ToLower().Equals("error"))
                                        {
                                            InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + srvName + " is turned ON instead at priority : " + curentService.priority);
                                        }
                                        else {
                                            InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + srvName + " is turned ON instead at priority : " + curentService.priority);
                                        }
                                    }

                                }
                                else
                                {
                                    // Without its own row this instance cannot read its priority,
                                    // so no takeover happens for this stale service.
                                    InsertLogs("ERROR", "Couldnt find current service with srvname = " + srvName);

                                }


                            }
                        }
                        else
                        {
                            // With autoswitch off, every stale row triggers a notification on
                            // every cycle, whatever its status, until its heartbeat moves forward
                            // again.
                            if (service.srv_dateProcessed.AddMinutes(config.srv_minutesToNotifyMaintenance) <= System.DateTime.Now)
                            {
                                // Same notification shape as the takeover case, but the body
                                // reports the service's current status instead of a takeover.
                                Modules_Notifications not = new Modules_Notifications();
                                not.subject = "Service Maintenance";
                                not.body = "AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + service.srv_name + " status is currently " + service.srv_status;

                                not.date = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                not.module_name = "Ambassador";
                                not.priority = 1;

                                String PushNotificationResult = pushBOModuleNotification(not);

                                if (PushNotificationResult.ToLower().Trim().Equals("false") || PushNotificationResult.ToLower().Equals("error"))
                                {
                                    InsertLogs("ERROR", "NOT NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + service.srv_name + " status is currently " + service.srv_status);
                                }
                                else
                                {
                                    InsertLogs("ERROR", "NOTIFIED => AutoSwitch Mode " + (config.srv_autoSwitch ? "ON" : "OFF") + " : Service " + service.srv_name + " not running since " + (System.DateTime.Now - service.srv_dateProcessed).Days + " Days " + (System.DateTime.Now - service.srv_dateProcessed).Hours + " Hours " + (System.DateTime.Now - service.srv_dateProcessed).Minutes + " minutes. Service " + service.srv_name + " status is currently " + service.srv_status);
                                }
                            }
                        }



                    }


                }
                else
                {
                    // Covers both a failed read (null) and an empty table. doContinue stays false.
                    InsertLogs("ERROR", "Process will not run : services list nullOrEmpty");

                }

                InsertLogs("END", "Is Service On = " + doContinue);
                // The value reflects the own-row status or a takeover, whichever was assigned last
                // in the loop.
                return doContinue;

            }
            catch (Exception ex)
            {

                // The catch logs the exception and returns doContinue as it stood, so an exception
                // after a takeover still returns true.
                InsertLogs("ERROR", "Is Service On = " + doContinue + " - Exception message : " + ex.Message);
                return doContinue;

            }

        }




        /// <summary>
        /// Inserts one row into Modules_Notifications and returns "True" when the server hands back
        /// an identity of 1 or more, "False" otherwise, and "error" when anything throws.
        /// </summary>
        public String pushBOModuleNotification(Modules_Notifications notification)
        {

            SqlCommand Cmd = null;
            SqlConnection conn = null;


            try
            {

                InsertLogs("pushBOModuleNotification", "START notification : " + serializeToJSON(notification));


                conn = new SqlConnection(connection);
                Cmd = new SqlCommand();
                // OUTPUT inserted.id makes the insert return the new row's identity, which
                // ExecuteScalar reads below.
                string strQuery = "insert into Modules_Notifications (module_name, subject,body,priority,date,isNotificationPopUp,isRead)  output inserted.id values (@module_name, @subject,@body,@priority,@date,@isNotificationPopUp,@isRead) ";

                Cmd.Connection = conn;
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                Cmd.CommandText = strQuery;
                Cmd.Parameters.Clear();

                Cmd.Parameters.AddWithValue("@module_name", notification.module_name);
                Cmd.Parameters.AddWithValue("@subject", notification.subject);
                Cmd.Parameters.AddWithValue("@body", notification.body);
                Cmd.Parameters.AddWithValue("@priority", notification.priority);
                Cmd.Parameters.AddWithValue("@date", notification.date);
                // Every notification is stored as a pop-up and as unread. The caller cannot change
                // these two values.
                Cmd.Parameters.AddWithValue("@isNotificationPopUp", true);
                Cmd.Parameters.AddWithValue("@isRead", false);



                // The unboxing cast requires the id column to come back as an int. Any other type
                // throws InvalidCastException, and the method returns "error".
                int generatedID = (int)Cmd.ExecuteScalar();


                conn.Close();
               

                // bool.ToString() produces "True" or "False", which callers lowercase before
                // comparing.
                string result = (generatedID >= 1).ToString();

                if (isTrace)
                {
                    InsertLogs("pushBOModuleNotification", "DBConnection Closed");
                }

                InsertLogs("pushBOModuleNotification", "END Notification Added :  " + result + ", GeneratedID : " + generatedID);

                return result;

            }
            catch (Exception ex)
            {
                InsertLogs("pushBOModuleNotification", "ERROR Exception message : " + ex.Message);

                return "error";
            }
            finally
            {
                // Closes the connection when an exception left it open. The success path has
                // already closed it.
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Updates one column of this instance's Ambassador_SrvDetails row. Given downSrvName, it
        /// also sets that service's srv_status to OFF in the same batch. It returns "True" or
        /// "False" depending on whether any rows changed, or "error" on exception.
        /// </summary>
        private string updateService(string field, String value, String downSrvName = "")
        {

            SqlCommand Cmd = null;
            SqlConnection conn = null;


            try
            {

                


                // The log shows this instance's name, not downSrvName.
                InsertLogs("updateService", "START Parameters : field = " + field + ", value = " + value + ", srvName = " + srvName);



                conn = new SqlConnection(connection);
                Cmd = new SqlCommand();

                Cmd.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }


                string strQuery;


                // The default "" selects the single-row update. Any other value selects the
                // two-statement switch batch.
                if (downSrvName.Equals(""))
                {
                    // field is placed into the SQL text as a column name, while the value and
                    // service name are bound parameters. The two callers here pass
                    // srv_dateProcessed and srv_status.
                    strQuery = "update Ambassador_SrvDetails set " + field + " =@value where srv_name=@srvName";
                    Cmd.CommandText = strQuery;
                    Cmd.Parameters.Clear();

                    Cmd.Parameters.AddWithValue("@value", value);
                    Cmd.Parameters.AddWithValue("@srvName", srvName);
                }
                else
                {
                    //switch update - turn downService OFF  and turn my service on
                    strQuery = "update Ambassador_SrvDetails set " + field + " =@value where srv_name=@srvName "
                    + " update Ambassador_SrvDetails set srv_status =@OFF where srv_name=@downSrvName ";
                    // The two updates run as one batch without an explicit transaction. This
                    // instance's row is set first and the down service is set OFF second.
                    Cmd.CommandText = strQuery;
                    Cmd.Parameters.Clear();

                    Cmd.Parameters.AddWithValue("@value", value);
                    Cmd.Parameters.AddWithValue("@OFF", "OFF");
                    Cmd.Parameters.AddWithValue("@srvName", srvName);
                    Cmd.Parameters.AddWithValue("@downSrvName", downSrvName);
                }
              


                // For a batch, ExecuteNonQuery returns the total across both statements. Example:
                // both rows present gives 2, and only this instance's row present gives 1; both
                // results produce "True".
                int rowsAffected = Cmd.ExecuteNonQuery();
                conn.Close();

                string result = (rowsAffected >= 1).ToString();

                if (isTrace)
                {
                    InsertLogs("updateService", "DBConnection Closed");
                }

                InsertLogs("updateService", "END Update Status : " + result);



                return result;

            }
            catch (Exception ex)
            {
                InsertLogs("updateService", "ERROR Exception message : " + ex.Message);


                // Callers compare this text in lowercase against "error" and "false".
                return "error";
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

  

        /// <summary>
        /// Reads every row of Ambassador_SrvDetails into a list. It returns an empty list when the
        /// table has no rows and null on any error. No ORDER BY is given, so the failover loop
        /// processes services in whatever order the server returns.
        /// </summary>
        private List<WindowsServiceDescription> getAmbassadorServicesDetails()
        {
            List<WindowsServiceDescription> serviceDetails = null;
            WindowsServiceDescription ambassadorservice = null;
            SqlCommand sqlcmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                InsertLogs("getAmbassadorServicesDetails", "START No Parameters are available");




                conn = new SqlConnection(connection);
                sqlcmd = new SqlCommand();
                serviceDetails = new List<WindowsServiceDescription>();


                string strQuery = "select * from Ambassador_SrvDetails ";


                sqlcmd.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("getAmbassadorServicesDetails", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }


                sqlcmd.CommandText = strQuery;
              

                rdr = sqlcmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {

                        ambassadorservice = new WindowsServiceDescription();

                        ambassadorservice.id = (rdr["id"] == null ? 0 : int.Parse(rdr["id"].ToString()));
                        // A NULL date reads as DBNull, whose ToString() is "", so it maps to
                        // DateTime.MinValue, just as an empty string does. MinValue always passes
                        // the staleness test in checkSrvMaintenanceAndProcess. Any value not in
                        // the 17-digit yyyyMMddHHmmssfff layout throws, and the whole method
                        // returns null.
                        ambassadorservice.srv_dateCreated = (rdr["srv_dateCreated"] == null ? DateTime.MinValue : (rdr["srv_dateCreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["srv_dateCreated"].ToString(), "yyyyMMddHHmmssfff", null)));
                        ambassadorservice.srv_dateProcessed = (rdr["srv_dateProcessed"] == null ? DateTime.MinValue : (rdr["srv_dateProcessed"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["srv_dateProcessed"].ToString(), "yyyyMMddHHmmssfff", null)));
                        ambassadorservice.srv_name = (rdr["srv_name"] == null ? "" : rdr["srv_name"].ToString());
                        ambassadorservice.srv_status = (rdr["srv_status"] == null ? "" : rdr["srv_status"].ToString());
                        // This column alone is tested against DBNull.Value, so a NULL here becomes
                        // 0.
                        ambassadorservice.srv_TreatedBy = (rdr["srv_TreatedBy"] == DBNull.Value ? 0 : int.Parse(rdr["srv_TreatedBy"].ToString()));
                        ambassadorservice.priority = (rdr["priority"] == null ? 0 : int.Parse(rdr["priority"].ToString()));
                        serviceDetails.Add(ambassadorservice);
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    InsertLogs("getAmbassadorServicesDetails", "DBConnection Closed");
                    
                }

                InsertLogs("getAmbassadorServicesDetails", "END Returned services : " + serializeToJSON(serviceDetails));

                return serviceDetails;

            }
            catch (Exception ex)
            {
                InsertLogs("getAmbassadorServicesDetails", "ERROR Exception message : " + ex.Message);

                // Callers treat null the same as an empty list: no service is processed.
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Trimmed, case-insensitive test for ON: " on " gives true, while "OFF" or "" gives false.
        /// A null status throws NullReferenceException, which the caller's catch handles.
        /// </summary>
        private bool doContinueProcess(String status)
        {
            return (status.Trim().ToUpper().Equals("ON"));
        }



   
        #endregion single functions
        #region Ambassador Functions
        /// <summary>
        /// Reads Ambassador_Config. Each row read overwrites config, so the last row returned wins,
        /// and an empty table returns null. Errors are logged and also return null.
        /// </summary>
        public Ambassador_Config GetAmbassadorConfig()
        {
            SqlCommand Cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            Ambassador_Config config = null;
            try
            {
                InsertLogs("GetAmbassadorConfig", "START No Parameters are available");

                conn = new SqlConnection(connection);

                Cmd = new SqlCommand();
                string strQuery = "select * from Ambassador_Config ";

                Cmd.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("GetAmbassadorConfig", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }





                Cmd.CommandText = strQuery;



                rdr = Cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {

                        config = new Ambassador_Config();

                        // A NULL in a numeric column reaches int.Parse as an empty string and
                        // throws, so the method returns null instead of a partial config.
                        config.srv_minutesToNotifyMaintenance = (rdr["srv_minutesToNotifyMaintenance"] == null ? 0 : int.Parse(rdr["srv_minutesToNotifyMaintenance"].ToString()));
                        config.srv_MsTimeDelay = (rdr["srv_MsTimeDelay"] == null ? 0 : int.Parse(rdr["srv_MsTimeDelay"].ToString()));
                        // A bit column reads back as "True" or "False", which Convert.ToBoolean
                        // parses.
                        config.srv_autoSwitch = (rdr["srv_autoSwitch"] == null ? false : Convert.ToBoolean(rdr["srv_autoSwitch"].ToString()));
                        config.AmountPerWeek = (rdr["AmountPerWeek"] == null ? 0 : Convert.ToDecimal(rdr["AmountPerWeek"].ToString()));
                        config.NumberOfWeek = (rdr["NumberOfWeek"] == null ? 0 : int.Parse(rdr["NumberOfWeek"].ToString()));
                        config.CountPerWeek = (rdr["CountPerWeek"] == null ? 0 : int.Parse(rdr["CountPerWeek"].ToString()));
                        // Datecreated is kept as the raw column text, not parsed.
                        config.Datecreated = (rdr["Datecreated"] == null ? "" : rdr["Datecreated"].ToString());
                        config.NewInteraction = (rdr["NewInteraction"] == null ? 0 : int.Parse(rdr["NewInteraction"].ToString()));
                        config.NotificationHour = (rdr["NotificationHour"] == null ? 0 : int.Parse(rdr["NotificationHour"].ToString()));
                        config.SendNotifications = (rdr["SendNotifications"] == null ? false : Convert.ToBoolean(rdr["SendNotifications"].ToString()));
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    InsertLogs("GetAmbassadorConfig", "DBConnection Closed");
                }

                InsertLogs("GetAmbassadorConfig", "Ambassador Config : " + serializeToJSON(config));

                return config;

            }
            catch (Exception ex)
            {
                InsertLogs("GetAmbassadorConfig", "ERROR Exception message : " + ex.Message);

                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Loads the message templates for this program, filtered on fixed Event and Form values.
        /// Callers pick one template by its Functions name and IsLatin flag. It returns an empty
        /// list when none match and null on error.
        /// </summary>
        public List<DynamicText> GetAmbassadorDynamicText()
        {
            SqlCommand Cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            List<DynamicText> DynamicTextlst = new List<DynamicText>();
            try
            {
                InsertLogs("GetAmbassadorDynamicText", "Getting AmbassadorDynamicText");

                conn = new SqlConnection(connection);

                Cmd = new SqlCommand();
                string strQuery = "select * from DynamicText where Event = 'send Push Notification' and Form = 'AmbassadorProgram'";

                InsertLogs("GetAmbassadorDynamicText", "query: " + strQuery);

                Cmd.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("GetAmbassadorDynamicText", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }


                Cmd.CommandText = strQuery;
                

                rdr = Cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {

                        DynamicText DynamicTexts = new DynamicText();

                        // ID is read as a decimal, and ClientType and IsLatin as bytes. Callers
                        // compare IsLatin against an int.
                        DynamicTexts.ID = (rdr["ID"] == null ? 0 : Convert.ToDecimal(rdr["ID"].ToString()));
                        DynamicTexts.ClientType = (rdr["ClientType"] == null ? (byte)0 : Convert.ToByte(rdr["ClientType"].ToString()));
                        DynamicTexts.Form = (rdr["Form"] == null ? "" : rdr["Form"].ToString());
                        DynamicTexts.Functions = (rdr["Functions"] == null ? "" : rdr["Functions"].ToString());
                        DynamicTexts.Event = (rdr["Event"] == null ? "" : rdr["Event"].ToString());
                        DynamicTexts.CurrentText = (rdr["CurrentText"] == null ? "" : rdr["CurrentText"].ToString());
                        DynamicTexts.IsLatin = (rdr["IsLatin"] == null ? (byte)0 : Convert.ToByte(rdr["IsLatin"].ToString()));

                        DynamicTextlst.Add(DynamicTexts);
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    InsertLogs("GetAmbassadorDynamicText", "DBConnection Closed");
                }

                InsertLogs("GetAmbassadorDynamicText", "Dynamic Text : " + serializeToJSON(DynamicTextlst));

                // Callers use FirstOrDefault().CurrentText, so a missing template throws in the
                // caller, not here.
                return DynamicTextlst;


            }
            catch (Exception ex)
            {
                InsertLogs("GetAmbassadorDynamicText", "ERROR Exception message : " + ex.Message);


                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the matching UserIDs as a comma-separated string, or null when no rows match or
        /// on error. Days since DateTreated are counted by parsing that column's yyMMddHHmmss…
        /// digits in SQL and taking DATEDIFF in days to today.
        /// </summary>
        public String GetUserList(int NumberOfWeek, Boolean notification, string Status)
        {
            SqlCommand com = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            String result = null;
            try
            {
                InsertLogs("GetUserList", "GetUserList NumberofWeek: " + NumberOfWeek);





                conn = new SqlConnection(connection);
                com = new SqlCommand();

                string strQuery = null;
                if (notification)
                {
                    // Notification mode: active users not yet notified today, excluding day 0 and
                    // the final day (NumberOfWeek × 7). DateNotified holds a 15-digit stamp
                    // compared as text with today's 6-digit yyMMdd. A stamp from today starts with
                    // those 6 digits and is longer, so it compares greater and is excluded. Stamps
                    // from earlier days compare smaller and pass. The stuff calls insert a space
                    // and colons so the digits read as "yyMMdd HH:mm:ss:fff" before convert. The
                    // format to MM/dd/yyyy drops the time, so DATEDIFF counts calendar days.
                    strQuery = @"SELECT UserID from users_Ambassador where Status=@Status and DateNotified   < format(getdate(), 'yyMMdd') and DATEDIFF(Day, format((convert(datetime,stuff(stuff(stuff(stuff(DateTreated,7,0,' '),10,0,':'),13,0,':'),16,0,':'))),'MM/dd/yyyy'),GETDATE()) not in (" + (NumberOfWeek * 7) + ",0);";
                }
                else
                {

                    // Non-notification mode: users exactly NumberOfWeek × 7 days after treatment.
                    // Example: NumberOfWeek 4 selects users treated 28 days ago.
                    strQuery = @"SELECT UserID from users_Ambassador where Status =@Status and DATEDIFF(Day, format((convert(datetime,stuff(stuff(stuff(stuff(DateTreated,7,0,' '),10,0,':'),13,0,':'),16,0,':'))),'MM/dd/yyyy'),GETDATE())=" + (NumberOfWeek * 7) + ";";

                }
                // Only Status is a bound parameter. The day count is an int placed into the SQL
                // text.
                com.Parameters.AddWithValue("@Status", Status);


                InsertLogs("GetUserList", "GetUserList query: " + strQuery);


                com.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("GetUserList", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }


                com.CommandText = strQuery;
                



                rdr = com.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {


                        if (rdr["UserID"] != null)
                        {
                            // result starts as null, and C# concatenation treats null as "", so
                            // rows 5 and 9 build "5,9,".
                            result = result + rdr["UserID"].ToString() + ",";

                        }




                    }
                }
                // Removes the trailing comma, so "5,9," becomes "5,9". With no rows, result stays
                // null.
                if (result != null && result != "")
                {
                    if (result[result.Length - 1] == ',')
                    {
                        result = result.Remove(result.Length - 1);
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    InsertLogs("GetUserList", "DBConnection Closed");
                }



                InsertLogs("GetUserList", "User List : " + result);
                return result;

            }
            catch (Exception ex)
            {
                InsertLogs("GetUserList", "ERROR Exception message : " + ex.Message);


                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Fills MobileNo, Name and Account on the entries already in Userslst whose UserID matches
        /// a returned row, and returns the same list object. UserIDList goes through
        /// AddListParameters, so it must be a comma-separated list. Errors return null.
        /// </summary>
        public List<Users> GetUserInfo(List<Users> Userslst, String UserIDList)
        {
            SqlCommand com = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {
                InsertLogs("GetUserInfo", " Userslst: " + serializeToJSON(Userslst) + ",UserIDList: " + UserIDList);






                conn = new SqlConnection(connection);
                com = new SqlCommand();
                // The inner join to Wallets returns one row per wallet, so a user with no wallet
                // is left unchanged and a user with several wallets ends up with the last one
                // read.
                string strQuery = @"SELECT User_master.UserID,User_master.MobileNo,User_master.Fname +' ' + User_master.Lname As Name,Wallets.Number As Account
                                FROM User_master
                                INNER JOIN Wallets ON User_master.userID=Wallets.UserID
                                where User_master.UserID in(" + AddListParameters(com, "@UserID", UserIDList) + ");";

                InsertLogs("GetUserInfo", "query: " + strQuery);


                com.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("GetUserInfo", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }


                com.CommandText = strQuery;
               



                rdr = com.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {


                        decimal UserID = (rdr["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(rdr["UserID"].ToString()));
                        string Number = (rdr["MobileNo"] == DBNull.Value ? "" : rdr["MobileNo"].ToString());
                        string Name = (rdr["Name"] == DBNull.Value ? "" : rdr["Name"].ToString());
                        string Account = (rdr["Account"] == DBNull.Value ? "" : rdr["Account"].ToString());

                        // A returned UserID with no matching entry in Userslst makes
                        // FirstOrDefault return null. The assignment then throws and the method
                        // returns null.
                        Userslst.Where(o => o.UserID == UserID).FirstOrDefault().MobileNo = Number;
                        Userslst.Where(o => o.UserID == UserID).FirstOrDefault().Name = Name;
                        Userslst.Where(o => o.UserID == UserID).FirstOrDefault().Account = Account;
                        
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    InsertLogs("GetUserInfo", "DBConnection Closed");
                }

                InsertLogs("GetUserInfo", "Userslst : " + serializeToJSON(Userslst));

                return Userslst;

            }
            catch (Exception ex)
            {
                InsertLogs("GetUserInfo", "ERROR Exception message : " + ex.Message);


                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Takes the next transaction ID by incrementing SystemIDs.LastTransactionID and returns
        /// the new value. It returns 0 when there is no row, when the value is not positive, or on
        /// any error.
        /// </summary>
        public int GetTranIDonSimulation()
        {


            SqlConnection conn = new SqlConnection(connection);
            try
            {



                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                conn.Open();
                if (conn.State == ConnectionState.Open)
                {


                    // Increment and read happen in one UPDATE … OUTPUT statement, so two
                    // concurrent callers each receive a different value.
                    string strQuery = "UPDATE SystemIDs SET LastTransactionID = LastTransactionID + 1 OUTPUT INSERTED.LastTransactionID";
                    InsertLogs("GetTranIDonSimulation", "strQuery : " + strQuery);

                    SqlCommand cmd = new SqlCommand(strQuery, conn);



                    SqlDataReader reader = cmd.ExecuteReader();

                    if (reader != null)
                    {

                        if (reader.HasRows && reader.Read())
                        {
                            int newID = Convert.ToInt32(reader["LastTransactionID"].ToString());
                            conn.Close();
                            // A new value of 0 or less falls through and returns 0, the same
                            // result as a failure.
                            if (newID > 0)
                            {
                                InsertLogs("GetTranIDonSimulation", "LastTransactionID : " + newID);
                                return newID;
                            }
                        }
                    }

                    conn.Close();


                }



                return 0;

            }
            catch (Exception)
            {
                conn.Close();
              
                return 0;
            }
        }

        /// <summary>
        /// Sends each user a reward message built from the "Reward" template, then stamps
        /// DateTreated for all of them. It returns true once the loop and calls finish (also when
        /// the list is empty or Push reports failure) and false on any exception.
        /// </summary>
        public Boolean PushAmbassadorReward(List<Users> Userslst, String UserIDList)
        {
            try
            {


                List<DynamicText> DynamicTextlst = GetAmbassadorDynamicText();


                List<TemplateForm> Template = new List<TemplateForm>();

                String User = "";


                // GetUsers returns null on error. The first Master.Where then throws, and the
                // method returns false.
                List<User_Master> Master = GetUsers(UserIDList);

                InsertLogs("PushAmbassadorReward", "Userslst : " + serializeToJSON(Userslst) + ",UserIDList: " + UserIDList);

                for (int i = 0; i < Userslst.Count; i++)
                {
                    // IDs are compared as strings: the User_Master ID text against the decimal
                    // UserID's ToString(). A user without a match gets null here, and the next
                    // access throws.
                    User_Master user_Master = Master.Where(o => o.UserID == Userslst[i].UserID.ToString()).FirstOrDefault();


                    TemplateForm templateForm = new TemplateForm();
                    templateForm.UserId = Userslst[i].UserID.ToString();
                    // GetUsers maps a NULL gender to "Male", so those users get "Mr."; any value
                    // other than MALE gets "Ms.".
                    string gender = ((user_Master.Gender.ToUpper() == "MALE") ? "Mr." : "Ms.");
                    // Convert.ToInt64 rounds a decimal to the nearest whole number, with halves
                    // going to the even neighbour. Example: 12.5 shows as 12 and 13.5 as 14. A
                    // missing Reward template throws here.
                    templateForm.Message = DynamicTextlst.Where(o => o.Functions == "Reward").FirstOrDefault().CurrentText.Replace("{Amount}", Convert.ToInt64(Userslst[i].Amount).ToString()).Replace("{Gender}", gender);

                    Template.Add(templateForm);

                    User = User + Userslst[i].UserID.ToString() + ",";

                }

                if (Template.Count > 0)
                {
                    if (User != null && User != "")
                    {
                        // Removes the trailing comma from the ID list, so "5,9," becomes "5,9".
                        if (User[User.Length - 1] == ',')
                        {
                            User = User.Remove(User.Length - 1);
                        }
                    }

                    InsertLogs("PushAmbassadorReward", "Template: " + serializeToJSON(Template));

                    // Push sends the messages and stamps DateNotified. Its "1" or "-1" result is
                    // not checked here.
                    Push(Template, User);

                    // Stamps DateTreated for every rewarded user, which resets the day counts that
                    // GetUserList and PushUserNotification measure from.
                    UpdateUserList(User, true);



                }
                return true;
            }
            catch (Exception ex)
            {
                InsertErrorLogs("ErrorLog ", ex);
                return false;
            }
        }

        /// <summary>
        /// Records one approved incoming credit for the user under transaction ID LastTranId and
        /// adds the same amount to the user's CrBalance. Both happen in one database transaction,
        /// which is committed only when exactly two rows were affected.
        /// </summary>
        public Boolean PushTransactions(Users User, int LastTranId)
        {

            SqlCommand com = null;
            SqlConnection conn = null;

            SqlTransaction tran = null;
            try
            {

                InsertLogs("PushTransactions", "User: " + User + ",TranID: " + LastTranId);

                Dictionary<String, Object> parameters = new Dictionary<String, Object>();


                string strQuery = null;
                bool HasError = false;

                // Only logs the user's balance before the credit. Its result is not used.
                GetPreviousUserBalance(User.UserID.ToString());

                // 15-digit yyMMddHHmmssfff stamp, used both as TimeStampCreated and as the start
                // of TransimID.
                string strNow = System.DateTime.Now.ToString("yyMMddHHmmssfff");

                string Parameter1 = "@TranID";
                string Parameter2 = "@TransimID";
                string Parameter3 = "@Type";
                string Parameter4 = "@Status";
                string Parameter5 = "@SenderID";
                string Parameter6 = "@ReceiverID";
                string Parameter7 = "@SenderName";
                string Parameter8 = "@ReceiverName";
                string Parameter9 = "@SenderAccount";
                string Parameter10 = "@ReceiverAccount";
                string Parameter11 = "@SenderPhone";
                string Parameter12 = "@ReceiverPhone";
                string Parameter13 = "@Amount";
                string Parameter14 = "@Tips";
                string Parameter15 = "@Currency";
                string Parameter16 = "@DrAmount";
                string Parameter17 = "@CrAmount";
                string Parameter18 = "@DrCurrency";
                string Parameter19 = "@Rate";
                string Parameter20 = "@CrossRate";
                string Parameter21 = "@DrCharge";
                string Parameter22 = "@CrCharge";
                string Parameter23 = "@ChannelID";
                string Parameter24 = "@TimeStampCreated";
                string Parameter25 = "@ReasonForTransfer";
                string Parameter26 = "@isReconciled";
                string Parameter27 = "@MerchantUserID";
                string Parameter28 = "@CrCurrency";
                string Parameter29 = "@ErrCode";


                parameters.Add(Parameter1, LastTranId);
                // TransimID is the 15-digit stamp followed by 3 random digits, 18 digits in all.
                parameters.Add(Parameter2, strNow + GenerateRandomNumbers(3));
                parameters.Add(Parameter3, "InvitationToWallet");
                parameters.Add(Parameter4, "Approved");
                parameters.Add(Parameter5, 0);
                parameters.Add(Parameter6, User.UserID);
                parameters.Add(Parameter7, "");
                parameters.Add(Parameter9, "");
                parameters.Add(Parameter8, User.Name);
                parameters.Add(Parameter10, User.Account);
                parameters.Add(Parameter11, "");
                parameters.Add(Parameter12, User.MobileNo);
                // Floors the amount to cents. Example: 12.349 × 100 = 1234.9, floored to 1234,
                // divided by 100 gives 12.34. The same floored value is used for Amount, DrAmount
                // and CrAmount.
                parameters.Add(Parameter13, (Math.Floor(User.Amount * 100.00M) / 100.00M));
                parameters.Add(Parameter14, 0);
                parameters.Add(Parameter15, "EUR");
                parameters.Add(Parameter18, "EUR");
                parameters.Add(Parameter28, "EUR");
                parameters.Add(Parameter19, 0);
                parameters.Add(Parameter20, 0);
                parameters.Add(Parameter21, 0);
                parameters.Add(Parameter22, 0);
                // The sender fields are empty or 0, all three currencies are EUR, rates and
                // charges are 0, and ChannelID is fixed at 5 for these credits.
                parameters.Add(Parameter23, 5);
                parameters.Add(Parameter16, (Math.Floor(User.Amount * 100.00M) / 100.00M));
                parameters.Add(Parameter17, (Math.Floor(User.Amount * 100.00M) / 100.00M));
                parameters.Add(Parameter24, strNow);
                parameters.Add(Parameter25, "Embassador");
                parameters.Add(Parameter26, 0);
                parameters.Add(Parameter27, 0);
                parameters.Add(Parameter29, 0);




                strQuery = strQuery + @"insert into  Transactions(TranID,TransimID,Type,Status,SenderID,ReceiverID,SenderName,ReceiverName,SenderAccount,ReceiverAccount,SenderPhone,ReceiverPhone,Amount,Tips,Currency,DrAmount,CrAmount,DrCurrency,Rate,CrossRate,DrCharge,CrCharge,ChannelID,TimeStampCreated,ReasonForTransfer,isReconciled,MerchantUserID,CrCurrency,ErrCode) 

                    values (" + Parameter1 + "," + Parameter2 + "," + Parameter3 + "," + Parameter4 + "," + Parameter5 + "," + Parameter6 + "," + Parameter7 + "," + Parameter8 + "," + Parameter9 + "," + Parameter10 + "," + Parameter11 + "," + Parameter12 + "," + Parameter13 + "," + Parameter14 + "," + Parameter15 + "," + Parameter16 + "," + Parameter17 + "," + Parameter18 + "," + Parameter19 + "," + Parameter20 + "," + Parameter21 + "," + Parameter22 + "," + Parameter23 + "," + Parameter24 + "," + Parameter25 + "," + Parameter26 + "," + Parameter27 + "," + Parameter28 + "," + Parameter29 + ")";

                // The balance update uses the same @CrAmount and @ReceiverID values as the insert,
                // so the credit and the balance change cannot differ.
                strQuery = strQuery + "update User_Balance set CrBalance+=" + Parameter17 + " where UserID=" + Parameter6 + ";";

                conn = new SqlConnection(connection);

                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }


                conn.Open();

                com = conn.CreateCommand();
                // Both statements run under this one transaction, so the credit row and the
                // balance change are committed or rolled back together.
                tran = conn.BeginTransaction("PushEmbassadorTransacions");
                //  Assign transaction object for a pending local transaction
                com.Connection = conn;
                com.Transaction = tran;

                com.CommandText = strQuery;
                com.Parameters.Clear();
                // Parameter names are bound by name, so the order of the dictionary does not
                // matter.
                foreach (KeyValuePair<String, Object> row in parameters)
                    com.Parameters.AddWithValue(row.Key, row.Value);




                InsertLogs("PushTransactions", "parameters: " + serializeToJSON(parameters));
                InsertLogs("PushTransactions", "query: " + strQuery);



                int rowsAffected = com.ExecuteNonQuery();

                InsertLogs("PushTransactions", "rowsAffected: " + rowsAffected);

                // One inserted row plus one updated balance row is 2. A missing User_Balance row
                // gives 1 and triggers a rollback.
                if (rowsAffected != 2)
                {
                    HasError = true;
                }
                if (!HasError)
                {
                    tran.Commit();


                    InsertLogs("PushTransactions", " PushTransactions Commited");
                    conn.Close();
                    return true;
                }
                else
                {
                    tran.Rollback();
                    InsertLogs("PushTransactions", " PushTransactions RolledBack");
                    conn.Close();
                    return false;
                }





            }
            catch (Exception ex)
            {
                // tran is null when the failure happened before BeginTransaction. Then only the
                // connection is closed.
                if (tran != null)
                {
                    tran.Rollback();
                }
                if (conn != null)
                {
                    conn.Close();
                }

                InsertErrorLogs("PushTransactions", ex);

                return false;
            }



        }


        /// <summary>
        /// Sets the KeyGenerator's character sets (no letters, the ten digits) and a length of
        /// intDigits, and returns its GeneratenNumeric result. PushTransactions asks for 3.
        /// </summary>
        public string GenerateRandomNumbers(int intDigits)
        {
            KeyGenerator keyGen = new KeyGenerator();
            keyGen.KeyLetters = "";
            keyGen.KeyNumbers = "0123456789";
            keyGen.KeyChars = intDigits;
            return (keyGen.GeneratenNumeric());
        }
        /// <summary>
        /// Adds each user's amount, floored to cents, to CrBalance in one transaction. It commits
        /// only when the total rows updated equals the number of users. It returns true on commit
        /// and false on rollback or any exception.
        /// </summary>
        public Boolean UpdateUserBalance(List<Users> Userslst)
        {
            SqlConnection conn = null;
            try
            {

                InsertLogs("UpdateUserBalance", "Userslst: " + serializeToJSON(Userslst));

                Dictionary<String, Object> parameters = new Dictionary<String, Object>();


                string query = null;

                bool HasError = false;
                for (int i = 0; i < Userslst.Count; i++)
                {
                    // An index suffix keeps each user's parameters distinct: the first user binds
                    // @UserID0 and @Balance0, the second @UserID1 and @Balance1.
                    String par_UserID = "@UserID" + i;
                    String par_Balance = "@Balance" + i;

                    parameters.Add(par_UserID, Userslst[i].UserID);
                    parameters.Add(par_Balance, (Math.Floor(Userslst[i].Amount * 100.00M) / 100.00M));
                    // Builds one statement per user into a single batch. Example for two users:
                    // "update … +=@Balance0 where UserID=@UserID0;update … +=@Balance1 where
                    // UserID=@UserID1;".
                    query = query + "update User_Balance set CrBalance+=" + par_Balance + " where UserID=" + par_UserID + ";";
                }



                InsertLogs("UpdateUserBalance", " query: " + query);
                InsertLogs("UpdateUserBalance", "parameters: " + serializeToJSON(parameters));

                SqlCommand com = null;

                SqlTransaction tran = null;




                conn = new SqlConnection(connection);


                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }


                conn.Open();

                com = conn.CreateCommand();
                tran = conn.BeginTransaction("UpdateUserBalance");
                //  Assign transaction object for a pending local transaction
                com.Connection = conn;
                com.Transaction = tran;

                // An empty list leaves query null, so ExecuteNonQuery throws
                // InvalidOperationException and the method returns false without changing
                // anything.
                com.CommandText = query;
                com.Parameters.Clear();
                foreach (KeyValuePair<String, Object> row in parameters)
                    com.Parameters.AddWithValue(row.Key, row.Value);







                int rowsAffected = com.ExecuteNonQuery();

                InsertLogs("UpdateUserBalance", "rowsAffected: " + rowsAffected);

                // Example: 3 users, one of whom has no User_Balance row, gives 2 rows against a
                // count of 3, so the transaction is rolled back. The same user listed twice
                // updates that row twice, and the counts still match.
                if (rowsAffected != Userslst.Count)
                {
                    HasError = true;
                }

                if (!HasError)
                {
                    tran.Commit();


                    InsertLogs("UpdateUserBalance", " PushTransactions Commited");
                    conn.Close();
                    return true;
                }
                else
                {
                    tran.Rollback();
                    InsertLogs("UpdateUserBalance", " PushTransactions RolledBack");
                    conn.Close();
                    return false;
                }





            }
            catch (Exception ex)
            {
                // The catch does not call Rollback. Closing a SqlConnection rolls back its pending
                // transaction, so no partial update is kept.
                if (conn != null)
                {
                    conn.Close();
                }
                InsertErrorLogs("UpdateUserBalance", ex);

                return false;
            }





        }

        /// <summary>
        /// Reads UserID and CrBalance for the given ID and writes them to the log. It returns true
        /// on success and false on error; the balances are not returned.
        /// </summary>
        public Boolean GetPreviousUserBalance(String UserIDList)
        {
            SqlCommand com = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            List<UserBalance> UserBalancelst = new List<UserBalance>();
            try
            {

                InsertLogs("GetPreviousUserBalance", " UserIDList: " + UserIDList);




                conn = new SqlConnection(connection);
                com = new SqlCommand();
                string strQuery = @"SELECT UserID,CrBalance
                                FROM User_Balance
                                where UserID in(@Users);";


                com.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("GetPreviousUserBalance", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                // @Users is bound as one value, so the IN list holds that single value. With one
                // ID, as PushTransactions passes, it matches that user's row.
                com.Parameters.AddWithValue("@Users", UserIDList);
                com.CommandText = strQuery;


               

                rdr = com.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        UserBalance UserBalancenew = new UserBalance();
                        UserBalancenew.UserID = (rdr["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(rdr["UserID"].ToString()));
                        UserBalancenew.CrBalance = (rdr["CrBalance"] == DBNull.Value ? 0 : Convert.ToDecimal(rdr["CrBalance"].ToString()));

                        UserBalancelst.Add(UserBalancenew);
                    }
                }

                conn.Close();

                if (isTrace)
                {
                    InsertLogs("GetPreviousUserBalance", "DBConnection Closed");
                }
                InsertLogs("GetPreviousUserBalance", " UserBalanceList: " + serializeToJSON(UserBalancelst));
                return true;

            }
            catch (Exception ex)
            {
                InsertLogs("GetPreviousUserBalance", "ERROR Exception message : " + ex.Message);


                return false;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Stamps the current time on DateTreated (when Datetreated is true) or DateNotified (when
        /// false) for every listed user. It returns the input list on success and null on error.
        /// </summary>
        public String UpdateUserList(String UserIDList, Boolean Datetreated)
        {

            SqlCommand Cmd = null;
            SqlConnection conn = null;


            try
            {





                InsertLogs("UpdateUserList", "UpdateUserList UserIDList: " + UserIDList + ",@Parameter: " + Datetreated);


                conn = new SqlConnection(connection);
                Cmd = new SqlCommand();

                // The 15-digit stamp is the value GetUserList later compares as text with today's
                // yyMMdd to skip users already notified today.
                string strNow = System.DateTime.Now.ToString("yyMMddHHmmssfff");
                string strQuery = "";
                // Both columns are set from the same @DateTreated parameter, and only the target
                // column changes with the flag.
                if (Datetreated)
                {
                    strQuery = "update users_Ambassador set DateTreated=@DateTreated where UserId in (" + AddListParameters(Cmd, "@UserID", UserIDList) + ")";
                }
                else
                {
                    strQuery = "update users_Ambassador set DateNotified=@DateTreated where UserId in (" + AddListParameters(Cmd, "@UserID", UserIDList) + ")";
                }
                InsertLogs("UpdateUserList", "query: " + strQuery);
                Cmd.CommandText = strQuery;
                Cmd.Parameters.AddWithValue("@DateTreated", strNow);
                Cmd.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("UpdateUserList", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                int rowsAffected = Cmd.ExecuteNonQuery();
                conn.Close();
                if (isTrace)
                {
                    InsertLogs("UpdateUserList", "DBConnection Closed");
                }


                InsertLogs("UpdateUserList", "rowsAffected : " + rowsAffected);
                // Returns the list that was passed in, not the number of rows updated, so callers
                // cannot tell whether any row matched.
                return UserIDList;

            }
            catch (Exception ex)
            {
                InsertLogs("UpdateUserList", "ERROR Exception message : " + ex.Message);

                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Counts this user's distinct new counterparties since treatment: TotalTran values seen
        /// since DateTreated that never appear earlier in the enrolment period. It returns 0 on
        /// error. The NumberOfWeek argument is replaced by a value computed from the enrolment
        /// date.
        /// </summary>
        public decimal ChecknewInteraction(decimal UserID, decimal NumberOfWeek)
        {



            Ambassador_Config config = GetAmbassadorConfig();


            // Both are day counts, and each is 0 when the user is not Active or the lookup fails.
            long DiffrenceFromEnrolled = GetDiffrenceFrom(UserID.ToString(), "Enrolled");

            long DiffrenceFromTreatment = GetDiffrenceFrom(UserID.ToString(), "TREATED");


            SqlConnection conn = new SqlConnection(connection);
            SqlCommand cmd = new SqlCommand();

            InsertLogs("ChecknewInteraction", "UserID :" + UserID);



            try
            {
                int FistWeekBoundary = 7 * config.NumberOfWeek;


                // Whole weeks since enrolment, rounded up. Example: 15 days gives 15 / 7 = 2 with
                // remainder 1, so 3 weeks.
                NumberOfWeek = DiffrenceFromEnrolled / 7;
                long remider = DiffrenceFromEnrolled % 7;

                if (remider > 0)
                {
                    NumberOfWeek = NumberOfWeek + 1;
                }



                // Stored procedure that returns the user's actions with a Weekof value, which is
                // compared below against the day counts. The timeout is 1000 seconds.
                cmd.CommandText = "GetPreviousAmbassadorList_Old20190314";
                cmd.CommandType = System.Data.CommandType.StoredProcedure;

                cmd.Parameters.AddWithValue("@UserIDs", UserID);

                cmd.Parameters.AddWithValue("@NumberofWeek", NumberOfWeek);

                cmd.Connection = conn;
                cmd.CommandTimeout = 1000;
                conn.Open();


                List<AmbassadorActionsByDay> OldAmbassadorActionslst = new List<AmbassadorActionsByDay>();
                List<AmbassadorActionsByDay> CurrentAmbassadorActionslst = new List<AmbassadorActionsByDay>();
                List<AmbassadorActionsByDay> DiffrenceAmbassadorActionslst = new List<AmbassadorActionsByDay>();
                SqlDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    AmbassadorActionsByDay Amb = new AmbassadorActionsByDay();

                    Amb.TotalTran = (reader["TotalTran"] == DBNull.Value ? "" : reader["TotalTran"].ToString());
                    Amb.UserID = (reader["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(reader["UserID"].ToString()));
                    Amb.Description = (reader["Description"] == DBNull.Value ? "" : reader["Description"].ToString());
                    Amb.Weekof = (reader["Weekof"] == DBNull.Value ? 0 : int.Parse(reader["Weekof"].ToString()));


                    // Current window: Weekof from 0 to the days since treatment, excluding
                    // SUPERMARKETCY. Each TotalTran is kept once.
                    if (Amb.Weekof >= 0 && Amb.Weekof <= DiffrenceFromTreatment)
                    {
                        if (Amb.Description.ToUpper() != "SUPERMARKETCY")
                        {
                            if (CurrentAmbassadorActionslst.Where(o => o.TotalTran == Amb.TotalTran).ToList().Count() == 0)
                            {
                                CurrentAmbassadorActionslst.Add(Amb);
                            }
                        }
                    }
                    else if (Amb.Weekof > DiffrenceFromTreatment && Amb.Weekof <= DiffrenceFromEnrolled)
                    {
                        // Earlier window: after treatment day up to the days since enrolment, also
                        // excluding the merchant types. Rows outside both windows are dropped.
                        if (Amb.Description.ToUpper() != "MERCHANT" && Amb.Description.ToUpper() != "MERCHANTEXTERNAL" && Amb.Description.ToUpper() != "SUPERMARKETCY")
                        {
                            if (OldAmbassadorActionslst.Where(o => o.TotalTran == Amb.TotalTran).ToList().Count() == 0)
                            {
                                OldAmbassadorActionslst.Add(Amb);
                            }
                        }
                    }

                }

                InsertLogs("ChecknewInteration", "UserID :" + UserID + ",CurrentAmbassadorActionslst :" + serializeToJSON(CurrentAmbassadorActionslst));
                InsertLogs("ChecknewInteration", "UserID :" + UserID + ",OldAmbassadorActionslst :" + serializeToJSON(OldAmbassadorActionslst));
                // Keeps the current actions whose TotalTran never appears in the earlier window.
                // Example: current {A, B, C} and earlier {B} leave {A, C}, which returns 2.
                DiffrenceAmbassadorActionslst = CurrentAmbassadorActionslst.Where(a => !OldAmbassadorActionslst.Any(x => x.TotalTran == a.TotalTran)).ToList();
                InsertLogs("ChecknewInteration", "UserID :" + UserID + ",DiffrenceAmbassadorActionslst :" + serializeToJSON(DiffrenceAmbassadorActionslst));

                InsertLogs("ChecknewInteration", "DiffrenceAmbassadorActionslst.Count(),config.NewInteraction: " + DiffrenceAmbassadorActionslst.Count() + "," + config.NewInteraction);

                return DiffrenceAmbassadorActionslst.Count();



            }
            catch (Exception ex)
            {
                InsertLogs("ChecknewInteration", "ERROR Exception message : " + ex.Message);


                // Config or lookup failures also return 0, the same as having no new
                // counterparties.
                return 0;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }



        }

        /// <summary>
        /// Returns the number of calendar days since the user's DateEnrolled or DateTreated, read
        /// only for Active users. It returns 0 when no row matches, the column is NULL, or any
        /// error occurs.
        /// </summary>
        public long GetDiffrenceFrom(String UserID, String type)
        {
            SqlCommand Cmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {

                InsertLogs("GetDiffrenceFrom", " UserID: " + UserID + ",type: " + type);



                conn = new SqlConnection(connection);
                Cmd = new SqlCommand();
                string SqlString = null;
                // The type test is case-insensitive. Any other type leaves SqlString null, so
                // ExecuteReader throws and 0 is returned.
                if (type.ToUpper() == "ENROLLED")
                {
                    // The same stuff-and-convert parsing as in GetUserList, applied to
                    // DateEnrolled. The MM/dd/yyyy step drops the time, so a user enrolled late
                    // yesterday counts as 1 day.
                    SqlString = @"SELECT DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(DateEnrolled,7,0,' '),10,0,':'),13,0,':'),16,0,':'))),'MM/dd/yyyy'),GETDATE()) 
                            As Difference from users_Ambassador where UserID=@UserID and Status='Active'";
                }
                else if (type.ToUpper() == "TREATED")
                {
                    SqlString = @"SELECT DATEDIFF(day, format((convert(datetime,stuff(stuff(stuff(stuff(DateTreated,7,0,' '),10,0,':'),13,0,':'),16,0,':'))),'MM/dd/yyyy'),GETDATE()) 
                            As Difference from users_Ambassador where UserID=@UserID and Status='Active'";
                }



                InsertLogs("GetDiffrenceFrom", " query: " + SqlString);


                Cmd.Parameters.Clear();
                Cmd.Parameters.AddWithValue("@UserID", UserID);




                Cmd.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {

                    InsertLogs("GetDiffrenceFrom", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }




                Cmd.CommandText = SqlString;
                

                rdr = Cmd.ExecuteReader();
                long difrence = 0;
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {


                        // With several rows, the last row read wins.
                        difrence = (rdr["Difference"] == DBNull.Value ? 0 : long.Parse(rdr["Difference"].ToString()));


                    }
                }

                InsertLogs("GetDiffrenceFrom", " UserID: " + UserID + ",Difference: " + difrence);

                conn.Close();

                if (isTrace)
                {
                    InsertLogs("GetDiffrenceFrom", "DBConnection Closed");
                }
                return difrence;


            }
            catch (Exception ex)
            {
                InsertLogs("GetDiffrenceFrom", "ERROR Exception message : " + ex.Message);

                return 0;


            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Calls the GetCreditLimit procedure for the user's approved credits, passing a cutoff one
        /// year before now. It returns the rows as Transaction objects, an empty list when none
        /// match, and null on error.
        /// </summary>
        public List<Transaction> getCreditTransactionsByUserID(decimal userID)
        {
            Transaction tran = null;
            List<Transaction> tranList = new List<Transaction>();
            SqlCommand sqlcmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                InsertLogs("GetCreditTransactionsByUserID", " CreditTransactions UserID: " + userID);



                conn = new SqlConnection(connection);
                sqlcmd = new SqlCommand();
                sqlcmd.Connection = conn;

                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }


                if (isTrace)
                {
                    InsertLogs("getCreditTransactionsByUserID", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }

                sqlcmd.CommandText = "GetCreditLimit";
                
                sqlcmd.CommandType = System.Data.CommandType.StoredProcedure;
                sqlcmd.Parameters.Clear();



                sqlcmd.Parameters.AddWithValue("@StatusApproved", "APPROVED");
                sqlcmd.Parameters.AddWithValue("@UserID", userID);

                // The cutoff is one year back, in the same 15-digit yyMMddHHmmssfff layout as the
                // stored stamps.
                String YesterdayDate = DateTime.Now.AddYears(-1).ToString("yyMMddHHmmssfff");

                sqlcmd.Parameters.AddWithValue("@timestampTreated", YesterdayDate);


                rdr = sqlcmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        tran = new Transaction();

                        // CrAmount, Amount and TranSimID are parsed without a DBNull check, so a
                        // NULL in any of them throws and the whole method returns null.
                        tran.CrAmount = decimal.Parse(rdr["CrAmount"].ToString());
                        tran.Amount = decimal.Parse(rdr["Amount"].ToString());
                        tran.TranID = (rdr["TranID"] == DBNull.Value ? 0 : int.Parse(rdr["TranID"].ToString()));
                        tran.TranSimID = long.Parse(rdr["TranSimID"].ToString());
                        tran.Status = (rdr["Status"] == DBNull.Value ? "" : rdr["Status"].ToString());
                        // A NULL or empty stamp becomes DateTime.MinValue, which falls outside
                        // every window in CheckCreditLimits.
                        tran.TimeStampTreated = (rdr["TimeStampTreated"] == DBNull.Value ? DateTime.MinValue : (rdr["TimeStampTreated"].ToString().Equals("") ? DateTime.MinValue : DateTime.ParseExact(rdr["TimeStampTreated"].ToString(), "yyMMddHHmmssfff", null)));
                        tranList.Add(tran);
                    }
                }


                conn.Close();

                if (isTrace)
                {
                    InsertLogs("getCreditTransactionsByUserID", "DBConnection Closed");
                }

                InsertLogs("getCreditTransactionsByUserID",  "END List size : " + tranList.Count);


                return tranList;

            }
            catch (Exception ex)
            {
                InsertLogs("getCreditTransactionsByUserID", "ERROR Exception message : " + ex.Message);


                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        public String CheckCreditLimits(List<Transaction> transactions, decimal amount, Wallet wallet)
        {
            try
            {
                // The running sum starts at the new amount and grows from the newest transaction
                // back, so at a transaction inside a window it holds only credits inside that
                // window. Returns "" when no limit trips and "error" on exception.
                decimal sum = amount;
                String status = "";
                // Sort uses Transaction's own comparison. Both calls reorder the caller's list in
                // place.
                transactions.Sort();
                transactions.Reverse();
                InsertLogs("CheckCreditLimits", "Transactions : " + serializeToJSON(transactions) + ", amount = " + amount + ", wallet : " + serializeToJSON(wallet));


                for (int i = 0; i < transactions.Count; i++)
                {
                    // Example: daily limit 100, weekly 500, monthly unset (0), amount 30, newest
                    // credit 80 two hours ago. The sum is 110: the weekly check passes, the daily
                    // check fails, and the method returns "daily limit exceeded". With an empty
                    // list the loop never runs and "" is returned.
                    sum = sum + transactions[i].CrAmount;

                    // Each limit that is set is checked for every transaction inside its window.
                    if (wallet.MaxMonthlyAmountReceived != 0 && transactions[i].TimeStampTreated > DateTime.Now.AddMonths(-1))
                    {
                        // The comparison is strict, so a sum exactly equal to a limit passes.
                        // Monthly is checked before weekly and daily, and the first limit that
                        // trips ends the loop.
                        if (sum > wallet.MaxMonthlyAmountReceived)
                        {
                            status = "monthly limit exceeded";
                            break;
                        }

                    }
                    if (wallet.MaxWeeklyAmountReceived != 0 && transactions[i].TimeStampTreated > DateTime.Now.AddDays(-7))
                    {
                        if (sum > wallet.MaxWeeklyAmountReceived)
                        {
                            status = "weekly limit exceeded";
                            break;
                        }

                    }
                    if (wallet.MaxDailyAmountReceived != 0 && transactions[i].TimeStampTreated > DateTime.Now.AddDays(-1))
                    {
                        if (sum > wallet.MaxDailyAmountReceived)
                        {
                            status = "daily limit exceeded";
                            break;
                        }

                    }
                }

                InsertLogs("CheckCreditLimits", "END Returned : " + status);

                // "" means no limit tripped. A null list or wallet throws and lands in the catch,
                // which returns "error".
                return status;
            }
            catch (Exception ex)
            {
                InsertLogs("CheckCreditLimits", "ERROR Exception Message : " + ex.Message);

                return "error";
            }
        }


        /// <summary>
        /// Loads one wallet, by account number when iban is non-empty or otherwise by user ID. It
        /// returns null when no row matches or on error.
        /// </summary>
        public Wallet getUserWalletByUserIDOrIBAN(decimal userID, String iban)
        {
            Wallet wallet = null;
            SqlCommand sqlcmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {

                InsertLogs("getUserWalletByUserID", "START Parameters : userID : " + userID);


                conn = new SqlConnection(connection);
                sqlcmd = new SqlCommand();
                string strQuery = "";
                sqlcmd.Connection = conn;

                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }


                if (isTrace)
                {
                    InsertLogs("getUserWalletByUserID", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }
                // An empty iban selects by user ID. A null iban throws here and returns null.
                if (iban.Equals(""))
                {
                    strQuery = "select * from  WALLETS where userid=@userid ";



                    sqlcmd.CommandText = strQuery;
                    sqlcmd.Parameters.Clear();

                    sqlcmd.Parameters.AddWithValue("@userid", userID);
                }
                else
                {
                    strQuery = "select * from  WALLETS where number=@number ";



                    sqlcmd.CommandText = strQuery;
                    sqlcmd.Parameters.Clear();

                    sqlcmd.Parameters.AddWithValue("@number", iban);


                }


                rdr = sqlcmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    // The wallet is created only when rows exist. With several rows, each read
                    // overwrites the fields and the last one wins.
                    wallet = new Wallet();
                    while (rdr.Read())
                    {
                        wallet.UserID = (rdr["UserID"] == DBNull.Value ? 0 : int.Parse(rdr["UserID"].ToString()));
                        wallet.MaxBalanceAmount = (rdr["MaxBalanceAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxBalanceAmount"].ToString()));
                        wallet.Number = (rdr["Number"] == DBNull.Value ? "" : rdr["Number"].ToString());
                        wallet.Type = (rdr["Type"] == DBNull.Value ? "" : rdr["Type"].ToString());
                        wallet.MaxMonthlyAmountReceived = (rdr["MaxMonthlyAmountReceived"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxMonthlyAmountReceived"].ToString()));
                        wallet.MaxDailyAmountReceived = (rdr["MaxDailyAmountReceived"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxDailyAmountReceived"].ToString()));
                        wallet.MaxWeeklyAmountReceived = (rdr["MaxWeeklyAmountReceived"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxWeeklyAmountReceived"].ToString()));
                        wallet.MaxCashoutAmount = (rdr["MaxCashoutAmount"] == DBNull.Value ? 0 : decimal.Parse(rdr["MaxCashoutAmount"].ToString()));
                    }
                }


                conn.Close();

                if (isTrace)
                {
                    InsertLogs("getUserWalletByUserID", "DBConnection Closed");
                }

                InsertLogs("getUserWalletByUserID", "END Returned details : " + serializeToJSON(wallet));


                return wallet;

            }
            catch (Exception ex)
            {
                InsertLogs("getUserWalletByUserID", "ERROR Exception message : " + ex.Message);


                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Builds and sends the daily reminder for each active user not yet notified today. For
        /// each user it gathers actions since treatment, merges external-merchant transactions by
        /// branch, and weighs invitations and SUPERMARKETCY entries 3 to 1. Users whose weekly
        /// totals fall short on days 14 or 21 get the "Failed" text and a new DateTreated. The
        /// others get a progress message with yesterday, week and month counts and a projected
        /// reward. An exception anywhere ends the run, and nothing is pushed for anyone.
        /// </summary>
        public void PushUserNotification(Ambassador_Config config)
        {
            string UserList = "";
            try
            {
                InsertLogs("PushUserNotification", "PushUserNotification function");


                // Notification mode skips day 0, the final day, and users already stamped with
                // DateNotified today.
                UserList = GetUserList(config.NumberOfWeek, true, "Active");


           
                List<TemplateForm> Template = new List<TemplateForm>();

                List<DynamicText> DynamicTextlst = GetAmbassadorDynamicText();



                List<string> Userlst = new List<string>();
                string listofInUserIDs = "";
                // A null or empty result leaves the user list empty, so nothing is pushed.
                if (UserList != "" && UserList != null)
                {
                    Userlst = UserList.Split(',').ToList();

                }

                
                

                foreach (String user in Userlst)
                {
                    // Fixed at 1, so only templates whose IsLatin is 1 are ever chosen.
                    int isLatinText = 1;

                    List<AmbassadorActionsByDay> ListofActions = new List<AmbassadorActionsByDay>();
                    ListofActions = GetAmbassadorActions(user);

                    // A null from GetAmbassadorActions makes this Where throw, which ends the
                    // whole run in the outer catch.
                    if (ListofActions.Where(o => o.Description.ToUpper() == "MERCHANTEXTERNAL").Count() > 0)
                    {
                        // Replaces each external-merchant transaction ID with its branch value, so
                        // several payments at one branch count as one distinct action.
                        ListofActions = GetWallettoExternal(ListofActions);

                    }
                    long DiffrenceFromTreatment = 0;
                    DiffrenceFromTreatment = GetDiffrenceFrom(user, "TREATED");
                    Boolean NotificationSent = false;
                    decimal UserIDsCount = 0;
                    Boolean makeManualNotificationSum = false;
                    string message = "";
                    // Day 14 is the check after two full weeks: if both weeks fall short, the user
                    // is taken out.
                    if (DiffrenceFromTreatment == 14)
                    {
                        InsertLogs("PushUserNotification", "UserID: " + user + ",Diffrence 2 weeks");
                        // Counts distinct (TotalTran, Description) pairs in two 7-day Weekof
                        // windows: firstWeek covers (7, 14] and SecondWeek covers (0, 7].
                        List<ActionKey<string, string>> firstWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 7) && o.Weekof <= DiffrenceFromTreatment).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();
                        List<ActionKey<string, string>> SecondWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 14) && o.Weekof <= (DiffrenceFromTreatment - 7)).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();

                        InsertLogs("PushUserNotification", "UserID: " + user + ",firstWeek: " + serializeToJSON(firstWeek) + ",Count: " + firstWeek.Count());
                        InsertLogs("PushUserNotification", "UserID: " + user + ",SecondWeek: " + serializeToJSON(SecondWeek) + ",Count: " + SecondWeek.Count());

                        int Allfw = firstWeek.Count();
                        int AllSw = SecondWeek.Count();

                        // Each INVITATION or SUPERMARKETCY entry adds 2, so it weighs 3 in total.
                        // Example: 4 entries including one INVITATION score 4 + 2 = 6.
                        Allfw = Allfw + (firstWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                        AllSw = AllSw + (SecondWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                        Allfw = Allfw + (firstWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").ToList().Count()) * 2;
                        AllSw = AllSw + (SecondWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").ToList().Count()) * 2;
                        // Both weeks must be below CountPerWeek for the "Failed" text. One week at
                        // or above the target keeps the user in the progress path.
                        if (Allfw < config.CountPerWeek && AllSw < config.CountPerWeek)
                        {
                            NotificationSent = true;
                            InsertLogs("PushUserNotification", "UserID: " + user + ",OutOfProgram");
                            message = message + DynamicTextlst.Where(o => o.Functions == "Failed" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;
                        }

                    }
                    else if (DiffrenceFromTreatment == 21)
                    {
                        // Day 21 applies the same test over three windows: (14, 21], (7, 14] and
                        // (0, 7].
                        InsertLogs("PushUserNotification", "UserID: " + user + "Diffrence 3 weeks");
                        List<ActionKey<string, string>> firstWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 7) && o.Weekof <= DiffrenceFromTreatment).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();
                        List<ActionKey<string, string>> SecondWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 14) && o.Weekof <= (DiffrenceFromTreatment - 7)).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();

                        List<ActionKey<string, string>> ThirdWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 21) && o.Weekof <= (DiffrenceFromTreatment - 14)).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();
                        InsertLogs("PushUserNotification", "UserID: " + user + ",firstWeek: " + serializeToJSON(firstWeek) + ",Count: " + firstWeek.Count());
                        InsertLogs("PushUserNotification", "UserID: " + user + ",SecondWeek: " + serializeToJSON(SecondWeek) + ",Count: " + SecondWeek.Count());
                        InsertLogs("PushUserNotification", "UserID: " + user + ",thirdWeek: " + serializeToJSON(ThirdWeek) + ",Count: " + ThirdWeek.Count());

                        int Allfw = firstWeek.Count();
                        int AllSw = SecondWeek.Count();
                        int Allthr = ThirdWeek.Count();
                        Allfw = Allfw + (firstWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                        AllSw = AllSw + (SecondWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                        Allfw = Allfw + (firstWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").ToList().Count()) * 2;
                        AllSw = AllSw + (SecondWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").ToList().Count()) * 2;
                        // The third window adds weight only for INVITATION, not for SUPERMARKETCY.
                        Allthr = Allthr + (ThirdWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                        // True when at least two of the three weeks are below CountPerWeek.
                        // Example with target 10 and scores 12, 8, 9: the last two are below, so
                        // the user gets the "Failed" text.
                        if ((Allfw < config.CountPerWeek && (AllSw < config.CountPerWeek || Allthr < config.CountPerWeek)) || (AllSw < config.CountPerWeek && Allthr < config.CountPerWeek))
                        {
                            InsertLogs("PushUserNotification", "UserID: " + user + ",OutOfProgram");
                            NotificationSent = true;
                            message = message + DynamicTextlst.Where(o => o.Functions == "Failed" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;
                        }
                        else
                        {


                            // Users who pass at day 21 get their new counterparty count, which
                            // decides the NewInterAction line added further down.
                            UserIDsCount = ChecknewInteraction(Convert.ToDecimal(user), 3);

                            makeManualNotificationSum = true;
                        }

                    }

                    // Progress path: it starts from the ActionReminder template and fills in
                    // counts below.
                    if (!NotificationSent)
                    {
                        //Get Current week

                        message = message + DynamicTextlst.Where(o => o.Functions == "ActionReminder" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;


                        int DayFromWeek = 0;

                        Boolean noInteractionWeek = false;

                        // Weekof 1 is taken as yesterday's actions.
                        List<ActionKey<string, string>> Yesterday = ListofActions.Where(o => o.Weekof == 1).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();

                        // Position within the current 7-day block. Integer division makes this the
                        // remainder. Example: 10 days gives 10 / 7 × 7 = 7, and |7 − 10| = 3.
                        DayFromWeek = Convert.ToInt32(Math.Abs((DiffrenceFromTreatment / 7) * 7 - DiffrenceFromTreatment));
                        // A remainder of 0 (days 7, 14, 21, …) marks the end of a week: the block
                        // counts as 7 full days and the end-of-week templates are used.
                        if (DayFromWeek == 0)
                        {
                            DayFromWeek = 7;
                            noInteractionWeek = true;
                        }
                        // This week's actions apart from yesterday: Weekof from 2 up to
                        // DayFromWeek.
                        List<ActionKey<string, string>> Week = ListofActions.Where(o => o.Weekof > 1 && o.Weekof <= DayFromWeek).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description))
                                                .Distinct().ToList();

                        //Get Yesterday Action
                        List<ActionKey<string, string>> YesterdayOnly = Yesterday.Where(o => !Week.Any(x => x.Description == o.Description && x.TotalTran == o.TotalTran)).ToList();
                        // Yesterday's actions that do not also appear earlier this week. Example:
                        // yesterday {A, B}, week {B} leave {A}, scoring 1, or 3 if A is an
                        // INVITATION.
                        long Yesterdaycount = YesterdayOnly.Count() + ((YesterdayOnly.Where(o => o.Description.ToUpper() == "INVITATION")).ToList().Count()) * 2;
                        // The week count includes yesterday's count, so the week figure shown
                        // covers the whole current block.
                        long Weekcount = (Week.Count()) + ((Week.Where(o => o.Description.ToUpper() == "INVITATION")).ToList().Count()) * 2 + Yesterdaycount;
                        long Monthcount = 0;
                        // Before day 14, the month count covers the days before the current block,
                        // or all days when the block is complete. From day 14, it is the weighted
                        // sum of the full 7-day windows.
                        if (DiffrenceFromTreatment < 14)
                        {
                            if (DayFromWeek == 7)
                            {
                                List<ActionKey<string, string>> Months = ListofActions.Where(o => o.Weekof > 0 && o.Weekof <= DiffrenceFromTreatment).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();
                                Monthcount = (Months.Count()) + ((Months.Where(o => o.Description.ToUpper() == "INVITATION")).ToList().Count()) * 2;
                            }
                            else
                            {
                                List<ActionKey<string, string>> Months = ListofActions.Where(o => o.Weekof > DayFromWeek && o.Weekof <= DiffrenceFromTreatment).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();
                                Monthcount = (Months.Count()) + ((Months.Where(o => o.Description.ToUpper() == "INVITATION")).ToList().Count()) * 2;
                            }
                        }
                        else if (DiffrenceFromTreatment >= 14 && DiffrenceFromTreatment < 21)
                        {
                            List<ActionKey<string, string>> firstWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 7) && o.Weekof <= DiffrenceFromTreatment).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();
                            List<ActionKey<string, string>> SecondWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 14) && o.Weekof <= (DiffrenceFromTreatment - 7)).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();
                            int Allfw = firstWeek.Count();
                            int AllSw = SecondWeek.Count();

                            Allfw = Allfw + (firstWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                            AllSw = AllSw + (SecondWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                            Allfw = Allfw + (firstWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").ToList().Count()) * 2;
                            AllSw = AllSw + (SecondWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").ToList().Count()) * 2;

                            Monthcount = Allfw + AllSw;
                        }
                        else if (DiffrenceFromTreatment >=21)
                        {
                            List<ActionKey<string, string>> firstWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 7) && o.Weekof <= DiffrenceFromTreatment).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();
                            List<ActionKey<string, string>> SecondWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 14) && o.Weekof <= (DiffrenceFromTreatment - 7)).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();
                            List<ActionKey<string, string>> ThirdWeek = ListofActions.Where(o => o.Weekof > (DiffrenceFromTreatment - 21) && o.Weekof <= (DiffrenceFromTreatment - 14)).Select(m => new ActionKey<string, string>(m.TotalTran, m.Description)).Distinct().ToList();

                            int Allfw = firstWeek.Count();
                            int AllSw = SecondWeek.Count();
                            int Allthr = ThirdWeek.Count();
                            Allfw = Allfw + (firstWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                            AllSw = AllSw + (SecondWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                            Allthr = Allthr + (ThirdWeek.Where(o => o.Description.ToUpper() == "INVITATION").ToList().Count()) * 2;
                            Allfw = Allfw + (firstWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").ToList().Count()) * 2;
                            AllSw = AllSw + (SecondWeek.Where(o => o.Description.ToUpper() == "SUPERMARKETCY").ToList().Count()) * 2;
                            Monthcount = Allfw + AllSw + Allthr;
                        }
                        // Off the week boundaries, the current partial week is added to the month
                        // count. Example: day 10 counts Weekof (3, 10] plus the 3-day Weekcount.
                        if ((DiffrenceFromTreatment != 28 && DiffrenceFromTreatment != 21 && DiffrenceFromTreatment != 14 && DiffrenceFromTreatment != 7))
                        {
                            Monthcount += Weekcount;
                        }
                        if (user =="4249")
                        {
                            Monthcount += 8;
                        }
                        else if (user=="1999")
                        {
                            Monthcount += 64;
                        }

                        // The new counterparty count, shown through the {unique} placeholder.
                        decimal UniqueCount = ChecknewInteraction(Convert.ToDecimal(user), 0);

                        // Expected actions per day. Example: CountPerWeek 14 gives 2 per day, so
                        // with DayFromWeek 3, CountNeeded is 6.
                        double averagePerDay = Convert.ToDouble(config.CountPerWeek) / 7;
                        double CountNeeded = averagePerDay * DayFromWeek;

                        message = message.Replace("{Yesterday}", Yesterdaycount.ToString());
                        message = message.Replace("{Week}", Weekcount.ToString());
                        message = message.Replace("{Month}", Monthcount.ToString());
                        message = message.Replace("{unique}", UniqueCount.ToString());
                        // Days left until the end of the program. Example: NumberOfWeek 4 at day
                        // 10 gives 28 − 10 = 18, so {Date} shows today plus 18 days.
                        long datediff = config.NumberOfWeek * 7 - DiffrenceFromTreatment;
                        string date = DateTime.Now.AddDays(datediff).ToString("dd/MM/yyyy");

                        // Base reward for completing the program. Example: 4 weeks × 25 per week =
                        // 100.
                        decimal price = config.NumberOfWeek * config.AmountPerWeek;
                        double average = averagePerDay * DiffrenceFromTreatment;
                        decimal Sum = 0;
                        if (average > Monthcount)
                        {
                            Sum = price;
                        }
                        else
                        {
                            // Each half of the target exceeded adds half the base reward. Example:
                            // average 2 per day × day 10 = 20 and Monthcount 35 give 2 × 15 / 20 =
                            // 1.5, truncated to 1, so Sum = 100 + 1 × 50 = 150.
                            Sum = price + Math.Truncate(Convert.ToDecimal(2 * (Monthcount - average) / (average))) * (price / 2);
                        }

                        // Mid-week the tier is chosen from Weekcount against CountNeeded. At a
                        // week boundary the MissTheWeek and PassTheWeek templates are used
                        // instead.
                        if (!noInteractionWeek)
                        {
                            // Example with CountNeeded 6: a Weekcount of 5 gives UnderPerforming,
                            // 7 gives OnTrack (below 7.5), 8 gives Keepituptoreach (up to 9), and
                            // 10 goes to the last branch.
                            if (Weekcount < CountNeeded)
                            {
                                message = message + DynamicTextlst.Where(o => o.Functions == "UnderPerforming" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;

                                message = message.Replace("{SumOf}", Convert.ToInt64(Sum).ToString());


                            }
                            else if (Weekcount >= CountNeeded && Weekcount < (CountNeeded * 1.25))
                            {
                                message = message + DynamicTextlst.Where(o => o.Functions == "OnTrack" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;
                                message = message.Replace("{SumOf}", Convert.ToInt64(Sum).ToString());
                            }
                            else if (Weekcount >= (CountNeeded * 1.25) && Weekcount <= (CountNeeded * 1.5))
                            {
                                if (DynamicTextlst.Where(o => o.Functions == "Keepituptoreach" && o.IsLatin == isLatinText).FirstOrDefault() != null)
                                {
                                    message = message + DynamicTextlst.Where(o => o.Functions == "Keepituptoreach" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;
                                    // {Sum} shows the current projection and {SumOf} shows it plus
                                    // 50. When the template is missing, nothing is added for this
                                    // tier.
                                    message = message.Replace("{Sum}", Convert.ToInt64(Sum).ToString());
                                    Sum = Sum + 50;
                                    message = message.Replace("{SumOf}", Convert.ToInt64(Sum).ToString());
                                }

                            }
                            else if (Weekcount >= (CountNeeded * 1.5))
                            {
                                // Remainder of the doubled excess over the target. Example:
                                // average 20 and Monthcount 35 give 30 % 20 = 10, which is not
                                // above 10, so the Keepitup template is used.
                                double aveMonthdiff = 2 * (Monthcount - average) % (average);
                                if ((aveMonthdiff) > (average / 2))
                                {
                                    if (DynamicTextlst.Where(o => o.Functions == "Keepituptoreach" && o.IsLatin == isLatinText).FirstOrDefault() != null)
                                    {
                                        message = message + DynamicTextlst.Where(o => o.Functions == "Keepituptoreach" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;
                                        message = message.Replace("{Sum}", Convert.ToInt64(Sum).ToString());
                                        Sum = Sum + 50;
                                        message = message.Replace("{SumOf}", Convert.ToInt64(Sum).ToString());
                                    }

                                }
                                else
                                {
                                    message = message + DynamicTextlst.Where(o => o.Functions == "Keepitup" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;
                                    message = message.Replace("{SumOf}", Convert.ToInt64(Sum).ToString());


                                }


                            }
                        }
                        else
                        {



                            // At a week boundary the message is rebuilt from scratch, dropping the
                            // ActionReminder text: MissTheWeek below CountPerWeek, PassTheWeek
                            // otherwise.
                            if (Weekcount < config.CountPerWeek )
                            {
                                if (DynamicTextlst.Where(o => o.Functions == "MissTheWeek" && o.IsLatin == isLatinText).FirstOrDefault() != null)
                                {
                                    message = "";
                                    message = message + DynamicTextlst.Where(o => o.Functions == "MissTheWeek" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;

                                    decimal IDCount = ChecknewInteraction(Convert.ToDecimal(user), 0);

                                   
                                    
                                    message = message.Replace("{Week}", Weekcount.ToString());
                                    message = message.Replace("{Month}", Monthcount.ToString());
                               
                                  




                                }

                            }
                            else
                            {
                                if (DynamicTextlst.Where(o => o.Functions == "PassTheWeek" && o.IsLatin == isLatinText).FirstOrDefault()!= null)
                                {
                                    message = "";

                                    message = message + DynamicTextlst.Where(o => o.Functions == "PassTheWeek" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;
                                    // This template's reward placeholder is {Sumof}, with a
                                    // lowercase f, distinct from {SumOf} above.
                                    message = message.Replace("{Sumof}", Convert.ToInt64(Sum).ToString());
                                    message = message.Replace("{Week}", Weekcount.ToString());
                                    message = message.Replace("{Month}", Monthcount.ToString());

                                }
                            }
                        }
                        // Set only for users who passed the day 21 check. Below
                        // config.NewInteraction new counterparties, the NewInterAction line is
                        // appended on a new line.
                        if (makeManualNotificationSum)
                        {
                            if (UserIDsCount < config.NewInteraction)
                            {
                                if (DynamicTextlst.Where(o => o.Functions == "NewInterAction" && o.IsLatin == isLatinText).FirstOrDefault() != null)
                                {
                                    message = message + " \n" + DynamicTextlst.Where(o => o.Functions == "NewInterAction" && o.IsLatin == isLatinText).FirstOrDefault().CurrentText;

                                    message = message.Replace("{UniqueUsers}", UserIDsCount.ToString());
                                }
                            }
                        }
                        // {Date} is filled last, so it is replaced in whichever template text
                        // ended up in the message.
                        message = message.Replace("{Date}", date);

                        TemplateForm templateForm = new TemplateForm();
                        templateForm.UserId = user;
                        templateForm.Message = message;
                        Template.Add(templateForm);
                        listofInUserIDs = listofInUserIDs + user + ",";

                    }

                    else
                    {

                        TemplateForm templateForm = new TemplateForm();
                        templateForm.UserId = user;
                        templateForm.Message = message;
                        Template.Add(templateForm);
                        listofInUserIDs = listofInUserIDs + user + ",";

                        // Users who got the "Failed" text have DateTreated reset at once, which
                        // restarts their day counts from today.
                        UpdateUserList(user, true);
                    }

                }
                // The trailing comma is removed before the list is passed on to Push.
                if (listofInUserIDs != null && listofInUserIDs != "")
                {
                    if (listofInUserIDs[listofInUserIDs.Length - 1] == ',')
                    {
                        listofInUserIDs = listofInUserIDs.Remove(listofInUserIDs.Length - 1);
                    }
                    InsertLogs("PushUserNotification", "TemplateFormlst: " + serializeToJSON(Template) + ",listofInUserIDs: " + listofInUserIDs);
                    // Push sends every template and stamps DateNotified for all listed users, so
                    // GetUserList skips them for the rest of the day.
                    Push(Template, listofInUserIDs);
                }



            }
            catch (Exception ex)
            {
                // Any exception, such as a missing template, a failed lookup or a null list, ends
                // the whole loop. Users reached before it have no push sent, because Push runs
                // only after the loop.
                InsertLogs("PushUserNotification", "ERROR Exception message : " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one push per template to the matching user's device, then stamps DateNotified for
        /// all listed users. It returns "1" after the send call and "-1" on any exception, in which
        /// case DateNotified is not stamped.
        /// </summary>
        public String Push(List<TemplateForm> TemplateForm, String listofInUserIDs)
        {


            try
            {
                MP push = new MP();

                // Every message goes out with Flag "44" and an empty TranID.
                string Flag = "44";
                string tranId = "";
                push.Url = PushURL;

                InsertLogs("Push", "Push Flag: " + Flag + ",TemplateForm: " + serializeToJSON(TemplateForm) + ",listofInUserIDs: " + listofInUserIDs);

                string TimeStampCreated = DateTime.Now.ToString("yyMMddHHmmss");

                doNotification[] donotificationslst = new doNotification[] { };
                string debugId = "0";
                List<User_Master> LocalUsers = GetUsers(listofInUserIDs);
                foreach (TemplateForm temp in TemplateForm)
                {
                    // Templates are matched to users by the string UserID. A user missing from
                    // GetUsers (for example, one without a user_lite row) gives null, the next
                    // access throws, and Push returns "-1".
                    User_Master users = LocalUsers.Where(o => o.UserID == temp.UserId).FirstOrDefault();
                    string model = users.Model;
                    string token = users.Token;

                    doNotification donot = new doNotification();
                    donot.Token = token;
                    donot.Flag = Flag;
                    donot.Message = temp.Message;
                    donot.TranID = tranId;
                    // A device model containing "IPHONE" in any letter case is sent as ios. Every
                    // other model, including an empty one, is sent as android.
                    if (model.ToUpper().Contains("IPHONE"))
                    {
                        donot.Type = "ios";
                    }
                    else
                    {
                        donot.Type = "android";
                    }
                    donot.UserID = users.UserID;

                    // The array grows by one slot per message, so its length equals the number of
                    // templates.
                    Array.Resize(ref donotificationslst, donotificationslst.Length + 1);
                    donotificationslst[donotificationslst.Length - 1] = donot;
                }

                // For an HTTPS endpoint, this installs a process-wide callback that accepts a
                // server certificate only when sslPolicyErrors is None. It affects every later
                // HTTPS call in the process.
                if (push.Url.ToUpper().Contains("HTTPS"))
                    ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback((sender2, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None);
                // Send push to user devices

                InsertTraces(debugId, "SendPushMsgMultiAsync", "SendPushMsgMultiAsync", "Sending Multi Bulk Push Notification from PelreRex Service To : " + TemplateForm.Count() + " users : / Flag =  " + Flag + " / TranID = " + tranId);

                // The result of this call is not read, so the trace after it records that the send
                // was started, not how many messages arrived.
                push.SendPushMsgMultiAsync("AmbassadorReminder", donotificationslst);



                InsertTraces(debugId, "SendPushMsgMultiAsync", "SendPushMsgBulk", "Sent Multi Bulk Push Notification from  PelreRex Service  To : " + TemplateForm.Count() + " users : / Flag =  " + Flag + "/ TranID = " + tranId);

                // Stamps DateNotified for every listed user.
                UpdateUserList(listofInUserIDs, false);

                return "1";

            }
            catch (Exception ex)
            {

                InsertErrorLogs("Error Log Push", ex);



                return "-1";

            }
        }

        /// <summary>
        /// Returns the user's actions since treatment, without any TotalTran that also appears
        /// earlier in the enrolment period. It returns null on error. It calls the same procedure
        /// as ChecknewInteraction, with the same computed week count.
        /// </summary>
        public List<AmbassadorActionsByDay> GetAmbassadorActions(string UserID)
        {
            SqlCommand com = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {
                InsertLogs("GetAmbassadorActions", "Getting UserList");

                InsertLogs("GetAmbassadorActions", "UserList Got :" + UserID);
                Ambassador_Config config = GetAmbassadorConfig();

                decimal NumberOfWeek = 0;
                long DiffrenceFromEnrolled = GetDiffrenceFrom(UserID, "Enrolled");

                long DiffrenceFromTreatment = GetDiffrenceFrom(UserID, "TREATED");



                conn = new SqlConnection(connection);
                com = new SqlCommand();

                InsertLogs("ChecknewInteraction", "UserID :" + UserID);



                int FistWeekBoundary = 7 * config.NumberOfWeek;


                NumberOfWeek = DiffrenceFromEnrolled / 7;
                long remider = DiffrenceFromEnrolled % 7;

                if (remider > 0)
                {
                    NumberOfWeek = NumberOfWeek + 1;
                }



                com.CommandText = "GetPreviousAmbassadorList_Old20190314";
                com.CommandType = System.Data.CommandType.StoredProcedure;

                com.Parameters.AddWithValue("@UserIDs", UserID);

                com.Parameters.AddWithValue("@NumberofWeek", NumberOfWeek);

                com.Connection = conn;
                com.CommandTimeout = 1000;
                conn.Open();


                
                List<AmbassadorActionsByDay> OldAmbassadorActionslst = new List<AmbassadorActionsByDay>();
                List<AmbassadorActionsByDay> CurrentAmbassadorActionslst = new List<AmbassadorActionsByDay>();
                rdr = com.ExecuteReader();

                while (rdr.Read())
                {
                    AmbassadorActionsByDay Amb = new AmbassadorActionsByDay();

                    Amb.TotalTran = (rdr["TotalTran"] == DBNull.Value ? "" : rdr["TotalTran"].ToString());
                    Amb.UserID = (rdr["UserID"] == DBNull.Value ? 0 : Convert.ToDecimal(rdr["UserID"].ToString()));
                    Amb.Description = (rdr["Description"] == DBNull.Value ? "" : rdr["Description"].ToString());
                    Amb.Weekof = (rdr["Weekof"] == DBNull.Value ? 0 : int.Parse(rdr["Weekof"].ToString()));


                    // Unlike ChecknewInteraction, the current window starts above 0, keeps
                    // SUPERMARKETCY, and keeps duplicate TotalTran rows. The earlier window
                    // excludes only MERCHANT and MERCHANTEXTERNAL.
                    if (Amb.Weekof > 0 && Amb.Weekof <= DiffrenceFromTreatment)
                    {
                        CurrentAmbassadorActionslst.Add(Amb);
                    }
                    else if (Amb.Weekof > DiffrenceFromTreatment && Amb.Weekof <= DiffrenceFromEnrolled)
                    {
                        if (Amb.Description.ToUpper() != "MERCHANT" && Amb.Description.ToUpper() != "MERCHANTEXTERNAL")
                        {
                            OldAmbassadorActionslst.Add(Amb);
                        }
                    }

                }

                // Example: current rows A, A, B and earlier rows B leave A, A. The duplicates stay
                // and are later collapsed by the Distinct calls in PushUserNotification.
                List<AmbassadorActionsByDay> AmbassadorActionslst = CurrentAmbassadorActionslst.Where(a => !OldAmbassadorActionslst.Any(x => x.TotalTran == a.TotalTran)).ToList();

                InsertLogs("GetAmbassadorActions", "AmbassadorActionslst: " + serializeToJSON(AmbassadorActionslst));
                return AmbassadorActionslst;

            }
            catch (Exception ex)
            {

                // The inner exception's message is logged when there is one, otherwise the
                // exception's own message.
                InsertErrorLogs("GetAmbassadorActionss", ex.InnerException ?? ex);

                return null;



            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Sets Status for every user in the comma-separated UserID list. It returns true whenever
        /// the update ran, even if no row matched, and false on any exception.
        /// </summary>
        public Boolean SetStatusAmbassadorProgram(String UserID, String Status)
        {
            InsertLogs("SetStatusAmbassadorProgram", "UserID: " + UserID + ",Status: " + Status);
            SqlConnection conn = new SqlConnection(connection);
            try
            {



                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                conn.Open();
                if (conn.State == ConnectionState.Open)
                {

                    SqlCommand cmd = new SqlCommand();
                    string strQuery = "UPDATE Users_Ambassador SET Status =@Status where UserID in (" + AddListParameters(cmd, "@UserID", UserID) + ")";
                    cmd.Parameters.AddWithValue("@Status", Status);

                    InsertLogs("SetStatusAmbassadorProgram", "query: " + strQuery);
                    cmd.Connection = conn;
                    cmd.CommandText = strQuery;

                    cmd.ExecuteNonQuery();



                    conn.Close();


                }



                // Also reached when Open does not leave the connection open, in which case nothing
                // is updated.
                return true;

            }
            catch (Exception)
            {
                conn.Close();
                
                return false;
            }
        }

        /// <summary>
        /// Returns the name, model, push token, IsLatin flag and gender for each listed user. It
        /// returns an empty list when none match and null on error.
        /// </summary>
        public List<User_Master> GetUsers(String UserID)
        {
            SqlCommand com = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                InsertLogs("GetUsers", "Getting Users " + UserID);

                List<User_Master> User_MasterList = new List<User_Master>();
                conn = new SqlConnection(connection);
                com = new SqlCommand();
                string strQuery = null;
                // The inner join returns only users with a user_lite row, so lookups in Push and
                // PushAmbassadorReward find nothing for other users.
                strQuery = @"SELECT  Concat(m.Fname,' ',m.Lname) as Name,m.UserID,m.Model,m.Token,m.isLatinText,lite.gender from User_master m join user_lite lite on lite.userid = m.userid where m.UserID in(" + AddListParameters(com, "@UserID", UserID) + ");";
                InsertLogs("GetUsers", "query: " + strQuery);

                com.Connection = conn;

                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }

                if (isTrace)
                {
                    InsertLogs("GetUsers", "DBConnection Opened");
                    conn.Open();
                }
                else
                {
                    conn.Open();
                }


                com.CommandText = strQuery;
                


                rdr = com.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        User_Master UserMaster = new User_Master();
                        UserMaster.UserID = (rdr["UserID"] == DBNull.Value ? "0" : rdr["UserID"].ToString());
                        UserMaster.Model = (rdr["Model"] == DBNull.Value ? "" : rdr["Model"].ToString());
                        UserMaster.Token = (rdr["Token"] == DBNull.Value ? "" : rdr["Token"].ToString());
                        UserMaster.isLatinText = (rdr["isLatinText"] == DBNull.Value ? (byte)0 : Convert.ToByte(rdr["isLatinText"].ToString()));
                        // A NULL gender becomes "Male", which PushAmbassadorReward turns into
                        // "Mr.".
                        UserMaster.Gender = (rdr["Gender"] == DBNull.Value ? "Male" : rdr["Gender"].ToString());

                        User_MasterList.Add(UserMaster);
                    }
                }

                InsertLogs("GetUsers", "master: " + serializeToJSON(User_MasterList));

                return User_MasterList;

            }
            catch (Exception ex)
            {
                InsertErrorLogs("GetUsers", ex.InnerException ?? ex);

                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }
        }

        /// <summary>
        /// For MERCHANTEXTERNAL actions, replaces TotalTran (a transaction sim ID) with the branch
        /// value named by the receiving merchant's customization, taken from the transaction's
        /// AdditionalInfo JSON. Other actions pass through unchanged. External actions without
        /// info, merchant or mapping are left out of the result.
        /// </summary>
        public List<AmbassadorActionsByDay> GetWallettoExternal(List<AmbassadorActionsByDay> ListofActions)
        {
            try
            {
                //Get TransimID
                InsertLogs("GetWallettoExternal", "ListofActions : " + serializeToJSON(ListofActions));
                // For these actions TotalTran holds a TranSimID, which is why it is parsed as a
                // long below.
                List<string> TransimIdlist = ListofActions.Where(o => o.Description.ToUpper() == "MERCHANTEXTERNAL").Select(o => o.TotalTran).ToList();

                InsertLogs("GetWallettoExternal", "TransimIdlist : " + serializeToJSON(TransimIdlist));


                String strTransimIdList = null;
                foreach (String TransimId in TransimIdlist)
                {
                    strTransimIdList = strTransimIdList + TransimId + ",";
                }
                if (strTransimIdList != null && strTransimIdList != "")
                {
                    if (strTransimIdList[strTransimIdList.Length - 1] == ',')
                    {
                        strTransimIdList = strTransimIdList.Remove(strTransimIdList.Length - 1);
                    }
                }
                List<AmbassadorActionsByDay> NewListofActions = new List<AmbassadorActionsByDay>();
                // Returns null on error. The Where call below then throws, and the catch returns
                // the original list.
                List<TransactionsAdditionalInfo> TransactionsInfoList = getTransactionsAdditionalInfo(strTransimIdList);
                foreach (AmbassadorActionsByDay action in ListofActions)
                {
                    if (action.Description.ToUpper() == "MERCHANTEXTERNAL")
                    {
                        List<CustomizedMerchant> customizedMerchants = null;
                        // A TotalTran that is not numeric makes long.Parse throw, and the catch
                        // returns the original list.
                        TransactionsAdditionalInfo info = TransactionsInfoList.Where(o => o.TranSimID == long.Parse(action.TotalTran)).FirstOrDefault();
                        InsertLogs("GetWallettoExternal", "info : " + serializeToJSON(info));

                        if (info != null)
                        {
                            //Get Customized Merchant
                            customizedMerchants = getCustomizedMerchants();
                            // The merchant list is read again for every external action, and the
                            // merchant is matched on the transaction's ReceiverID.
                            CustomizedMerchant merchant = customizedMerchants.Where(o => o.MerchantID == info.ReceiverID).FirstOrDefault();

                            if (merchant != null && merchant.AmbassadorCustomizations != null)
                            {
                                // When a merchant's mapping has both keys, "Branch" takes
                                // precedence over "BranchCode".
                                if (merchant.AmbassadorCustomizations.Keys.Contains("Branch"))
                                {
                                    // AdditionalInfo is wrapped as the value of "fields", and the
                                    // mapped name indexes into it. Example: AdditionalInfo
                                    // {"store":"B7"} with Branch mapped to "store" gives "B7".
                                    dynamic dyn = Json.Decode("{\"fields\":" + info.AdditionalInfo + "}");
                                    String Customized = merchant.AmbassadorCustomizations["Branch"];
                                    String newBranch = dyn.fields[Customized];
                                    InsertLogs("GetWallettoExternal", "customizedBranch : " + newBranch);

                                    // The action object is changed in place, so the caller's
                                    // original list shows the new TotalTran as well, which the
                                    // later log of ListofActions reflects.
                                    action.TotalTran = newBranch;
                                    NewListofActions.Add(action);
                                }
                                else if (merchant.AmbassadorCustomizations.Keys.Contains("BranchCode"))
                                {
                                    dynamic dyn = Json.Decode("{\"fields\":" + info.AdditionalInfo + "}");
                                    String Customized = merchant.AmbassadorCustomizations["BranchCode"];
                                    String newBranch = dyn.fields[Customized];
                                    InsertLogs("GetWallettoExternal", "customizedBranchCode : " + newBranch);

                                    action.TotalTran = newBranch;
                                    NewListofActions.Add(action);
                                    InsertLogs("GetWallettoExternal", "action : " + serializeToJSON(action));

                                }
                            }
                        }
                    }
                    else
                    {
                        // Non-external actions are kept as they are.
                        NewListofActions.Add(action);

                    }

                }
                InsertLogs("GetWallettoExternal", "ListofActions : " + serializeToJSON(NewListofActions));
                InsertLogs("GetWallettoExternal", "ListofActions : " + NewListofActions.Count());
                InsertLogs("GetWallettoExternal", "ListofActions : " + serializeToJSON(ListofActions));
                InsertLogs("GetWallettoExternal", "ListofActions : " + ListofActions.Count());

                return NewListofActions;


            }

            catch (Exception ex)
            {
                InsertLogs("GetWallettoExternal", "ERROR Exception message : " + ex.Message);

                // The original list is returned on error, with any TotalTran changes already made
                // in place.
                return ListofActions;
            }
        }

        /// <summary>
        /// Reads every merchant customization. Each AmbassadorCustomizations JSON becomes a string
        /// dictionary, or null when the column is NULL. It returns null on any error, including
        /// JSON that cannot be parsed.
        /// </summary>
        public List<CustomizedMerchant> getCustomizedMerchants()
        {

            List<CustomizedMerchant> CustomizedMerchantlst = null;
            CustomizedMerchant CustomizedMerchants = null;
            SqlCommand sqlcmd = null;

            SqlConnection conn = null;
            SqlDataReader rdr = null;

            try
            {

                sqlcmd = new SqlCommand();
                conn = new SqlConnection(connection);
                CustomizedMerchantlst = new List<CustomizedMerchant>();

                InsertLogs("getCustomizedMerchants", "getCustomizedMerchants");

                string strQuery = "select * from Merchant_Customizations ";
                sqlcmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                conn.Open();




                sqlcmd.CommandText = strQuery;
                sqlcmd.Parameters.Clear();


                rdr = sqlcmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        CustomizedMerchants = new CustomizedMerchant();
                        CustomizedMerchants.MerchantID = (rdr["MerchantID"] == DBNull.Value ? 0 : int.Parse(rdr["MerchantID"].ToString()));
                        CustomizedMerchants.ObjectFormat = (rdr["ObjectFormat"] == DBNull.Value ? "" : rdr["ObjectFormat"].ToString());
                        // Parsed with JavaScriptSerializer through deserializeJSON. The keys
                        // GetWallettoExternal looks for are "Branch" and "BranchCode".
                        CustomizedMerchants.AmbassadorCustomizations = (rdr["AmbassadorCustomizations"] == DBNull.Value ? null : deserializeJSON<Dictionary<string, string>>(rdr["AmbassadorCustomizations"].ToString()));


                        CustomizedMerchantlst.Add(CustomizedMerchants);
                    }
                }

                conn.Close();


                InsertLogs("getCustomizedMerchants", "getCustomizedMerchants: " + serializeToJSON(CustomizedMerchantlst));




                return CustomizedMerchantlst;

            }
            catch (Exception ex)
            {
                InsertLogs("getCustomizedMerchants", "ERROR Exception message : " + ex.Message);

                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

        }

        /// <summary>
        /// JavaScriptSerializer deserialization with no catch of its own, so malformed JSON throws
        /// to the caller.
        /// </summary>
        public T deserializeJSON<T>(String str)
        {
            T output = JSONserializer.Deserialize<T>(str);

            return output;
        }

        /// <summary>
        /// Returns TranSimID, AdditionalInfo and the receiver ID for each listed transaction sim
        /// ID. It returns null on error, including a null or empty list, which builds an empty "in
        /// ()".
        /// </summary>
        public List<TransactionsAdditionalInfo> getTransactionsAdditionalInfo(String TransimID)
        {
            InsertLogs("getTransactionsAdditionalInfo", "TransimID : " + TransimID);

            List<TransactionsAdditionalInfo> TransactionsInfoList = new List<TransactionsAdditionalInfo>();
            SqlCommand sqlcmd = null;
            SqlConnection conn = null;
            SqlDataReader rdr = null;
            try
            {
                sqlcmd = new SqlCommand();
                // The join to Transactions supplies ReceiverID, which GetWallettoExternal uses to
                // find the merchant's customization.
                string strQuery = "select T.TranSimID,T.AdditionalInfo,tr.ReceiverID from Transactions_AdditionalInfo As T join Transactions as tr on tr.TranSimID =t.TranSimID where T.TransimID in (" + AddListParameters(sqlcmd, "@TransimID", TransimID) + ");";
                conn = new SqlConnection(connection);
                InsertLogs("getTransactionsAdditionalInfo", "query : " + strQuery);

                sqlcmd.Connection = conn;
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
                conn.Open();

                sqlcmd.CommandText = strQuery;

                rdr = sqlcmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    while (rdr.Read())
                    {
                        TransactionsAdditionalInfo info = new TransactionsAdditionalInfo();
                        info.TranSimID = (rdr["TranSimID"] == DBNull.Value ? 0 : long.Parse(rdr["TranSimID"].ToString()));
                        info.AdditionalInfo = (rdr["AdditionalInfo"] == DBNull.Value ? "" : rdr["AdditionalInfo"].ToString());
                        info.ReceiverID = (rdr["ReceiverID"] == DBNull.Value ? 0 : int.Parse(rdr["ReceiverID"].ToString()));
                        TransactionsInfoList.Add(info);
                    }
                }

                InsertLogs("getTransactionsAdditionalInfo", "TransactionsInfoList : " + serializeToJSON(TransactionsInfoList));
                conn.Close();

                return TransactionsInfoList;


            }
            catch (Exception ex)
            {
                InsertErrorLogs("Error Log", ex);
                return null;
            }
            finally
            {
                if (conn != null)
                {
                    if (conn.State == ConnectionState.Open)
                    {
                        conn.Close();
                    }
                }
            }

        }

        #endregion
    }
}
