using System.IO;
using System.Security.Cryptography;
using SP.Fenvevan.Core.Extensions;
using SP.Fenvevan.Core.Models;

namespace SP.Fenvevan.Core
{
    /// <summary>
    /// Package file in SP.Fenvevan format
    /// </summary>
    public class PackageFile
    {
        /// <summary>
        /// File hash - Checksum
        /// </summary>
        public string FileHash { get; private set; }

        /// <summary>
        /// File full path in workspace
        /// </summary>
        public string FullPath { get; private set; }

        /// <summary>
        /// File pkg name (normalized, slashed)
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// File bytes size
        /// </summary>
        public long Bytes {get;private set;}

        /// <summary>
        /// Neue Datei im Paket
        /// </summary>
        /// <param name="FilePath"></param>
        /// <param name="Identity"></param>
        public PackageFile(string FilePath, string Identity)
        {
            // FullPath is kept as given, while Name is passed through NormalizeSlashes so package
            // names compare in one form.
            FullPath = FilePath;
            Name = Identity.NormalizeSlashes();

            // The hash is read before the size lookup and outside its try block, so a missing or
            // unreadable file makes the constructor throw here.
            CalculateHash();

            try
            {
                // Bytes stays 0 when the file is absent or its length cannot be read, since any
                // exception is swallowed.
                if (System.IO.File.Exists(FilePath))
                {
                    FileInfo FI = new FileInfo(FilePath);
                    Bytes = FI.Length;
                }
            }
            catch{}

            
        }
        public string GetReadableFileSize()
        {
            return PackageConfiguration.BytesToString(Bytes);
        }
        /// <summary>
        /// Builds an entry from already known values without touching the disk, so the hash and
        /// size are taken as given.
        /// </summary>
        public PackageFile(string FilePath, string Identity, string Hash, long FileSize)
        {
            FullPath = FilePath;
            Name = Identity.NormalizeSlashes();
            FileHash = Hash;
            Bytes = FileSize;
        }


        /// <summary>
        /// Convert to a readable text
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return (Name + " (" + FullPath + ")");
        }

        #region Functions

        /// <summary>
        /// Berechnet die Hash-Prüfsumme der Datei
        /// </summary>
        private void CalculateHash()
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(FullPath))
                {
                    // The 16-byte MD5 digest becomes 32 lowercase hex characters with the dashes
                    // removed, e.g. "D4-1D-8C" turns into "d41d8c".
                    FileHash = System.BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLower();
                }
            }
        }
        #endregion
    }
}
