/*
 * Describes a data source to create at a path: its name, connection string, overwrite and enabled
 * flags, how credentials are obtained, and an optional user name and password.
 */
namespace ReportingSSRS.WebServiceModels.Deploy
{
    public enum EnumRSCredentialRetrieval : int
    {
        /// <summary>
        /// PROMPT is 0, so a new definition defaults to prompting for credentials.
        /// </summary>
        PROMPT = 0,
        STORE = 1,
        INTEGRATED = 2,
        NONE = 3
    }

    public class RSDataSourceDefinition
    {
        public string DataSourceName { get; set; }
        public string DataSourcePath { get; set; }
        public bool Overwrite { get; set; }
        public string ConnectString { get; set; }
        public EnumRSCredentialRetrieval CredentialRetrieval { get; set; } // what to do with credentials
        public bool WindowsCredentials { get; set; } // what to do with credentials
        public bool ImpersonateUser { get; set; } // what to do with credentials
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool Enabled { get; set; }
    }
}
