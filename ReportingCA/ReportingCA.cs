/*
 * Windows Installer custom actions that check for elevation, fill and check the viewing-user and
 * database-instance properties, and set up or remove a SQL Server Reporting Services deployment.
 * The install action parses comma-separated CustomActionData and restarts the report server
 * service. It checks sysadmin rights and that the web service answers, then creates the
 * RASReporting database from scripts or upgrades it one version at a time. Last it copies the
 * custom report assembly into the report server's bin folder and redeploys folders, the data
 * source, reports and permissions. The uninstall action reverses these steps, dropping the
 * database only when its rollback field is "1". Every action first sets the shared Logging
 * options, and the static display helpers send error, warning and progress text through the
 * session.
 */
using System;
using System.Configuration.Install;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using CSHelpers;
using Microsoft.Deployment.WindowsInstaller;
using ReportingCA.Resources;
using ReportingCA.ReportService;

namespace ReportingCA
{
    /// <summary>
    /// Holds only static members and no fields, so each custom action rebuilds its own
    /// SetupHelpers, logging options and culture from session data rather than sharing state
    /// between calls.
    /// </summary>
    public class ReportingCA
    {
        #region INDEPENDENT METHODS
        /// <summary>
        /// Stops the service if it is running or starting, then starts it and waits for Running,
        /// with one time budget shared by both waits. Any exception, including a WaitForStatus
        /// timeout, is logged and turned into false; otherwise the result is true.
        /// </summary>
        private static bool RestartWindowsService(string serviceName, int timeoutMilliseconds)
        {
            ServiceController Sc = new ServiceController(serviceName);
            try
            {
                // Ticks are taken before the stop so that the time the stop takes can be
                // subtracted from the start wait below.
                int startTicks = Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);

                // A StartPending service is stopped as well, so it is restarted rather than left
                // to finish its current start; any other status skips straight to Start.
                if (Sc.Status.Equals(ServiceControllerStatus.Running) || Sc.Status.Equals(ServiceControllerStatus.StartPending))
                {
                    Sc.Stop();
                    Sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }
                int stoppedTicks = Environment.TickCount;
                // The start wait gets whatever is left of the budget. Example: with 180000 ms and
                // a stop that took 30000 ms, the start wait is 150000 ms.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (stoppedTicks - startTicks)); 
                Sc.Start();
                Sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch(Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Failed to start/stop {0} service - EXCEPTION: {1}", new object[] { serviceName, e.Message});
                return false;
            }
            return true;
        }

        /// <summary>
        /// msg is a composite format string filled from msgList when msgList is given; without it,
        /// msg is shown as it is, braces included.
        /// </summary>
        private static void DisplayError(Session session, String msg, params object[] msgList)
        {
            Record record = new Record();
            record.FormatString = msgList.Length > 0 ? String.Format(msg, msgList) : msg;
            // The installer message type is OR-ed with Windows Forms icon and button flags into
            // one value, so the user sees an error box with a single OK button.
            session.Message(InstallMessage.Error | (InstallMessage)MessageBoxIcon.Error | (InstallMessage)MessageBoxButtons.OK, record);
        }


        private static void DisplayWarning(Session session, String msg)
        {
            Record record = new Record();
            record.FormatString = msg;
            // Built the same way as DisplayError but with the warning type and icon, and the text
            // is never formatted.
            session.Message(InstallMessage.Warning | (InstallMessage)MessageBoxIcon.Warning | (InstallMessage)MessageBoxButtons.OK, record);
        }

        /// <summary>
        /// Sends progress text as ActionData, which the installer shows as detail for the running
        /// action; the text sits in field 0 of a record with no other fields.
        /// </summary>
        private static void DisplayActionData(Session session, String msg)
        {
            using (var record = new Record(0))
            {
                record.SetString(0, msg);
                session.Message(InstallMessage.ActionData, record);
            }
        }

        #endregion

        #region ACTION METHODS
        /// <summary>
        /// check if setup is running as administrator
        /// </summary>
        /// <param name="session">session instance</param> 
        /// <returns>the custom action result</returns>
        [CustomAction]
        public static ActionResult IsAdmin(Session session)
        {
            SetupHelpers helpers = new SetupHelpers();
            Logging.SetLoggingOptions("ReportingSetup.log", @"Software\Parallels\Setup\RASREPORTING");
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "IsAdmin");

            //check if setup is running as administrator and start elevated setup is not - then abort if new elevated setup is not running.
            if (!helpers.IsAdministrator())
            {
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Setup is not elevated.");

                // The path of the running package and its log location are passed on, so the
                // elevated install opens the same package and writes to the same log.
                string database = session["DATABASE"];
                string msiLog = session["MsiLogFileLocation"];
                string log = "";

                // Without a log location no logging switch is added; with one, the /l*vx+ switch
                // is used, where the trailing + appends to the existing log instead of overwriting
                // it.
                if (!string.IsNullOrEmpty(msiLog))
                    log = string.Format("/l*vx+ \"{0}\"", msiLog);

                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "params: " + string.Format("/i \"{0}\" {1}", database, log));

                ProcessStartInfo startInfo = new ProcessStartInfo();
                // The runas verb asks Windows for elevation through the UAC prompt; it only takes
                // effect because UseShellExecute is true.
                startInfo.Verb = "runas";
                startInfo.FileName = "msiexec";
                startInfo.Arguments = string.Format("/i \"{0}\" {1}", database, log); 
                startInfo.WindowStyle = ProcessWindowStyle.Normal;
                startInfo.UseShellExecute = true;

