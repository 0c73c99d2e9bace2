/*
 * Holds names, paths, service address patterns and connection strings for two reporting setups,
 * RAS and TUX, plus database, error-code and OS-version constants, and two static helpers that
 * read localised text from the Resource resx file. Most RAS values carry a {0} placeholder for the
 * SQL instance name, while the TUX values have the instance SQL2XREPORTING written in.
 * convertSeconds splits a count of seconds into days, hours, minutes and seconds and joins each
 * nonzero part with its localised unit word.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Text;
using BuildConfig;

namespace ReportingSSRS
{
    /// <summary>
    /// Constants used throughout the RASReporting project.
    /// </summary>
    public class Constants
    {
        #region Database and SQLServer Constants

        // RAS
        public const string RAS_DATABASE_NAME = "RASReporting";
        /// <summary>
        /// Filled by string formatting with an instance name; with RAS_SQL_INSTANCE_NAME it becomes
        /// ReportServer_RASREPORTING.
        /// </summary>
        public const string RAS_REPORTSERVER = "ReportServer_{0}";
        /// <summary>
        /// Same placeholder as above, but joined with $ rather than an underscore, giving a
        /// service-style name such as ReportServer$RASREPORTING.
        /// </summary>
        public const string RAS_REPORTSERVER_SERVICE = "ReportServer${0}";
        public const string RAS_SQL_INSTANCE_NAME = "RASREPORTING";
        public const string RAS_REPORTING_FOLDER = "RASReporting";
        public const string RAS_REPORTINGDS_FOLDER = "RASReportingDS";
        public const string RAS_DATASOURCE_PATH = "/RASReportingDS";
        public const string RAS_REPORTINGVIEW_USER = "rasreportingview";
        /// <summary>
        /// The {0} sits inside the path, so the URL cannot be used until it is formatted; the TUX
        /// counterpart has the instance fixed.
        /// </summary>
        public const string RAS_REPORTSERVICE_URL = @"http://localhost:8085/ReportServer_{0}/ReportService2010.asmx";
        public const string RAS_MASTER_CONNECTION_STRING = "Data Source=localhost\\{0};Initial Catalog=master;Integrated Security=True";
        /// <summary>
        /// Built from RAS_DATABASE_NAME at compile time, so the {0} after the backslash is the only
        /// part left to fill; both RAS strings use Windows authentication.
        /// </summary>
        public const string RAS_CONNECTION_STRING = "Data Source=localhost\\{0};Initial Catalog=" + RAS_DATABASE_NAME + @";Integrated Security=True;";

        // TUX
        public const string TUX_DATABASE_NAME = "2XReporting";
        public const string TUX_REPORTSERVER = "ReportServer_SQL2XREPORTING";
        public const string TUX_SQL_INSTANCE_NAME = "SQL2XREPORTING";
        public const string TUX_REPORTING_FOLDER = "2XReporting";
        public const string TUX_REPORTINGDS_FOLDER = "2XReportingDS";
        public const string TUX_DATASOURCE_PATH = "/2XReportingDS";
        public const string TUX_REPORTINGVIEW_USER = "tuxreportingview";
        public const string TUX_REPORTSERVICE_URL = @"http://localhost:8086/ReportServer_SQL2XREPORTING/ReportService2010.asmx";
        public const string TUX_MASTER_CONNECTION_STRING = "Data Source=localhost\\SQL2XREPORTING;Initial Catalog=master;Integrated Security=True";
        public const string TUX_CONNECTION_STRING = "Data Source=localhost\\SQL2XREPORTING;Initial Catalog=" + TUX_DATABASE_NAME + @";Integrated Security=True;";

        #endregion

        #region Report Specific Constants
        public const int TOTALREPORTS = 14;
        #endregion

        #region Database Constants
        public const int LATESTDBVERSION = 6;
        public const string DATASOURCE_NAME = "dsReporting";
        public const string TUXREPORTS_FOLDER = "RAS Reports";
        public const string REG_VIEWING_USER_KEY = "ViewingUser";
        public const string REG_DB_INSTANCE_KEY = "DBInstance";
        #endregion

        #region Error Codes
        /// <summary>
        /// The rs-prefixed values follow the report server's error code names; the last two lack
        /// that prefix.
        /// </summary>
        public const string ERRORCODE_ITEMNOTFOUND = "rsItemNotFound";
        public const string ERRORCODE_ACCESSDENIED = "rsAccessDenied";
        public const string ERRORCODE_INVALIDNAME = "rsInvalidItemName";
        public const string ERRORCODE_ITEMEXISTS = "rsItemAlreadyExists";
        public const string ERRORCODE_MISSINGPARAM = "rsMissingParameter";
        public const string ERRORCODE_SETVIEWERPERMS = "setViewerPerms";
        public const string ERRORCODE_SETSYSTEMPERMS = "setSystemPerms";
        #endregion

        #region Windows Server Version
        /// <summary>
        /// Lower numbers mean newer releases, from 1 for 2012 R2 to 4 for 2008.
        /// </summary>
        public const int OS_WindowsServer_2012_R2 = 1;
        public const int OS_WindowsServer_2012 = 2;
        public const int OS_WindowsServer_2008_R2 = 3;
        public const int OS_WindowsServer_2008 = 4;
        #endregion
    }

    /// <summary>
    /// Helpers
    /// </summary>
    public class ReportsHelpers
    {
        /// <summary>
        /// Returns localised string from a resx file.
        /// </summary>
        /// <param name="value">Contains the value of what to retrieve from the Resource file</param>
        /// <param name="language">This specifies the language to use. Eg en-US, ja etc.</param>
        /// <returns></returns>
        public static string getString(string value, string language)
        {
            // A new CultureInfo is built on each call, so an unknown culture name throws; a key
            // with no entry gives null rather than an error.
            return Resources.Resource.ResourceManager.GetString(value, new System.Globalization.CultureInfo(language));
        }

        /// <summary>
        /// cnvert seconds to day(s) hours minutes and seconds
        /// </summary>
        /// <param name="seconds"></param>
        /// <param name="language">This specifies the language to use. Eg en-US, ja etc.</param>
        /// <returns></returns>
        public static string convertSeconds(int seconds, string language)
        {
            string returnValue = "";
            bool hasDays = false;
            // Created before the try, so an invalid language throws to the caller instead of
            // returning the Error! text.
            CultureInfo ci = new CultureInfo(language);
            try
            {
                // 86400 seconds per day; for example 90061 gives 1 day, then 1 hour, 1 minute and
                // 1 second from the remainders.
                int day = seconds / 86400;

                // Zero parts are skipped, so 0, or any negative input (integer division truncates
                // toward zero), returns an empty string.
                if (day > 0)
                {
                    // Every part ends with a space, so a nonempty result always has a trailing
                    // space.
                    returnValue = returnValue + day.ToString() + " " + Resources.Resource.ResourceManager.GetString("time_Days", ci) + " ";
                    hasDays = true;
                }

                int hr = (seconds % 86400) / 3600;
                if (hr > 0)
                {
                    returnValue = returnValue + hr.ToString() + " " + Resources.Resource.ResourceManager.GetString("time_Hrs", ci) + " ";
                }

                int mins = ((seconds % 86400) % 3600) / 60;
                if (mins > 0)
                {
                    returnValue = returnValue + mins.ToString() + " " + Resources.Resource.ResourceManager.GetString("time_Mins", ci) + " ";
                }

                int sec = ((seconds % 86400) % 3600) % 60;
                // Seconds are dropped once a day count is shown, so 90061 ends at the minutes;
                // 3725 has no days and reads 1 hour, 2 minutes, 5 seconds.
                if (!hasDays && sec > 0)
                {
                    returnValue = returnValue + sec.ToString() + " " + Resources.Resource.ResourceManager.GetString("time_Secs", ci) + " ";
                }

                return returnValue;
            }
            catch (Exception e)
            {
                // Any exception raised in the lookups comes back as text starting with Error!
                // rather than being thrown.
                return "Error!" + e.Message;
            }
        }
    }
}
