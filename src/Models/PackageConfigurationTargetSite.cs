using Newtonsoft.Json;
using System;

namespace SP.Fenvevan.Core.Models
{
    /// <summary>
    /// Target site
    /// </summary>
    public class PackageConfigurationTargetSite
    {
        private string _url;
        /// <summary>
        /// Url of target 
        /// </summary>
        [JsonProperty("url")]
        public string Url
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
                if (!string.IsNullOrEmpty(_url))
                    _url = _url.TrimEnd('/');
            }
        }

        /// <summary>
        /// Username
        /// </summary>
        [JsonProperty("username")]
        public string Username { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        [JsonProperty("password")]
        public string Password { get; set; }

        /// <summary>
        /// User Domain
        /// </summary>
        [JsonProperty("domain")]
        public string Domain { get; set; }
    }
}
