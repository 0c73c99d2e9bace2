/*
 * Describes one report server catalog item: its ID, name, path, kind, size, description, hidden
 * flag and creation time.
 */
using System;

namespace ReportingSSRS.WebServiceModels.Deploy
{
    public enum EnumRSCatalogType : int
    {
        /// <summary>
        /// Unknown is 0, so it is the kind an item has when CatalogType is never set.
        /// </summary>
        Unknown = 0,
        Folder = 1,
        Report = 2,
        Resource = 3,
        LinkedReport = 4,
        DataSource = 5
    }

    public class RSCatalogItem
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public EnumRSCatalogType CatalogType { get; set; }

        public int Size { get; set; }

        public string Description { get; set; }

        public bool Hidden { get; set; }

        public DateTime CreationDate { get; set; }
    }
}
