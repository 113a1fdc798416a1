// Stand-in for SharePoint: replaces the client library Microsoft.SharePoint.Client (CSOM) and the
// SharePoint server behind it. A site collection is the folder SP_STUB_ROOT/host of this machine;
// a web is a folder below it. Queries are queued and run against those folders by ExecuteQuery.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// Connection to one web; changes are queued and reach the store in ExecuteQuery.
    /// </summary>
    public class ClientContext : IDisposable
    {
        private readonly List<Action> _pending = new List<Action>();

        public ClientContext(string url)
        {
            Url = url;
            var uri = new Uri(url);
            string root = Environment.GetEnvironmentVariable("SP_STUB_ROOT");
            if (string.IsNullOrEmpty(root))
                throw new InvalidOperationException("SP_STUB_ROOT names no folder for the SharePoint stand-in");
            SiteFolder = Path.Combine(Path.GetFullPath(root), uri.Host);
            SiteUrl = uri.GetLeftPart(UriPartial.Authority);
            WebPath = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
            Web = new Web(this);
            Site = new Site(this);
        }

        public string Url { get; }
        public Web Web { get; }
        public Site Site { get; }
        public int RequestTimeout { get; set; }
        public bool HasPendingRequest => _pending.Count > 0;
        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        /// <summary>Folder of the site collection, its root web.</summary>
        internal string SiteFolder { get; }
        /// <summary>Absolute URL of the site collection.</summary>
        internal string SiteUrl { get; }
        /// <summary>Server-relative path of the web: "" for the root web, "/news" for a sub web.</summary>
        internal string WebPath { get; }
        internal string WebFolder => PathOf(WebPath);

        /// <summary>Local path of a server-relative URL.</summary>
        internal string PathOf(string serverRelativeUrl) => Path.Combine(SiteFolder, serverRelativeUrl.TrimStart('/'));

        internal void AddQuery(Action query) => _pending.Add(query);

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            AddQuery(clientObject.Refresh);
        }

        public void ExecuteQuery()
        {
            var request = new ClientWebRequest { Method = "POST", RequestUri = new Uri(SiteUrl + WebPath + "/_vti_bin/client.svc/ProcessQuery") };
            ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs { WebRequestExecutor = new WebRequestExecutor { WebRequest = request } });
            var queries = _pending.ToArray();
            _pending.Clear();
            if (!Directory.Exists(WebFolder))
                throw new ServerException("No web at " + Url, "System.IO.DirectoryNotFoundException");
            foreach (var query in queries)
                query();
        }

        /// <summary>Drops the queued queries; the context stays usable.</summary>
        public void Dispose()
        {
            _pending.Clear();
        }
    }

    /// <summary>
    /// Base of the objects that a context loads.
    /// </summary>
    public abstract class ClientObject
    {
        internal ClientContext Context;

        [JsonIgnore]
        public bool? ServerObjectIsNull { get; internal set; }

        /// <summary>Reads the object's state from the store; runs inside ExecuteQuery.</summary>
        internal virtual void Refresh() { }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestExecutor WebRequestExecutor { get; internal set; }
    }

    public class WebRequestExecutor
    {
        public ClientWebRequest WebRequest { get; internal set; }
    }

    public class ClientWebRequest
    {
        public string Method { get; internal set; }
        public Uri RequestUri { get; internal set; }
    }

    public class ServerException : Exception
    {
        public ServerException(string message, string serverErrorTypeName) : base(message)
        {
            ServerErrorTypeName = serverErrorTypeName;
        }

        public string ServerErrorTypeName { get; }
    }

    /// <summary>
    /// The small JSON files that keep list item fields, custom actions and features.
    /// </summary>
    internal static class Store
    {
        public static T Read<T>(string file) where T : new()
        {
            return System.IO.File.Exists(file) ? JsonSerializer.Deserialize<T>(System.IO.File.ReadAllText(file)) : new T();
        }

        public static void Change<T>(string file, Action<T> change) where T : new()
        {
            T state = Read<T>(file);
            change(state);
            System.IO.File.WriteAllText(file, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
