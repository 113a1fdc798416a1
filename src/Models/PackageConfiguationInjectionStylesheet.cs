using Newtonsoft.Json;
using SP.Fenvevan.Core.Extensions;
using System;
using System.Xml.Serialization;

namespace SP.Fenvevan.Core.Models
{
    /// <summary>
    /// Injection element class for stylesheet
    /// </summary>
    public class PackageConfiguationInjectionStylesheet
    {
        /// <summary>
        /// Stored after NormalizeSlashes, so the getter returns the normalised form, not the raw
        /// configured value.
        /// </summary>
        private string _name;
        /// <summary>
        /// Name of "<see cref="PackageConfiguationInjectionStylesheet"/>"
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
        /// Returns the type of injection element
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Example: name "css/site.css" with Inline true gives "css/site.css (Inline)".
            return Name + (Inline ? " (Inline)" : "");
        }
    }
}
