using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace SP.Fenvevan.Core.Models
{
    /// <summary>
    /// Package configuration, read from the package's JSON file
    /// </summary>
    public class PackageConfiguration
    {
        /// <summary>
        /// Instantiates a new instance of <see cref="PackageConfiguration"/>
        /// </summary>
        public PackageConfiguration()
        {
            Injection = new List<PackageConfigurationInjectionElement>();
            Features = new List<FeatureConfig>();
        }

        /// <summary>
        /// Name of the package, also the folder in the Site Assets library
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// Local folder holding the package files
        /// </summary>
        [JsonProperty("sourceRootPath")]
        public string SourceRootPath { get; set; }

        /// <summary>
        /// Site the package is deployed to
        /// </summary>
        [JsonProperty("targetSite")]
        public PackageConfigurationTargetSite TargetSite { get; set; }

        /// <summary>
        /// Paths relative to the source root, or /regex/ patterns, that are left out of the package
        /// </summary>
        [JsonProperty("ignoreFiles")]
        public List<String> IgnoreFiles { get; set; }

        /// <summary>
        /// Scripts and stylesheets to inject
        /// </summary>
        [JsonProperty("injection")]
        public List<PackageConfigurationInjectionElement> Injection { get; set; }

        /// <summary>
        /// Features to enable and disable
        /// </summary>
        [JsonProperty("features")]
        public List<FeatureConfig> Features { get; set; }

        /// <summary>
        /// Pause in milliseconds on every fifth query
        /// </summary>
        [JsonProperty("soothingMs")]
        public int? SoothingMs { get; set; }

        /// <summary>
        /// Inject the ".min" sibling of a file when it exists
        /// </summary>
        [JsonProperty("useMinified")]
        public Boolean UseMinified { get; set; }

        /// <summary>
        /// Full path of the source root, ending with the directory separator
        /// </summary>
        /// <returns></returns>
        public string GetSourcePath()
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(SourceRootPath)) + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// Full path of a package file
        /// </summary>
        /// <param name="file">Path relative to the source root</param>
        /// <returns></returns>
        public string GetSourcePath(string file)
        {
            return Path.Combine(GetSourcePath(), file);
        }

        /// <summary>
        /// Readable size, e.g. 1536 gives "1.5 KB"
        /// </summary>
        /// <param name="byteCount"></param>
        /// <returns></returns>
        public static string BytesToString(long byteCount)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            double size = byteCount;
            int unit = 0;
            while (Math.Abs(size) >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            return Math.Round(size, 1).ToString(CultureInfo.InvariantCulture) + " " + units[unit];
        }
    }
}
