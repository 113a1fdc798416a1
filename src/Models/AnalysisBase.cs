using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace SP.Fenvevan.Core.Models
{
    /// <summary>
    /// Analysis of the target site, written as JSON
    /// </summary>
    public class AnalysisBase
    {
        /// <summary>
        /// Urls of every web in the site collection
        /// </summary>
        [JsonProperty("allSiteUrls")]
        public List<String> AllSiteURLS { get; set; }
    }
}
