/*
 * Manages one site collection through a SharePoint client context that signs in with network
 * credentials, and installs packages into it. The constructor opens the context and preloads the
 * web, site, custom actions and site assets root folder, retrying when this fails. Package files
 * are uploaded into a folder of the site assets library, each tagged with a JSON hash in its
 * Title, and can later be listed back with those hashes, deleted as files or as a whole folder.
 * Scripts and stylesheets are injected as ScriptLink user custom actions named by their URL. Old
 * actions whose names match the minified or plain form of that URL are removed first, and features
 * can be switched on or off. Each server round trip goes through ExecuteQuery, which counts
 * queries in static counters and pauses at intervals. With Preview set, operations are still
 * printed or logged and returned as PackageOperation records, but nothing on the server changes.
 */
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using NLog;
using OfficeDevPnP.Core;
using SP.Fenvevan.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Web;
using ScriptInjectionConfig = SP.Fenvevan.Core.Models.PackageConfiguationInjectionScript;
using StylesheetInjectionConfig = SP.Fenvevan.Core.Models.PackageConfiguationInjectionStylesheet;

namespace SP.Fenvevan.Core
{
    /// <remarks>
    /// Useful resources:
    /// SharePoint 2013 client object model development walkthrough
    /// https://msdn.microsoft.com/en-us/library/jj164060.aspx
    /// </remarks>
    public class SharePointManager : IDisposable
    {
        /// <summary>
        /// One logger shared by every instance of the class.
        /// </summary>
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Static, so it is shared by all instances, and public; ExecuteQuery raises it on each
        /// call and resets it to 0 when it reaches 5.
        /// </summary>
        public static int _requestCount = 0;
        /// <summary>
        /// Static running total of ExecuteQuery calls across all instances, never reset; it drives
        /// the progress message and the longer pauses.
        /// </summary>
        private static int _totalQueries = 0;

        /// <summary>
        /// Returns the running total over all instances, including calls whose query then failed,
        /// because ExecuteQuery counts before executing.
        /// </summary>
        public static int GetTotalQueries()
        {
            return _totalQueries;
        }

        /// <summary>
        /// Soothing Milliseconds Time Out
        /// </summary>
        /// <remarks>
        /// Milliseconds to time out. used to slow down the code by pausing a bit
        /// </remarks>
        private int _soothingMs = 5000;

        /// <summary>
        /// Kept so that GetContext can build a new context when LoadWeb retries, and for log and
        /// error messages.
        /// </summary>
        private string _url;
        private string _username;
        /// <summary>
        /// Held in memory for the life of the object because a reconnect in LoadWeb signs in again
        /// with it.
        /// </summary>
        private string _password;
        private string _domain;
        /// <summary>
        /// Replaced by LoadWeb on a retry and set to null by Dispose; every server call goes
        /// through it.
        /// </summary>
        private ClientContext _context;
        /// <summary>
        /// Written into the Description of every custom action this class creates.
        /// </summary>
        private string _packageName;
        /// <summary>
        /// Root folder of the site assets library, set by LoadWeb; DeleteFolder and
        /// UploadFileToSiteAssets load it again only when it is still null.
        /// </summary>
        private Folder _uploadRootFolder;

        /// <summary>
        /// Initializes a new instance of the <see cref="SharePointManager" /> class.
        /// </summary>
        /// <param name="url">The URL to SharePoint site.</param>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        /// <param name="domain">The domain.</param>
        public SharePointManager(string url, string user, string password, string domain, string PackageName, int soothingMs)
        {
            _url = url;
            _username = user;
            _password = password;
            _domain = domain;
            _packageName = PackageName;
            _soothingMs = soothingMs;
            // The fields above must be set first, since GetContext reads the URL and credentials
            // from them; the context must exist before LoadWeb uses it.
            _context = GetContext();

            // The constructor throws SPFenvevanException when LoadWeb fails three times, so no
            // half-loaded manager is returned.
            LoadWeb();
        }

        /// <summary>
        /// Time of the last progress message; starting at MinValue lets the first qualifying query
        /// print at once.
        /// </summary>
        private DateTime lastWorkingOnItMessage = DateTime.MinValue;

        /// <summary>
        /// Returns the URLs of all webs in the site collection
        /// </summary>
        /// <param name="web"></param>
        /// <returns></returns>
        public List<string> GetAllWebURLs(Microsoft.SharePoint.Client.Web web = null)
        {
            // The parameter only feeds the log line below; the URLs always come from
            // _context.Site. A web passed in must already have its Url loaded, or reading it
            // throws.
            if (web == null)
                web = _context.Web;

            List<string> allWebs = new List<string>();

            allWebs.AddRange(_context.Site.GetAllWebUrls());
            // Counts as one query and may pause like any other call to ExecuteQuery.
            ExecuteQuery();

            logger.Info(string.Format("Enumerating sites below {0}", web.Url));

            return allWebs;
        }

