/*
 * Deploys the reporting content through the report server's SOAP service: deletes the old folders,
 * then creates the folder tree, the shared data source and the reports, and grants the viewing
 * user its roles. Subfolder and report names come from ReportFolders through
 * ReportsHelpers.getString in the caller's culture, so folder creation and report deployment must
 * get the same culture or reports target subfolders that were never created. Reports are created
 * under those subfolders, so CreateSSRSFolderStructure has to succeed before DeploySSRSReports.
 * Failures are logged and returned as false, most with ErrorMsg, instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml;
using ReportingCA.ReportService;
using ReportingSSRS;

namespace CSHelpers
{
    /// <summary>
    /// Deploys the report folders, data source, reports and permissions to the report server.
    /// </summary>
    public partial class SetupHelpers
    {
        /// <summary>
        /// Stripped from a report's resource key to get its file name, e.g.
        /// "ReportName_ServerHealth" minus these 11 characters gives "ServerHealth.rdl".
        /// </summary>
        private const string ReportNamePrefix = "ReportName_";

        /// <summary>
        /// Each report subfolder's resource key, with the resource keys of its reports.
        /// </summary>
        private static readonly KeyValuePair<string, string[]>[] ReportFolders =
        {
            new KeyValuePair<string, string[]>("Folder_ServerReports", new[] { "ReportName_ServerHealth", "ReportName_ServerHealthbyServer", "ReportName_SessionsActivityonServer" }),
            new KeyValuePair<string, string[]>("Folder_UserReports", new[] { "ReportName_UsersActivity", "ReportName_UserSessionActivity" }),
            new KeyValuePair<string, string[]>("Folder_GroupReports", new[] { "ReportName_GroupActivity", "ReportName_GroupSessionActivity" }),
            new KeyValuePair<string, string[]>("Folder_DevicesReports", new[] { "ReportName_ClientOSUsed", "ReportName_ClientOSUsedbygroup", "ReportName_ClientOSUsedbyuser", "ReportName_DevicesUsed", "ReportName_DevicesUsedbygroup", "ReportName_DevicesUsedbyuser" }),
            new KeyValuePair<string, string[]>("Folder_ApplicationReports", new[] { "ReportName_ApplicationsUsage" })
        };

        private static string ReportingFolder(bool isRAS)
        {
            // isRAS picks between the two sets of folder constants; the name has no leading slash,
            // so callers add "/" to make a catalog path.
            return isRAS ? Constants.RAS_REPORTING_FOLDER : Constants.TUX_REPORTING_FOLDER;
        }

        private static string DataSourceFolder(bool isRAS)
        {
            return isRAS ? Constants.RAS_REPORTINGDS_FOLDER : Constants.TUX_REPORTINGDS_FOLDER;
        }

        /// <summary>
        /// The report server's error code (such as rsItemNotFound) of a SOAP fault, else null.
        /// </summary>
        private static string ErrorCode(Exception e)
        {
            SoapException fault = e as SoapException;
            // Matching on local-name() finds the ErrorCode element at any depth of the fault
            // detail, whatever namespace it carries.
            XmlNode code = fault == null || fault.Detail == null ? null : fault.Detail.SelectSingleNode("//*[local-name()='ErrorCode']");
            return code == null ? null : code.InnerText;
        }

        /// <summary>
        /// Deletes the reporting folder and the data source folder, with all they hold. A folder that
        /// is already gone counts as deleted.
        /// </summary>
        public static bool DeleteSSRSFolders(ReportingService2010 rs, bool isRAS)
        {
            bool deleted = true;
            // Both folders are tried even when the first fails, so one failure doesn't leave the
            // other folder behind.
            foreach (string folder in new[] { ReportingFolder(isRAS), DataSourceFolder(isRAS) })
            {
                try
                {
                    rs.DeleteItem("/" + folder);
                    Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "Deleted folder /{0}", folder);
                }
                catch (Exception e)
                {
                    // A not-found error skips the log and leaves deleted true, so running the
                    // removal twice still succeeds.
                    if (ErrorCode(e) == Constants.ERRORCODE_ITEMNOTFOUND)
                        continue;
                    Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Delete folder /{0} - EXCEPTION: {1}", folder, e.Message);
                    deleted = false;
                }
            }
            return deleted;
        }

        /// <summary>
        /// Creates the reporting folder with its report subfolders, named in the setup's language,
        /// and the data source folder.
        /// </summary>
        public static bool CreateSSRSFolderStructure(ReportingService2010 rs, bool isRAS, CultureInfo ci, out string ErrorMsg)
        {
            ErrorMsg = "";
            try
            {
                // The reporting folder is created first because the subfolders take it as their
                // parent; an exception at any step stops the remaining creations and leaves the
                // folders made so far in place.
                rs.CreateFolder(ReportingFolder(isRAS), "/", null);
                foreach (KeyValuePair<string, string[]> folder in ReportFolders)
                    rs.CreateFolder(ReportsHelpers.getString(folder.Key, ci.Name), "/" + ReportingFolder(isRAS), null);
                rs.CreateFolder(DataSourceFolder(isRAS), "/", null);
                return true;
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Create folders - EXCEPTION: {0}", e.Message);
                ErrorMsg = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Creates the shared data source of the reports: the reporting database on the SQL Server
        /// instance, with integrated security.
        /// </summary>
        public static bool CreateDataSource(ReportingService2010 rs, CultureInfo ci, string dbInstanceName, out string ErrorMsg)
        {
            ErrorMsg = "";
            // The instance name fills the connection string format's placeholder; Integrated
            // retrieval makes the report server connect with the Windows credentials of the user
            // viewing the report.
            DataSourceDefinition definition = new DataSourceDefinition
            {
                Extension = "SQL",
                ConnectString = string.Format(Constants.RAS_CONNECTION_STRING, dbInstanceName),
                CredentialRetrieval = CredentialRetrievalEnum.Integrated,
                Enabled = true
            };
            try
            {
                // The true argument overwrites an existing data source of that name, so a repeated
                // install replaces it.
                rs.CreateDataSource(Constants.DATASOURCE_NAME, Constants.RAS_DATASOURCE_PATH, true, definition, null);
                return true;
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Create data source - EXCEPTION: {0}", e.Message);
                ErrorMsg = e.Message;
                return false;
            }
        }

        /// <summary>
        /// Deploys each report of Sources (its resource key without the prefix, plus .rdl) under its
        /// name in the setup's language, and points it at the shared data source. A missing report
        /// file only clears ReportsWereDeployed; a report server error fails the deployment.
        /// </summary>
        public static bool DeploySSRSReports(ReportingService2010 rs, string Sources, bool isRAS, CultureInfo ci, out string ErrorMsg, out bool ReportsWereDeployed)
        {
            ErrorMsg = "";
            int deployed = 0;
            // One shared data source reference, applied to every report; its Name has to match the
            // data source name defined inside each .rdl for SetItemDataSources to bind it.
            DataSource[] dataSources =
            {
                new DataSource
                {
                    Name = Constants.DATASOURCE_NAME,
                    DataSourceReference = new DataSourceReference { Reference = (isRAS ? Constants.RAS_DATASOURCE_PATH : Constants.TUX_DATASOURCE_PATH) + "/" + Constants.DATASOURCE_NAME }
                }
            };
            try
            {
                foreach (KeyValuePair<string, string[]> folder in ReportFolders)
                {
                    string parent = "/" + ReportingFolder(isRAS) + "/" + ReportsHelpers.getString(folder.Key, ci.Name);
                    foreach (string report in folder.Value)
                    {
                        // Files are looked up flat in Sources, not in per-folder subdirectories.
                        string file = Path.Combine(Sources, report.Substring(ReportNamePrefix.Length) + ".rdl");
                        // A missing file is skipped without failing, so the loop goes on to the
                        // next report.
                        if (!File.Exists(file))
                        {
                            Logging.LogEx(LogLevel.Warning, true, 0x27, 0, "Report file not found: {0}", file);
                            continue;
                        }
                        // The catalog name is the localized display name, not the file name, so
                        // the path used just below is built from it.
                        string name = ReportsHelpers.getString(report, ci.Name);
                        // Overwrite is true, so redeploying replaces a report of the same name;
                        // the warnings that CreateCatalogItem returns are not read.
                        rs.CreateCatalogItem("Report", name, parent, true, File.ReadAllBytes(file), null);
                        rs.SetItemDataSources(parent + "/" + name, dataSources);
                        deployed++;
                    }
                }
            }
            catch (Exception e)
            {
                // Reports deployed before the exception stay on the server even though the method
                // reports failure.
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Deploy reports - EXCEPTION: {0}", e.Message);
                ErrorMsg = e.Message;
                ReportsWereDeployed = false;
                return false;
            }
            Logging.LogEx(LogLevel.Verbose, true, 0x27, 0, "{0} of {1} reports deployed", deployed, Constants.TOTALREPORTS);
            // With missing files the count falls short of TOTALREPORTS, so the method returns true
            // while ReportsWereDeployed is false.
            ReportsWereDeployed = deployed >= Constants.TOTALREPORTS;
            return true;
        }

        /// <summary>
        /// Gives the viewing user the Browser role on the reporting folder and the System User role
        /// on the site, beside the policies already there.
        /// </summary>
        public static bool SetSSRSPermissions(ReportingService2010 rs, string userName, bool isRAS, CultureInfo ci, out string ErrorMsg)
        {
            ErrorMsg = "";
            string folder = "/" + ReportingFolder(isRAS);
            try
            {
                bool inheritParent;
                // GetPolicies reads the folder's current list and SetPolicies replaces it whole,
                // so merging through AddRole keeps the policies already there.
                rs.SetPolicies(folder, AddRole(rs.GetPolicies(folder, out inheritParent), userName, "Browser"));
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Set Browser role - EXCEPTION: {0}", e.Message);
                // The error code prefix lets the caller tell which of the two role steps failed.
                ErrorMsg = Constants.ERRORCODE_SETVIEWERPERMS + ": " + e.Message;
                return false;
            }
            // Runs only after the Browser role was set; if this step fails, that role stays
            // granted.
            try
            {
                rs.SetSystemPolicies(AddRole(rs.GetSystemPolicies(), userName, "System User"));
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Set System User role - EXCEPTION: {0}", e.Message);
                ErrorMsg = Constants.ERRORCODE_SETSYSTEMPERMS + ": " + e.Message;
                return false;
            }
            return true;
        }

        private static Policy[] AddRole(Policy[] policies, string userName, string role)
        {
            // A null policy list is treated as empty, so the user becomes the only entry.
            List<Policy> result = new List<Policy>(policies ?? new Policy[0]);
            // Matched case-insensitively, as Windows account names are; only the first matching
            // policy gets the role.
            Policy policy = result.FirstOrDefault(p => string.Equals(p.GroupUserName, userName, StringComparison.OrdinalIgnoreCase));
            if (policy == null)
            {
                policy = new Policy { GroupUserName = userName, Roles = new Role[0] };
                result.Add(policy);
            }
            // The matched Policy object from the input array is changed in place, not copied.
            policy.Roles = policy.Roles ?? new Role[0];
            // Role names compare case-sensitively; an existing role is not added again, so reruns
            // don't duplicate it. Example: Roles [Browser] plus "System User" gives [Browser,
            // System User]; adding "Browser" again leaves it unchanged.
            if (!policy.Roles.Any(r => r.Name == role))
                policy.Roles = policy.Roles.Concat(new[] { new Role { Name = role } }).ToArray();
            return result.ToArray();
        }
    }
}
