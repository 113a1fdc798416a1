/*
 * Tests how PackageManager lists and filters package files, validates a package, and how
 * PackageFile reports its hash and size. Every test works on the three sample files from TestSite
 * plus any files it writes itself. ConfigExtensions.Also lets a test change one field of a parsed
 * configuration inside an expression.
 */
using SP.Fenvevan.Core.Models;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SP.Fenvevan.Core.Tests
{
    public class PackageTests
    {
        [Fact]
        public void GetFiles_names_files_relative_with_slashes_and_leaves_out_ignored()
        {
            using var site = new TestSite();
            var files = new PackageManager(site.Config(", \"ignoreFiles\": [ \"root.js\" ]")).GetFiles();
            // Names are relative to sourceRootPath with forward slashes, and the ignored root.js
            // is left out.
            Assert.Equal(new[] { "css/site.css", "js/app.js" }, files.Select(f => f.Name).OrderBy(n => n));
        }

        [Fact]
        public void IgnoreFiles_takes_a_case_blind_regex_and_a_folder_with_its_subtree_and_exact_paths_only()
        {
            using var site = new TestSite();
            site.Write("js/app.JS.MAP", "{}");
            site.Write("js/lib/deep/x.js", "x");
            site.Write("Root.js.bak", "x");
            // The regex /\.map$/ drops app.JS.MAP despite the case, and js/lib drops its whole
            // subtree. The exact path root.js.bak leaves Root.js.bak in place, so plain paths are
            // matched case-sensitively. Ordinal order puts the capital R first.
            var files = new PackageManager(site.Config(", \"ignoreFiles\": [ \"/\\\\.map$/\", \"js/lib\", \"root.js.bak\" ]")).GetFiles();
            Assert.Equal(new[] { "Root.js.bak", "css/site.css", "js/app.js", "root.js" }, files.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
        }

        [Fact]
        public void ValidatePackage_passes_a_good_package()
        {
            using var site = new TestSite();
            // The script name is js\app.js with a backslash, and it still resolves to the file.
            Assert.True(new PackageManager(site.Config(", \"injection\": [ { \"site\": true, \"webs\": [ \"/\" ], \"scripts\": [ { \"name\": \"js\\\\app.js\" } ] } ]")).ValidatePackage());
        }

        [Fact]
        public void ValidatePackage_throws_for_a_bad_name_or_a_missing_script_and_fails_an_invalid_file_name()
        {
            using var site = new TestSite();
            Assert.Throws<SPFenvevanException>(() => new PackageManager(site.Config().Also(c => c.Name = null)).ValidatePackage());
            Assert.Throws<SPFenvevanException>(() => new PackageManager(site.Config().Also(c => c.Name = "pk#g")).ValidatePackage());
            var missing = new PackageManager(site.Config(", \"injection\": [ { \"webs\": [ \"/\" ], \"scripts\": [ { \"name\": \"js/gone.js\" } ] } ]"));
            Assert.Contains("js/gone.js", Assert.Throws<SPFenvevanException>(() => missing.ValidatePackage()).Message);
            site.Write("bad&name.js", "x");
            // A bad file name in the package makes the result false, while a bad package name or a
            // missing script throws.
            Assert.False(new PackageManager(site.Config()).ValidatePackage());
        }

        [Fact]
        public void PackageFile_has_the_md5_hash_the_size_and_a_readable_size()
        {
            using var site = new TestSite();
            site.Write("abc.txt", "abc");
            site.Write("big.txt", new string('a', 1536));
            var abc = new PackageFile(Path.Combine(site.Package, "abc.txt"), "abc.txt");
            // The lowercase hex MD5 of the three written bytes.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", abc.FileHash);
            Assert.Equal(3, abc.Bytes);
            Assert.Equal("3 B", abc.GetReadableFileSize());
            // 1536 bytes divided by 1024 gives 1.5, so the size reads "1.5 KB".
            Assert.Equal("1.5 KB", new PackageFile(Path.Combine(site.Package, "big.txt"), "big.txt").GetReadableFileSize());
        }
    }

    static class ConfigExtensions
    {
        /// <summary>
        /// Changes the same instance in place and returns it, so the call can sit inside a
        /// constructor argument.
        /// </summary>
        public static PackageConfiguration Also(this PackageConfiguration config, Action<PackageConfiguration> change)
        {
            change(config);
            return config;
        }
    }
}
