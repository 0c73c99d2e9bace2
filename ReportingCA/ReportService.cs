/*
 * Client proxy for the report server's ReportService2010 SOAP endpoint, plus the data types its
 * messages carry. Each method hands its arguments to SoapHttpClientProtocol.Invoke. Invoke
 * serializes them as document/literal wrapped elements in the report server namespace, posts them
 * to Url, and deserializes the reply, so Url must be set to the endpoint before any call. The
 * classes below the proxy become the XML of those messages, so their class and field names are
 * element names the server must recognize.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ReportingCA.ReportService
{
    /// <summary>
    /// Client of the report server's ReportService2010.asmx SOAP endpoint, with the operations
    /// that the setup calls.
    /// </summary>
    [WebServiceBinding(Name = "ReportingService2010Soap", Namespace = XmlNamespace)]
    public class ReportingService2010 : SoapHttpClientProtocol
    {
        /// <summary>
        /// Used both as the prefix of each SOAPAction and as the namespace of the request, response
        /// and data type elements, so every use must agree with the server's WSDL.
        /// </summary>
        public const string XmlNamespace = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";

        /// <summary>
        /// Invoke finds the method by the name it is given, so that string must equal the C# method
        /// name. The parameter names become the request's child element names, so renaming a
        /// parameter changes what is sent.
        /// </summary>
        [SoapDocumentMethod(XmlNamespace + "/ListChildren", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("CatalogItems")]
        public CatalogItem[] ListChildren(string ItemPath, bool Recursive)
        {
            // Invoke returns the return value first in its result array, followed by any out
            // parameters.
            return (CatalogItem[])Invoke("ListChildren", new object[] { ItemPath, Recursive })[0];
        }

        [SoapDocumentMethod(XmlNamespace + "/CreateFolder", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("ItemInfo")]
        public CatalogItem CreateFolder(string Folder, string Parent, Property[] Properties)
        {
            return (CatalogItem)Invoke("CreateFolder", new object[] { Folder, Parent, Properties })[0];
        }

        [SoapDocumentMethod(XmlNamespace + "/DeleteItem", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void DeleteItem(string ItemPath)
        {
            // A void operation, so the result array is ignored. A fault from the server arrives
            // here as a SoapException.
            Invoke("DeleteItem", new object[] { ItemPath });
        }

        [SoapDocumentMethod(XmlNamespace + "/CreateDataSource", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("ItemInfo")]
        public CatalogItem CreateDataSource(string DataSource, string Parent, bool Overwrite, DataSourceDefinition Definition, Property[] Properties)
        {
            // With Overwrite false, an existing data source of the same name makes the call fault;
            // with true, it is replaced.
            return (CatalogItem)Invoke("CreateDataSource", new object[] { DataSource, Parent, Overwrite, Definition, Properties })[0];
        }

        [SoapDocumentMethod(XmlNamespace + "/CreateCatalogItem", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("ItemInfo")]
        public CatalogItem CreateCatalogItem(string ItemType, string Name, string Parent, bool Overwrite, byte[] Definition, Property[] Properties)
        {
            // Definition is the item's raw content, such as report XML as bytes; the serializer
            // sends it as base64 text.
            return (CatalogItem)Invoke("CreateCatalogItem", new object[] { ItemType, Name, Parent, Overwrite, Definition, Properties })[0];
        }

        [SoapDocumentMethod(XmlNamespace + "/SetItemDataSources", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SetItemDataSources(string ItemPath, DataSource[] DataSources)
        {
            Invoke("SetItemDataSources", new object[] { ItemPath, DataSources });
        }

        [SoapDocumentMethod(XmlNamespace + "/GetPolicies", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("Policies")]
        public Policy[] GetPolicies(string ItemPath, out bool InheritParent)
        {
            // results[0] holds the return value (the policies) and results[1] the InheritParent
            // out parameter, following Invoke's order of return value, then out parameters.
            object[] results = Invoke("GetPolicies", new object[] { ItemPath });
            InheritParent = (bool)results[1];
            return (Policy[])results[0];
        }

        [SoapDocumentMethod(XmlNamespace + "/SetPolicies", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SetPolicies(string ItemPath, Policy[] Policies)
        {
            Invoke("SetPolicies", new object[] { ItemPath, Policies });
        }

        [SoapDocumentMethod(XmlNamespace + "/GetSystemPolicies", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("Policies")]
        public Policy[] GetSystemPolicies()
        {
            return (Policy[])Invoke("GetSystemPolicies", new object[0])[0];
        }

        [SoapDocumentMethod(XmlNamespace + "/SetSystemPolicies", RequestNamespace = XmlNamespace, ResponseNamespace = XmlNamespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SetSystemPolicies(Policy[] Policies)
        {
            // Replaces the system-level policies as a whole. A caller that wants to keep the
            // existing entries reads them with GetSystemPolicies first and sends them back along
            // with its own.
            Invoke("SetSystemPolicies", new object[] { Policies });
        }
    }

    /// <summary>
    /// The XmlType namespace puts these fields' elements in the report server namespace, and each
    /// public field becomes a child element of the same name.
    /// </summary>
    [XmlType(Namespace = ReportingService2010.XmlNamespace)]
    public class CatalogItem
    {
        public string Name;
        public string Path;
        public string TypeName;
    }

    [XmlType(Namespace = ReportingService2010.XmlNamespace)]
    public class Property
    {
        public string Name;
        public string Value;
    }

    /// <summary>
    /// Serialized by member name, so the names must match the server's enumeration values; the
    /// numeric values are never sent.
    /// </summary>
    public enum CredentialRetrievalEnum
    {
        Prompt,
        Store,
        Integrated,
        None
    }

    [XmlType(Namespace = ReportingService2010.XmlNamespace)]
    public class DataSourceDefinition
    {
        public string Extension;
        public string ConnectString;
        /// <summary>
        /// With Integrated, the report server connects using the Windows credentials of the user
        /// running the report.
        /// </summary>
        public CredentialRetrievalEnum CredentialRetrieval;
        public bool Enabled;
    }

    [XmlType(Namespace = ReportingService2010.XmlNamespace)]
    public class DataSourceReference
    {
        /// <summary>
        /// The catalog path of the shared data source, such as /Folder/Name.
        /// </summary>
        public string Reference;
    }

    /// <summary>
    /// A data source of a report, here always a reference to a shared data source.
    /// </summary>
    [XmlType(Namespace = ReportingService2010.XmlNamespace)]
    public class DataSource
    {
        /// <summary>
        /// Must be the data source name as it appears in the report's definition.
        /// </summary>
        public string Name;
        public DataSourceReference DataSourceReference;
    }

    [XmlType(Namespace = ReportingService2010.XmlNamespace)]
    public class Policy
    {
        /// <summary>
        /// A Windows user or group, local or DOMAIN\name, that is given the listed roles on the
        /// item.
        /// </summary>
        public string GroupUserName;
        public Role[] Roles;
    }

    [XmlType(Namespace = ReportingService2010.XmlNamespace)]
    public class Role
    {
        public string Name;
        public string Description;
    }
}
