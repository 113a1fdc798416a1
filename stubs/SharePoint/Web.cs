// Stand-in for SharePoint: replaces the webs, the site collection and the Site Assets library of
// Microsoft.SharePoint.Client (CSOM), kept in folders of this machine (see ClientContext.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Web : ClientObject
    {
        internal Web(ClientContext context)
        {
            Context = context;
            UserCustomActions = new UserCustomActionCollection(context, Path.Combine(context.WebFolder, ".web.json"));
            Lists = new ListCollection { Context = context };
        }

        public string Url => Context.SiteUrl + Context.WebPath;
        /// <summary>
        /// Title is the name of the web's folder in this stub, and Url and Title can both be read
        /// without loading; in CSOM, Title is the web's own title, and both properties throw
        /// PropertyOrFieldNotInitializedException until loaded.
        /// </summary>
        public string Title => Path.GetFileName(Context.WebFolder);
        public UserCustomActionCollection UserCustomActions { get; }
        public ListCollection Lists { get; }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl) => new Folder(Context, serverRelativeUrl);

        public File GetFileByServerRelativeUrl(string serverRelativeUrl) => new File(Context, serverRelativeUrl);

        internal override void Refresh() => UserCustomActions.Refresh();
    }

    public class Site : ClientObject
    {
        internal Site(ClientContext context)
        {
            Context = context;
            UserCustomActions = new UserCustomActionCollection(context, Path.Combine(context.SiteFolder, ".site.json"));
        }

        public string Url => Context.SiteUrl;
        public UserCustomActionCollection UserCustomActions { get; }

        internal override void Refresh() => UserCustomActions.Refresh();
    }

    /// <summary>
    /// Empty in this stub; the CSOM ListCollection holds the web's lists and offers members such as
    /// GetByTitle and Add.
    /// </summary>
    public class ListCollection : ClientObject
    {
    }

    /// <summary>
    /// The Site Assets library of a web: its folder SiteAssets. The fields of its items are kept
    /// in SiteAssets/.items.json, keyed by server-relative URL.
    /// </summary>
    public class List : ClientObject
    {
        internal const string LibraryName = "SiteAssets";

        internal List(ClientContext context)
        {
            Context = context;
        }

        internal string ServerRelativeUrl => Context.WebPath + "/" + LibraryName;
        internal string LibraryFolder => Context.PathOf(ServerRelativeUrl);
        internal string FieldsFile => Path.Combine(LibraryFolder, ".items.json");

        public Folder RootFolder => new Folder(Context, ServerRelativeUrl);
        public string EntityTypeName => LibraryName;
        public int ItemCount => Directory.Exists(LibraryFolder) ? Directory.EnumerateFileSystemEntries(LibraryFolder, "*", SearchOption.AllDirectories).Count(e => e != FieldsFile) : 0;

        public ListItemCollection GetItems(CamlQuery query) => new ListItemCollection(this, query);

        /// <summary>The fields file of the library that holds a server-relative URL.</summary>
        internal static string FieldsFileOf(ClientContext context, string serverRelativeUrl)
        {
            string library = "/" + LibraryName + "/";
            return Path.Combine(context.PathOf(serverRelativeUrl.Substring(0, serverRelativeUrl.IndexOf(library, StringComparison.Ordinal) + library.Length)), ".items.json");
        }

        /// <summary>Drops the fields of an item, and of every item below it.</summary>
        internal static void RemoveFields(ClientContext context, string serverRelativeUrl)
        {
            Store.Change<Dictionary<string, Dictionary<string, string>>>(FieldsFileOf(context, serverRelativeUrl), fields =>
            {
                foreach (string key in fields.Keys.Where(k => k == serverRelativeUrl || k.StartsWith(serverRelativeUrl + "/", StringComparison.Ordinal)).ToList())
                    fields.Remove(key);
            });
        }
    }

    public class CamlQuery
    {
        public string ViewXml { get; set; }
    }

    /// <summary>
    /// The items that a CAML query selects; filled when the query runs.
    /// </summary>
    public class ListItemCollection : ClientObject, IEnumerable<ListItem>
    {
        private readonly List _list;
        private readonly CamlQuery _query;
        private List<ListItem> _items = new List<ListItem>();

        internal ListItemCollection(List list, CamlQuery query)
        {
            Context = list.Context;
            _list = list;
            _query = query;
        }

        internal override void Refresh()
        {
            XElement view = XElement.Parse(_query.ViewXml);
            XElement where = view.Element("Query")?.Element("Where")?.Elements().FirstOrDefault();
            // Only RecursiveAll is told apart here, so any other Scope gives just the top level of
            // the library. In SharePoint, Recursive returns the files of every folder but no
            // folders.
            var scope = (string)view.Attribute("Scope") == "RecursiveAll" ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            string fieldsFile = _list.FieldsFile;
            var fields = Store.Read<Dictionary<string, Dictionary<string, string>>>(fieldsFile);
            _items = new List<ListItem>();
            foreach (string entry in Directory.EnumerateFileSystemEntries(_list.LibraryFolder, "*", scope).Where(e => e != fieldsFile).OrderBy(e => e, StringComparer.Ordinal))
            {
                string url = _list.ServerRelativeUrl + "/" + Path.GetRelativePath(_list.LibraryFolder, entry).Replace(Path.DirectorySeparatorChar, '/');
                bool isFile = System.IO.File.Exists(entry);
                var item = new ListItem(Context, url) { FileSystemObjectType = isFile ? FileSystemObjectType.File : FileSystemObjectType.Folder };
                item.Values["FileRef"] = url;
                item.Values["FileDirRef"] = url.Substring(0, url.LastIndexOf('/'));
                item.Values["FileLeafRef"] = Path.GetFileName(entry);
                item.Values["Title"] = fields.TryGetValue(url, out var itemFields) && itemFields.TryGetValue("Title", out var title) ? title : null;
                if (isFile)
                    item.Values["File_x0020_Size"] = new FileInfo(entry).Length.ToString();
                if (Matches(where, item))
                    _items.Add(item);
            }
        }

        /// <summary>Evaluates a Where condition: Or, Eq and BeginsWith on the field that FieldRef names.</summary>
        private static bool Matches(XElement condition, ListItem item)
        {
            if (condition == null)
                return true;
            if (condition.Name.LocalName == "Or")
                return condition.Elements().Any(c => Matches(c, item));
            string actual = item[(string)condition.Element("FieldRef").Attribute("Name")]?.ToString() ?? "";
            string value = condition.Element("Value").Value;
            switch (condition.Name.LocalName)
            {
                case "Eq": return actual == value;
                case "BeginsWith": return actual.StartsWith(value, StringComparison.Ordinal);
                default: throw new ServerException("CAML element " + condition.Name.LocalName + " is not supported by the stand-in", "Microsoft.SharePoint.SPException");
            }
        }

        public IEnumerator<ListItem> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum FileSystemObjectType
    {
        File,
        Folder
    }

    /// <summary>
    /// An item of the Site Assets library; Update stores the fields set on it.
    /// </summary>
    public class ListItem : ClientObject
    {
        private readonly string _serverRelativeUrl;
        private readonly Dictionary<string, string> _changes = new Dictionary<string, string>();
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        internal ListItem(ClientContext context, string serverRelativeUrl)
        {
            Context = context;
            _serverRelativeUrl = serverRelativeUrl;
        }

        public object this[string fieldName]
        {
            get => Values.TryGetValue(fieldName, out var value) ? value : null;
            set
            {
                Values[fieldName] = value;
                _changes[fieldName] = value?.ToString();
            }
        }

        public FileSystemObjectType FileSystemObjectType { get; internal set; }

        public void Update()
        {
            var changes = new Dictionary<string, string>(_changes);
            _changes.Clear();
            Context.AddQuery(() => Store.Change<Dictionary<string, Dictionary<string, string>>>(List.FieldsFileOf(Context, _serverRelativeUrl), fields =>
            {
                if (!fields.ContainsKey(_serverRelativeUrl))
                    fields[_serverRelativeUrl] = new Dictionary<string, string>();
                foreach (var change in changes)
                    fields[_serverRelativeUrl][change.Key] = change.Value;
            }));
        }
    }
}
