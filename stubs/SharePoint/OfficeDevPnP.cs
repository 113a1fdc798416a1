// Stand-in for OfficeDevPnP.Core: replaces its sign-in and the extension methods that it adds to
// Microsoft.SharePoint.Client, over the SharePoint stand-in in this folder. Sign-in is not rebuilt.
using Microsoft.SharePoint.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OfficeDevPnP.Core
{
    public class AuthenticationManager
    {
        /// <summary>Any credentials are accepted.</summary>
        public ClientContext GetNetworkCredentialAuthenticatedContext(string siteUrl, string user, string password, string domain)
        {
            return new ClientContext(siteUrl);
        }
    }
}

namespace Microsoft.SharePoint.Client
{
    public static class PnPExtensions
    {
        /// <summary>The web's Site Assets library; its folder is made when the query runs.</summary>
        public static List EnsureSiteAssetsLibrary(this ListCollection lists)
        {
            var library = new List(lists.Context);
            lists.Context.AddQuery(() => Directory.CreateDirectory(library.LibraryFolder));
            return library;
        }

        /// <summary>The absolute URLs of the root web and of every web below it.</summary>
        public static IEnumerable<string> GetAllWebUrls(this Site site)
        {
            var urls = new List<string> { site.Url };
            AddWebUrls(site.Context.SiteFolder, site.Url, urls);
            return urls;
        }

        private static void AddWebUrls(string folder, string url, List<string> urls)
        {
            foreach (string web in Directory.GetDirectories(folder).Where(d => Path.GetFileName(d) != List.LibraryName).OrderBy(d => d, StringComparer.Ordinal))
            {
                urls.Add(url + "/" + Path.GetFileName(web));
                AddWebUrls(web, url + "/" + Path.GetFileName(web), urls);
            }
        }

        public static void ActivateFeature(this Web web, Guid featureId) => SetFeature(web.UserCustomActions, featureId, true);

        public static void DeactivateFeature(this Web web, Guid featureId) => SetFeature(web.UserCustomActions, featureId, false);

        public static void ActivateFeature(this Site site, Guid featureId) => SetFeature(site.UserCustomActions, featureId, true);

        public static void DeactivateFeature(this Site site, Guid featureId) => SetFeature(site.UserCustomActions, featureId, false);

        /// <summary>Adds the id to, or removes it from, the scope's set of features when the query runs.</summary>
        private static void SetFeature(UserCustomActionCollection scope, Guid featureId, bool active)
        {
            scope.Context.AddQuery(() => Store.Change<ScopeState>(scope.StoreFile, state =>
            {
                state.Features.Remove(featureId);
                if (active)
                    state.Features.Add(featureId);
            }));
        }
    }
}
