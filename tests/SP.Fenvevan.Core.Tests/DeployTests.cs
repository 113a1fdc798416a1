/*
 * Tests that PackageManager copies a package folder into the site's SiteAssets/pkg library,
 * registers custom actions for its scripts and stylesheets, switches features, uninstalls and
 * writes an analysis file. Each test builds a fresh TestSite and a configuration from JSON. It
 * then runs one or more managers and checks two things: the operations a manager recorded through
 * GetOperations, and the files, custom actions and features left behind. TestSite.Deploy runs
 * SyncFiles and then InjectFiles on one manager. A second Deploy therefore works against what the
 * first one left on the site.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Types = SP.Fenvevan.Core.PackageOperation.Types;

namespace SP.Fenvevan.Core.Tests
{
    public class DeployTests
    {
        /// <summary>
        /// Starts with a comma so it can be appended inside the configuration object. The first
        /// entry puts app.js (sequence 10) and site.css on the site collection for the root web.
        /// The second puts root.js inline on the /news web. The closing bracket lets a test trim it
        /// off and append a further entry.
        /// </summary>
        const string Injection = ", \"injection\": [ { \"site\": true, \"webs\": [ \"/\" ], \"scripts\": [ { \"name\": \"js/app.js\", \"sequence\": 10 } ], \"stylesheets\": [ { \"name\": \"css/site.css\" } ] },"
            + " { \"webs\": [ \"/news\" ], \"scripts\": [ { \"name\": \"root.js\", \"type\": \"Inline\" } ] } ]";

        [Fact]
        public void SyncFiles_uploads_every_file_with_its_hash_and_a_second_run_uploads_nothing()
        {
            using var site = new TestSite();
            var first = new PackageManager(site.Config());
            first.SyncFiles();
            // Three uploads, one for each file that the TestSite constructor writes into the
            // package.
            Assert.Equal(3, first.GetOperations().Count(o => o.Type == Types.Upload));
            Assert.Equal("console.log('app');", File.ReadAllText(site.Remote("js/app.js")));
            // Both sides are reduced to sorted name-plus-hash strings, so the order the library
            // lists its files in does not matter.
            using (var sp = new SharePointManager(TestSite.Url, "u", "p", null, "pkg", 0))
                Assert.Equal(first.GetFiles().Select(f => f.Name + f.FileHash).OrderBy(n => n), sp.GetPackageFilesFromSiteAssets("pkg").Select(f => f.Name + f.FileHash).OrderBy(n => n));
            // A new manager starts with an empty operation list, and nothing changed on disk, so
            // no upload is recorded.
            var second = new PackageManager(site.Config());
            second.SyncFiles();
            Assert.Empty(second.GetOperations());
        }

        [Fact]
        public void SyncFiles_uploads_a_changed_file_alone_deletes_a_removed_one_and_keeps_a_root_file()
        {
            using var site = new TestSite();
            TestSite.Deploy(site.Config(Injection));
            site.Write("js/app.js", "console.log('changed');");
            File.Delete(Path.Combine(site.Package, "css/site.css"));
            // The whole operation list is compared. The delete uses the library path and comes
            // first, while the upload uses the local path. The unchanged root.js gets neither, and
            // a configuration with no injection adds no operations.
            var ops = TestSite.Deploy(site.Config());
            Assert.Equal(new[] { "Delete /SiteAssets/pkg/css/site.css", "Upload " + Path.Combine(site.Package, "js/app.js") }, ops.Select(o => o.Type + " " + o.FileName));
            Assert.False(File.Exists(site.Remote("css/site.css")));
            Assert.Equal("console.log('changed');", File.ReadAllText(site.Remote("js/app.js")));
        }

        [Fact]
        public void SyncFiles_in_preview_records_the_uploads_and_changes_nothing()
        {
            using var site = new TestSite();
            var manager = new PackageManager(site.Config());
            manager.SyncFiles(Preview: true);
            Assert.Equal(3, manager.GetOperations().Count(o => o.Type == Types.Upload));
            // The pkg folder under SiteAssets is never created, so a preview run writes nothing.
            Assert.False(Directory.Exists(Path.GetDirectoryName(site.Remote("x"))));
        }

        [Fact]
        public void SyncFiles_stops_on_an_invalid_file_name_unless_validation_is_skipped()
        {
            using var site = new TestSite();
            site.Write("bad#name.js", "x");
            var manager = new PackageManager(site.Config());
            manager.SyncFiles();
            // Not even the three valid files are uploaded, so the name check runs before any
            // upload.
            Assert.Empty(manager.GetOperations());
            new PackageManager(site.Config()).SyncFiles(skipFilenameValidation: true);
            Assert.True(File.Exists(site.Remote("bad#name.js")));
        }

        [Fact]
        public void InjectFiles_adds_a_site_link_a_web_inline_script_and_a_stylesheet()
        {
            using var site = new TestSite();
            // This manager is only used to compute hashes with GetFiles; it never deploys.
            var manager = new PackageManager(site.Config(Injection));
            // TrimEnd drops the final bracket so an entry with null webs can be appended, and the
            // deploy must get through it.
            TestSite.Deploy(site.Config(Injection.TrimEnd(']') + ", { \"webs\": null } ]"));
            var hash = manager.GetFiles().ToDictionary(f => f.Name, f => f.FileHash);
            var siteActions = site.Actions(TestSite.Url, true);
            // The site-level script points at the ~SiteCollection token, with the file hash as its
            // query string.
            Assert.Equal("~SiteCollection/SiteAssets/pkg/js/app.js?" + hash["js/app.js"], siteActions.Single(a => a.ScriptSrc != null).ScriptSrc);
            Assert.Equal(10, siteActions.Single(a => a.ScriptSrc != null).Sequence);
            // The stylesheet is injected as a script block holding a link tag with the absolute
            // URL and the hash.
            Assert.Contains("<link rel=\"stylesheet\" href=\"http://intranet/SiteAssets/pkg/css/site.css?" + hash["css/site.css"], siteActions.Single(a => a.ScriptSrc == null).ScriptBlock);
            // The first entry has site set to true, so the root web's own list stays empty.
            Assert.Empty(site.Actions(TestSite.Url, false));
            var inline = Assert.Single(site.Actions(TestSite.Url + "/news", false));
            // An Inline script becomes the file's content in a ScriptLink block on the /news web.
            Assert.Equal(("ScriptLink", "console.log('root');"), (inline.Location, inline.ScriptBlock));
            Assert.DoesNotContain(site.Actions(TestSite.Url + "/news", true), a => a.Name.Contains("root.js"));
        }

        [Fact]
        public void InjectFiles_builds_the_external_loader_and_takes_the_minified_sibling()
        {
            using var site = new TestSite();
            site.Write("js/app.min.js", "console.log(1)");
            // useMinified swaps js/app.js for its app.min.js sibling. The ExtenalInline type
            // yields a script block that loads root.js from its absolute URL.
            TestSite.Deploy(site.Config(", \"useMinified\": true, \"injection\": [ { \"webs\": [ \"/\" ], \"scripts\": [ { \"name\": \"js/app.js\" }, { \"name\": \"root.js\", \"type\": \"ExtenalInline\" } ] } ]"));
            var actions = site.Actions(TestSite.Url, false);
            Assert.StartsWith("~SiteCollection/SiteAssets/pkg/js/app.min.js?", actions.Single(a => a.ScriptSrc != null).ScriptSrc);
            var loader = actions.Single(a => a.ScriptSrc == null).ScriptBlock;
            Assert.Contains("document.createElement('script')", loader);
            Assert.Contains(".src = \"http://intranet/SiteAssets/pkg/root.js?", loader);
        }

        [Fact]
        public void InjectFiles_injects_a_changed_file_alone_and_drops_an_unconfigured_or_doubled_script_when_injecting_again()
        {
            using var site = new TestSite();
            TestSite.Deploy(site.Config(Injection));
            // Redeploying unchanged files records no Inject or Uninject.
            Assert.DoesNotContain(TestSite.Deploy(site.Config(Injection)), o => o.Type == Types.Inject || o.Type == Types.Uninject);
            site.Write("js/app.js", "console.log('changed');");
            var changes = TestSite.Deploy(site.Config(Injection)).Where(o => o.Type == Types.Inject || o.Type == Types.Uninject).ToList();
            // Only the changed app.js is removed and injected again, in that order; the stylesheet
            // action is kept.
            Assert.Equal(new[] { Types.Uninject, Types.Inject }, changes.Select(o => o.Type));
            Assert.Equal("js/app.js", changes[1].FileName);
            Assert.Equal(2, site.Actions(TestSite.Url, true).Count);
            // Adds a second site action with the same Name as the script action, so the site holds
            // a duplicate.
            var context = new Microsoft.SharePoint.Client.ClientContext(TestSite.Url);
            var doubled = context.Site.UserCustomActions.Add();
            doubled.Name = context.Site.UserCustomActions.First(a => a.ScriptSrc != null).Name;
            doubled.Update();
            context.ExecuteQuery();
            // The forced deploy configures only app.js, so both the stylesheet action and the
            // duplicate must go.
            TestSite.Deploy(site.Config(", \"injection\": [ { \"site\": true, \"webs\": [ \"/\" ], \"scripts\": [ { \"name\": \"js/app.js\" } ] } ]"), force: true);
            // The action Name is the absolute URL plus a hash query, so only the part before '?'
            // is compared.
            Assert.Equal("http://intranet/SiteAssets/pkg/js/app.js?", Assert.Single(site.Actions(TestSite.Url, true)).Name.Split('?')[0] + "?");
        }

        [Fact]
        public void DisableEnableFeatures_enables_one_feature_and_disables_another_on_a_web()
        {
            using var site = new TestSite();
            Guid on = Guid.NewGuid(), off = Guid.NewGuid();
            new PackageManager(site.Config(", \"features\": [ { \"urls\": [ \"/news\" ], \"type\": \"Web\", \"enableFeatureIds\": [ \"" + off + "\" ] } ]")).DisableEnableFeatures(false);
            Assert.Equal(new[] { off }, site.Features("news"));
            // The second run enables one feature and disables the one enabled before. The extra
            // entry with null urls must be tolerated.
            new PackageManager(site.Config(", \"features\": [ { \"urls\": [ \"/news\" ], \"type\": \"Web\", \"enableFeatureIds\": [ \"" + on + "\" ], \"disableFeatureIds\": [ \"" + off + "\" ] }, { \"urls\": null } ]")).DisableEnableFeatures(false);
            Assert.Equal(new[] { on }, site.Features("news"));
            // Only /news was listed, so the root web gets no features.
            Assert.Empty(site.Features(""));
        }

        [Fact]
        public void DisableEnableFeatures_for_every_web_activates_on_each_and_records_the_activation()
        {
            using var site = new TestSite();
            Guid id = Guid.NewGuid();
            var manager = new PackageManager(site.Config(", \"features\": [ { \"urls\": [ \"/*/\" ], \"type\": \"Web\", \"enableFeatureIds\": [ \"" + id + "\" ] } ]"));
            manager.DisableEnableFeatures(false);
            Assert.Equal(new[] { id }, site.Features(""));
            Assert.Equal(new[] { id }, site.Features("news"));
            Assert.Equal(new[] { Types.ActivateFeature, Types.ActivateFeature }, manager.GetOperations().Select(o => o.Type));
        }

        [Fact]
        public void Uninstall_removes_the_package_folder_and_its_custom_actions()
        {
            using var site = new TestSite();
            TestSite.Deploy(site.Config(Injection));
            // The configuration lists both the root web and /news, so both lose their actions
            // without purging every web.
            new PackageManager(site.Config(Injection)).Uninstall(false, false);
            Assert.False(Directory.Exists(Path.GetDirectoryName(site.Remote("x"))));
            Assert.Empty(site.Actions(TestSite.Url, true));
            Assert.Empty(site.Actions(TestSite.Url + "/news", false));
        }

        [Fact]
        public void Uninstall_purges_every_web_and_in_preview_removes_nothing()
        {
            using var site = new TestSite();
            TestSite.Deploy(site.Config(Injection));
            // This configuration does not mention /news. Removing the inline root.js there in the
            // later call therefore relies on the second argument, which purges every web.
            var rootOnly = site.Config(", \"injection\": [ { \"site\": true, \"webs\": [ \"/\" ] } ]");
            var preview = new PackageManager(rootOnly);
            // The first argument is preview here: the delete and the root.js action removal are
            // recorded, but the file and the action stay.
            preview.Uninstall(true, true);
            Assert.Contains(preview.GetOperations(), o => o.Type == Types.Delete);
            Assert.Contains(preview.GetOperations(), o => o.FileName.Contains("/root.js?"));
            Assert.True(File.Exists(site.Remote("root.js")));
            Assert.Single(site.Actions(TestSite.Url + "/news", false));
            new PackageManager(rootOnly).Uninstall(false, true);
            Assert.Empty(site.Actions(TestSite.Url + "/news", false));
        }

        [Fact]
        public void CreateAnalysis_writes_every_web_url_and_throws_when_it_cannot()
        {
            using var site = new TestSite();
            var file = Path.Combine(site.Package, "analysis.json");
            new PackageManager(site.Config()).CreateAnalysis(file);
            // The URLs come without the trailing slash from the configuration, root web first.
            Assert.Equal(new[] { "http://intranet", "http://intranet/news" }, Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(file))["allSiteUrls"].ToObject<string[]>());
            // A missing parent folder is not created, and the IO exception reaches the caller
            // unwrapped.
            Assert.Throws<DirectoryNotFoundException>(() => new PackageManager(site.Config()).CreateAnalysis(Path.Combine(site.Package, "missing", "analysis.json")));
        }

        [Fact]
        public void Connecting_to_a_url_with_no_site_ends_in_SPFenvevanException()
        {
            using var site = new TestSite();
            var config = site.Config();
            config.TargetSite.Url = TestSite.Url + "/missing";
            // The URL is changed after the configuration is read. The failure reaches the caller
            // as SPFenvevanException, not as the client's own exception.
            Assert.StartsWith("Could not connect", Assert.Throws<SPFenvevanException>(() => new PackageManager(config).SyncFiles()).Message);
        }
    }
}
