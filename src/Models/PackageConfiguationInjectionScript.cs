using Newtonsoft.Json;
using SP.Fenvevan.Core.Extensions;
using System;
using System.Xml.Serialization;

namespace SP.Fenvevan.Core.Models
{
    /// <summary>
    /// Injection element class for Script
    /// </summary>
    public class PackageConfiguationInjectionScript
    {
        /// <summary>
        /// Stored after NormalizeSlashes, so the getter returns the normalised form, not the raw
        /// configured value.
        /// </summary>
        private string _name;
        /// <summary>
        /// Name of "<see cref="PackageConfiguationInjectionScript"/>"
        /// </summary>
        [JsonProperty("name")]
        [XmlAttribute("name")]
        public string Name
        {
            get
            {
                return _name;
            }
            set =>
                _name = value.NormalizeSlashes();
        }
        /// <summary>
        /// Sequence of loading
        /// </summary>
        [JsonProperty("sequence")]
        [XmlAttribute("sequence")]
        public int Sequence { get; set; }
        /// <summary>
        /// Should the code be injected inline or through a link.
        /// </summary>
        [JsonProperty("inline")]
        [XmlAttribute("inline")]
        public Boolean Inline { get; set; }
        /// <summary>
        /// How the script is injected: a link, its content inline, or an inline loader.
        /// </summary>
        [JsonProperty("type")]
        [XmlAttribute("type")]
        public Enum.ScriptInjectionType Type { get; set; }
        /// <summary>
        /// Returns the type of injection element
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Example: name "js/app.js" with Inline true gives "js/app.js (Inline)".
            return Name + (Inline ? " (Inline)" : "");
        }
    }
}
