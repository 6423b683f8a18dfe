/*
 * Builds a small backup on disk and checks MPDeviceBackup and mbdb against it: finding backup
 * folders, parsing domains and file trees, reading the display name and encryption flag, and
 * failed parses. TempBackup writes a Manifest.plist around a lockdown snippet, a binary
 * Manifest.mbdb, and stored files named by the SHA-1 of "domain-path", all under a base folder
 * unique to each instance. Each test gets its backup from GetBackupWithPath on that folder, calls
 * ParseNow with the base folder where it needs parsing, and disposes the TempBackup to delete
 * everything.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using iExplorer;
using iExplorer.mbdbdump;
using Xunit;

namespace iBrowse.Tests
{
    // The backup job through MPDeviceBackup, on a small backup built in a temporary folder.
    public class MPDeviceBackupTests
    {
        const string Id = "0123456789abcdef0123456789abcdef01234567";
        /// <summary>
        /// DeviceName, PhoneNumber and ProductType are all present, so the expected
        /// ShortDisplayName "My Phone" shows that DeviceName wins over the other two.
        /// </summary>
        const string Lockdown = "<key>DeviceName</key><string>My Phone</string><key>ProductType</key><string>iPhone4,1</string><key>PhoneNumber</key><string>555</string>";

        [Theory]
        [InlineData("")]
        [InlineData("-20200102-030405")] // extra text after the device ID
        public void ParseNow_ReadsDomainsFilesAndName(string suffix)
        {
            using (var t = new TempBackup(Lockdown, false))
            {
                string folder = t.Folder + suffix;
                // Renaming the folder checks that GetValidBackupPaths still accepts a folder whose
                // name has extra text after the 40-character ID.
                if (suffix != "") Directory.Move(t.Folder, folder);
                Assert.Equal(new[] { folder }, MPDeviceBackup.GetValidBackupPaths(t.Base));
                var b = MPDeviceBackup.GetBackupWithPath(folder);
                b.ParseNow(t.Base);
                Assert.True(b.IsParsed);
                // HomeDomain appears in two records but is expected once, and the names keep
                // manifest order, since Assert.Equal compares the arrays in order.
                Assert.Equal(new[] { "HomeDomain", "AppDomain-com.example.app" }, b.DomainNames());
                Assert.Equal(new[] { "Library" }, b.ItemChildren("/", "HomeDomain"));
                // No record names /Library/Preferences itself; it is expected to count as a folder
                // because a.plist lies inside it.
                Assert.True(b.IsItemFolder("/Library/Preferences", "HomeDomain"));
                // The local path is the device folder plus the SHA-1 key of
                // "HomeDomain-Library/Preferences/a.plist", the same name TempBackup gave the
                // stored file.
                Assert.Equal(Path.Combine(folder, Key("HomeDomain-Library/Preferences/a.plist")), b.ItemLocalPath("/Library/Preferences/a.plist", "HomeDomain"));
                // Library/c.txt has no stored file, so no node
                Assert.Equal(new[] { "Preferences" }, b.ItemChildren("/Library", "HomeDomain"));
                Assert.Equal("My Phone", b.ShortDisplayName);
                Assert.False(b.IsEncrypted);
            }
        }

        /// <summary>
        /// Null deletes Manifest.mbdb entirely; the other case leaves a file whose contents are not
        /// a manifest. In both cases ParseNow must return without throwing.
        /// </summary>
        [Theory]
        [InlineData(null)]
        [InlineData("not a manifest")]
        public void ParseNow_WithoutReadableMbdb_LeavesUnparsed(string mbdbText)
        {
            using (var t = new TempBackup(Lockdown, false))
            {
                string mbdbPath = Path.Combine(t.Folder, "Manifest.mbdb");
                File.Delete(mbdbPath);
                if (mbdbText != null) File.WriteAllText(mbdbPath, mbdbText);
                var b = MPDeviceBackup.GetBackupWithPath(t.Folder);
                b.ParseNow(t.Base);
                Assert.False(b.IsParsed);
                Assert.Empty(b.DomainNames());
            }
        }

        [Fact]
        public void ParseNow_AfterAParseThatThrew_ParsesAgain()
        {
            using (var t = new TempBackup(Lockdown, false))
            {
                string manifest = Path.Combine(t.Folder, "Manifest.plist");
                string text = File.ReadAllText(manifest);
                File.Delete(manifest);
                var b = MPDeviceBackup.GetBackupWithPath(t.Folder);
                // With Manifest.plist gone, ParseNow throws; restoring the file and calling again
                // must succeed, so a failed parse must not leave the backup stuck or marked as
                // parsed.
                Assert.ThrowsAny<Exception>(() => b.ParseNow(t.Base));
                File.WriteAllText(manifest, text);
                b.ParseNow(t.Base);
                Assert.True(b.IsParsed);
            }
        }

        [Fact]
        public void GetBackupWithPath_ForTheIDsDefaultFolder_ReturnsTheGetBackupInstance()
        {
            const string id = "fedcba9876543210fedcba9876543210fedcba98";
            // Only object identity is checked, so the two lookups must hand back one shared
            // instance for the same ID; no folder has to exist.
            Assert.Same(MPDeviceBackup.GetBackup(id), MPDeviceBackup.GetBackupWithPath(Path.Combine(MPDeviceBackup.DefaultBasePath, id)));
        }

        [Theory]
        [InlineData("<key>PhoneNumber</key><string>555</string><key>ProductType</key><string>iPhone4,1</string>", true, "555")]
        [InlineData("<key>ProductType</key><string>iPhone4,1</string>", false, "iPhone4 " + Id)]
        public void ShortDisplayName_FallsBack_AndIsEncryptedIsRead(string lockdown, bool encrypted, string name)
        {
            using (var t = new TempBackup(lockdown, encrypted))
            {
                var b = MPDeviceBackup.GetBackupWithPath(t.Folder);
                Assert.Equal(name, b.ShortDisplayName);
                Assert.Equal(encrypted, b.IsEncrypted);
            }
        }

        [Fact]
        public void LastBackedupDate_IsManifestWriteTime()
        {
            using (var t = new TempBackup(Lockdown, false))
            {
                var when = new DateTime(2020, 1, 2, 3, 4, 5);
                File.SetLastWriteTime(Path.Combine(t.Folder, "Manifest.mbdb"), when);
                Assert.Equal(when, mbdb.LastBackedupDate(t.Folder));
                // The base folder holds no Manifest.mbdb of its own, so null is expected there.
                Assert.Null(mbdb.LastBackedupDate(t.Base));
            }
        }

        /// <summary>
        /// Lowercase hex SHA-1 of the UTF-8 text, 40 characters, e.g. for
        /// "HomeDomain-Library/Preferences/a.plist".
        /// </summary>
        static string Key(string s) =>
            string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(s)).Select(x => x.ToString("x2")));

        // A device folder with Manifest.plist, Manifest.mbdb and the stored files, under a fresh base folder.
        sealed class TempBackup : IDisposable
        {
            /// <summary>
            /// A new GUID per instance keeps each test's paths distinct, so backups looked up by
            /// path are not shared between tests.
            /// </summary>
            public readonly string Base = Path.Combine(Path.GetTempPath(), "ibrowse-" + Guid.NewGuid().ToString("N"));
            public readonly string Folder;

            public TempBackup(string lockdown, bool encrypted)
            {
                Folder = Path.Combine(Base, Id);
                Directory.CreateDirectory(Folder);
                File.WriteAllText(Path.Combine(Folder, "Manifest.plist"),
                    "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><dict><key>Lockdown</key><dict>" + lockdown +
                    "</dict><key>IsEncrypted</key><" + (encrypted ? "true" : "false") + "/></dict></plist>");
                var records = new[] { "HomeDomain", "Library/Preferences/a.plist", "AppDomain-com.example.app", "Documents/b.txt", "HomeDomain", "Library/c.txt" };
                File.WriteAllBytes(Path.Combine(Folder, "Manifest.mbdb"), Mbdb(records));
                // i takes 0 and 2, so only a.plist and b.txt get stored files; the third pair,
                // Library/c.txt, is left without one.
                for (int i = 0; i < 4; i += 2)
                    File.WriteAllText(Path.Combine(Folder, Key(records[i] + "-" + records[i + 1])), "x");
            }

            // "mbdb" 05 00, then per record: five strings, Mode to PropertyCount (40 bytes, one property), the pair
            static byte[] Mbdb(string[] domainPaths)
            {
                var m = new MemoryStream();
                m.Write(new byte[] { (byte)'m', (byte)'b', (byte)'d', (byte)'b', 5, 0 }, 0, 6);
                for (int i = 0; i < domainPaths.Length; i += 2)
                {
                    // The domain and path, then three null strings, each written as the 0xFFFF
                    // marker.
                    foreach (var s in new[] { domainPaths[i], domainPaths[i + 1], null, null, null }) Str(m, s);
                    var fixedFields = new byte[40];
                    // All fixed fields stay zero except this last byte, which sets the one
                    // name/value pair written after it.
                    fixedFields[39] = 1;
                    m.Write(fixedFields, 0, 40);
                    Str(m, "name");
                    Str(m, "value");
                }
                return m.ToArray();
            }

            // big-endian 16-bit length and UTF-8; 0xFFFF for empty
            static void Str(Stream m, string s)
            {
                byte[] b = s == null ? new byte[0] : Encoding.UTF8.GetBytes(s);
                // High byte, then low byte: "HomeDomain" is 10 bytes, giving 00 0A before the
                // text.
                m.WriteByte(s == null ? (byte)0xFF : (byte)(b.Length >> 8));
                m.WriteByte(s == null ? (byte)0xFF : (byte)b.Length);
                m.Write(b, 0, b.Length);
            }

            /// <summary>
            /// Deleting Base recursively also removes a device folder renamed with a suffix, as it
            /// stays inside Base.
            /// </summary>
            public void Dispose() => Directory.Delete(Base, true);
        }
    }
}
