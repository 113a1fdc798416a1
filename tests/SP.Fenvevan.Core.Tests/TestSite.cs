/*
 * Builds two temporary folders for each test. Root is where the SharePoint client calls keep the
 * site's files, custom actions and features. Package holds three sample files. The constructor
 * points SP_STUB_ROOT at Root, so it must run before any PackageManager or ClientContext is made.
 * The helpers read the site's state straight back: file paths, action lists and feature ids.
 * Dispose deletes both folders.
 */
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SP.Fenvevan.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// The stand-in's folder is one setting for the process and the console logger is static.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SP.Fenvevan.Core.Tests
{
    /// <summary>
    /// A fresh stand-in site (root web and the sub web /news) and a package folder.
    /// </summary>
    public sealed class TestSite : IDisposable
    {
        public const string Url = "http://intranet";
        /// <summary>
        /// CreateTempSubdirectory gives each instance a new folder, so tests never see each other's
        /// files.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("sp-stub").FullName;
        public readonly string Package = Directory.CreateTempSubdirectory("pkg").FullName;

        public TestSite()
        {
            Environment.SetEnvironmentVariable("SP_STUB_ROOT", Root);
            // Creating the news folder under intranet makes /news exist as a sub web next to the
            // root web.
            Directory.CreateDirectory(Path.Combine(Root, "intranet", "news"));
            Write("js/app.js", "console.log('app');");
            Write("css/site.css", "body { color: red; }");
            Write("root.js", "console.log('root');");
        }

        public void Write(string name, string content)
        {
            // Creates the parent folders first, so nested names such as js/lib/deep/x.js can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Package, name)));
            System.IO.File.WriteAllText(Path.Combine(Package, name), content);
        }

        /// <summary>The package configuration as the example reads it, with the given extra fields.</summary>
        public PackageConfiguration Config(string extra = "")
        {
            // JsonConvert.ToString quotes and escapes the path, which matters for backslashes. The
            // extra text must start with a comma, because it is placed just before the closing
            // brace.
            return JsonConvert.DeserializeObject<PackageConfiguration>("{ \"name\": \"pkg\", \"sourceRootPath\": " + JsonConvert.ToString(Package)
                + ", \"targetSite\": { \"url\": \"" + Url + "/\", \"username\": \"u\", \"password\": \"p\" }, \"soothingMs\": 0" + extra + " }");
        }

        public string Remote(string name) => Path.Combine(Root, "intranet", "SiteAssets", "pkg", name);

        public List<UserCustomAction> Actions(string url, bool site)
        {
            var context = new ClientContext(url);
            return (site ? context.Site.UserCustomActions : context.Web.UserCustomActions).ToList();
        }

        public List<Guid> Features(string web)
        {
            // An empty web name reads the root web's .web.json. A web with no such file counts as
            // having no features.
            var store = Path.Combine(Root, "intranet", web, ".web.json");
            return System.IO.File.Exists(store) ? JObject.Parse(System.IO.File.ReadAllText(store))["Features"].ToObject<List<Guid>>() : new List<Guid>();
        }

        /// <summary>
        /// Both steps run on one manager, so the returned list holds the sync operations followed
        /// by the inject operations.
        /// </summary>
        public static List<PackageOperation> Deploy(PackageConfiguration config, bool force = false)
        {
            var manager = new PackageManager(config);
            manager.SyncFiles();
            manager.InjectFiles(force);
            return manager.GetOperations();
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
            Directory.Delete(Package, true);
        }
    }
}
