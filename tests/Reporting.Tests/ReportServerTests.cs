/*
 * Drives SetupHelpers and the uninstall action against a report server object that listens on port
 * 8085 and holds its catalog in memory. The test asserts on that catalog through Items and
 * SystemPolicies. xUnit builds a new instance for each test, so every test gets a fresh server and
 * temp directory. The constructor starts both and Dispose removes both. The German culture is
 * passed to every helper, so folder and report names come out in German.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using CSHelpers;
using Microsoft.Deployment.WindowsInstaller;
using ReportingCA.ReportService;
using ReportServer;
using Xunit;

namespace Reporting.Tests
{
    /// <summary>
    /// The report server half of install and uninstall, against the report server stand-in.
    /// </summary>
    public sealed class ReportServerTests : IDisposable
    {
        private const string Instance = "TESTRS";
        private const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        private readonly ReportServerStandIn server = new ReportServerStandIn();
        private readonly ReportingService2010 rs = new ReportingService2010 { Url = "http://localhost:8085/ReportServer_" + Instance + "/ReportService2010.asmx" };
        private readonly CultureInfo german = new CultureInfo("de");
        private readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// SetupHelpers reports failures through this out string. Passing it as the Assert.True
        /// message makes a failing step show the server's text.
        /// </summary>
        private string error;

        public ReportServerTests()
        {
            server.Start("http://localhost:8085/");
            Directory.CreateDirectory(temp);
        }

        public void Dispose()
        {
            rs.Dispose();
            server.Dispose();
            Directory.Delete(temp, true);
        }

        private void CreateFolders()
        {
            // Only one creation can succeed per server: a second call fails with "already exists".
            Assert.True(SetupHelpers.CreateSSRSFolderStructure(rs, true, german, out error), error);
        }

        [Fact]
        public void SetupDeploysFoldersDataSourceReportsAndPermissions()
        {
            // Seeds a folder tree to show that DeleteSSRSFolders removes it with its subfolders,
            // leaving only the root "/".
            rs.CreateFolder("RASReporting", "/", null);
            rs.CreateFolder("Old", "/RASReporting", null);
            Assert.True(SetupHelpers.DeleteSSRSFolders(rs, true));
            Assert.Equal(new[] { "/" }, server.Items.Keys);

            CreateFolders();
            // The five report folders come back in this order with German names, and a separate
            // /RASReportingDS folder is made at the root for the data source.
            Assert.Equal(new[] { "Serverberichte", "Benutzerberichte", "Gruppenberichte", "Geräte- und Clientberichte", "Anwendungsberichte" },
                rs.ListChildren("/RASReporting", false).Select(i => i.Name));
            Assert.Equal("Folder", server.Items["/RASReportingDS"].TypeName);

            Assert.True(SetupHelpers.CreateDataSource(rs, german, Instance, out error), error);
            // The connection string is built from "localhost\" plus the instance name, with
            // RASReporting as the catalog.
            Assert.Contains(@"Data Source=localhost\TESTRS;Initial Catalog=RASReporting", server.Items["/RASReportingDS/dsReporting"].ConnectString);

            // Only two report files exist. The deploy still succeeds but reports allDeployed as
            // false. Each file lands in its localized folder under its localized name, e.g.
            // ServerHealth.rdl becomes /RASReporting/Serverberichte/Serverzustand.
            File.WriteAllText(Path.Combine(temp, "ServerHealth.rdl"), "<Report>health</Report>");
            File.WriteAllText(Path.Combine(temp, "ApplicationsUsage.rdl"), "<Report>apps</Report>");
            bool allDeployed;
            Assert.True(SetupHelpers.DeploySSRSReports(rs, temp, true, german, out error, out allDeployed), error);
            Assert.False(allDeployed);
            CatalogEntry report = server.Items["/RASReporting/Serverberichte/Serverzustand"];
            Assert.Equal("<Report>health</Report>", System.Text.Encoding.UTF8.GetString(report.Definition));
            Assert.Equal("/RASReportingDS/dsReporting", report.DataSourceReference);
            Assert.Equal("/RASReportingDS/dsReporting", server.Items["/RASReporting/Anwendungsberichte/Anwendungsnutzung"].DataSourceReference);
            // Exactly the two files on disk became reports.
            Assert.Equal(2, server.Items.Values.Count(i => i.TypeName == "Report"));

            // The viewer gets Browser on /RASReporting, and BUILTIN\Administrators gets Content
            // Manager. At system level the viewer gets System User and the administrators get
            // System Administrator.
            Assert.True(SetupHelpers.SetSSRSPermissions(rs, @"VM\viewer", true, german, out error), error);
            Assert.Equal(new[] { @"BUILTIN\Administrators:Content Manager", @"VM\viewer:Browser" },
                server.Items["/RASReporting"].Policies.Select(p => p.Key + ":" + string.Join(",", p.Value)));
            Assert.Equal(new[] { @"BUILTIN\Administrators:System Administrator", @"VM\viewer:System User" },
                server.SystemPolicies.Select(p => p.Key + ":" + string.Join(",", p.Value)));
        }

        [Fact]
        public void ReportServerErrorsFailTheirStep()
        {
            bool allDeployed;
            File.WriteAllText(Path.Combine(temp, "ServerHealth.rdl"), "<Report/>");
            // No folders exist yet, so the server's "cannot be found" error for the target path
            // fails the deploy.
            Assert.False(SetupHelpers.DeploySSRSReports(rs, temp, true, german, out error, out allDeployed));
            Assert.Contains("cannot be found", error);

            Assert.False(SetupHelpers.SetSSRSPermissions(rs, "viewer", true, german, out error));
            // The error text starts with the name of the step that failed.
            Assert.StartsWith("setViewerPerms", error);

            CreateFolders();
            Assert.False(SetupHelpers.CreateSSRSFolderStructure(rs, true, german, out error));
            Assert.Contains("already exists", error);
        }

        [Fact]
        public void UnInstallActionRemovesTheReportsKeepsTheUserAndDeletesTheAssemblies()
        {
            CreateFolders();
            // The culture folders as SetReportingServices copies the satellites into them.
            string bin = Path.Combine(temp, "ReportServer", "bin");
            // The main assembly sits in bin, and a satellite assembly sits in each of ten culture
            // subfolders. All eleven must be gone after uninstall.
            string[] files = new[] { "", "de", "fr", "it", "es", "ja", "ru", "pt", "ko", "zh-chs", "zh-cht" }
                .Select(c => c.Length == 0 ? Path.Combine(bin, "ReportingSSRS.dll") : Path.Combine(bin, c, "ReportingSSRS.resources.dll")).ToArray();
            foreach (string file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "");
            }
            // Instance Names\RS maps TESTRS to MSRS13.TESTRS. That instance's Setup\SQLPath points
            // at temp with a trailing separator, which leads the action to the files made under
            // temp\ReportServer\bin.
            using (new RegistryValue(SqlServerKey + @"\Instance Names\RS", Instance, "MSRS13." + Instance))
            using (new RegistryValue(SqlServerKey + @"\MSRS13." + Instance + @"\Setup", "SQLPath", temp + Path.DirectorySeparatorChar))
            using (new RegistryValue(ReportingCATests.SettingsKey, "ViewingUser", null))
            {
                // The fifth field is the report server instance, and the sixth is the viewing
                // user. 1031 is a Windows language id, which getLangCode maps to de-DE.
                Session session = ReportingCATests.NewSession("CustomActionData", "false,0,RAS,1031," + Instance + ",viewer");
                Assert.Equal(ActionResult.Success, ReportingCA.ReportingCA.UnInstallAction(session));

                // Every folder and the data source are deleted, back to the bare root.
                Assert.Equal(new[] { "/" }, server.Items.Keys);
                // No step of the uninstall raised a warning.
                Assert.DoesNotContain(session.Messages, m => m.Key == InstallMessage.Warning);
                Assert.DoesNotContain(files, File.Exists);
                // A session with no properties shows that the saved "viewer" is read back instead
                // of the default rasreportingview.
                session = ReportingCATests.NewSession();
                ReportingCA.ReportingCA.GetPropDefaultValues(session);
                Assert.Equal("viewer", session["VIEWINGUSER"]);
            }
        }
    }
}
