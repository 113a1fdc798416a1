/*
 * Syncs a local folder of package files to a remote site and manages the site's script, stylesheet
 * and feature changes. GetFiles walks the source folder once, skips ignored paths and caches the
 * result. RefreshFileData then compares that list with the remote package listing by name and
 * hash. This fills the new, updated and to-delete lists that SyncFiles and InjectFiles read.
 * Connect lazily creates the one root SharePointManager that remote actions share, and any web
 * other than the target site gets its own short-lived manager. Each remote step adds its results
 * to one operations list, which callers read through GetOperations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SP.Fenvevan.Core.Models;
using NLog;
using SP.Fenvevan.Core.Extensions;
using System.Text.RegularExpressions;
using ScriptInjectionConfig = SP.Fenvevan.Core.Models.PackageConfiguationInjectionScript;
using StylesheetInjectionConfig = SP.Fenvevan.Core.Models.PackageConfiguationInjectionStylesheet;

namespace SP.Fenvevan.Core
{
    /// <summary>
    /// Disposing an instance releases the root connection that Connect created, if there is one.
    /// </summary>
    public class PackageManager : IDisposable 
    {

        private static Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Grows for the whole life of the instance and nothing here clears it. Repeated calls keep
        /// adding to it, and the "no changes" checks also see entries from earlier calls.
        /// </summary>
        private List<PackageOperation> _operations = new List<PackageOperation>();
        private PackageConfiguration _config;
        /// <summary>
        /// Cached result of EnumerateFiles. It is null until the first GetFiles call, and disk
        /// changes made after that call are not picked up.
        /// </summary>
        private List<PackageFile> _files;
        private SharePointManager _spManager;
        /// <summary>
        /// Overrides the configured SoothingMs when set. GetSoothingMs reads it, so set it before
        /// Connect if it should affect the root connection.
        /// </summary>
        public int? SoothingMs = null;
        public bool Preview { get; set; } = false;
        #region Constructors
        /// <summary>
        /// Only stores the configuration; no disk or network access happens until GetFiles or
        /// Connect.
        /// </summary>
        public PackageManager(PackageConfiguration Config)
        {
            _config = Config;
        }
        #endregion Constructors

        #region Methods
        /// <summary>
        /// Enumerates on the first call and returns the same list instance afterwards, so a caller
        /// that modifies the list changes the cache.
        /// </summary>
        public List<PackageFile> GetFiles()
        {
            if (_files == null)
                _files = EnumerateFiles();
            return (_files);
        }
        /// <summary>
        /// Makes File relative to the source path, then tests it against each ignore entry. An
        /// entry wrapped in slashes is a case-insensitive regex that may match anywhere in the
        /// relative path. Any other entry must equal the path exactly, case included. For example
        /// "/\.map$/" excludes "js\app.js.map", while "js\app.js" excludes only that one file.
        /// Returns false when IgnoreFiles is null. Directories go through the same test, so
        /// excluding a folder path skips its whole subtree.
        /// </summary>
        bool IgnorePath(string File)
        {
            if (_config.IgnoreFiles != null)
            {
                // Assumes File lies under GetSourcePath(), because the cut relies on that prefix
                // length; leading backslashes are then dropped.
                var file = File.Substring(_config.GetSourcePath().Length).TrimStart('\\');
                foreach (var ignore in _config.IgnoreFiles)
                {
                    if (ignore.StartsWith("/") && ignore.EndsWith("/"))
                    {
                        // Trim('/') removes every leading and trailing slash, so a pattern that
                        // itself ends in a slash loses it.
                        Regex rgx = new Regex(ignore.Trim('/'), RegexOptions.IgnoreCase);
                        if (rgx.IsMatch(file))
                        {
                            logger.Trace("Excluding file '" + file + "' matching ignore pattern: " + ignore);
                            return true;
                        }
                    }
                    else
                    {
                        if (file == ignore)
                        {
                            logger.Trace("Excluding file '" + file + "' matching ignore pattern: " + ignore);
                            return true;
                        }
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Recurses depth-first, so a folder's files come before the files of its subfolders. Only
        /// the outermost call, which gets no FolderPath, starts from the source path and logs the
        /// total. Nested calls pass full directory paths.
        /// </summary>
        List<PackageFile> EnumerateFiles(string FolderPath = null)
        {
            bool isTopDirectory = false;
            var result = new List<PackageFile>();
            if (FolderPath == null)
            {
                FolderPath = _config.GetSourcePath();
                isTopDirectory = true;
            }
            logger.Trace("Enumerating local files in " + FolderPath);
            DirectoryInfo folder = new DirectoryInfo(FolderPath);
            foreach (var file in folder.GetFiles())
            {
                if (IgnorePath(file.FullName)) continue;
                // The path is cut against the source root, not the current folder. A nested file
                // therefore keeps its subfolder, e.g. "css\site.css", with backslash separators.
                var relativePath = file.FullName.Substring(_config.GetSourcePath().Length).TrimStart('\\');
                result.Add(new PackageFile(file.FullName, relativePath));
                logger.Trace("Found file " + relativePath + " (" + file.FullName + ")");
            }
            foreach (var directory in folder.GetDirectories())
            {
                if (IgnorePath(directory.FullName)) continue;
                result.AddRange(EnumerateFiles(directory.FullName));
            }
            // Summed at every level but logged only at the top, where it covers the whole tree.
            long fileSize = result.Sum(x => x.Bytes);
            if (isTopDirectory)
                logger.Info("Found " + result.Count + " local file(s) with a size of " + PackageConfiguration.BytesToString(fileSize));
            return (result);
        }
        /// <summary>
        /// Returns the live list, so it also shows operations added after this call.
        /// </summary>
        public List<PackageOperation> GetOperations()
        {
            return (_operations);
        }
        /// <summary>
        /// Only the first call builds the manager. Later changes to SoothingMs or to the target
        /// site settings do not reach the root connection.
        /// </summary>
        public void Connect()
        {
            if (_spManager != null) return;
            _spManager = new SharePointManager(_config.TargetSite.Url, _config.TargetSite.Username, _config.TargetSite.Password, _config.TargetSite.Domain, _config.Name, GetSoothingMs());
        }
        /// <summary>
        /// Priority is the instance SoothingMs, then the configured SoothingMs, then 5000. For
        /// example, config 2000 with the instance value null gives 2000. An instance value of 0
        /// gives 0, because HasValue is true.
        /// </summary>
        public int GetSoothingMs()
        {
            var result = _config.SoothingMs.HasValue?_config.SoothingMs.Value:5000;
            if (SoothingMs.HasValue)
                result = SoothingMs.Value;
            return (result);
        }
        /// <summary>
        /// Stops at the first bad name and logs why. Each name is checked for the forbidden
        /// characters first, and only if it has none, for the listed folder-like suffixes through
        /// EndsWithAny. With ignoreInvalidFilenames set, the errors are still logged but the result
        /// is forced to true.
        /// </summary>
        bool FilenamesAreValid(List<string> filesToCheck, bool ignoreInvalidFilenames)
        {
            bool valid = true;
            foreach (var file in filesToCheck)
            {
                if (file.ContainsAny("~", "#", "%", "&", ":", "<", ">", "?", "+", "|", "\""))
                {
                    logger.Error(file + " contain invalid characters (~#%&:<>?+|\" are not valid)");
                    logger.Info("See *http://support.microsoft.com/kb/905231/en-us* for information");
                    logger.Debug(file);
                    valid = false;
                    break;
                }
                else
                {
                    if (file.EndsWithAny(".files", "_files", "-Dateien", "_fichiers", "_bestanden", "_file", "_archivos", "-filer", "_tiedostot", "_pliki", "_soubory", "_elemei", "_ficheiros", "_arquivos", "_dosyalar", "_datoteke", "_fitxers", "_failid", "_fails", "_bylos", "_fajlovi", "_fitxategiak"))
                    {
                        logger.Error(file + " has a non-allowed filename is not allowed(~#%&:<>?+|\" are not valid)");
                        logger.Info("See *http://support.microsoft.com/kb/905231/en-us* for information");
                        logger.Debug(file);
                        valid = false;
                        break;
                    }
                }
            }
            // Applied after the loop, so the errors are logged even when they are then ignored.
            if (ignoreInvalidFilenames)
                valid = true;
            return valid;
        }
        bool FilenameIsValid(string Filename)
        {
            return (true);
        }
        /// <summary>
        /// Throws SPFenvevanException when any of these is missing or invalid: the package name,
        /// the source root path, the target site or its URL. It also throws when a configured
        /// script has no local file. It returns false only when a local filename is invalid. The
        /// order matters: for example, TargetSite is tested for null before its Url is read.
        /// Calling it also enumerates and caches the local files.
        /// </summary>
        public bool ValidatePackage()
        {
            bool result = true;

            logger.Trace("Validating package name existance");
            if (String.IsNullOrEmpty(_config.Name))
                throw new SPFenvevanException("Package name is missing");
            logger.Trace("Validating package name");
            // The package name goes through the same filename rules because the asset URLs built
            // below use it as a path segment.
            if (!FilenamesAreValid(new List<string> { _config.Name }, false))
                throw new SPFenvevanException("Package name is not valid");
            logger.Trace("Validating source root path");
            if (String.IsNullOrEmpty(_config.SourceRootPath))
                throw new SPFenvevanException("Source Root Path is missing");
            logger.Trace("Validating target site");
            if (_config.TargetSite == null)
                throw new SPFenvevanException("Target Site is missing");
            logger.Trace("Validating target site url");
            if (String.IsNullOrEmpty(_config.TargetSite.Url))
                throw new SPFenvevanException("Target Site URL");

            var filesInPackage = GetFiles();
            if (FilenamesAreValid(filesInPackage.Select(x => x.Name).ToList(), false))
            {
                logger.Trace("Checking for missing injection files");
                // Collects the name of each configured script, across all injection entries, that
                // no local file's Name equals exactly; the comparison is case-sensitive. Only the
                // Scripts of each entry are looked at here.
                var missingFiles = _config.Injection.SelectMany(i => i.Scripts.Where(script => !filesInPackage.Any(lf => lf.Name == script.Name)).Select(s => s.Name)).ToList();
                if (missingFiles.Count > 0)
                {
                    result = false;
                    logger.Warn("File to inject (" + missingFiles.Count + ") was not found on disk.");
                    logger.Warn("Please review the following files:");
                    foreach (var missingFile in missingFiles)
                        logger.Warn("- " + _config.GetSourcePath(missingFile).Replace("/", "\\"));
                    // Throws after logging, so the log shows each missing file as a source path
                    // and the exception message lists the names.
                    throw new SPFenvevanException("Files in inection config was not found (" + String.Join(", ",missingFiles) + ")");
                }
            }
            else
            {
                // Invalid local filenames give false without throwing; FilenamesAreValid has
                // already logged the details.
                result = false;
            }

            return (result);
        }
        /// <summary>
        /// Runs once per instance, because a non-null remoteFiles acts as the done flag, and it
        /// needs Connect first. New files are local names with no exact remote match. Deletions are
        /// remote files that have a hash and no local match once slashes are unified and case is
        /// lowered. Updates come from GetUpdatedFiles. For example, local "JS\a.js" against remote
        /// "js/a.js" counts as a new file but not a deletion.
        /// </summary>
        private void RefreshFileData()
        {
            if (remoteFiles != null) return;
            logger.Trace("Creating file lists...");
            remoteFiles = _spManager.GetPackageFilesFromSiteAssets(_config.Name);
            localFiles = GetFiles();
            newFiles = localFiles.Where(lf => !remoteFiles.Any(ef => ef.Name == lf.Name)).ToList();
            filesToDelete = remoteFiles.Where(x => !String.IsNullOrEmpty(x.FileHash) && !localFiles.Any(lf => lf.Name.Replace("\\", "/").ToLowerInvariant() == x.Name.Replace("\\", "/").ToLowerInvariant() )).ToList();
            updatedFiles = GetUpdatedFiles(localFiles, remoteFiles);
        }
        #endregion Methods

        #region Remote Actions
        /// <summary>
        /// Queues deletion of the package folder. If any injection is configured, it then asks each
        /// manager to remove script injections, passing the package folder URL prefix and no URLs
        /// to keep. This covers the root site and each configured web, or every listed web when
        /// Purge is set. Each web is handled in both web scope (true) and site scope (false).
        /// Preview is passed on to every remote call.
        /// </summary>
        public void Uninstall(bool Preview, bool Purge)
        {
            Connect();
            _operations.AddRange(_spManager.DeleteFolder(_config.Name, Preview));
            if (_config.Injection.Count > 0)
            {
                // Collects the Webs of all injection entries and normalizes them, so "Sub", "/sub"
                // and "/sub//" all collapse to "/sub/".
                var webUrls = _config.Injection.Where(i => i.Webs != null).SelectMany(i => i.Webs).ToList();
                if (webUrls == null) webUrls = new List<string>();
                for (int i = 0; i < webUrls.Count; i++)
                    webUrls[i] = NormalizeSiteURL(webUrls[i]);
                var distinctWebUrls = webUrls.Distinct().ToList();
                if (Purge)
                {
                    distinctWebUrls = new List<string>();
                    // Purge replaces the configured webs with every web URL, made relative by
                    // cutting off the target URL's length. This assumes each listed URL starts
                    // with the target URL. For example, target T and listed T + "/sub" give
                    // "/sub", and the target itself gives "".
                    var allsitesfrom = _spManager.GetAllWebURLs();
                    foreach (var site in allsitesfrom)
                    {
                        string webURL = site.Substring(_config.TargetSite.Url.Length);
                        distinctWebUrls.Add(webURL);
                    }
                }
                // Site-scope removal on the root connection runs once up front, whatever webs are
                // listed.
                _operations.AddRange(_spManager.RemoveScriptInjectionsNotStartingWith(_spManager.FullSiteAssetsUrl + "/" + _config.Name + "/", null, false, Preview));
                foreach (var webURL in distinctWebUrls)
                {
                    string finalURL = _config.TargetSite.Url.TrimEnd('/') + webURL;
                    logger.Info((Purge ? "Purging" : "Removing") + " CustomActions from " + finalURL);
                    // The target site itself reuses the root connection. Any other web gets its
                    // own manager, which is disposed once both scopes are done.
                    if (finalURL.TrimEnd('/') != _config.TargetSite.Url.TrimEnd('/'))
                    {
                        using (var newSite = new SharePointManager(finalURL, _config.TargetSite.Username, _config.TargetSite.Password, _config.TargetSite.Domain, _config.Name, GetSoothingMs()))
                        {
                            _operations.AddRange(newSite.RemoveScriptInjectionsNotStartingWith(_spManager.FullSiteAssetsUrl + "/" + _config.Name + "/", null, false, Preview));
                            _operations.AddRange(newSite.RemoveScriptInjectionsNotStartingWith(_spManager.FullSiteAssetsUrl + "/" + _config.Name + "/", null, true, Preview));
                        }
                    }
                    else
                    {

                        _operations.AddRange(_spManager.RemoveScriptInjectionsNotStartingWith(_spManager.FullSiteAssetsUrl + "/" + _config.Name + "/", null, true, Preview));
                        _operations.AddRange(_spManager.RemoveScriptInjectionsNotStartingWith(_spManager.FullSiteAssetsUrl + "/" + _config.Name + "/", null, false, Preview));
                    }
                }
            }
            // Checks every operation collected so far on this instance, not just the ones from
            // this call.
            if (!_operations.Any(o => o.Type == PackageOperation.Types.Uninject))
                Console.WriteLine("Found no CustomActions to remove");
                
        }
        /// <summary>
        /// Writes an AnalysisBase holding every web URL from the root connection to filename as
        /// indented JSON. StreamWriter overwrites any existing file. A write failure is logged and
        /// rethrown unchanged.
        /// </summary>
        public void CreateAnalysis(string filename)
        {
            Connect();
            AnalysisBase analysis = new AnalysisBase();
            analysis.AllSiteURLS = _spManager.GetAllWebURLs();

            logger.Info("Found " + analysis.AllSiteURLS.Count + " sites");
            try
            {
                var serializer = new Newtonsoft.Json.JsonSerializer();
                serializer.Formatting = Newtonsoft.Json.Formatting.Indented;
                using (var sw = new StreamWriter(filename))
                {
                    using (var writer = new Newtonsoft.Json.JsonTextWriter(sw))
                    {
                        serializer.Serialize(writer, analysis);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Could not write the analysis file");
                throw;
            }
        }

        /// <summary>
        /// Works out which files to upload and delete and records them as operations. It then
        /// uploads before it deletes, and each call honours Preview. Without Force, only new and
        /// hash-changed files are uploaded. With Force, every local file is uploaded, but the
        /// deletions are the same either way. If validation fails and skipFilenameValidation is
        /// false, nothing is compared or transferred.
        /// </summary>
        public void SyncFiles(bool Force = false, bool skipFilenameValidation = false, bool Preview = false)
        {
            Connect();
            List<PackageFile> localFiles = GetFiles();
            if (FilenamesAreValid(localFiles.Select(x => x.Name).ToList(), skipFilenameValidation))
            {
                // RefreshFileData runs only once per instance, so a second SyncFiles on the same
                // instance reuses the first comparison.
                RefreshFileData();

                List<PackageFile> filesToUpload = new List<PackageFile>();
                if (!Force)
                {
                    filesToUpload.AddRange(newFiles);
                    filesToUpload.AddRange(updatedFiles);
                }
                else
                {
                    logger.Info("[FORCE] Uploading all files");
                    filesToUpload.AddRange(localFiles);
                }
                // Operations are recorded before the remote calls, so they list the intended
                // changes in preview mode as well.
                foreach (var file in filesToDelete)
                    _operations.Add(new PackageOperation() { FileName = file.FullPath, Type = PackageOperation.Types.Delete });
                foreach (var file in filesToUpload)
                    _operations.Add(new PackageOperation() { FileName = file.FullPath, Type = PackageOperation.Types.Upload, SiteName = _spManager.AssetsUrl + "/" + file.Name });
                foreach (var file in filesToUpload)
                {
                    _spManager.UploadFileToSiteAssets(_config.Name, file, Preview);
                }
                foreach (var file in filesToDelete)
                    _spManager.DeleteFile(file.FullPath, Preview);
            }
            // Like the other checks, this looks at all operations of the instance.
            if (!_operations.Any(x => x.Type == PackageOperation.Types.Upload || x.Type == PackageOperation.Types.Delete))
            {
                logger.Info("No file changes detected.");
            }
        }
        /// <summary>
        /// Lower-cases the URL, makes sure it has a leading and a trailing slash, and collapses
        /// runs of slashes. For example, "Sites//News" becomes "/sites/news/", and an empty string
        /// becomes "/". The URL comparisons elsewhere only work when both sides pass through here.
        /// </summary>
        string NormalizeSiteURL(string site)
        {
            site = site.ToLower();
            if (!site.StartsWith("/")) site = "/" + site;
            if (!site.EndsWith("/")) site += "/";

            Regex r = new Regex("\\/{2,}");
            site = r.Replace(site, "/");

            return (site);
        }
        /// <summary>
        /// Deactivates each id in DisableFeatureIds through the root connection, with onWeb
        /// choosing web or site scope. Unlike the other feature calls, its results are not added to
        /// the operations list.
        /// </summary>
        void DisableFeaturesOnSite(FeatureConfig featuresToDisable, bool onWeb, bool Preview)
        {
            foreach (Guid FeatureId in featuresToDisable.DisableFeatureIds)
            {
                _spManager.EnsureDeactivatedFeature(FeatureId, onWeb, Preview);
            }
        }
        /// <summary>
        /// Reads the localFiles field that RefreshFileData fills, so that must run first. A script
        /// with no local file of the same name is skipped without logging. The URL points into
        /// rootSite's package assets and ends with "?" plus the file hash, e.g.
        /// ".../pkg/js/app.js?abc123". Each file content therefore gets its own URL.
        /// </summary>
        void InjectScriptsOnSite(List<ScriptInjectionConfig> scriptsToInject, string targetUrl, SharePointManager targetSite, SharePointManager rootSite, bool onWeb, bool Preview, bool autoMinificationEnabled)
        {
            logger.Trace("Injecting " + scriptsToInject.Count + " scripts on " + targetUrl);
            foreach (var script in scriptsToInject)
            {
                var file = localFiles.FirstOrDefault(f => f.Name == script.Name);
                if (file != null)
                {
                    var url = rootSite.FullSiteAssetsUrl + "/" + _config.Name + "/" + script.Name + "?" + file.FileHash;
                    _operations.AddRange(targetSite.InjectScript(script, file, url, onWeb, Preview, autoMinificationEnabled));
                }
            }
        }
        /// <summary>
        /// Works like InjectScriptsOnSite for stylesheets and has the same dependency on
        /// RefreshFileData having filled localFiles.
        /// </summary>
        void InjectStylesheetssOnSite(List<StylesheetInjectionConfig> stylesheetsToInject, string targetUrl, SharePointManager targetSite, SharePointManager rootSite, bool onWeb, bool Preview, bool autoMinificationEnabled)
        {
            logger.Trace("Injecting " + stylesheetsToInject.Count + " stylesheets on " + targetUrl);
            foreach (var style in stylesheetsToInject)
            {
                var file = localFiles.FirstOrDefault(f => f.Name == style.Name);
                if (file != null)
                {
                    var url = rootSite.FullSiteAssetsUrl + "/" + _config.Name + "/" + style.Name + "?" + file.FileHash;
                    _operations.AddRange(targetSite.InjectStylesheet(style, file, url, onWeb, Preview, autoMinificationEnabled));
                }
            }
        }
        /// <summary>
        /// Builds the keep list from each configured script and stylesheet URL under rootSite's
        /// package folder. Each URL stops at the "?" that comes before the hash in the inject
        /// helpers, so the keep entries do not depend on the current hash. It passes the package
        /// folder prefix and the keep list to the target in the chosen scope.
        /// </summary>
        void CleanupScriptInjectionsOnSite(List<ScriptInjectionConfig> scriptsToKeep, List<StylesheetInjectionConfig> stylesToKeep, string targetUrl, SharePointManager targetSite, SharePointManager rootSite, bool onWeb, bool Preview)
        {
            List<string> urls = new List<string>();
            foreach (var script in scriptsToKeep)
            {
                urls.Add(rootSite.FullSiteAssetsUrl + "/" + _config.Name + "/" + script.Name + "?");
            }
            foreach (var script in stylesToKeep)
            {
                urls.Add(rootSite.FullSiteAssetsUrl + "/" + _config.Name + "/" + script.Name + "?");
            }
            _operations.AddRange(targetSite.RemoveScriptInjectionsNotStartingWith(rootSite.FullSiteAssetsUrl + "/" + _config.Name + "/", urls, onWeb, Preview));
        }
        public void DisableEnableFeatures(bool Preview)
        {
            Connect();
            if (_config.Features.Count > 0)
            {
                // URLs are normalized the same way as for injection, so differences in case and
                // slashes do not create separate webs.
                var webUrls = _config.Features.Where(i => i.Urls != null).SelectMany(i => i.Urls).ToList();
                if (webUrls == null) webUrls = new List<string>();
                for (int i = 0; i < webUrls.Count; i++)
                    webUrls[i] = NormalizeSiteURL(webUrls[i]);
                var distinctWebUrls = webUrls.Distinct().ToList();
                // "/*/" as the only URL reaches every web, each made relative to the target URL as
                // Uninstall's purge does; the entries configured with "/*/" apply to each.
                bool allWebs = distinctWebUrls.Count == 1 && distinctWebUrls.FirstOrDefault() == "/*/";
                if (allWebs)
                {
                    var allsites = _spManager.GetAllWebURLs();
                    // Each listed URL is cut to the part after the target URL and then normalized,
                    // so the target itself becomes "/".
                    distinctWebUrls = allsites.Select(site => NormalizeSiteURL(site.Substring(_config.TargetSite.Url.Length))).ToList();
                }
                foreach (var siteURL in distinctWebUrls)
                {
                    // Entries are matched on webURL, while the connection uses siteURL; the two
                    // differ only when allWebs is set.
                    string webURL = allWebs ? "/*/" : siteURL;
                    string finalURL = _config.TargetSite.Url.TrimEnd('/') + siteURL;
                    logger.Info("Checking features for Web " + finalURL + ".");
                    // An entry matches when one of its normalized URLs equals webURL and its Type
                    // fits. DistinctBy keeps each feature id once, even when several entries list
                    // it.
                    var enableDisableFeaturesSite = _config.Features.Where(i =>
                        i.Urls != null && i.Urls.Any(s => NormalizeSiteURL(s) == webURL && i.Type == Enum.InjectionTargetType.Site)
                    )
                        .SelectMany(f => f.EnableFeatureIds).DistinctBy(f => f).ToList();
                    var enableDisableFeaturesWeb = _config.Features.Where(i =>
                        i.Urls != null && i.Urls.Any(s => NormalizeSiteURL(s) == webURL && i.Type == Enum.InjectionTargetType.Web)
                    )
                        .SelectMany(f => f.EnableFeatureIds).DistinctBy(f => f).ToList();
                    var disableFeaturesSite = _config.Features.Where(i =>
                        i.Urls != null && i.Urls.Any(s => NormalizeSiteURL(s) == webURL && i.Type == Enum.InjectionTargetType.Site)
                    ).SelectMany(f => f.DisableFeatureIds).DistinctBy(f => f).ToList();
                    var disableFeaturesWeb = _config.Features.Where(i =>
                        i.Urls != null && i.Urls.Any(s => NormalizeSiteURL(s) == webURL && i.Type == Enum.InjectionTargetType.Web)
                    )
                        .SelectMany(f => f.DisableFeatureIds).DistinctBy(f => f).ToList();

                    // The target site reuses the root connection. Other webs open a manager that
                    // is disposed after its four loops.
                    if (finalURL.TrimEnd('/') != _config.TargetSite.Url.TrimEnd('/'))
                    {
                        using (var newSite = new SharePointManager(finalURL, _config.TargetSite.Username, _config.TargetSite.Password, _config.TargetSite.Domain, _config.Name, GetSoothingMs()))
                        {
                            foreach (var FeatureId in disableFeaturesSite)
                            {
                                _operations.AddRange(newSite.EnsureDeactivatedFeature(FeatureId, false, Preview));
                            }
                            foreach (var FeatureId in disableFeaturesWeb)
                            {
                                _operations.AddRange(newSite.EnsureDeactivatedFeature(FeatureId, true, Preview));
                            }
                            foreach (var FeatureId in enableDisableFeaturesSite)
                            {
                                _operations.AddRange(newSite.EnsureActivatedFeature(FeatureId, false, Preview));
                            }
                            foreach (var FeatureId in enableDisableFeaturesWeb)
                            {
                                _operations.AddRange(newSite.EnsureActivatedFeature(FeatureId, true, Preview));
                            }
                        }
                    }
                    else
                    {
                        foreach (var FeatureId in disableFeaturesSite)
                        {
                            _operations.AddRange(_spManager.EnsureDeactivatedFeature(FeatureId, false, Preview));
                        }
                        foreach (var FeatureId in disableFeaturesWeb)
                        {
                            _operations.AddRange(_spManager.EnsureDeactivatedFeature(FeatureId, true, Preview));
                        }
                        foreach (var FeatureId in enableDisableFeaturesSite)
                        {
                            _operations.AddRange(_spManager.EnsureActivatedFeature(FeatureId, false, Preview));
                        }
                        foreach (var FeatureId in enableDisableFeaturesWeb)
                        {
                            _operations.AddRange(_spManager.EnsureActivatedFeature(FeatureId, true, Preview));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// For each normalized web, picks scripts and stylesheets per scope. Entries with
        /// SiteCollection set go to site scope (false), the rest to web scope (true). Without
        /// Force, only items whose file is new or hash-changed are injected. Cleanup still keeps
        /// every configured item of that scope. Cleanup and injection both run only when a scope
        /// has at least one item to inject.
        /// </summary>
        public void InjectFiles(bool Force = false, bool Preview = false)
        {
            Connect();
            if (_config.Injection.Count > 0)
            {
                // Fills the fields that the inject helpers read; this has to happen before any of
                // them run.
                RefreshFileData();
                var webUrls = _config.Injection.Where(i => i.Webs != null).SelectMany(i => i.Webs).ToList();
                if (webUrls == null) webUrls = new List<string>();
                for (int i = 0; i < webUrls.Count; i++)
                    webUrls[i] = NormalizeSiteURL(webUrls[i]);
                var distinctWebUrls = webUrls.Distinct().ToList();
                // This local list and the field that RefreshFileData set both come from the cached
                // GetFiles list.
                var localFiles = GetFiles();
                if (distinctWebUrls.Count > 0)
                {
                    foreach (var webURL in distinctWebUrls)
                    {
                        string finalURL = _config.TargetSite.Url.TrimEnd('/') + webURL;
                        logger.Trace("Checking injections for Web " + finalURL + ".");

                        // The lists ending in Old hold every configured item for this web and
                        // scope, deduplicated by name. The lists without that suffix keep only new
                        // or updated files, unless Force is set.
                        var injectScriptsOld = _config.Injection.Where(i => 
                            i.Webs != null && i.Webs.Any(s => NormalizeSiteURL(s) == webURL && i.SiteCollection)
                        ).SelectMany(f => f.Scripts).DistinctBy(f=>f.Name).ToList();
                        // For example, with a.js and b.js configured and only b.js changed,
                        // injectScripts holds just b.js, while the cleanup below still keeps the
                        // URLs of both.
                        var injectScripts = Force?injectScriptsOld:(injectScriptsOld.Where(s => newFiles.Any(newFile => newFile.Name == s.Name) || updatedFiles.Any(updatedFile => updatedFile.Name == s.Name))).ToList();

                        var injetStylesheetsOld = _config.Injection.Where(i => 
                            i.Webs != null && i.Webs.Any(s => NormalizeSiteURL(s) == webURL && i.SiteCollection)
                        ).SelectMany(f => f.Stylesheets).DistinctBy(f => f.Name).ToList();
                        var injectStylesheets = Force ? injetStylesheetsOld : (injetStylesheetsOld.Where(s => newFiles.Any(newFile => newFile.Name == s.Name) || updatedFiles.Any(updatedFile => updatedFile.Name == s.Name))).ToList();

                        var injectScriptsWebOld = _config.Injection.Where(i =>
                            i.Webs != null && i.Webs.Any(s => NormalizeSiteURL(s) == webURL && !i.SiteCollection)
                        ).SelectMany(f => f.Scripts).DistinctBy(f => f.Name).ToList();
                        var injectScriptsWeb = Force ? injectScriptsWebOld : (injectScriptsWebOld.Where(s => newFiles.Any(newFile => newFile.Name == s.Name) || updatedFiles.Any(updatedFile => updatedFile.Name == s.Name))).ToList();

                        var injetStylesheetsWebOld = _config.Injection.Where(i =>
                            i.Webs != null && i.Webs.Any(s => NormalizeSiteURL(s) == webURL && !i.SiteCollection)
                        ).SelectMany(f => f.Stylesheets).DistinctBy(f => f.Name).ToList();
                        var injectStylesheetsWeb = Force ? injetStylesheetsWebOld : (injetStylesheetsWebOld.Where(s => newFiles.Any(newFile => newFile.Name == s.Name) || updatedFiles.Any(updatedFile => updatedFile.Name == s.Name))).ToList();

                        var filesToRemove = new List<StylesheetInjectionConfig>();
                        foreach (var f in injectScripts) logger.Trace(" - Script to inject on web: " + f.Name);
                        foreach (var f in injectStylesheets) logger.Trace(" - Stylesheet to inject on web:  " + f.Name);
                        // Other webs get their own manager, while the root connection still
                        // supplies the asset URLs. In this branch web scope runs before site
                        // scope, which is the reverse of the branch below.
                        if (finalURL.TrimEnd('/') != _config.TargetSite.Url.TrimEnd('/'))
                        {
                            using (var newSite = new SharePointManager(finalURL, _config.TargetSite.Username, _config.TargetSite.Password, _config.TargetSite.Domain, _config.Name, GetSoothingMs()))
                            {
                                if (injectScriptsWeb.Count > 0 || injectStylesheetsWeb.Count > 0)
                                {
                                    CleanupScriptInjectionsOnSite(injectScriptsWebOld, injetStylesheetsWebOld, finalURL, newSite, _spManager, true, Preview);
                                    InjectScriptsOnSite(injectScriptsWeb, finalURL, newSite, _spManager, true, Preview, _config.UseMinified);
                                    InjectStylesheetssOnSite(injectStylesheetsWeb, finalURL, newSite, _spManager, true, Preview, _config.UseMinified);
                                }
                                if (injectScripts.Count > 0 || injectStylesheets.Count > 0)
                                {
                                    CleanupScriptInjectionsOnSite(injectScriptsOld, injetStylesheetsOld, finalURL, newSite, _spManager, false, Preview);
                                    InjectScriptsOnSite(injectScripts, finalURL, newSite, _spManager, false, Preview, _config.UseMinified);
                                    InjectStylesheetssOnSite(injectStylesheets, finalURL, newSite, _spManager, false, Preview, _config.UseMinified);
                                }
                            }
                        }
                        else
                        {
                            if (injectScripts.Count > 0 || injectStylesheets.Count > 0)
                            {
                                CleanupScriptInjectionsOnSite(injectScriptsOld, injetStylesheetsOld, finalURL, _spManager, _spManager, false, Preview);
                                InjectScriptsOnSite(injectScripts, finalURL, _spManager, _spManager, false, Preview, _config.UseMinified);
                                InjectStylesheetssOnSite(injectStylesheets, finalURL, _spManager, _spManager, false, Preview, _config.UseMinified);
                            }
                            if (injectScriptsWeb.Count > 0 || injectStylesheetsWeb.Count > 0)
                            {
                                CleanupScriptInjectionsOnSite(injectScriptsWebOld, injetStylesheetsWebOld, finalURL, _spManager, _spManager, true, Preview);
                                InjectScriptsOnSite(injectScriptsWeb, finalURL, _spManager, _spManager, true, Preview, _config.UseMinified);
                                InjectStylesheetssOnSite(injectStylesheetsWeb, finalURL, _spManager, _spManager, true, Preview, _config.UseMinified);
                            }
                        }
                       
                    }
                }
            }
            // Also counts operations from earlier calls on the instance, such as an Uninstall run
            // first.
            if (!_operations.Any(x=>x.Type == PackageOperation.Types.Inject || x.Type == PackageOperation.Types.Uninject))
                logger.Info("No CustomAction changes required");
        }
        #endregion Remote Actions

        /// <summary>
        /// Returns each local file whose first remote file with an identical, case-sensitive name
        /// has a different FileHash. Local files with no remote match are left to the new-files
        /// list. A null hash on one side and a value on the other counts as a change.
        /// </summary>
        private List<PackageFile> GetUpdatedFiles(List<PackageFile> localFiles, List<PackageFile> remoteFiles)
        {
            var updatedFiles = new List<PackageFile>();
            foreach (var file in localFiles)
            {
                var match = remoteFiles.Where(x => x.Name == file.Name).FirstOrDefault();
                if (match != null)
                {
                    if (match.FileHash != file.FileHash)
                    {
                        updatedFiles.Add(file);
                    }
                }
            }
            return updatedFiles;
        }
        /// <summary>
        /// Releases only the root connection; each per-web manager is disposed by its own using
        /// block.
        /// </summary>
        public void Dispose()
        {
            _spManager?.Dispose();
        }

        #region Hashing Comparison
        /// <summary>
        /// Comparison state that RefreshFileData fills in one go. It stays null until that runs,
        /// and remoteFiles also serves as its run-once flag.
        /// </summary>
        List<PackageFile> localFiles;
        List<PackageFile> remoteFiles;
        List<PackageFile> newFiles;
        List<PackageFile> filesToDelete;
        List<PackageFile> updatedFiles;
        #endregion Hashing Comparison

    }

}
