namespace SP.Fenvevan.Core
{
    /// <summary>
    /// One step of a package run: what to do, on which site and file, and the resulting message.
    /// </summary>
    public class PackageOperation
    {
        /// <summary>
        /// Typ des Ereignisses aus dem Paket
        /// </summary>
        public enum Types
        {
            /// <summary>
            /// Hochladen einer Datei
            /// </summary>
            Upload,
            /// <summary>
            /// Löschen einer Datei
            /// </summary>
            Delete,
            /// <summary>
            /// Einspielen einer Lösungsdatei
            /// </summary>
            Inject,
            /// <summary>
            /// Entfernen einer Lösungsdatei von der Farm
            /// </summary>
            Uninject,
            /// <summary>
            /// Aktivieren eines Features
            /// </summary>
            ActivateFeature,
            /// <summary>
            /// Deaktivieren eines Features
            /// </summary>
            DeactivateFeature,
        }
        
        /// <summary>
        /// Typ der Operation laut Enum
        /// </summary>
        public Types Type { get; set; }
        /// <summary>
        /// Portalpfad zur betroffenen Datei
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// Relativer Pfad unter /sites/
        /// </summary>
        public string SiteName { get; set; }
        /// <summary>
        /// Beschreibung des Fehlers/Erfolges
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Leerer Konstruktor
        /// </summary>
        public PackageOperation()
        { }

    }
}
