using System;

namespace ReportingSSRS.WebServiceModels.Deploy
{
    /// <summary>
    /// Helper object to represent properties of report metadata
    /// </summary>
    [Serializable]
    public class RSProperty
    {
        /// <summary>
        /// A name and value pair for report metadata, marked Serializable so it can be persisted.
        /// </summary>
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