        /// <summary>
        /// Throttles and runs a pending batch. On every fifth call the thread sleeps before the
        /// batch is sent. With _soothingMs = 5000 and the counters in step, call 5 sleeps 5000 ms,
        /// call 10 may also print progress and sleeps 5000 ms, and call 25 sleeps 15000 ms.
        /// </summary>
        public void ExecuteQuery()
        {
            _requestCount++;
            _totalQueries++;

            // Both counters are static, so calls from all instances share the same five-call
            // cycle.
            if(_requestCount == 5)
            {
                // Progress is printed at most on every tenth query and only if 15 s or more have
                // passed since the last message.
                if (_totalQueries % 10 == 0 && _totalQueries>0) {

                    var secs = (DateTime.Now - lastWorkingOnItMessage).TotalSeconds;
                    if (secs >= 15)
                    {
                        Console.WriteLine("sp-fenvevan> Working on it... (" + _totalQueries + " queries executed)");
                        lastWorkingOnItMessage = DateTime.Now;
                    }
                        
                }

                // Resetting here starts the next cycle of five calls.
                _requestCount = 0;
                if(_totalQueries % 25 == 0 && _totalQueries > 0)
                {
                    //as this is a major CPU consumer
                    System.Threading.Thread.Sleep(_soothingMs * 3); 
                }
                else
                if (_totalQueries % 50 == 0 && _totalQueries > 0)
                {
                    //as this is a major CPU consumer
                    System.Threading.Thread.Sleep(_soothingMs * 3);
                }
                else
                {
                    System.Threading.Thread.Sleep(_soothingMs);
                }
            }

            // The sleep above happens before the query is sent, so the delay adds to the time of
            // the calling operation.
            logger.Trace("Exeucting ClientContext query " + _totalQueries);
            try {
                _context.ExecuteQuery();
            }
            catch(Exception ex) {
                logger.Error(ex, "ExecuteQuery failed");
                // The exception is logged and rethrown unchanged, so callers such as DeleteFolder
                // can still inspect a ServerException.
                throw;
            }
        }

        /// <summary>
        /// Gets the package files from the web assets.
        /// </summary>
        /// <param name="FolderName">Name of the folder.</param>
        /// <returns></returns>
        public List<PackageFile> GetPackageFilesFromSiteAssets(string FolderName)
        {
            // Stays empty when the library is missing or has no items.
            List<PackageFile> packageFiles = new List<PackageFile>();

            logger.Info("Downloading file list...");

            logger.Trace("Downloading file list from " + FolderName);

            // Full library properties are loaded here, including ItemCount and EntityTypeName,
            // which the query and trimming below use.
            List SiteAssetsLibrary = _context.Web.Lists.EnsureSiteAssetsLibrary();
            _context.Load(SiteAssetsLibrary);
            ExecuteQuery();

            if (SiteAssetsLibrary != null && SiteAssetsLibrary.ItemCount > 0)
            {
                //CAML (Epxensive operation in time)
                //https://msdn.microsoft.com/en-us/library/microsoft.sharepoint.client.caml.aspx
                CamlQuery query = new CamlQuery();

                // Builds the path from the library's entity type name, for example
                // "/SiteAssets/pkg". The CAML takes that folder itself (Eq) or, with a trailing slash,
                // its subfolders (BeginsWith), so that a sibling folder such as "pkg2" is not matched.
                string rootURL = string.Format("/{0}/{1}", SiteAssetsLibrary.EntityTypeName, FolderName);
                // RecursiveAll returns folders as well as files in all subfolders; the filter
                // keeps only items whose directory is the package folder or lies under it.
                query.ViewXml = @"<View Scope='RecursiveAll'>  
                        <Query> 
                            <Where>
                                <Or><Eq><FieldRef Name='FileDirRef' /><Value Type='Text'>" + SecurityElement.Escape(rootURL) + @"</Value></Eq>
                                <BeginsWith><FieldRef Name='FileDirRef' /><Value Type='Text'>" + SecurityElement.Escape(rootURL) + @"/</Value></BeginsWith></Or>
                            </Where>
                        </Query> 
                         <ViewFields>
                            <FieldRef Name='FileLeafRef' />
                            <FieldRef Name='Title' />
                            <FieldRef Name='File_x0020_Size' />
                        </ViewFields>
                    </View>";
                
                logger.Trace("CamlQuery " + query.ViewXml);

                // One more query fetches all matching items at once.
                ListItemCollection files = SiteAssetsLibrary.GetItems(query);
                _context.Load(files);
                ExecuteQuery();

                foreach (ListItem item in files)
                {
                    // Reset for each item, so a file whose Title holds no readable JSON gets a
                    // null hash rather than the previous file's hash.
                    string hash = null;

                    // Title holds the JSON written by UploadFileToSiteAssets; a Title that is not
                    // such JSON fails to parse and is only traced.
                    if (item["Title"] != null && item["Title"] is string)
                    {
                        logger.Trace("Found " + ((item["Title"])) );

                        try {
                            var i = JsonConvert.DeserializeObject<SPPackageFileInfo>(item["Title"].ToString());

                            hash = i.Hash;
                            logger.Trace("Found its hash " + hash);
                        }
                        catch (Exception ex) {
                            logger.Trace("Error fetching hash " + ex.Message);
                        }

                    }

                    // Folder items returned by the recursive scope are skipped here.
                    if (item.FileSystemObjectType == FileSystemObjectType.File)
                    {
                        string fileRef = (item["FileRef"] as string);

                        // Guards the trims below, which assume FileRef begins with "/" +
                        // EntityTypeName + "/" + FolderName + "/".
                        if (fileRef.Contains(rootURL))
                        {
                            //remove the leading position
                            string FullRef = (item["FileRef"]).ToString().Substring(SiteAssetsLibrary.EntityTypeName.Length + 2);
                            //remove the folder position
                            FullRef = FullRef.Substring(FolderName.Length + 1);

                            // A missing or unparsable size leaves Bytes at 0.
                            var sz = item["File_x0020_Size"];
                            long Bytes = 0;
                            if (sz!=null)
                                long.TryParse(sz.ToString(), out Bytes);

                            logger.Trace("Adding package file " + FullRef + " " + Bytes + " bytes");
                            // Each PackageFile keeps the full server path for deletion and the
                            // package-relative path for comparison with local files.
                            packageFiles.Add(new PackageFile((item["FileRef"]).ToString(), FullRef, hash, Bytes));
                        }
                    }
                }

                // Total size is computed only for the trace message below.
                long size = packageFiles.Sum(f => f.Bytes);

                logger.Trace("Found " + packageFiles.Count + " file(s) of " + PackageConfiguration.BytesToString(size));
            }

            return packageFiles;

        }

