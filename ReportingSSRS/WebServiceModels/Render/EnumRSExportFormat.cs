/*
 * Only XML is numbered explicitly, so CSV through IMAGE take 1 through 7.
 */
namespace ReportingSSRS.WebServiceModels.Render
{
    public enum EnumRSExportFormat : int
    {
        XML = 0,
        CSV,
        PDF,
        HTML,
        MHTML,
        EXCELOPENXML,
        WORDOPENXML,
        IMAGE
    }
}
