/*
 * Tests the update pieces directly. ClientUpdateRelease.Parse turns release JSON into typed fields
 * and refuses bad ones. ClientUpdateProtocol checks a downloaded package against that release,
 * deletes only download folders in its cache, and applies the upgrade version rule. Release builds
 * the JSON by concatenation with valid defaults, so each case alters just one field.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using LansaLin.Updating;
using Xunit;

namespace LansaLin.Tests {
    public class UpdateProtocolTests {
        /// <summary>
        /// 64 hex digits whose last group is upper case, so a successful parse shows mixed case is
        /// accepted.
        /// </summary>
        const string Hash = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789ABCDEF";

        static string Release(string version = "3.1.0", string sha256 = Hash, string url = "https://updates.example/LansaLin2027-Update.exe", string size = "1024") {
            // Size is inserted unquoted as a JSON number; notes are 2100 characters long.
            return "{\"version\":\"" + version + "\",\"sha256\":\"" + sha256 + "\",\"url\":\"" + url + "\",\"size\":" + size + ",\"notes\":\"" + new string('n', 2100) + "\"}";
        }

        [Fact]
        public void ReleaseDescriptionIsParsed() {
            var release = ClientUpdateRelease.Parse(Release());
            Assert.Equal(new Version(3, 1, 0, 0), release.Version);
            Assert.Equal(new Uri("https://updates.example/LansaLin2027-Update.exe"), release.DownloadUri);
            Assert.Equal(1024, release.Size);
            // Notes are cut from 2100 to 2000 characters.
            Assert.Equal(2000, release.Notes.Length);
        }

        /// <summary>
        /// Each row breaks one rule: a two-part version, a 4-digit hash, size 0, size 209715201
        /// (one byte above 200 × 1024 × 1024), plain http, a query string, and user info in the
        /// URL.
        /// </summary>
        [Theory]
        [InlineData("3.1", Hash, "https://updates.example/u.exe", "1024")]
        [InlineData("3.1.0", "0123", "https://updates.example/u.exe", "1024")]
        [InlineData("3.1.0", Hash, "https://updates.example/u.exe", "0")]
        [InlineData("3.1.0", Hash, "https://updates.example/u.exe", "209715201")]
        [InlineData("3.1.0", Hash, "http://updates.example/u.exe", "1024")]
        [InlineData("3.1.0", Hash, "https://updates.example/u.exe?x=1", "1024")]
        [InlineData("3.1.0", Hash, "https://user@updates.example/u.exe", "1024")]
        public void BadReleaseDescriptionIsRefused(string version, string sha256, string url, string size) {
            Assert.Throws<InvalidDataException>(() => ClientUpdateRelease.Parse(Release(version, sha256, url, size)));
        }

        [Fact]
        public void DownloadedPackageIsVerifiedAndAChangedOneRefused() {
            var path = Path.GetTempFileName();
            try {
                var data = new byte[] { 1, 2, 3, 4, 5 };
                File.WriteAllBytes(path, data);
                string sha;
                // Upper-case hex without hyphens, the form the release JSON carries.
                using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(data)).Replace("-", "");
                var release = ClientUpdateRelease.Parse(Release(sha256: sha, size: "5"));
                ClientUpdateProtocol.VerifyPackage(path, release);
                // The length stays 5, so the refusal comes from the hash mismatch rather than the
                // size.
                data[2] = 9; File.WriteAllBytes(path, data);
                Assert.Throws<InvalidDataException>(() => ClientUpdateProtocol.VerifyPackage(path, release));
            } finally { File.Delete(path); }
        }

        [Fact]
        public void OnlyADownloadFolderInTheCacheIsDeleted() {
            // A folder named by a bare 32-digit GUID is removed, while one with any other name
            // keeps its file.
            var download = Path.Combine(ClientUpdateProtocol.CacheDirectory, Guid.NewGuid().ToString("N"));
            var other = Path.Combine(ClientUpdateProtocol.CacheDirectory, "not-a-download-" + Guid.NewGuid().ToString("N"));
            try {
                foreach (var folder in new[] { download, other }) {
                    Directory.CreateDirectory(folder);
                    File.WriteAllText(Path.Combine(folder, "LansaLin2027-Update.exe"), "update");
                    ClientUpdateProtocol.DeleteDownload(folder);
                }
                Assert.False(Directory.Exists(download));
                Assert.True(File.Exists(Path.Combine(other, "LansaLin2027-Update.exe")));
            } finally { if (Directory.Exists(other)) Directory.Delete(other, true); }
        }

        /// <summary>
        /// The incoming version must equal the announced one and exceed the current one. The last
        /// row fails only because 3.1.0 differs from the announced 3.2.0.
        /// </summary>
        [Theory]
        [InlineData("3.1.0", "3.1.0", "3.0.0", true)]
        [InlineData("3.0.0", "3.0.0", "3.0.0", false)]
        [InlineData("2.9.0", "2.9.0", "3.0.0", false)]
        [InlineData("3.1.0", "3.2.0", "3.0.0", false)]
        public void UpgradeMustBeTheAnnouncedAndANewerVersion(string incoming, string expected, string current, bool accepted) {
            var error = Record.Exception(() => ClientUpdateProtocol.ValidateUpgrade(incoming, expected, current));
            // Record.Exception returns null when nothing is thrown.
            if (accepted) Assert.Null(error); else Assert.IsType<InvalidDataException>(error);
        }
    }
}
