// Stand-in for the SSRS report server (a renderer, not rebuilt here): a plain SOAP endpoint on
// http://localhost:8085/ that answers, for any /ReportServer_<instance>/ReportService2010.asmx, the
// ReportService2010 operations that the setup sends, over an in-memory catalog of folders, data
// sources and reports. Missing and already existing items give the report server's error codes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace ReportServer
{
    public class CatalogEntry
    {
        public string Path;
        public string TypeName;
        public byte[] Definition;
        public string ConnectString;
        public string DataSourceReference;
        /// <summary>The item's own policies (user, roles), or null while it inherits its parent's.</summary>
        public List<KeyValuePair<string, string[]>> Policies;
    }

    public class ReportServerStandIn : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Rs = "http://schemas.microsoft.com/sqlserver/reporting/2010/03/01/ReportServer";
        private static readonly XNamespace RsError = "http://www.microsoft.com/sql/reportingservices";
        private static readonly Regex Endpoint = new Regex(@"^/ReportServer_[^/]+/ReportService2010\.asmx$", RegexOptions.IgnoreCase);

        /// <summary>
        /// No authentication scheme is set on the listener, so every request is served anonymously.
        /// The report server, by contrast, requires Windows authentication by default and checks
        /// the caller's role assignments.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();

        public ReportServerStandIn()
        {
            Items["/"] = new CatalogEntry
            {
                Path = "/",
                TypeName = "Folder",
                Policies = new List<KeyValuePair<string, string[]>> { Policy(@"BUILTIN\Administrators", "Content Manager") }
            };
        }

        public Dictionary<string, CatalogEntry> Items { get; } = new Dictionary<string, CatalogEntry>(StringComparer.OrdinalIgnoreCase);

        public List<KeyValuePair<string, string[]>> SystemPolicies { get; private set; } = new List<KeyValuePair<string, string[]>> { Policy(@"BUILTIN\Administrators", "System Administrator") };

        public static void Main(string[] args)
        {
            new ReportServerStandIn().Start(args.Length > 0 ? args[0] : "http://localhost:8085/");
            Console.WriteLine("Report server stand-in listening; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private static KeyValuePair<string, string[]> Policy(string user, params string[] roles)
        {
            return new KeyValuePair<string, string[]>(user, roles);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return; // stopped
            }
            XElement response;
            int status = 200;
            try
            {
                // Any instance name after ReportServer_ is accepted. An unknown path gets a SOAP
                // fault with status 500, whereas a report server answers only at its own virtual
                // directory and gives 404 for other paths.
                if (!Endpoint.IsMatch(context.Request.Url.AbsolutePath))
                    throw new Fault("rsNotFound", "No such endpoint: " + context.Request.Url.AbsolutePath);
                XElement request = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                lock (Items)
                    response = new XElement(Rs + (request.Name.LocalName + "Response"), Serve(request));
            }
            catch (Exception e)
            {
                // A request that this stand-in can't read is a fault too, not the end of the server.
                string code = e is Fault ? ((Fault)e).Code : "rsInternalError";
                status = 500;
                response = new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Client"),
                    new XElement("faultstring", e.Message),
                    new XElement("detail", new XElement(RsError + "ErrorCode", code), new XElement(RsError + "Message", e.Message)));
                Console.WriteLine("  fault {0}: {1}", code, e.Message);
            }
            byte[] body = Encoding.UTF8.GetBytes(new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", response))).ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Carries out one operation and gives the children of its response element.
        /// </summary>
        private object[] Serve(XElement request)
        {
            Func<string, string> arg = name => (string)request.Element(Rs + name);
            string operation = request.Name.LocalName;
            Console.WriteLine("{0} {1}", operation, string.Join(" ", request.Elements().Where(e => !e.HasElements && e.Name.LocalName != "Definition").Select(e => e.Value)));
            switch (operation)
            {
                case "ListChildren":
                    string folder = Find(arg("ItemPath")).Path;
                    bool recursive = (bool)request.Element(Rs + "Recursive");
                    return new object[] { new XElement(Rs + "CatalogItems", Items.Values
                        .Where(i => i.Path != "/" && (recursive ? IsUnder(ParentOf(i.Path), folder) : string.Equals(ParentOf(i.Path), folder, StringComparison.OrdinalIgnoreCase)))
                        .Select(ItemInfo).Select(i => new XElement(Rs + "CatalogItem", i.Elements()))) };
                case "CreateFolder":
                    return Create(arg("Folder"), arg("Parent"), "Folder", false, e => { });
                case "CreateDataSource":
                    return Create(arg("DataSource"), arg("Parent"), "DataSource", (bool)request.Element(Rs + "Overwrite"),
                        e => e.ConnectString = (string)request.Element(Rs + "Definition").Element(Rs + "ConnectString"));
                case "CreateCatalogItem":
                    return Create(arg("Name"), arg("Parent"), arg("ItemType"), (bool)request.Element(Rs + "Overwrite"),
                        e => e.Definition = Convert.FromBase64String(arg("Definition")));
                case "DeleteItem":
                    string path = Find(arg("ItemPath")).Path;
                    foreach (string under in Items.Keys.Where(p => IsUnder(p, path)).ToList())
                        Items.Remove(under);
                    return new object[0];
                case "SetItemDataSources":
                    // Only the first Reference is kept and the data source names are ignored,
                    // while the report server sets each named data source of the item separately.
                    Find(arg("ItemPath")).DataSourceReference = (string)request.Descendants(Rs + "Reference").FirstOrDefault();
                    return new object[0];
                case "GetPolicies":
                    CatalogEntry item = Find(arg("ItemPath"));
                    CatalogEntry owner = item;
                    while (owner.Policies == null)
                        owner = Items[ParentOf(owner.Path)];
                    return new object[] { PoliciesElement(owner.Policies), new XElement(Rs + "InheritParent", item.Policies == null) };
                case "SetPolicies":
                    Find(arg("ItemPath")).Policies = ReadPolicies(request);
                    return new object[0];
                case "GetSystemPolicies":
                    return new object[] { PoliciesElement(SystemPolicies) };
                case "SetSystemPolicies":
                    SystemPolicies = ReadPolicies(request);
                    return new object[0];
                default:
                    throw new Fault("rsOperationNotSupported", "The operation " + operation + " is not supported.");
            }
        }

        private CatalogEntry Find(string path)
        {
            CatalogEntry item;
            if (path == null || !Items.TryGetValue(path, out item))
                throw new Fault("rsItemNotFound", "The item '" + path + "' cannot be found.");
            return item;
        }

        private object[] Create(string name, string parent, string typeName, bool overwrite, Action<CatalogEntry> fill)
        {
            if (Find(parent).TypeName != "Folder")
                throw new Fault("rsItemNotFound", "The item '" + parent + "' is not a folder.");
            string path = (parent == "/" ? "" : parent) + "/" + name;
            CatalogEntry existing;
            if (Items.TryGetValue(path, out existing) && (!overwrite || existing.TypeName != typeName))
                throw new Fault("rsItemAlreadyExists", "The item '" + path + "' already exists.");
            CatalogEntry item = existing ?? new CatalogEntry { Path = path, TypeName = typeName };
            fill(item);
            Items[path] = item;
            return new object[] { ItemInfo(item) };
        }

        private static XElement ItemInfo(CatalogEntry item)
        {
            return new XElement(Rs + "ItemInfo",
                new XElement(Rs + "Name", item.Path.Substring(item.Path.LastIndexOf('/') + 1)),
                new XElement(Rs + "Path", item.Path),
                new XElement(Rs + "TypeName", item.TypeName));
        }

        private static string ParentOf(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash == 0 ? "/" : path.Substring(0, slash);
        }

        private static bool IsUnder(string path, string folder)
        {
            return string.Equals(path, folder, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(folder == "/" ? "/" : folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        private static XElement PoliciesElement(IEnumerable<KeyValuePair<string, string[]>> policies)
        {
            return new XElement(Rs + "Policies", policies.Select(p => new XElement(Rs + "Policy",
                new XElement(Rs + "GroupUserName", p.Key),
                new XElement(Rs + "Roles", p.Value.Select(r => new XElement(Rs + "Role", new XElement(Rs + "Name", r)))))));
        }

        private static List<KeyValuePair<string, string[]>> ReadPolicies(XElement request)
        {
            return request.Descendants(Rs + "Policy").Select(p => Policy((string)p.Element(Rs + "GroupUserName"),
                p.Descendants(Rs + "Role").Select(r => (string)r.Element(Rs + "Name")).ToArray())).ToList();
        }

        private class Fault : Exception
        {
            public Fault(string code, string message) : base(message)
            {
                Code = code;
            }

            public string Code { get; private set; }
        }
    }
}
