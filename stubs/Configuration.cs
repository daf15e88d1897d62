/*
 * Stand-in for the platform's configuration store, a host that is not on these machines. Its data
 * lives in one XML file whose path is in the environment variable ADMIN_STORE:
 *   <store>
 *     <resource name="...">  global resources, each with <property name="..." value="..."/>
 *     <site name="..."> <resource name="...">...</resource> </site>
 *   </store>
 * Every deletion reads the file afresh and writes it back at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace CommerceServer.Core.Configuration
{
    /// <summary>
    /// Every read or deletion loads the ADMIN_STORE file again, while Fields keeps what Initialize
    /// found. GlobalConfig.Initialize ignores its name, and GlobalConfig2.Initialize fills Fields
    /// with the global resources. A resource becomes a Field whose Value is a Recordset of its
    /// properties, and Sites gives each site's name as both Name and Value. Deleting something that
    /// is absent throws ArgumentException before the file is saved.
    /// </summary>
    public interface IGlobalConfig
    {
        void Initialize(string name);
        void DeleteServiceConfig(string name);
        void DeleteSiteConfig(string name);
    }

    public interface IGlobalConfig2
    {
        void Initialize(string name);
        ADODB.Recordset Sites();
        ADODB.Recordset GetGlobalResources();
        ADODB.Fields Fields { get; }
    }

    public interface ISiteConfigReadOnly
    {
        void Initialize(string siteName);
        ADODB.Fields Fields { get; }
    }

    public interface ISiteConfig : ISiteConfigReadOnly
    {
        object MakeArrayFromString(string list);
        void DeleteComponentConfig(string name);
    }

    public class GlobalConfig : IGlobalConfig
    {
        public void Initialize(string name)
        {
            AdminStore.Load();
        }

        public void DeleteServiceConfig(string name)
        {
            AdminStore.Remove(store => AdminStore.Named(store, "resource", name), "Global resource " + name);
        }

        public void DeleteSiteConfig(string name)
        {
            AdminStore.Remove(store => AdminStore.Named(store, "site", name), "Site " + name);
        }
    }

    public class GlobalConfig2 : IGlobalConfig2
    {
        public ADODB.Fields Fields { get; private set; }

        public void Initialize(string name)
        {
            Fields = GetGlobalResources().Fields;
        }

        public ADODB.Recordset Sites()
        {
            XElement store = AdminStore.Load();
            return new ADODB.Recordset(new ADODB.Fields(store.Elements("site").Select(s => new ADODB.Field((string)s.Attribute("name"), (string)s.Attribute("name")))));
        }

        public ADODB.Recordset GetGlobalResources()
        {
            return new ADODB.Recordset(AdminStore.Resources(AdminStore.Load()));
        }
    }

    public class SiteConfigReadOnly : ISiteConfigReadOnly
    {
        protected string siteName;

        public ADODB.Fields Fields { get; private set; }

        public void Initialize(string siteName)
        {
            XElement site = AdminStore.Named(AdminStore.Load(), "site", siteName);
            if (site == null)
                throw new ArgumentException("Site " + siteName + " does not exist in the configuration store.");
            this.siteName = siteName;
            Fields = AdminStore.Resources(site);
        }
    }

    public class SiteConfig : SiteConfigReadOnly, ISiteConfig
    {
        public object MakeArrayFromString(string list)
        {
            return list.Split(';');
        }

        public void DeleteComponentConfig(string name)
        {
            AdminStore.Remove(store => AdminStore.Named(AdminStore.Named(store, "site", siteName), "resource", name), "Resource " + name);
        }
    }

    static class AdminStore
    {
        static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("ADMIN_STORE");
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    throw new InvalidOperationException("No configuration store: set ADMIN_STORE to the path of the store file (now \"" + path + "\").");
                return path;
            }
        }

        public static XElement Load()
        {
            return XDocument.Load(FilePath).Root;
        }

        public static XElement Named(XElement parent, string kind, string name)
        {
            return parent == null ? null : parent.Elements(kind).FirstOrDefault(e => (string)e.Attribute("name") == name);
        }

        public static ADODB.Fields Resources(XElement parent)
        {
            return new ADODB.Fields(parent.Elements("resource").Select(r => new ADODB.Field((string)r.Attribute("name"),
                new ADODB.Recordset(new ADODB.Fields(r.Elements("property").Select(p => new ADODB.Field((string)p.Attribute("name"), (string)p.Attribute("value"))))))));
        }

        public static void Remove(Func<XElement, XElement> find, string what)
        {
            string path = FilePath;
            XDocument document = XDocument.Load(path);
            XElement element = find(document.Root);
            if (element == null)
                throw new ArgumentException(what + " does not exist in the configuration store.");
            element.Remove();
            document.Save(path);
        }
    }
}
