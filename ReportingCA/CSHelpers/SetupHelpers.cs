using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using ReportingSSRS;

namespace CSHelpers
{
    /// <summary>
    /// What the setup's custom actions ask of Windows, the registry and SQL Server.
    /// </summary>
    public partial class SetupHelpers
    {
        private const string SqlServerKey = @"SOFTWARE\Microsoft\Microsoft SQL Server";
        private const int NetSetupDomainName = 3;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetGetJoinInformation(string server, out IntPtr nameBuffer, out int joinStatus);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// The culture name of the setup's language id (a Windows language id such as 1033); a value
        /// that is no such id gives en-US. The Chinese ids give the names of the satellite folders.
        /// </summary>
        public string getLangCode(string langId)
        {
            int lcid;
            if (int.TryParse(langId, NumberStyles.None, CultureInfo.InvariantCulture, out lcid))
            {
                if (lcid == 2052)
                    return "zh-CHS";
                if (lcid == 1028)
                    return "zh-CHT";
                try
                {
                    return new CultureInfo(lcid).Name;
                }
                catch (CultureNotFoundException)
                {
                }
            }
            return "en-US";
        }

        public bool IsAdministrator()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Whether the Windows account, local or DOMAIN\name, exists.
        /// </summary>
        public bool ReportingUserExists(string userName)
        {
            try
            {
                new NTAccount(userName).Translate(typeof(SecurityIdentifier));
                return true;
            }
            catch (IdentityNotMappedException)
            {
                return false;
            }
        }

        /// <summary>
        /// Whether a SQL Server instance of that name is installed.
        /// </summary>
        public bool DBInstanceExists(string instanceName)
        {
            return FindInstanceId("SQL", instanceName) != null;
        }

        /// <summary>
        /// The install folder of the report server instance, ending in a backslash.
        /// </summary>
        public static string GetSQLPath(string instanceName)
        {
            string instanceId = FindInstanceId("RS", instanceName);
            if (instanceId == null)
                throw new InvalidOperationException("No report server instance named " + instanceName);
            using (RegistryKey setup = OpenSqlServerKey(instanceId + @"\Setup"))
            {
                string path = (string)setup.GetValue("SQLPath");
                return path.EndsWith("\\") ? path : path + "\\";
            }
        }

        /// <summary>
        /// The id (such as MSRS13.NAME) of an installed instance of the kind ("SQL" or "RS") named
        /// instanceName, or null.
        /// </summary>
        private static string FindInstanceId(string kind, string instanceName)
        {
            using (RegistryKey names = OpenSqlServerKey(@"Instance Names\" + kind))
            {
                string name = names == null ? null : names.GetValueNames().FirstOrDefault(n => string.Equals(n, instanceName, StringComparison.OrdinalIgnoreCase));
                return name == null ? null : (string)names.GetValue(name);
            }
        }

        private static RegistryKey OpenSqlServerKey(string subKey)
        {
            // SQL Server keeps its entries in the 64-bit view on a 64-bit Windows.
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                return hklm.OpenSubKey(SqlServerKey + @"\" + subKey);
        }

        /// <summary>
        /// The domain the computer is joined to; isOnDomain tells whether it is joined to one.
        /// </summary>
        public static string GetJoinedDomain(ref bool isOnDomain)
        {
            isOnDomain = false;
            try
            {
                IntPtr nameBuffer;
                int joinStatus;
                if (NetGetJoinInformation(null, out nameBuffer, out joinStatus) != 0)
                    return "";
                try
                {
                    isOnDomain = joinStatus == NetSetupDomainName;
                    return Marshal.PtrToStringUni(nameBuffer);
                }
                finally
                {
                    NetApiBufferFree(nameBuffer);
                }
            }
            catch (DllNotFoundException e)
            {
                Logging.LogEx(LogLevel.Warning, true, 0x27, 0, "Domain not known: {0}", e.Message);
                return "";
            }
        }

        /// <summary>
        /// The saved viewing user; throws when none is saved.
        /// </summary>
        public static string GetRASReportingViewingUser(string valueName)
        {
            string user = StaticLogic.ReadSetting(valueName);
            if (user == null)
                throw new InvalidOperationException("No " + valueName + " saved under " + Logging.RegistryKey);
            return user;
        }

        public static void SaveRASReportingViewingUserInRegistry(string userName)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Logging.RegistryKey))
                key.SetValue(Constants.REG_VIEWING_USER_KEY, userName);
        }

        public static bool isCurrentUserSysAdmin(string connectionString)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                using (SqlCommand command = new SqlCommand("SELECT IS_SRVROLEMEMBER('sysadmin')", connection))
                {
                    connection.Open();
                    return Convert.ToInt32(command.ExecuteScalar()) == 1;
                }
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "sysadmin check failed: {0}", e.Message);
                return false;
            }
        }

        public static bool databaseExists(string connectionString, string databaseName)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                using (SqlCommand command = new SqlCommand("SELECT COUNT(*) FROM sys.databases WHERE name = @name", connection))
                {
                    command.Parameters.AddWithValue("@name", databaseName);
                    connection.Open();
                    return Convert.ToInt32(command.ExecuteScalar()) > 0;
                }
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "database check failed: {0}", e.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs a script batch by batch, split at its GO lines.
        /// </summary>
        public bool executeScript(SqlConnection connection, string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length == 0)
                    continue;
                try
                {
                    using (SqlCommand command = new SqlCommand(batch, connection))
                        command.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Script batch failed: {0}", e.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The Windows login of the user, and its user in the reporting database with read and
        /// execute rights.
        /// </summary>
        public bool SetUserPermissions(string userName, SqlConnection connection)
        {
            return ExecuteForUser(connection, userName,
                "IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @user) EXEC('CREATE LOGIN ' + @name + ' FROM WINDOWS'); " +
                "USE [" + Constants.RAS_DATABASE_NAME + "]; " +
                "IF NOT EXISTS (SELECT 1 FROM sys.database_principals WHERE name = @user) EXEC('CREATE USER ' + @name + ' FOR LOGIN ' + @name); " +
                "EXEC sp_addrolemember N'db_datareader', @user; " +
                "EXEC('GRANT EXECUTE TO ' + @name);");
        }

        public bool DeleteUserDBLogins(string userName, SqlConnection connection)
        {
            return ExecuteForUser(connection, userName,
                "IF EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @user) EXEC('DROP LOGIN ' + @name);");
        }

        /// <summary>
        /// Runs sql with the user name as @user, and as @name quoted for the statements that EXEC
        /// builds, since a name cannot be a parameter of CREATE LOGIN and the like.
        /// </summary>
        private static bool ExecuteForUser(SqlConnection connection, string userName, string sql)
        {
            try
            {
                using (SqlCommand command = new SqlCommand("DECLARE @name nvarchar(258) = QUOTENAME(@user); " + sql, connection))
                {
                    command.Parameters.AddWithValue("@user", userName);
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception e)
            {
                Logging.LogEx(LogLevel.Error, true, 0x27, 0, "Login of {0}: {1}", userName, e.Message);
                return false;
            }
        }
    }
}