        /// <summary>
        /// Set by LoadWeb as the context URL followed by the library root's server-relative URL.
        /// </summary>
        public string FullSiteAssetsUrl { get; private set; }

        /// <summary>
        /// Server-relative URL of the library root, always given a leading slash by LoadWeb.
        /// </summary>
        public string AssetsUrl { get; private set; }

        public void CleanupFolder(string FolderName)
        {
        }

        /// <summary>
        /// Deletes a file, given by its server-relative URL, from the site assets library. In
        /// preview mode it is only reported.
        /// </summary>
        public void DeleteFile(string ServerRelativeUrl, bool Preview)
        {
            // Printed in preview too, so a preview run lists the same deletions as a real one.
            Console.WriteLine("sp-fenvevan> DEL file " + ServerRelativeUrl);
            if (!Preview)
            {
                // The delete is queued and sent by ExecuteQuery; any server error from it
                // propagates to the caller.
                _context.Web.GetFileByServerRelativeUrl(ServerRelativeUrl).DeleteObject();
                ExecuteQuery();
            }
        }

        /// <summary>
        /// Returns one Delete operation when the folder exists, otherwise an empty list.
        /// </summary>
        public List<PackageOperation> DeleteFolder(string FolderName, bool Preview)
        {
            List<PackageOperation> ops = new List<PackageOperation>();

            // Normally already set by LoadWeb; loaded here only if it is still null.
            if (_uploadRootFolder == null)
            {
                List list = _context.Web.Lists.EnsureSiteAssetsLibrary();
                _uploadRootFolder = list.RootFolder;

                _context.Load(_uploadRootFolder);
                ExecuteQuery();
            }

            // Example: root "/sites/a/SiteAssets" and FolderName "pkg" give
            // "/sites/a/SiteAssets/pkg".
            var myFolder = _context.Web.GetFolderByServerRelativeUrl(_uploadRootFolder.ServerRelativeUrl + "/" + FolderName);

            bool Exists = true;
            try {
                // Loading the folder is the existence check; a missing folder makes the query
                // fail.
                _context.Load(myFolder);
                ExecuteQuery();
            }
            catch (Exception ex) {

                if (ex is ServerException)
                {
                    // The server reports a missing folder as a ServerException carrying this type
                    // name, which marks the folder as absent.
                    if((ex as ServerException).ServerErrorTypeName == "System.IO.FileNotFoundException")
                    {
                        Exists = false;
                    }
                }
                else
                {
                    // Exceptions that are not ServerException are rethrown unchanged.
                    throw;
                }

            }

            //only proceed if the folder really exists
            if (Exists)
            {
                Console.WriteLine("sp-fenvevan> DEL folder " + _uploadRootFolder.ServerRelativeUrl + "/" + FolderName);
                // The operation is recorded even in preview, matching the printed line.
                ops.Add(new PackageOperation { Type = PackageOperation.Types.Delete, FileName = _uploadRootFolder.ServerRelativeUrl + "/" + FolderName, SiteName = _context.Url });
                if (!Preview)
                {
                    myFolder.DeleteObject();
                    ExecuteQuery();
                }
            }

            return ops;
        }