                try
                {
                    // Process.Start throws when the user declines the elevation prompt or msiexec
                    // cannot be started; that case also ends this install as a user exit.
                    Process.Start(startInfo);
                }
                catch (Exception ex)
                {
                    Logging.LogEx(LogLevel.Error, true, 0x27, 0, "exception during process start: " + ex.Message);
                    return ActionResult.UserExit;
                }
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "New Elevated Msi Process is running successfully - closing the current msi..");

                // UserExit ends this non-elevated install whether or not the new one started, so
                // only the elevated process carries on.
                return ActionResult.UserExit;
            }
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Setup is already elevated.");
            // IS_ADMIN is set only on the elevated path, where installer conditions can test it.
            session["IS_ADMIN"] = "1";
            return ActionResult.Success;
        }

        /// <summary> 
        /// check if the user is already created
        /// </summary>
        /// <param name="session">session instance</param> 
        /// <returns>the custom action result</returns>
        [CustomAction]
        public static ActionResult IsUserCreated(Session session)
        {
            SetupHelpers helper = new SetupHelpers();
            Logging.SetLoggingOptions("ReportingSetup.log", @"Software\Parallels\Setup\RASREPORTING");
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "IsUserCreated - product version: {0}", session["ProductName"]);
            // getLangCode maps the language property to a culture name, so messages are read from
            // the matching localized resources.
            CultureInfo ci = new CultureInfo(helper.getLangCode(session["SETUPLANGUAGE"]));

            string userName = session["VIEWINGUSER"];

            // An empty name and an unknown user both set IS_USERCREATED to "0" and leave localized
            // text in ErrorMsg for a dialog; the action itself returns Success in all three cases,
            // so the installer UI decides how to react.
            if (string.IsNullOrEmpty(userName))
            {
                Logging.LogEx(LogLevel.Warning, true, 0x27, 0, "User name not specified");
                session["ErrorMsg"] = Resource.ResourceManager.GetString("CAe_EmptyUserName", ci);
                session["IS_USERCREATED"] = "0";
            }
            else if (!helper.ReportingUserExists(userName))
            {
                Logging.LogEx(LogLevel.Warning, true, 0x27, 0, "'{0}' user does not exist", userName);
                // The resource text is a format string whose {0} receives the user name.
                session["ErrorMsg"] = string.Format(Resource.ResourceManager.GetString("CAe_newUser", ci), userName);
                session["IS_USERCREATED"] = "0";
            }
            else
            {
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "User '{0}' is Created - OK", userName);
                session["IS_USERCREATED"] = "1";
            }

            return ActionResult.Success;
        }


        /// <summary>
        /// check if the db instance is already created
        /// </summary>
        /// <param name="session">session instance</param> 
        /// <returns>the custom action result</returns>
        [CustomAction]
        public static ActionResult IsDBInstanceCreated(Session session)
        {
            SetupHelpers helper = new SetupHelpers();
            Logging.SetLoggingOptions("ReportingSetup.log", @"Software\Parallels\Setup\RASREPORTING");
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "IsDBInstanceCreated - product version: {0}", session["ProductName"]);
            CultureInfo ci = new CultureInfo(helper.getLangCode(session["SETUPLANGUAGE"]));

            string dbInstanceName = session["DBINSTANCE"];

            // Same pattern as IsUserCreated: IS_DBINSTANCE_CREATED is "0" with a localized
            // ErrorMsg for an empty or unknown instance and "1" otherwise, and the action always
            // returns Success.
            if (string.IsNullOrEmpty(dbInstanceName))
            {
                Logging.LogEx(LogLevel.Warning, true, 0x27, 0, "DB instance not specified");
                session["ErrorMsg"] = Resource.ResourceManager.GetString("CAe_dbInstanceEmpty", ci);
                session["IS_DBINSTANCE_CREATED"] = "0";
            }
            else if (!helper.DBInstanceExists(dbInstanceName))
            {
                Logging.LogEx(LogLevel.Warning, true, 0x27, 0, "'{0}' DB instance does not exist", dbInstanceName);
                // The resource text is a format string whose {0} receives the instance name.
                session["ErrorMsg"] = string.Format(Resource.ResourceManager.GetString("CAe_dbInstanceNotFound", ci), dbInstanceName);
                session["IS_DBINSTANCE_CREATED"] = "0";
            }
            else
            {
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "DB Instance '{0}' is Created - OK", dbInstanceName);
                session["IS_DBINSTANCE_CREATED"] = "1";
            }

            return ActionResult.Success;
        }

        
        /// <summary> 
        /// Gets the values of DBInstance and ViewingUser properties if values are not defined/set.
        /// </summary>
        /// <param name="session">session instance</param> 
        /// <returns>the custom action result</returns>
        [CustomAction]
        public static ActionResult GetPropDefaultValues(Session session)
        {
            Logging.SetLoggingOptions("ReportingSetup.log", @"Software\Parallels\Setup\RASREPORTING");

            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Get Username and Instance Values...");
            // Both start empty and are always replaced, either by the stored values or by the
            // fallbacks in the catch blocks.
            string viewingUser = "";
            string dbInstanceName = "";
            try
            {
                // Any exception while reading the stored viewing user, such as a missing entry,
                // falls back to rasreportingview.
                viewingUser = SetupHelpers.GetRASReportingViewingUser("ViewingUser");
            }
            catch
            {
                viewingUser= "rasreportingview";
            }

            try
            {
                // The second argument is passed as a fallback value, and an exception still falls
                // back to RASREPORTING.
                dbInstanceName = StaticLogic.GetRASReportingDBInstance("DBInstance", "RASREPORTING");
            }
            catch
            {
                dbInstanceName = "RASREPORTING";
            }
            // Both properties are written unconditionally here, overwriting any value already in
            // the session.
            session["VIEWINGUSER"] = viewingUser;
            session["DBINSTANCE"] = dbInstanceName;

            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Username: " + viewingUser);
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "DB Instance: " + dbInstanceName);

            return ActionResult.Success;
        }
        
        /// <summary> 
        /// Handles the BASIC Reporting DB and SSRS Reports.
        /// </summary>
        /// <param name="session">session instance</param> 
        /// <returns>the custom action result</returns>
        [CustomAction]
        public static ActionResult SetReportingServices(Session session)
        {
            SetupHelpers helpers = new SetupHelpers();
            Logging.SetLoggingOptions("ReportingSetup.log", @"Software\Parallels\Setup\RASREPORTING");
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "SetReportingServices");

            string Sources;
            string SetupLoc;
            // These defaults are only used until the parse below; if parsing fails the action
            // returns Failure without using them.
            string langCode = "1";
            string currentUserName = "";
            string userName = "";
            string dbInstanceName = "RASREPORTING";
            // isRAS stays true for this action; the third CustomActionData field is only logged,
            // never assigned to it.
            bool isRAS = true;
            try
            {
                // CustomActionData must hold at least seven comma-separated fields: sources
                // folder, setup folder, a third field that is only logged, language code, current
                // viewing user, new viewing user and instance name. With fewer fields the indexer
                // throws, which the catch turns into Failure, and a comma inside any value shifts
                // every later field.
                string[] CAData = session.CustomActionData.ToString().Split(new char[] { ',' });
                Sources = CAData[0];
                SetupLoc = CAData[1];
                langCode = CAData[3];
                currentUserName = CAData[4];
                userName = CAData[5];
                dbInstanceName = CAData[6];

                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, Sources);
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, SetupLoc);
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "{0}, {1}", CAData[2].ToLower(), isRAS);
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "lang code: {0}", langCode);
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "current viewing user: {0}", currentUserName);
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "viewing user: {0}", userName);
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "db instance: {0}", dbInstanceName);
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Exception in CustomActionData:: {0}", e.Message);
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "BASE EXCEPTION: {0}", e.GetBaseException().Message);

                return ActionResult.Failure;
            }

            CultureInfo ci = new CultureInfo(helpers.getLangCode(langCode));
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Current User: {0}", WindowsIdentity.GetCurrent().Name);

            bool IsComputerOnDomain = false;
            // GetJoinedDomain returns the domain name and reports through the ref argument whether
            // the machine is joined to one.
            string DomainName = SetupHelpers.GetJoinedDomain(ref IsComputerOnDomain);

            // An empty name becomes rasreportingview under the domain or the machine name. A
            // non-empty name gets the domain prefix only on a domain-joined machine. Example:
            // "viewer" on domain CORP becomes CORP\viewer, but on a workgroup machine it stays
            // "viewer".
            if (string.IsNullOrEmpty(currentUserName))
                currentUserName = IsComputerOnDomain ? DomainName + @"\rasreportingview" : Environment.MachineName + @"\rasreportingview";
            else if (!string.IsNullOrEmpty(currentUserName) & IsComputerOnDomain)
                currentUserName = DomainName + @"\" + currentUserName;

            // The new user name follows the same rule, so both names are in the same form when
            // they are compared during the upgrade.
            if (string.IsNullOrEmpty(userName))
                userName = IsComputerOnDomain ? DomainName + @"\rasreportingview" : Environment.MachineName + @"\rasreportingview";
            else if (!string.IsNullOrEmpty(userName) & IsComputerOnDomain)
                userName = DomainName + @"\" + userName;
            
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Current: Domain & username: {0}", currentUserName);
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "New:     Domain & username: {0}", userName);

            // The instance name is part of the web service path, so each named instance is reached
            // at its own endpoint.
            string ReportServiceURL = string.Format("http://localhost:8085/ReportServer_{0}/ReportService2010.asmx", dbInstanceName);
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Report Service URL: {0}", ReportServiceURL);

            ReportingService2010 rs = new ReportingService2010();
            rs.Url = ReportServiceURL;
            // DefaultCredentials authenticate as the identity of the process running this deferred
            // action.
            rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

            // Integrated security uses the same process identity, and the connection opens master
            // because RASReporting may not exist yet.
            string SQLRepsConnectionString = string.Format(@"Data Source=localhost\{0};Initial Catalog=master;Integrated Security=True", dbInstanceName);
            
            #region CHECKS

            DisplayActionData(session, Resource.ResourceManager.GetString("CAad_checks", ci));

            // The report server service of a named instance is ReportServer$ followed by the
            // instance name; if the restart does not reach Running within 180000 ms, the install
            // fails.
            if (!RestartWindowsService(string.Format("ReportServer${0}", dbInstanceName), 180000))
            {
                DisplayError(session, Resource.ResourceManager.GetString("CAe_restartReportService", ci));
                return ActionResult.Failure;
            }

            // Checked before any script runs, so missing rights stop the install with a message
            // before anything is changed.
            if (!SetupHelpers.isCurrentUserSysAdmin(SQLRepsConnectionString))
            {
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Error! System User is not added as sysadmin");

                DisplayError(session, Resource.ResourceManager.GetString("CAe_sqlConnectError", ci));
                return ActionResult.Failure;
            }

            try
            {
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Checking SQL Reporting Service connection");
                // Listing the root folder without recursion is a light call that shows the web
                // service answers and accepts the credentials before any deployment starts.
                rs.ListChildren("/", false);
            }
            catch (Exception e)
            {
                DisplayError(session, Resource.ResourceManager.GetString("CAe_sqlRepConnectError", ci));
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "SQL Reporting Service Check Failed - EXCEPTION: {0}", e.Message);
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "BASE EXCEPTION: {0}", e.GetBaseException().Message);

                return ActionResult.Failure;
            }

            DisplayActionData(session, Resource.ResourceManager.GetString("CAad_checkDatabase", ci));
            // Picks between creating RASReporting from scratch and upgrading the existing database
            // in place.
            if (!SetupHelpers.databaseExists(SQLRepsConnectionString, "RASReporting"))
            {
                try
                {
                    DisplayActionData(session, Resource.ResourceManager.GetString("CAad_creatingDatabase", ci));
                    Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Preparing to create Database...");
                    // The three scripts run in this order on one open connection: database, then
                    // stored procedures, then retention procedure.
                    string DBCreateScriptFileName = "ReportingDatabase.sql";
                    string DBQueriesScriptFileName = "Queries.sql";
                    string DBRetentionScriptFileName = "DatabaseRetention.sql";

                    Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Creating connection...");
                    using (SqlConnection SqlRepsConnection = new SqlConnection(SQLRepsConnectionString))
                    {
                        Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Connection created...");
                        SqlRepsConnection.Open();
                        Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Executing New Database script: {0}", DBCreateScriptFileName);
                        // Scripts are read from the setup folder; a missing file throws, which the
                        // catch below reports as a database creation error.
                        FileInfo dbCreateScript = new FileInfo(SetupLoc + "\\" + DBCreateScriptFileName);
                        string dbCreateScriptText;
                        using (StreamReader dbCreateScriptReader = dbCreateScript.OpenText())
                            dbCreateScriptText = dbCreateScriptReader.ReadToEnd();
                        // The %2XReportingDBName% placeholder in each script is replaced with the
                        // fixed database name before it runs.
                        dbCreateScriptText = dbCreateScriptText.Replace("%2XReportingDBName%", "RASReporting");
                        // executeScript reports failure by returning false; throwing here sends
                        // every failure to the single catch, which shows one localized error.
                        if (!helpers.executeScript(SqlRepsConnection, dbCreateScriptText))
                        {
                            throw new Exception("Failed to Create Database");
                        }
                        Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Executing New SPs script: {0}", DBQueriesScriptFileName);
                        dbCreateScript = new FileInfo(SetupLoc + "\\" + DBQueriesScriptFileName);
                        using (StreamReader dbCreateScriptReader = dbCreateScript.OpenText())
                            dbCreateScriptText = dbCreateScriptReader.ReadToEnd();
                        dbCreateScriptText = dbCreateScriptText.Replace("%2XReportingDBName%", "RASReporting");
                        if (!helpers.executeScript(SqlRepsConnection, dbCreateScriptText))
                        {
                            throw new Exception("Failed to Create Stored Procedures");
                        }
                        Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Executing New Database Retention script: {0}", DBRetentionScriptFileName);
                        dbCreateScript = new FileInfo(SetupLoc + "\\" + DBRetentionScriptFileName);
                        using (StreamReader dbCreateScriptReader = dbCreateScript.OpenText())
                            dbCreateScriptText = dbCreateScriptReader.ReadToEnd();
                        dbCreateScriptText = dbCreateScriptText.Replace("%2XReportingDBName%", "RASReporting");
                        if (!helpers.executeScript(SqlRepsConnection, dbCreateScriptText))
                        {
                            throw new Exception("Failed to Create Database Retention Stored Procedure");
                        }

                        // Permission problems for the viewing user are only logged; the install
                        // still goes on to the file copy and report deployment.
                        if (!helpers.SetUserPermissions(userName, SqlRepsConnection))
                        {
                            Logging.LogEx(LogLevel.Error, true, 0x27, 0, "There were some issues with setting permissions for: " + userName);
                        }
                        SqlRepsConnection.Close();
                    }
                    Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Database was created and set up Successfully");
                }
                catch (Exception e)
                {
                    Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Create Database EXCEPTION - {0}", e.Message);
                    Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Create Database BASE EXCEPTION - {0}", e.GetBaseException().Message);
                    // Two line breaks separate the specific error from the general error text in
                    // one message box.
                    DisplayError(session, Resource.ResourceManager.GetString("CAe_dbCreateError", ci) + "\r\n\r\n" + Resource.ResourceManager.GetString("CAe_defaultError", ci));
                    return ActionResult.Failure;
                }
            }
            else
            {
                int currentDBVersion = 0;
                // The query switches to RASReporting and reads the highest recorded version,
                // returning a single row. If the history table is empty, MAX yields NULL and
                // Convert.ToInt32 throws, which ends in the upgrade error below.
                string DBVersionQuery = "USE [RASReporting] SELECT MAX(DBVersion) FROM [dbo].[DBUpgradeHistory];";
                try
                {
                    using (SqlConnection SqlRepsConnection = new SqlConnection(SQLRepsConnectionString))
                    {
                        SqlCommand sqlCommand = new SqlCommand(DBVersionQuery, SqlRepsConnection);
                        SqlRepsConnection.Open();
                        SqlDataReader DBVersionReader = sqlCommand.ExecuteReader();
                        try
                        {
                            while (DBVersionReader.Read())
                            {
                                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Current Database Version: {0}", DBVersionReader[0]);
                                currentDBVersion = Convert.ToInt32(DBVersionReader[0]);
                            }
                        }
                        finally
                        {
                            // The reader is closed in finally because the same connection runs the
                            // upgrade scripts next, and an open reader would block further
                            // commands on it.
                            DBVersionReader.Close();
                        }
                        // Each version from currentDBVersion + 1 up to LATESTDBVERSION runs its
                        // script once, in order. Example: current 3 and latest 5 run
                        // ReportingUpgrade_v4.sql and then ReportingUpgrade_v5.sql; a current
                        // version at or above the latest runs none.
                        for (int i = currentDBVersion; i < ReportingSSRS.Constants.LATESTDBVERSION; i++)
                        {
                            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Executing Database Upgrade Script: {0}", i + 1);
                            
                            FileInfo dbUpgradeScript = new FileInfo(string.Format("{0}\\ReportingUpgrade_v{1}.sql", SetupLoc, i + 1));
                            string dbUpgradeScriptText;
                            using (StreamReader dbUpgradeScriptReader = dbUpgradeScript.OpenText())
                                dbUpgradeScriptText = dbUpgradeScriptReader.ReadToEnd();
                            dbUpgradeScriptText = dbUpgradeScriptText.Replace("%2XReportingDBName%", "RASReporting");
                            if (!helpers.executeScript(SqlRepsConnection, dbUpgradeScriptText))
                            {

                                // The message names the version that failed; scripts for earlier
                                // versions in this loop have already run by then.
                                throw new Exception("Failed to Upgrade Database to version " + (i + 1));
                            }
                        }
                        // When the viewing user changed, the old database user and its login are
                        // removed before the new user gets permissions; failures here are only
                        // logged.
                        if (!currentUserName.Equals(userName))
                        {
                            try
                            {
                                // Any closing bracket in the name is doubled so the name stays
                                // inside the bracketed identifier.
                                SqlCommand dropUserCmd = new SqlCommand("USE [RASReporting]; DROP USER[" + currentUserName.Replace("]", "]]") + "];", SqlRepsConnection);
                                dropUserCmd.ExecuteNonQuery();
                                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Database User deleted successfully - " + currentUserName);
                            }
                            catch (Exception er)
                            {
                                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Dropping Database User - EXCEPTION: " + er.Message);
                                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "BASE EXCEPTION: {0}", er.GetBaseException().Message);
                            }
                            if (!helpers.DeleteUserDBLogins(currentUserName, SqlRepsConnection))
                            {
                                Logging.LogEx(LogLevel.Warning, true, 0x27, 0, "There might be some issues with deleting database login for: " + currentUserName);
                            }
                        }
                        // Permissions for the new user are set on every upgrade, whether or not
                        // the user changed.
                        if (!helpers.SetUserPermissions(userName, SqlRepsConnection))
                        {
                            Logging.LogEx(LogLevel.Warning, true, 0x27, 0, "There might be some issues with setting permissions for: " + userName);
                        }
                    }

                    Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Database Upgrade completed");
                }
                catch (Exception e)
                {
                    Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Upgrade Database EXCEPTION - {0}", e.Message);
                    Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Upgrade Database BASE EXCEPTION - {0}", e.GetBaseException().Message);
                    DisplayError(session, Resource.ResourceManager.GetString("CAe_dbUpdateError", ci));
                    return ActionResult.Failure;
                }
            }

            #endregion

            #region COPY DLLs and EXEs
            DisplayActionData(session, Resource.ResourceManager.GetString("CAad_copyingAssemblyFiles", ci));
            // copy custom assembly to ssrs
            try
            {
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Preparing to copy custom assembly files..");
                // GetSQLPath supplies the instance's base folder, and the custom assembly goes
                // into its ReportServer\bin subfolder.
                string ReportServerPath = SetupHelpers.GetSQLPath(dbInstanceName) + "ReportServer\\bin";
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Report Server bin: {0}", ReportServerPath);
                // Overwrite is true, so a reinstall or upgrade replaces an older copy of the
                // assembly.
                File.Copy(SetupLoc + "\\ReportingSSRS.dll", ReportServerPath + "\\ReportingSSRS.dll", true);
                if (isRAS)
                {
                    // Satellite resource assemblies go into per-culture subfolders; File.Copy does
                    // not create folders, so a missing culture folder throws and fails the action.
                    File.Copy(SetupLoc + "\\de\\ReportingSSRS.resources.dll", ReportServerPath + "\\de\\ReportingSSRS.resources.dll", true);
                    File.Copy(SetupLoc + "\\fr\\ReportingSSRS.resources.dll", ReportServerPath + "\\fr\\ReportingSSRS.resources.dll", true);
                    File.Copy(SetupLoc + "\\it\\ReportingSSRS.resources.dll", ReportServerPath + "\\it\\ReportingSSRS.resources.dll", true);
                    File.Copy(SetupLoc + "\\es\\ReportingSSRS.resources.dll", ReportServerPath + "\\es\\ReportingSSRS.resources.dll", true);
                    File.Copy(SetupLoc + "\\ja\\ReportingSSRS.resources.dll", ReportServerPath + "\\ja\\ReportingSSRS.resources.dll", true);
                    File.Copy(SetupLoc + "\\ru\\ReportingSSRS.resources.dll", ReportServerPath + "\\ru\\ReportingSSRS.resources.dll", true);
                    File.Copy(SetupLoc + "\\pt\\ReportingSSRS.resources.dll", ReportServerPath + "\\pt\\ReportingSSRS.resources.dll", true);
                    File.Copy(SetupLoc + "\\ko\\ReportingSSRS.resources.dll", ReportServerPath + "\\ko\\ReportingSSRS.resources.dll", true);
                    File.Copy(SetupLoc + "\\zh-chs\\ReportingSSRS.resources.dll", ReportServerPath + "\\zh-chs\\ReportingSSRS.resources.dll", true);
                    File.Copy(SetupLoc + "\\zh-cht\\ReportingSSRS.resources.dll", ReportServerPath + "\\zh-cht\\ReportingSSRS.resources.dll", true);
                }

                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Custom Assembly DLLs copied succesfully");
            }
            catch (Exception e)
            {
                DisplayError(session, Resource.ResourceManager.GetString("CAe_copyAssemblyFiles", ci) + "\r\n\r\n" + Resource.ResourceManager.GetString("CAe_defaultError", ci));
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Copy Custom Assembly - EXCEPTION :: {0}", e.Message);
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "BASE EXCEPTION: {0}", e.GetBaseException().Message);
                return ActionResult.Failure;
            }
            #endregion

            #region DEPLOY SSRS REPORTS
            string ErrorMsg = "";

            // Existing report folders are removed first and the result is ignored, so a failed
            // delete does not stop the deployment below.
            SetupHelpers.DeleteSSRSFolders(rs, isRAS);

            DisplayActionData(session, Resource.ResourceManager.GetString("CAad_creatingRepFolders", ci));
            // Each deployment step returns false with its detail in ErrorMsg, which is added under
            // a localized heading; the first failing step ends the install.
            if (!SetupHelpers.CreateSSRSFolderStructure(rs, isRAS, ci, out ErrorMsg))
            {
                string displayMsg = Resource.ResourceManager.GetString("CAe_reportsFolderStructure", ci);
                displayMsg += "\r\n\r\n";
                displayMsg += ErrorMsg;
                DisplayError(session, displayMsg);
                return ActionResult.Failure;
            }

            DisplayActionData(session, Resource.ResourceManager.GetString("CAad_creatingDS", ci));
            // The data source is created for the same instance name, so the deployed reports read
            // from that instance's RASReporting database.
            if (!SetupHelpers.CreateDataSource(rs, ci, dbInstanceName, out ErrorMsg))
            {
                string displayMsg = Resource.ResourceManager.GetString("CAe_dataSource", ci);
                displayMsg += "\r\n\r\n";
                displayMsg += ErrorMsg;
                DisplayError(session, displayMsg);
                return ActionResult.Failure;
            }

            DisplayActionData(session, Resource.ResourceManager.GetString("CAad_deploying", ci));
            bool ReportsWereDeployed = true;
            // The call can succeed while reporting through ReportsWereDeployed that reports were
            // not deployed; that case only shows a warning and the install goes on.
            if (!SetupHelpers.DeploySSRSReports(rs, Sources, isRAS, ci, out ErrorMsg, out ReportsWereDeployed))
            {
                string displayMsg = Resource.ResourceManager.GetString("CAe_reportsDeploy", ci);
                displayMsg += "\r\n\r\n";
                displayMsg += ErrorMsg;
                DisplayError(session, displayMsg);
                return ActionResult.Failure;
            }
            else if (!ReportsWereDeployed)
                DisplayWarning(session, Resource.ResourceManager.GetString("CAw_repNotDeployed", ci));

            DisplayActionData(session, Resource.ResourceManager.GetString("CAad_setPerms", ci));
            // Report permissions go to the new viewing user, the same account that received
            // database permissions above.
            if (!SetupHelpers.SetSSRSPermissions(rs, userName, isRAS, ci, out ErrorMsg))
            {
                string displayMsg = Resource.ResourceManager.GetString("CAe_reportingPermissions", ci);
                displayMsg += "\r\n\r\n";
                displayMsg += ErrorMsg;
                DisplayError(session, displayMsg);
                return ActionResult.Failure;
            }
            #endregion

            // The web service proxy is disposed only on this success path.
            rs.Dispose();
            rs = null;
            return ActionResult.Success;
        }

        /// <summary>
        /// Performs action during product uninstallation.
        /// </summary>
        /// <param name="session">session instance</param> 
        /// <returns>the custom action result</returns>
        [CustomAction]
        public static ActionResult UnInstallAction(Session session)
        {
            SetupHelpers helpers = new SetupHelpers();
            Logging.SetLoggingOptions("ReportingSetup.log", @"Software\Parallels\Setup\RASREPORTING");
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "UnInstallAction");
            // These defaults apply to any field that was not parsed, because a parse error below
            // is only logged and the uninstall goes on.
            string rollback = "0";
            bool isRAS = true;
            string langCode = "1";
            string dbInstanceName = "RASREPORTING";
            bool upgrade = false;
            string currUserName = "rasreportingview";
            try
            {
                // Expected fields: upgrade flag, rollback flag ("1" drops the database), setup
                // type, language code, instance name and current viewing user. Fields read before
                // a failing one keep their parsed values; later ones keep the defaults.
                string cadata = session.CustomActionData.ToString();
                string[] arrCADATA = cadata.Split(new char[] { ',' });
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "cadata: {0}", cadata);
                // Convert.ToBoolean accepts "True" or "False" in any case; any other text throws
                // and leaves every later field at its default.
                upgrade = Convert.ToBoolean(arrCADATA[0]);
                rollback = arrCADATA[1];
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "rollback: {0}; deleteDB: {1}; Setup Type: {2}", upgrade, rollback, isRAS ? "RAS Reporting" : "CALRETRA Reporting");
                // Any setup type that contains "ras", in any case, selects the full set of folders
                // and satellite assemblies.
                isRAS = arrCADATA[2].ToLower().Contains("ras");
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "{0}, {1}, {2}", arrCADATA[0].ToLower(), arrCADATA[1].ToLower(), isRAS);
                langCode = arrCADATA[3];
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "lang code: {0}", langCode);
                dbInstanceName = arrCADATA[4];
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "db instance: {0}", dbInstanceName);
                currUserName = arrCADATA[5];
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Current username: {0}", currUserName);
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Exception in CustomActionData:: {0}", e.Message);
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Base Exception of CustomActionData:: {0}", e.GetBaseException().Message);
            }
            CultureInfo ci = new CultureInfo(helpers.getLangCode(langCode));
            #region DELETE REPORTS
            try
            {
                // The web service step has its own try, so an unreachable report server does not
                // stop database and file removal.
                ReportingService2010 rs = new ReportingService2010();
                rs.Url = string.Format("http://localhost:8085/ReportServer_{0}/ReportService2010.asmx", dbInstanceName);
                rs.Credentials = System.Net.CredentialCache.DefaultCredentials;

                DisplayActionData(session, Resource.ResourceManager.GetString("CAad_removingReports", ci));
                if (!SetupHelpers.DeleteSSRSFolders(rs, isRAS))
                {
                    // During an upgrade the folder delete failure is not shown, since the install
                    // step redeploys the folders anyway.
                    if (!upgrade)
                        DisplayWarning(session, Resource.ResourceManager.GetString("CAw_deleteFolderReports", ci));
                }
                rs.Dispose();
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Delete SSRS Folders EXCEPTION - {0}", e.Message);
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "BASE EXCEPTION: {0}", e.GetBaseException().Message);
            }
            #endregion
            #region DELETE DATABASE
            string currentUserName = currUserName;
            bool computerOnDomain = false;
            string DomainName = SetupHelpers.GetJoinedDomain(ref computerOnDomain);

            // On a domain-joined machine the stored bare name gets the domain prefix, which is the
            // form the logins were created with during install.
            if (computerOnDomain)
                currentUserName = DomainName + @"\" + currUserName;


            // Only rollback "1" drops the database and its login; any other value keeps the
            // database and saves the bare viewing user name to the registry.
            if (rollback == "1")
            {
                DisplayActionData(session, Resource.ResourceManager.GetString("CAad_removingDB", ci));
                try
                {
                    Logging.LogEx(LogLevel.Verbose, 0x27, 0, "DELETING DATABASE");
                    // The connection opens RASReporting itself, which is why the script switches
                    // to master before dropping it.
                    using (SqlConnection SqlRepsConnection = new SqlConnection(string.Format(@"Data Source=localhost\{0};Initial Catalog=RASReporting;Integrated Security=True;", dbInstanceName)))
                    {
                        SqlRepsConnection.Open();
                        // Builds one string of kill statements from every session on RASReporting
                        // and runs it, then drops the database. Example: sessions 55 and 61 give
                        // "kill 55;kill 61;" before the DROP.
                        SqlCommand dropDBCmd = new SqlCommand("USE [master]; DECLARE @kill varchar(8000) = ''; SELECT @kill = @kill + 'kill ' + CONVERT(varchar(5), session_id) + ';' FROM sys.dm_exec_sessions WHERE database_id  = db_id('RASReporting') EXEC(@kill); DROP DATABASE [RASReporting];", SqlRepsConnection);
                        dropDBCmd.ExecuteNonQuery();
                        Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Database deleted successfully.");
                        // The login is removed after the drop, on the same connection that now
                        // runs in master.
                        if (!helpers.DeleteUserDBLogins(currentUserName, SqlRepsConnection))
                        {
                            Logging.LogEx(LogLevel.Warning, true, 0x27, 0, "There might be some issues with deleting database login for: " + currentUserName);
                        }
                        SqlRepsConnection.Close();
                    }
                }
                catch (Exception e)
                {
                    Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Delete Database EXCEPTION - {0}", e.Message);
                    Logging.LogEx(LogLevel.Error, true, 0x27, 0, "BASE EXCEPTION: {0}", e.GetBaseException().Message);
                }
            }
            else
            {
                SetupHelpers.SaveRASReportingViewingUserInRegistry(currUserName);
            }
            #endregion
            #region DELETE REPORTING FILES
            // Delete the DLL from ssrs            
            try
            {
                DisplayActionData(session, Resource.ResourceManager.GetString("CAad_removingAssemblyFiles", ci));
                string ReportServerPath = SetupHelpers.GetSQLPath(dbInstanceName) + "ReportServer\\bin";
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Report Server bin: {0}", ReportServerPath);
                // File.Delete does nothing for a missing file but throws for a missing folder; the
                // first exception skips the remaining deletes and is only logged.
                File.Delete(ReportServerPath + "\\ReportingSSRS.dll");
                if (isRAS)
                {
                    File.Delete(ReportServerPath + "\\de\\ReportingSSRS.resources.dll");
                    File.Delete(ReportServerPath + "\\fr\\ReportingSSRS.resources.dll");
                    File.Delete(ReportServerPath + "\\it\\ReportingSSRS.resources.dll");
                    File.Delete(ReportServerPath + "\\es\\ReportingSSRS.resources.dll");
                    File.Delete(ReportServerPath + "\\ja\\ReportingSSRS.resources.dll");
                    File.Delete(ReportServerPath + "\\ru\\ReportingSSRS.resources.dll");
                    File.Delete(ReportServerPath + "\\pt\\ReportingSSRS.resources.dll");
                    File.Delete(ReportServerPath + "\\ko\\ReportingSSRS.resources.dll");
                    File.Delete(ReportServerPath + "\\zh-chs\\ReportingSSRS.resources.dll");
                    File.Delete(ReportServerPath + "\\zh-cht\\ReportingSSRS.resources.dll");
                }
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Custom Assembly DLLs deleted.");
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "EXCEPTION :: {0}", e.Message);
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "BASE EXCEPTION: {0}", e.GetBaseException().Message);
            }
            #endregion
            // Uninstall returns Success even after logged failures, so removal of the product is
            // never blocked by this action.
            return ActionResult.Success;
        }

        /// <summary> 
        /// Sets the settings of RAS Reporting Engine Service.
        /// </summary>
        /// <param name="session">session instance</param> 
        /// <returns>the custom action result</returns>
        [CustomAction]
        public static ActionResult SetServiceConfig(Session session)
        {
            Logging.SetLoggingOptions("ReportingSetup.log", @"Software\Parallels\Setup\RASREPORTING");
            Logging.LogEx(LogLevel.Verbose, 0x27, 0, "SetServiceConfig", true);
            Logging.LogEx(LogLevel.Verbose, 0x27, 0, "Current User: " + WindowsIdentity.GetCurrent().Name, true);
            try
            {
                // The service is looked up by its display or service name; reading Status for a
                // missing service throws, which the catch below only logs.
                ServiceController service = new ServiceController("RAS Reporting Engine");
                Logging.LogEx(LogLevel.Verbose, 0x27, 0, "Service status: " + service.Status.ToString(), true);
                ServiceConfigurator serviceConfig = new ServiceConfigurator(service);
                // Switches the service to automatic start with delayed start.
                serviceConfig.ChangeDelayedAutoStart(true);
                Logging.LogEx(LogLevel.Verbose, 0x27, 0, "Service Startup Changed to Auto Delayed", true);

                // One failure action restarts the service after 60000 ms, one minute; the same
                // action is used for the first, second and later failures.
                FailureAction fAction = new FailureAction(RecoverAction.Restart, 60000);
                serviceConfig.SetRecoveryOptions(fAction, fAction, fAction, 0);
                Logging.LogEx(LogLevel.Verbose, 0x27, 0, "Service's Recovery options set", true);
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, 0x27, 0, "Setting Service Settings Exception:: " + e.Message, true);
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "BASE EXCEPTION: {0}", e.GetBaseException().Message);
            }
            // Returns Success even when the settings could not be applied, so a configuration
            // error never fails the install.
            return ActionResult.Success;
        }

        /// <summary> 
        /// Moves the Installation Directory 
        /// </summary>
        /// <param name="session">session instance</param> 
        /// <returns>the custom action result</returns>
        [CustomAction]
        public static ActionResult MoveInstallDir(Session session)
        {
            Logging.SetLoggingOptions("ReportingSetup.log", @"Software\Parallels\Setup\RASREPORTING");
            Logging.LogEx(LogLevel.Verbose, 0x27, 0, "MoveInstallDir", true);
            string NewDirPath;
            string OldDirPath;

            try
            {
                // CustomActionData holds two comma-separated fields, the current folder and then
                // the new one; a missing field throws and fails the action.
                string[] CAData = session.CustomActionData.ToString().Split(new char[] { ',' });
                OldDirPath = CAData[0];
                NewDirPath = CAData[1];
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Current Install Dir: " + OldDirPath);
                Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "New Install Dir: " + NewDirPath);
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Exception in CustomActionData:: {0}", e.Message);
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "BASE EXCEPTION: {0}", e.GetBaseException().Message);
                return ActionResult.Failure;
            }

            if (string.IsNullOrEmpty(OldDirPath) || string.IsNullOrEmpty(NewDirPath))
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "One of the parameters is null or empty");
                return ActionResult.Failure;
            }

            // The comparison is exact and case-sensitive, so equal paths written in different case
            // still go through the move.
            if (OldDirPath == NewDirPath)
                return ActionResult.Success;

            try
            {
                // Only top-level files are moved, each copied with overwrite and then deleted;
                // subfolders are left, so the Directory.Delete below throws for a folder that
                // still has any and the catch only logs it.
                foreach (string file in Directory.GetFiles(OldDirPath))
                {
                    string fileName = Path.GetFileName(file);
                    string dest = Path.Combine(NewDirPath, fileName);
                    // The new folder must already exist, because File.Copy does not create it.
                    File.Copy(file, dest, true);
                    File.Delete(OldDirPath + "\\" + fileName);
                }
                Directory.Delete(OldDirPath);

                // Two cuts at the last backslash climb from the old folder to its grandparent.
                // Example: C:\P\V\App gives C:\P\V and then C:\P; with a trailing backslash the
                // result is the parent instead.
                string parentDirPath = OldDirPath.Substring(0, OldDirPath.LastIndexOf('\\'));
                parentDirPath = parentDirPath.Substring(0, parentDirPath.LastIndexOf('\\'));
                Logging.LogEx(LogLevel.Verbose, 0x27, 0, "parent install dir: {0}", parentDirPath);

                // The grandparent is removed only when it holds no files; if it still has
                // subfolders Directory.Delete throws, and that is only logged.
                if (Directory.GetFiles(parentDirPath).Length < 1)
                    Directory.Delete(parentDirPath);
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, 0x27, 0, "Move Install Dir Exception:: " + e.Message);
                Logging.LogEx(LogLevel.Error, 0x27, 0, "BASE EXCEPTION: {0}", e.GetBaseException().Message);
            }
            // Success is returned even after a partial move, since move errors are only logged.
            return ActionResult.Success;
        }
        #endregion
    }
}
