using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SP.Fenvevan.Core.Models
{
    /// <summary>
    /// Injection element
    /// </summary>
    public class PackageConfigurationInjectionElement
    {
        /// <summary>
        /// Instantiates a new instance of <see cref="PackageConfigurationInjectionElement"/>
        /// </summary>
        public PackageConfigurationInjectionElement()
        {
            // Newtonsoft keeps these constructor values when a property is missing from the JSON,
            // so the lists are not null after deserialising. Null is still possible if the JSON
            // sets one explicitly to null.
            Scripts = new List<PackageConfiguationInjectionScript>();
            Webs = new List<string>();
            Scripts = new List<PackageConfiguationInjectionScript>();
            Stylesheets = new List<PackageConfiguationInjectionStylesheet>();
        }

        /// <summary>
        /// Wheter or not to inject the code in the entire site collection.
        /// </summary>
        [JsonProperty("site")]
        [XmlElement("SiteCollection")]
        public Boolean SiteCollection { get; set; }

        /// <summary>
        /// A list of web urls to inject the code in. Only used if PackageConfigurationInjectionElement.SiteCollection is false.
        /// </summary>
        [JsonProperty("webs")]
        [XmlArrayItem("Url")]
        [XmlArray("Webs")]
        public List<String> Webs { get; set; }

        /// <summary>
        /// A list of Scripts that should be injected in the sites.
        /// </summary>
        [JsonProperty("scripts")]
        [XmlArrayItem("Script")]
        [XmlArray("Scripts")]
        public List<PackageConfiguationInjectionScript> Scripts { get; set; }

        /// <summary>
        /// A list of stylesheets that should be injected in the sites.
        /// </summary>
        [JsonProperty("stylesheets")]
        [XmlArrayItem("Stylesheets")]
        [XmlArray("StylesheetItem")]
        public List<PackageConfiguationInjectionStylesheet> Stylesheets { get; set; }

    }
}
