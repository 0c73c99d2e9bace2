/*
 * Calls the ReportingCA custom actions directly with sessions built by NewSession, then checks the
 * properties they set. Some tests first put registry values in place through RegistryValue.
 * Parallel runs are turned off for the whole assembly, because both test classes change the same
 * keys under HKEY_LOCAL_MACHINE and the server tests bind a fixed port. Writing there needs an
 * elevated process.
 */
using System.Collections.Generic;
using System.IO;
using CSHelpers;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Reporting.Tests
{
    public class ReportingCATests
    {
        /// <summary>
        /// Shared with ReportServerTests, which clears ViewingUser here before uninstalling.
        /// </summary>
        internal const string SettingsKey = @"Software\Parallels\Setup\RASREPORTING";
        private const string SqlInstancesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        /// <summary>
        /// Takes alternating names and values: NewSession("A", "1", "B", "2") sets A=1 and B=2. A
        /// repeated name keeps its last value, and an odd count throws at nameValues[i + 1].
        /// </summary>
        internal static Session NewSession(params string[] nameValues)
        {
            Dictionary<string, string> properties = new Dictionary<string, string>();
            for (int i = 0; i < nameValues.Length; i += 2)
                properties[nameValues[i]] = nameValues[i + 1];
            return new Session(properties);
        }

        [Fact]
        public void IsAdminSucceedsWhenElevated()
        {
            Session session = NewSession();
            Assert.Equal(ActionResult.Success, ReportingCA.ReportingCA.IsAdmin(session));
            Assert.Equal("1", session["IS_ADMIN"]);
        }

        [Fact]
        public void IsUserCreatedRejectsAnEmptyName()
        {
            Session session = NewSession("VIEWINGUSER", "");
            // An empty name still returns Success. The rejection is carried only by IS_USERCREATED
            // = "0" and the ErrorMsg text.
            Assert.Equal(ActionResult.Success, ReportingCA.ReportingCA.IsUserCreated(session));
            Assert.Equal("0", session["IS_USERCREATED"]);
            Assert.Equal("Please enter the name of the report viewing user.", session["ErrorMsg"]);
        }

        [Fact]
        public void IsDBInstanceCreatedLooksForAnInstalledInstance()
        {
            // The value name is upper case while the session asks for "TestInstance", so the match
            // ignores case.
            using (new RegistryValue(SqlInstancesKey, "TESTINSTANCE", "MSSQL15.TESTINSTANCE"))
            {
                Session session = NewSession("DBINSTANCE", "TestInstance");
                ReportingCA.ReportingCA.IsDBInstanceCreated(session);
                Assert.Equal("1", session["IS_DBINSTANCE_CREATED"]);

                session = NewSession("DBINSTANCE", "OTHER");
                // A missing instance also returns Success, sets the flag to "0" and quotes the
                // name in ErrorMsg.
                Assert.Equal(ActionResult.Success, ReportingCA.ReportingCA.IsDBInstanceCreated(session));
                Assert.Equal("0", session["IS_DBINSTANCE_CREATED"]);
                Assert.Contains("'OTHER'", session["ErrorMsg"]);
            }
        }

        [Fact]
        public void GetPropDefaultValuesReadsTheSavedSettingsElseTheDefaults()
        {
            // Saved settings win over a value already typed into the property, "typed" here.
            using (new RegistryValue(SettingsKey, "ViewingUser", "viewer"))
            using (new RegistryValue(SettingsKey, "DBInstance", "SQLX"))
            {
                Session session = NewSession("VIEWINGUSER", "typed");
                ReportingCA.ReportingCA.GetPropDefaultValues(session);
                Assert.Equal("viewer", session["VIEWINGUSER"]);
                Assert.Equal("SQLX", session["DBINSTANCE"]);
            }
            // With both values removed, the built-in defaults rasreportingview and RASREPORTING
            // apply.
            using (new RegistryValue(SettingsKey, "ViewingUser", null))
            using (new RegistryValue(SettingsKey, "DBInstance", null))
            {
                Session session = NewSession();
                ReportingCA.ReportingCA.GetPropDefaultValues(session);
                Assert.Equal("rasreportingview", session["VIEWINGUSER"]);
                Assert.Equal("RASREPORTING", session["DBINSTANCE"]);
            }
        }

        [Fact]
        public void MoveInstallDirMovesTheFilesAndRemovesTheOldFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string oldDir = Path.Combine(root, "Old");
            string newDir = Path.Combine(root, "New");
            Directory.CreateDirectory(oldDir);
            Directory.CreateDirectory(newDir);
            File.WriteAllText(Path.Combine(oldDir, "a.txt"), "a");
            try
            {
                // CustomActionData is "old,new". When both are the same, the action succeeds and
                // leaves the folder in place.
                Assert.Equal(ActionResult.Success, ReportingCA.ReportingCA.MoveInstallDir(NewSession("CustomActionData", newDir + "," + newDir)));
                Assert.True(Directory.Exists(newDir));

                // The files are moved into the new folder, and the old folder is deleted.
                Assert.Equal(ActionResult.Success, ReportingCA.ReportingCA.MoveInstallDir(NewSession("CustomActionData", oldDir + "," + newDir)));
                Assert.Equal("a", File.ReadAllText(Path.Combine(newDir, "a.txt")));
                Assert.False(Directory.Exists(oldDir));

                // An empty old path gives Failure.
                Assert.Equal(ActionResult.Failure, ReportingCA.ReportingCA.MoveInstallDir(NewSession("CustomActionData", "," + newDir)));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void SetReportingServicesFailsOnTooFewFields()
        {
            // Four fields are too few for this action, which returns Failure rather than throwing.
            Assert.Equal(ActionResult.Failure, ReportingCA.ReportingCA.SetReportingServices(NewSession("CustomActionData", "sources,setup,RAS,1033")));
        }

        [Fact]
        public void GetLangCodeMapsWindowsLanguageIdsElseEnglish()
        {
            SetupHelpers helpers = new SetupHelpers();
            // Takes a decimal Windows language id, e.g. 1031 to de-DE or 2052 to zh-CHS. An empty
            // or non-numeric input falls back to en-US.
            Assert.Equal("de-DE", helpers.getLangCode("1031"));
            Assert.Equal("zh-CHS", helpers.getLangCode("2052"));
            Assert.Equal("en-US", helpers.getLangCode(""));
            Assert.Equal("en-US", helpers.getLangCode("English"));
        }
    }
}
