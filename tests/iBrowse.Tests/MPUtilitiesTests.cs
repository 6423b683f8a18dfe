/*
 * Unit tests that pin down MPUtilities helpers for preview type, device path joining, free local
 * file names, size text and wildcard filtering. Each case compares an exact result, so the inputs
 * also serve as a record of edge cases.
 */
using System.IO;
using iExplorer;
using iExplorer.Utilities;
using Xunit;

namespace iBrowse.Tests
{
    public class MPUtilitiesTests
    {
        [Theory]
        [InlineData("/DCIM/100APPLE/IMG_0001.JPG", IEPreviewType.Image)]
        [InlineData("/Recordings/call.amr", IEPreviewType.Voicemail)]
        [InlineData("/Music/song.mp3", IEPreviewType.Audio)]
        [InlineData("/DCIM/100APPLE", IEPreviewType.Unknown)]
        [InlineData("/Media/README", IEPreviewType.Unknown)]
        [InlineData("", IEPreviewType.None)]
        internal void PreviewTypeWithFileName_ReadsTheExtension(string fileName, IEPreviewType expected)
        {
            Assert.Equal(expected, MPUtilities.PreviewTypeWithFileName(fileName));
        }

        [Theory]
        [InlineData("/DCIM//", "//x", "/DCIM///x")]
        [InlineData("\\DCIM", "100APPLE\\a.jpg", "/DCIM/100APPLE/a.jpg")]
        [InlineData("", "/Media", "/Media")]
        [InlineData("/DCIM", "", "/DCIM")]
        public void CombineDevicePath_JoinsWithOneSlash(string first, string second, string expected)
        {
            Assert.Equal(expected, MPUtilities.CombineDevicePath(first, second));
        }

        [Fact]
        public void IncrementFilePathIfNeeded_NumbersTakenPaths()
        {
            // A random temporary folder keeps runs apart, and the finally block deletes it even
            // when an assert fails.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                string path = Path.Combine(dir, "photo.jpg");
                Assert.Equal(path, MPUtilities.IncrementFilePathIfNeeded(path));
                File.WriteAllText(path, "");
                // A taken name gets " (2)" before the extension, and the next assert shows taken
                // numbers are skipped.
                Assert.Equal(Path.Combine(dir, "photo (2).jpg"), MPUtilities.IncrementFilePathIfNeeded(path));
                File.WriteAllText(Path.Combine(dir, "photo (2).jpg"), "");
                Assert.Equal(Path.Combine(dir, "photo (3).jpg"), MPUtilities.IncrementFilePathIfNeeded(path));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Theory]
        [InlineData(512UL, "512 B")]
        [InlineData(1536UL, "1.5 KB")]
        [InlineData(5UL * 1024 * 1024 * 1024 * 1024, "5120 GB")]
        public void GetFileLengthString_PicksTheUnit(ulong length, string expected)
        {
            // Swapping commas for dots makes the check pass under any culture's decimal separator.
            Assert.Equal(expected, MPUtilities.getFileLengthString(length).Replace(',', '.'));
        }

        [Theory]
        [InlineData("Holiday Photo.JPG", "photo", true)]
        [InlineData("Holiday Photo.JPG", "pho?o.j", true)]
        [InlineData("aab.txt", "ab", true)]
        [InlineData("Holiday Photo.JPG", "video", false)]
        [InlineData("notes.txt", "", true)]
        public void CompareWildcard_FiltersAsTheList(string name, string filter, bool shown)
        {
            // The filter is wrapped in stars and lower-cased on both sides, so "aab" matching
            // "*ab*" checks that a failed partial match is retried.
            Assert.Equal(shown, MPUtilities.CompareWildcard(name.ToLower(), "*" + filter.ToLower() + "*"));
        }
    }
}
