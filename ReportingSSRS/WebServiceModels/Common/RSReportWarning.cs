/*
 * Carries one warning's code, severity, affected object name and type, and message, all as
 * strings.
 */
namespace ReportingSSRS.WebServiceModels.Common
{
    public class RSReportWarning
    {
        public string Code { get; set; }

        public string Severity { get; set; }

        public string ObjectName { get; set; }

        public string ObjectType { get; set; }

        public string Message { get; set; }
    }
}
