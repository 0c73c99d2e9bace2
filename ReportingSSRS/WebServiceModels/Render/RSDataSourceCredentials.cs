/*
 * Pairs a data source name with the user name and password for it.
 */
namespace ReportingSSRS.WebServiceModels.Render
{
    public class RSDataSourceCredentials
    {
        public string DataSourceName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
