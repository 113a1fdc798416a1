using Newtonsoft.Json;

namespace SP.Fenvevan.Core.Models
{
    /// <summary>
    /// Information kept as JSON in the Title of an uploaded file
    /// </summary>
    public class SPPackageFileInfo
    {
        /// <summary>
        /// MD5 hash of the uploaded file
        /// </summary>
        [JsonProperty("hash")]
        public string Hash { get; set; }
    }
}