        /// <summary>
        /// Uploads the file to site assets (or create a new folder and to this folder I think should be OK too).
        /// </summary>
        /// <param name="FolderName">Name of the folder.</param>
        /// <param name="packageFile">The package file.</param>
        public void UploadFileToSiteAssets(string FolderName, PackageFile packageFile, bool Preview)
        {
            // Package names may use Windows separators; SharePoint paths need forward slashes.
            string FileSystemName = packageFile.Name.Replace("\\", "/");

            if (_uploadRootFolder == null)
            {
                List list = _context.Web.Lists.EnsureSiteAssetsLibrary();
                _uploadRootFolder = list.RootFolder;

                _context.Load(_uploadRootFolder);
                ExecuteQuery();
            }

            // Example: name "js/lib/a.js" under "pkg" gives "pkg/js/lib". A file at the package
            // root gives "pkg/" because GetDirectoryName returns an empty string, and EnsureFolder
            // then drops the empty segment. GetDirectoryName may hand back backslashes, which
            // EnsureFolder normalizes.
            string fileFolder = FolderName + "/" + Path.GetDirectoryName(FileSystemName);
            
            Console.WriteLine("sp-fenvevan> UPLOAD File '" + _context.Url + _uploadRootFolder.ServerRelativeUrl + "/" + FolderName + "/" + FileSystemName + "'");

            if (!Preview)
            { 
            // Creates each folder of the path as needed, costing one query per path segment.
            var fileTargetFolder = EnsureFolder(_uploadRootFolder, fileFolder);

            // The stream stays open until the end of the block, after ExecuteQuery has sent the
            // content; closing it earlier would leave nothing to upload.
            using var contentStream = new FileStream(packageFile.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var fileCreationInformation = new FileCreationInformation
            {
                //The byte[] or Stream data of the file.
                ContentStream = contentStream,
                Overwrite = true,
                Url = _context.Url + _uploadRootFolder.ServerRelativeUrl + "/" + FolderName + "/" + FileSystemName
            };

            // Overwrite is true, so an existing file at the same URL is replaced.
            var uploadFile = fileTargetFolder.Files.Add(fileCreationInformation);
            fileTargetFolder.Update();

            //Now fetch the properties of the file and add our title
            _context.Load(uploadFile, f => f.ListItemAllFields);
            // Loading ListItemAllFields in the same batch lets the Title be set without a separate
            // round trip for the file.
            ListItem item = uploadFile.ListItemAllFields;

            // The stored hash is what GetPackageFilesFromSiteAssets reads back to compare files.
            item["Title"] = JsonConvert.SerializeObject(new SPPackageFileInfo() { Hash = packageFile.FileHash });
            item.Update();
            // The single query sends the upload, the folder update and the Title change together.
            ExecuteQuery();
            }
        }

        /// <summary>
        /// Ensures the folders of a given path exists
        /// </summary>
        /// <param name="folderPath">The folder path.</param>
        /// <returns></returns>
        public Folder EnsureFolder(Folder ParentFolder, string FolderPath)
        {
            //normalize the slashes
            FolderPath = FolderPath.Replace('\\', '/');
            
            // RemoveEmptyEntries drops empty pieces from leading, trailing or doubled slashes.
            string[] Folders = FolderPath.Split(new char[] {'/'}, StringSplitOptions.RemoveEmptyEntries);

            string CurrentFolderName = Folders[0];

            Folder CurrentFolder = ParentFolder.Folders.Add(CurrentFolderName);
            _context.Load(CurrentFolder);
            ExecuteQuery();

            if (Folders.Length > 1)
            {
                // The remaining segments are joined again with leading slashes, which the split in
                // the next call removes.
                string NewPath = string.Empty;

                for (int x = 1; x < Folders.Length; x++)
                    NewPath += "/" + Folders[x];


                return EnsureFolder(CurrentFolder, NewPath);
            }
            else
                return CurrentFolder;
        }

        /// <summary>
        /// Loads the web, site, custom actions and site assets root in one query. It makes up to 3
        /// attempts in total, waiting 6 s and building a new context before each retry. After the
        /// third failure it throws SPFenvevanException wrapping the last error.
        /// </summary>
        private void LoadWeb()
        {
            int maxRetries = 3;
            int retries = 0;
            // Set after a failure so that the next pass waits and builds a fresh context before
            // trying again.
            bool reconnect = false;

            do
            {
                if (reconnect)
                {
                    System.Threading.Thread.Sleep(6000);
                    // The previous context is replaced by a newly signed-in one.
                    _context = GetContext(true);
                    reconnect = false;
                }

                try
                {
                    // Loads the properties other methods read later without reloading: web URL for
                    // log lines and custom actions for the removal methods.
                    _context.Load(_context.Web, 
                        w => w.Url,
                        w => w.Title, w => w.UserCustomActions);

                    // Site.Url is used as SiteName in operations and for the "~SiteCollection"
                    // token in InjectScript.
                    _context.Load(_context.Site, w => w.Url, w => w.UserCustomActions);

                    // Library, root folder and both loads above are sent together in the single
                    // query below.
                    List SiteAssetsLibrary = _context.Web.Lists.EnsureSiteAssetsLibrary();
                    _context.Load(SiteAssetsLibrary, x => x.EntityTypeName, x => x.ItemCount);
                    _uploadRootFolder = SiteAssetsLibrary.RootFolder;
                    _context.Load(_uploadRootFolder);

                    ExecuteQuery();

                    FullSiteAssetsUrl = _context.Url + _uploadRootFolder.ServerRelativeUrl;
                    AssetsUrl = _uploadRootFolder.ServerRelativeUrl;

                    if (!AssetsUrl.StartsWith("/")) AssetsUrl = "/" + AssetsUrl;

                }
                catch (Exception ex)
                {
                    retries++;
                    logger.Error("An exception occured loading " + _url + ". Will retry (" + retries + "/" + maxRetries + "): " + ex.Message);

                    // The third failure throws; on earlier failures the loop continues.
                    if(retries == maxRetries)
                    {
                        logger.Error(ex, "Could not connect to " + _url);

                        throw new SPFenvevanException("Could not connect to " + _url, ex);
                    }

                    logger.Error(ex, "Could not connect to " + _url);
                    reconnect = true;


                    // Skips the break, so the loop condition decides whether another attempt
                    // follows.
                    continue;
                }

                //loaded OK
                break;

            } while (retries < maxRetries);
        }

        /// <summary>
        /// Removes the script injection.
        /// </summary>
        /// <param name="src">The source.</param>
        public List<PackageOperation> RemoveScriptInjection(string src, bool onWeb, bool Preview)
        {
            // Returns one Uninject operation per matching custom action, in preview as well.
            List<PackageOperation> ops = new List<PackageOperation>();

            var Site = _context.Site;
            _context.Load(Site, x => x.UserCustomActions, a => a.Url);
            ExecuteQuery();

            //src may have query string, remove it
            string src_clean = (src.Contains("?") ? src.Substring(0, src.IndexOf("?")) : src);

            // Both forms are matched so an action is removed whether it was added for "app.js" or
            // "app.min.js". Matching is by prefix, so a name such as ".../app.js?v=3" is matched
            // too.
            string srcMin = GetMinifiedURL(src_clean);
            string srcNotMin = GetUnminifiedURL(src_clean);

            // Custom actions were loaded by LoadWeb and again just above, so this collection is
            // read without another query. It is copied to a list, so deleting an action does not
            // shift the items being iterated.
            var actions = (onWeb ? _context.Web.UserCustomActions : _context.Site.UserCustomActions).ToList();

            for (int i = 0; i < actions.Count; i++)
            {
                if (actions[i].Name != null)
                {
                    if (actions[i].Name.StartsWith(srcNotMin) || actions[i].Name.StartsWith(srcMin))
                    {

                        // SiteName is the site URL even when the action sits on the web.
                        ops.Add(new PackageOperation { Type = PackageOperation.Types.Uninject, FileName = actions[i].Name, SiteName = Site.Url });
                        logger.Trace("REMOVE CustomAction '" + actions[i].Name + "' on " + (onWeb ? "Web " + _context.Web.Url : "Site " + _context.Site.Url));
                        if (!Preview)
                        {
                            actions[i].DeleteObject();
                            // Each deletion is sent in its own query.
                            ExecuteQuery();
                        }
                    }
                }
            }

            return ops;
        }

        /// <summary>
        /// Example: "a/app.js" gives "a/app.min.js", while "a/app.min.js" or "a/APP.MIN.js" comes
        /// back unchanged because the check ignores case. A URL with no extension just gains
        /// ".min".
        /// </summary>
        private string GetMinifiedURL(string url)
        {
            //minified version
            string fileExtension = Path.GetExtension(url);
            string fileNameOnly = Path.GetFileNameWithoutExtension(url).ToLowerInvariant();
            bool isMinified = fileNameOnly.EndsWith(".min");

            if (isMinified == true)
                return url;
            else 
                return url.Substring(0,url.Length - fileExtension.Length) + ".min" + fileExtension;

        }

        /// <summary>
        /// Example: "a/app.min.js" drops 4 + 3 characters to "a/app" and appends ".js" again,
        /// giving "a/app.js"; a name without ".min" comes back unchanged.
        /// </summary>
        private string GetUnminifiedURL(string url)
        {
            //unminified version
            string fileExtension = Path.GetExtension(url);
            string fileNameOnly = Path.GetFileNameWithoutExtension(url).ToLowerInvariant();
            bool isMinified = fileNameOnly.EndsWith(".min");

            if (isMinified == false)
                return url;
            else
                      return url.Substring(0,url.Length - ((".min").Length + fileExtension.Length)) + fileExtension;
        }

        public List<PackageOperation> EnsureDeactivatedFeature(Guid FeatureID, bool onWeb, bool Preview)
        {
            List<PackageOperation> ops = new List<PackageOperation>();
            // This operation carries no SiteName, unlike the injection operations.
            ops.Add(new PackageOperation { Type = PackageOperation.Types.DeactivateFeature, FileName = FeatureID.ToString()});
            logger.Info("ENSURE DISABLED Feature '" + FeatureID + "' on " + (onWeb ? "Web " + _context.Web.Url : "Site " + _context.Site.Url));
            if (!Preview)
            {
                if (onWeb)
                    _context.Web.DeactivateFeature(FeatureID);
                else
                    _context.Site.DeactivateFeature(FeatureID);

                // Sends what the feature call queued and advances the throttling counters like any
                // other query.
                ExecuteQuery();
            }

            return ops;
        }

        public List<PackageOperation> EnsureActivatedFeature(Guid FeatureID, bool onWeb, bool Preview)
        {
            List<PackageOperation> ops = new List<PackageOperation>();
            // Recorded in preview too, so the returned list describes the intended change.
            ops.Add(new PackageOperation { Type = PackageOperation.Types.ActivateFeature, FileName = FeatureID.ToString() });

            logger.Info("ENSURE ENABLED Feature '" + FeatureID + "' on " + (onWeb ? "Web " + _context.Web.Url : "Site " + _context.Site.Url));

            if (!Preview)
            {
                if (onWeb)
                    _context.Web.ActivateFeature(FeatureID);
                else
                    _context.Site.ActivateFeature(FeatureID);

                // Sends the queued activation; a server error propagates to the caller.
                ExecuteQuery();
            }

            return ops;
        }

        /// <summary>
        /// Injects the script via CustomAction
        /// </summary>
        /// <param name="script">The script.</param>
        /// <param name="file">The file.</param>
        /// <param name="fullUrl">The full URL.</param>
        /// <param name="onWeb">if set to <c>true</c> [on web].</param>
        /// <param name="Preview">if set to <c>true</c> [preview].</param>
        /// <param name="autoMinificationEnabled">if set to <c>true</c> [automatic minification enabled].</param>
        public List<PackageOperation> InjectScript(ScriptInjectionConfig script, PackageFile file, string fullUrl, bool onWeb, bool Preview, bool autoMinificationEnabled)
        {
            List<PackageOperation> ops = new List<PackageOperation>();

            // Local path of the file; it is read only for inline scripts.
            string src = file.FullPath;

            if (autoMinificationEnabled == true)
            {
                //eg MathJax.js => look into MathJax.min.js if that file exists use that instead of the one referenced by the package
                string MinifiedDir = Path.GetDirectoryName(file.FullPath);
                // Example: local "C:\pkg\js\app.js" or "app.min.js" both lead to a check for
                // "C:\pkg\js\app.min.js". Replace removes every ".min" in the name, not just the
                // ending.
                string NonMinifiedFileName = Path.GetFileNameWithoutExtension(file.FullPath);
                if (NonMinifiedFileName.EndsWith(".min"))
                    NonMinifiedFileName = NonMinifiedFileName.Replace(".min", "");

                //Won't look for files with MIN in the name as not part of pkgsvida...
                string MinifiedFilePath = Path.Combine(MinifiedDir, NonMinifiedFileName + ".min" + Path.GetExtension(file.FullPath));

                // The minified file is chosen only if it exists on the local disk; the URL is then
                // switched to match.
                if (System.IO.File.Exists(MinifiedFilePath))
                {
                    fullUrl = GetMinifiedURL(fullUrl);
                    src = MinifiedFilePath;
                }
            }

            // First remove anything
            ops.AddRange( RemoveScriptInjection(fullUrl, onWeb, Preview) );

            string script_data = null;
            // Only the inline type reads the file here; a read failure is logged and rethrown.
            if (script.Type == Enum.ScriptInjectionType.Inline)
            {
                // Read the fully qualified source file URL
                try
                {
                    script_data = System.IO.File.ReadAllText(src);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Could not read file content");
                    throw;
                }
            }

            // An inline script whose file is empty adds nothing, while other types always go on to
            // add the action.
            if ((script.Type != Enum.ScriptInjectionType.Inline) || ((script_data != null) && (script_data != "")))
            { 

            try
            {

                // Message records the injection type alongside the script name.
                ops.Add(new PackageOperation { Type = PackageOperation.Types.Inject, FileName = script.Name, SiteName = _context.Site.Url, Message = script.Type.ToString() });
                logger.Info("ADD CustomAction '"+ script.Name +"' on " +(onWeb ? "Web " + _context.Web.Url : "Site " + _context.Site.Url));

                if (!Preview)
                {
                    string data = script_data;

                    // External inline builds a small loader script instead of embedding file
                    // content. The URL is encoded as a quoted JavaScript string.
                    if (script.Type == Enum.ScriptInjectionType.ExtenalInline)
                    {
                        // Random variables so that the package can create a number of these
                        var myRand1 = "q" + RandomString(5);
                        var myRand2 = "q" + RandomString(5);
                        data = string.Format("var {0} = document.getElementsByTagName('head')[0]; var {1} = document.createElement('script'); {1}.src = {2}; {1}.type = 'text/javascript'; {0}.appendChild({1});", myRand1, myRand2, HttpUtility.JavaScriptStringEncode(fullUrl, true));
                    }

                    // The new action goes on the web or the site, the same scope that
                    // RemoveScriptInjection cleared.
                    UserCustomAction action = (onWeb ? _context.Web.UserCustomActions.Add() : _context.Site.UserCustomActions.Add());
                    action.Location = "ScriptLink";
                    action.Sequence = script.Sequence;
 

                    // The URL is used as the name so later runs of the removal methods can find
                    // this action by prefix.
                    action.Name = fullUrl;

                    action.Description = "[sp-fenvevan] Part of [" + _packageName + "] package";

                    if ((script.Type == Enum.ScriptInjectionType.ExtenalInline) || (script.Type == Enum.ScriptInjectionType.Inline))
                        action.ScriptBlock = data;
                    else
                    {
                        // Pass the fully qualified source file URL
                        action.ScriptSrc = fullUrl.Replace(_context.Site.Url.TrimEnd('/'), "~SiteCollection");
                    }
                    
                    action.Update();
                    // The add and update are sent in one query.
                    ExecuteQuery();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not add ScriptLink");
                throw;
            }
            }

            return ops;
        }

        /// <summary>
        /// Injects the stylesheet via CustomAction.
        /// </summary>
        /// <param name="css">The CSS.</param>
        /// <param name="file">The file.</param>
        /// <param name="fullUrl">The full URL.</param>
        /// <param name="onWeb">if set to <c>true</c> [on web].</param>
        /// <param name="Preview">if set to <c>true</c> [preview].</param>
        /// <param name="autoMinificationEnabled">if set to <c>true</c> [automatic minification enabled].</param>
        public List<PackageOperation> InjectStylesheet(StylesheetInjectionConfig css, PackageFile file, string fullUrl, bool onWeb, bool Preview, bool autoMinificationEnabled)
        {
            List<PackageOperation> ops = new List<PackageOperation>();

            //1. REMOVE FIRST ANY CSS CONFIG
            ops.AddRange(RemoveScriptInjection(fullUrl, onWeb, Preview));

            //2.minification
            if (autoMinificationEnabled == true)
            {
                //eg MathJax.js => look into MathJax.min.js if that file exists use that instead of the one referenced by the package
                string MinifiedDir = Path.GetDirectoryName(file.FullPath);
                string NonMinifiedFileName = Path.GetFileNameWithoutExtension(file.FullPath);
                if (NonMinifiedFileName.EndsWith(".min"))
                    NonMinifiedFileName = NonMinifiedFileName.Replace(".min", "");

                //Won't look for files with MIN in the name as not part of pkgsvida...
                string MinifiedFilePath = Path.Combine(MinifiedDir, NonMinifiedFileName + ".min" + Path.GetExtension(file.FullPath));

                // Only the URL changes here; a stylesheet is never read from disk.
                if (System.IO.File.Exists(MinifiedFilePath))
                {
                    fullUrl = GetMinifiedURL(fullUrl);
                }
            }

            //2. ADD
            try
            {
                // Recorded in preview too; unlike scripts, no Message is set.
                ops.Add(new PackageOperation { Type = PackageOperation.Types.Inject, FileName = css.Name, SiteName = _context.Site.Url });
                logger.Info("ADD CustomAction '" + css.Name + "' on " + (onWeb ? "Web " + _context.Web.Url : "Site " + _context.Site.Url));
                if (!Preview)
                {

                    // Encoded without surrounding quotes because the URL sits inside the
                    // single-quoted JavaScript string.
                    string data = string.Format("document.write('<link rel=\"stylesheet\" href=\"{0}\" />');", HttpUtility.JavaScriptStringEncode(fullUrl, false));

                    UserCustomAction action = (onWeb ? _context.Web.UserCustomActions.Add() : _context.Site.UserCustomActions.Add());
                    action.Location = "ScriptLink";
                    action.Sequence = css.Sequence;
                    // The stylesheet URL is the action name, so the same prefix-based removal
                    // applies to it.
                    action.Name = fullUrl;
                    action.Description = "[sp-fenvevan] Part of [" + _packageName + "] package";
                    action.ScriptBlock = data;
                    action.Update();
                    // Sends the new action; errors are logged and rethrown below.
                    ExecuteQuery();
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not add Stylesheet");
                throw;
            }


            return ops;

        }

        /// <summary>
        /// Removes custom actions whose Name starts with mustStartWith. A null list removes all of
        /// them. Otherwise an action is deleted when its name starts with no entry of the list (in
        /// either minified or plain form). Errors from those deletes are logged and ignored.
        /// </summary>
        public List<PackageOperation> RemoveScriptInjectionsNotStartingWith(string mustStartWith, List<string> notStartingWithList, bool onWeb, bool Preview)
        {

            List<PackageOperation> ops = new List<PackageOperation>();

            var Site = _context.Site;
            
            logger.Trace(_context.Url + " - Removing unrecognized package injections for " + (onWeb ? "Web " + _context.Web.Url : "Site " + _context.Site.Url));

            logger.Trace("Checking for CustomActions where Name starts with '" + mustStartWith + "'");

            // Uses the custom actions already loaded, such as by LoadWeb, with no query here. The
            // copy keeps deletions from disturbing the loop.
            var actions = onWeb ? _context.Web.UserCustomActions.ToList() : _context.Site.UserCustomActions.ToList();

            for (int i = 0; i < actions.Count; i++)
            {
                string actionName = actions[i].Name;
                // Actions without a name are never removed.
                if (!string.IsNullOrEmpty(actionName))
                {

                    logger.Info("CUSOMACTION: " + actionName);

                    if (actionName.StartsWith(mustStartWith))
                    {
                        //if notStarting list == NULL then remove it anyway...
                        if (notStartingWithList == null)
                        {
                            // Here a failed delete query propagates, unlike the list branch below.
                            ops.Add(new PackageOperation { Type = PackageOperation.Types.Uninject, FileName = actions[i].Name, SiteName = Site.Url });
                            logger.Info("DEL CustomAction '" + actions[i].Name + "' from " + (onWeb ? "Web " + _context.Web.Url : "Site " + _context.Site.Url));
                            if (!Preview)
                            {
                                actions[i].DeleteObject();
                                ExecuteQuery();
                            }
                        }
                        else
                        {
                            // Example: list ["u/a.js", "u/b.js"] with action "u/c.js" matches
                            // neither entry and is deleted at the last index. Action "u/a.min.js"
                            // matches the first entry's minified form and stops the loop. An empty
                            // list never enters the loop, so nothing is deleted.
                            for (int j = 0; j < notStartingWithList.Count; j++)
                            {
                                string l = notStartingWithList[j];

                                //src may have query string, remove it
                                string src_clean = (l.Contains("?") ? l.Substring(0, l.IndexOf("?")) : l);

                                string srcMin = GetMinifiedURL(src_clean);
                                string srcNotMin = GetUnminifiedURL(src_clean);
                                
                                // Diagnostic only; it does not change what happens next.
                                if (_context.HasPendingRequest)
                                {
                                    logger.Trace("HAS PENDING REQUEST");
                                }

                                // An action is deleted once, after no entry of the list has matched it.
                                if (actionName.StartsWith(srcNotMin) || actionName.StartsWith(srcMin))
                                    break;
                                if (j == notStartingWithList.Count - 1)
                                {
                                    ops.Add(new PackageOperation { Type = PackageOperation.Types.Uninject, FileName = actions[i].Name, SiteName = Site.Url });
                                    logger.Info("DEL CustomAction '" + actions[i].Name + "' from " + (onWeb ? "Web " + _context.Web.Url : "Site " + _context.Site.Url));
                                    if (!Preview)
                                    {
                                        logger.Trace("BEFORE Delete Object");
                                        // These checks only write trace lines; the delete below
                                        // runs regardless of their result.
                                        if (actions[i].ServerObjectIsNull!=null)
                                        {
                                            logger.Trace("Serverobjectisnull has valure");
                                            if (actions[i].ServerObjectIsNull.Value)
                                            {
                                                logger.Trace("Serverobjectisnull is true");
                                            }
                                            else
                                            {
                                                logger.Trace("Serverobjectisnull is false");
                                            }
                                        }

                                        actions[i].DeleteObject();
                                        logger.Trace("AFTER Delete Object");
                                        try
                                        {
                                            ExecuteQuery();
                                        }
                                        catch (Exception)
                                        {
                                            logger.Trace("error.. Moving on...");
                                        }
                                        
                                    }
                                }
                            }
                        }
                    }
                }
            }


            return ops;
        }

        /// <summary>
        /// Each character is drawn from 26 uppercase letters and 10 digits using the shared static
        /// Random.
        /// </summary>
        public static string RandomString(int length)
        {
            return new string(Enumerable.Repeat("ABCDEFGHIJKLMNOPQRSTUVWXYZ" + "0123456789", length)
              .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Shared by all calls to RandomString.
        /// </summary>
        static Random random = new Random();

        #region Private Helper Methods

        /// <summary>
        /// Gets the context.
        /// </summary>
        /// <param name="reconnect">if set to <c>true</c> [reconnect].</param>
        /// <returns></returns>
        private ClientContext GetContext(bool reconnect = false)
        {
            logger.Trace("Creating ClientContext for " + _url);

            // The PnP authentication manager builds a context signed in with the stored user name,
            // password and domain.
            AuthenticationManager authManager = new AuthenticationManager();

            if (reconnect)
                logger.Info("Attempting to reconnect (" + _url + ")");

            ClientContext clientContext = authManager.GetNetworkCredentialAuthenticatedContext(_url, _username, _password, _domain);
            // 300000 ms is five minutes per request.
            clientContext.RequestTimeout = 300000;
            // Every outgoing web request is traced through the handler below.
            clientContext.ExecutingWebRequest += ClientContext_ExecutingWebRequest;
            return clientContext;
        }

        private void ClientContext_ExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            // Logs the HTTP method and address of each request at trace level.
            logger.Trace("WebRequest " + e.WebRequestExecutor.WebRequest.Method + " " + e.WebRequestExecutor.WebRequest.RequestUri);
        }

        #endregion

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // The null check makes a second Dispose harmless; after it, methods that use _context
            // can no longer run.
            if (_context != null)
            {
                _context.Dispose();
                _context = null;
            }
        }
    }
}
