using Newtonsoft.Json;
using SP.Fenvevan.Core.Enum;
using System;
using System.Collections.Generic;

namespace SP.Fenvevan.Core.Models
{
    /// <summary>
    /// Features to enable and disable on a set of webs
    /// </summary>
    public class FeatureConfig
    {
        /// <summary>
        /// Instantiates a new instance of <see cref="FeatureConfig"/>
        /// </summary>
        public FeatureConfig()
        {
            Urls = new List<string>();
            EnableFeatureIds = new List<Guid>();
            DisableFeatureIds = new List<Guid>();
        }

        /// <summary>
        /// Web urls relative to the target site, or "/*/" for every web
        /// </summary>
        [JsonProperty("urls")]
        public List<String> Urls { get; set; }

        /// <summary>
        /// Whether the features are site collection or web features
        /// </summary>
        [JsonProperty("type")]
        public InjectionTargetType Type { get; set; }

        /// <summary>
        /// Features to activate
        /// </summary>
        [JsonProperty("enableFeatureIds")]
        public List<Guid> EnableFeatureIds { get; set; }

        /// <summary>
        /// Features to deactivate
        /// </summary>
        [JsonProperty("disableFeatureIds")]
        public List<Guid> DisableFeatureIds { get; set; }
    }
}
