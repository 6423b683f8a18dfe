/*
 * Collects general helpers: device-path joining, HTML escaping, size and duration formatting,
 * temp-file and folder naming, image loading and JPEG rotation, wildcard matching, and launching
 * URLs or files through Process.Start. Two pieces of static state are shared. The escape tables
 * are built lazily by the first SanitizeStringForHTML call that needs them. The temp directory
 * path is resolved and created once by TempDirectory and then reused by CleanTempDir.
 * ParserUtilities turns loosely typed database and dictionary values into longs or strings,
 * returning 0, "" or null for missing or unparsable input. SortAdorner paints an ascending or
 * descending triangle at the right edge of the element it adorns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.IO;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Windows.Threading;
using MPCrashReporter;
using System.Windows.Media.Imaging;

using System.Windows.Media;
using System.Windows.Documents;
using System.ComponentModel;
using System.Text;
using System.Linq;

namespace iExplorer.Utilities
{
    internal class MPUtilities
    {

        public enum ExportFileContents
        {
            Selected,
            All
        }

        public enum ExportFileType
        {
            CSV,
            TXT,
            HTML,
        }

        public enum AttachmentTypes
        {
            Image,
            vCard,
        }

        public enum IEExplorerViewMode
        {
            Details,
            SmallIcons,
            MediumIcons,
            LargeIcons,
            Tiles,
            Invalid
        }

        public enum IEPreviewPanelType
        {
            Contact,
            Media,
            Other,
            None
        }

        public enum IEPREVIEWTYPE
        {
            IEPREVIEWTYPE_UNKNOWN,
            IEPREVIEWTYPE_IMAGE,
            IEPREVIEWTYPE_AUDIO,
            IEPREVIEWTYPE_VIDEO

        }


        public enum CalendarEventItemFrequency
        {
            None,
            Every_Day,
            Every_Week,
            Every_2_Weeks,
            Every_Month,
            Every_Year
        }

        // fixes the SGML interpreting issue with weird characters
        // See http://support.microsoft.com/kb/308930 for the list of codes
        private static string[] XmlSpecialCharStrs    = null;
        /// <summary>
        /// Filled together with XmlSpecialCharStrs on first need; index i in both arrays belongs to
        /// index i of XmlSpecialCharVals.
        /// </summary>
        private static string[] XmlSpecialCharRepl     = null;
        
        /// <summary>
        /// Serves both as the IndexOfAny probe set and as the source for the two lookup arrays, so
        /// adding a character here covers both.
        /// </summary>
        private static readonly char[] XmlSpecialCharVals = new char[]
        {
            (char)0x22, (char)0x26, (char)0x3c, (char)0x3e,
            (char)0x152, (char)0x153, (char)0x160, (char)0x161, (char)0x178,
            (char)0x2c6, (char)0x2dc, (char)0x2002, (char)0x2003,
            (char)0x2009, (char)0x200c, (char)0x200d, (char)0x200e, (char)0x200f,
            (char)0x2013, (char)0x2014, (char)0x2018, (char)0x2019, (char)0x201a,
            (char)0x201C, (char)0x201D, (char)0x201e,
            (char)0x2020, (char)0x2021, (char)0x2030, (char)0x2039, (char)0x203a,
            (char)0x20ac,
        };

        /// <summary>
        /// Runs act synchronously either way: directly when the object has no dispatcher, otherwise
        /// through Dispatcher.Invoke, which blocks the caller until act has run on the dispatcher's
        /// thread.
        /// </summary>
        public static void SafeInvoke(DispatcherObject dispObj, Action act)
        {
            if (dispObj.Dispatcher == null)
                act();
            else
                dispObj.Dispatcher.Invoke(act);
        }

        /// <summary>
        /// Joins with exactly one '/' and turns every backslash into '/': "a\b/" and "/c" give
        /// "a/b/c". If either part is empty, the other comes back unchanged, backslashes included.
        /// </summary>
        public static string CombineDevicePath(string str1, string str2)
        {
            if (str1.Length == 0)
                return str2;
            else if (str2.Length == 0)
                return str1;

            str1 = str1.Replace("\\", "/");
            str2 = str2.Replace("\\", "/");

            if (str1[str1.Length - 1] == '/')
                str1 = str1.Substring(0, str1.Length - 1);

            if (str2[0] == '/')
                str2 = str2.Substring(1);

            return str1 + "/" + str2;
        }

        public static string utmString()
        {
            //Assembly
            var assem = System.Reflection.Assembly.GetExecutingAssembly();
            var aname = assem.GetName();
            var ver = aname.Version;
            return "?utm_source=iBrowse%28PC%29&utm_medium=desktop+app&utm_campaign=iBrowse%28PC%29+" + ver.ToString() + "&utm_nooverride=1";
        }

        /// <summary>
        /// Escapes every character of XmlSpecialCharVals as a hexadecimal character reference made
        /// by the "&amp;#x{0:X};" format, so "A&amp;B" becomes "A&amp;#x26;B".
        /// </summary>
        public static string SanitizeStringForHTML(string rawStr)
        {
            // avoiding the overhead of sgmlwriter if we don't suspect any 
            // of the special characters above
            int charIndex = rawStr.IndexOfAny(XmlSpecialCharVals);
            if (charIndex == -1)
                // just return as is
                return rawStr;


            // The first call that finds a special character fills both arrays in table order,
            // pairing each one-character string with its reference, e.g. "&" with "&#x26;".
            if (XmlSpecialCharStrs == null)
            {
                XmlSpecialCharStrs = new string[XmlSpecialCharVals.Length];
                XmlSpecialCharRepl = new string[XmlSpecialCharVals.Length];
                char[] tmpSpecialChar = new char[1];

                for (int i = 0; i < XmlSpecialCharVals.Length; ++i)
                {
                    tmpSpecialChar[0]    = XmlSpecialCharVals[i];
                    XmlSpecialCharStrs[i] = new string(tmpSpecialChar);
                    XmlSpecialCharRepl[i] = string.Format("&#x{0:X};", (int)XmlSpecialCharVals[i]);
                }
            }

            StringBuilder sb = new StringBuilder(rawStr);

            // replace && first, since some of our replacement character values would
            // otherwise replace that character's code with the wrong character
            sb.Replace("&", "&#x26;");

            // replace special characters
            for (int i = 0; i < XmlSpecialCharStrs.Length; ++i)
            {
                // '&' was already replaced above; replacing it again would also hit the '&' that
                // starts every reference inserted so far.
                if (XmlSpecialCharVals[i] != '&')
                    sb.Replace(XmlSpecialCharStrs[i], XmlSpecialCharRepl[i]);                
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prefixes '#', so color is expected as bare hex digits such as "FF0000" or "80FF0000",
        /// which BrushConverter then parses.
        /// </summary>
        internal static Brush ConvertColorStringToBrush(string color)
        {
            BrushConverter bc = new BrushConverter();
            return (Brush)bc.ConvertFromString("#" + color);
        }

        /// <summary>
        /// Takes everything after the last backslash; with none, LastIndexOf gives -1 and the whole
        /// string is returned. Forward slashes are not treated as separators.
        /// </summary>
        internal static string GetFileNameFromFullPath(string fullFilePath)
        {
            int start = fullFilePath.LastIndexOf("\\");
            return fullFilePath.Substring(start + 1);
        }


        /// <summary>
        /// Path.GetTempFileName creates a unique empty .tmp file, and the extension is appended to
        /// that name. If that path exists, a counter goes before the extension: tmpAB.tmp.jpg, then
        /// tmpAB.tmp1.jpg, tmpAB.tmp2.jpg.
        /// </summary>
        internal static string ReturnTempFilePath(string extension)
        {
            int tempCount = 0;
            string tmpFile = Path.GetTempFileName();
            string filePath = tmpFile + extension;
            while (File.Exists(filePath))
            {
                tempCount++;
                filePath = tmpFile + tempCount.ToString() + extension;
            }
            return filePath;
        }


        /// <summary>
        /// Removes every occurrence of fileName anywhere in filePath, not only at the end, and
        /// keeps the trailing separator: "C:\dir\a.txt" with "a.txt" gives "C:\dir\".
        /// </summary>
        internal static string stringByDeletingLastPathComponent(string filePath, string fileName)
        {
            if (filePath.Contains(fileName))
                filePath = filePath.Replace(fileName, "");
            return filePath;
        }

        /// <summary>
        /// Divides by 1024 until the value is under 1024 or the unit reaches GB, then shows up to
        /// two decimals: 1536 gives "1.5 KB", 1024 gives "1 KB", and five terabytes stay in GB as
        /// "5120 GB".
        /// </summary>
        internal static string getFileLengthString(UInt64 fileLength)
        {
            int order = 0;
            string[] sizes = { "B", "KB", "MB", "GB" };
            Double len = fileLength;
            while (len >= 1024 && order + 1 < sizes.Length)
            {
                order++;
                len = len / 1024;
            }

            return string.Format("{0:0.##} {1}", len, sizes[order]);
        }

        /// <summary>
        /// Reads each byte as one ISO-8859-1 character, passes the text through UTF-8 bytes and
        /// back to a string, then drops every 'Â' from it.
        /// </summary>
        internal static string ByteArrayToASCII(byte[] buf)
        {
            buf = Encoding.Convert(Encoding.GetEncoding("iso-8859-1"), Encoding.UTF8, buf);
            string theString = System.Text.Encoding.UTF8.GetString(buf, 0, buf.Length);
            theString = theString.Replace("Â", "");
            return theString;
        }

        /// <summary>
        /// Text that is not a number gives "". Otherwise the result shows hours, unpadded minutes
        /// and two-digit seconds, with a zero hour dropped: "3725" gives "1:2:05", and "65" gives
        /// "0:1:05", then "1:05".
        /// </summary>
        internal static string ConvertSecondsToString(string numOfSecs)
        {
            double secs = 0;
            string timeString = "";
            bool converted = Double.TryParse(numOfSecs, out secs);
            if (!converted)
            {
                return "";
            }
            else
            {
                timeString = TimeSpan.FromSeconds(secs).ToString(@"h\:m\:ss");
                if (timeString.StartsWith("0:"))
                    timeString = timeString.Remove(0, 2);
                return timeString;
            }

        }

        internal static bool IsFileReadOnly(string filename)
        {
            System.IO.FileInfo fileInf = new System.IO.FileInfo(filename);
            return fileInf.IsReadOnly;
        }

        /// <summary>
        /// Returns the text after the last '.', without the dot: "a.b.jpg" gives "jpg", and a name
        /// with no dot comes back whole. IsImageTypeExtension and PreviewTypeWithFileName compare
        /// dotted forms instead.
        /// </summary>
        internal static string getFileExtension(string fileName)
        {
            int dotIndex = fileName.LastIndexOf('.');
            return fileName.Substring(dotIndex + 1);
        }


        /// <summary>
        /// size must box a UInt64 exactly; any other boxed type, even a long, makes the unboxing
        /// cast throw.
        /// </summary>
        internal static string getSizeAsStringWithNumber(object size)
        {
            return getSizeAsString((UInt64)size);
        }

        /// <summary>
        /// Zero gives null. Otherwise the unit is picked by repeated division by 1024, always with
        /// one decimal: 500 gives "500.0 B", 1536 gives "1.5 kB", 3 * 1024^3 gives "3.0 GB", and
        /// sizes of 1024 GB or more still show in GB.
        /// </summary>
        static public string getSizeAsString(UInt64 sizeInBytes)
        {
            double dSize = sizeInBytes;
            if (dSize == 0)
                return null;

            double kb = 1024;

            Double fSizeInKB;

            if (dSize / kb < 1)
            {
                return string.Format("{0:0.0} B", dSize);
            }
            else
            {
                fSizeInKB = dSize / kb;
            }

            if (fSizeInKB / kb < 1)
            {
                return string.Format("{0:0.0} kB", fSizeInKB);
            }


            float fSizeInMB;

            if (fSizeInKB / kb / kb < 1)
            {
                fSizeInMB = (float)(fSizeInKB / kb);
                return string.Format("{0:0.0} MB", fSizeInMB);
            }

            fSizeInKB = fSizeInKB / kb;

            float sizeInGB = (float)(fSizeInKB / kb);
            return string.Format("{0:0.0} GB", sizeInGB);
        }

        /// <summary>
        /// Adds the seconds to midnight of the base day; the result has unspecified DateTimeKind,
        /// and negative values land before the base.
        /// </summary>
        public static DateTime ConvertSecondsFrom2001ToDateTime(double seconds)
        {
            DateTime baseDate = new DateTime(2001, 1, 1, 0, 0, 0);
            return baseDate.AddSeconds(seconds);
        }

        /// <summary>
        /// Same as the method above, with the Unix epoch as base.
        /// </summary>
        public static DateTime ConvertSecondsFrom1970ToDateTime(double seconds)
        {
            DateTime baseDate = new DateTime(1970, 1, 1, 0, 0, 0);
            return baseDate.AddSeconds(seconds);
        }

        static public string AppDirectory 
        {
            // Uses the folder of the running process's main module, so it follows the executable's
            // location rather than the working directory.
            get { return System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName); }
        }

        /// <summary>
        /// Any failure while setting up the image is logged and null is returned.
        /// IgnoreColorProfile makes WPF decode without applying an embedded colour profile.
        /// </summary>
        public static BitmapImage GetBitmapImageFromFilename(string imgName)
        {
            try
            {
                BitmapImage img = new BitmapImage();
                img.BeginInit();
                img.UriSource = new Uri(imgName, UriKind.RelativeOrAbsolute);
                //you may need this to solve the image color change problem
                img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
                img.EndInit();
                return img;
            }
            catch (Exception ex)
            {
                LogViewer.LogException(ex);
                return null;
            }
        }

        

        /// <summary>
        /// Turns the bitmap by 360 minus the orientation: 90 gives a 270-degree RotateTransform,
        /// which WPF applies clockwise.
        /// </summary>
        public static TransformedBitmap GetRotatedBitmapImageFromFilename(string imgName, double sourceImageOrientation)
        {
            BitmapImage srcImg = GetBitmapImageFromFilename(imgName);

            TransformedBitmap tb = new TransformedBitmap();


            tb.BeginInit();
            tb.Source = srcImg;
            RotateTransform transform = new RotateTransform(360 - sourceImageOrientation);
            tb.Transform = transform;
            tb.EndInit();
            return tb;

        }

        /// <summary>
        /// Overwrites the image's first property item with a fixed two-byte value and re-encodes it
        /// as JPEG, with the given Transformation encoder value, into filename + ".temp". It then
        /// replaces the original with that file. The image is disposed before the delete because
        /// Image.FromFile holds the file open until then. Any exception, including one from a file
        /// without property items, is only written to the console.
        /// </summary>
        public static void RotateJPEGImage(string filename, System.Drawing.Imaging.EncoderValue encoderValue)
        {
            try
            {
                System.Drawing.Imaging.Encoder myEncoder =
                    System.Drawing.Imaging.Encoder.Transformation;

                EncoderParameters myEncoderParameters = new EncoderParameters(1);

                EncoderParameter myEncoderParameter;
                ImageCodecInfo myImageCodecInfo = GetEncoderInfo("image/jpeg");

                System.Drawing.Image jpeg = System.Drawing.Image.FromFile(filename);
                System.Drawing.Imaging.PropertyItem[] items = jpeg.PropertyItems;

                items[0].Id = 274;
                items[0].Type = 3;
                items[0].Len = 2;
                byte[] val = new byte[2];
                val[0] = 1;
                val[1] = 0;
                items[0].Value = val;

                jpeg.SetPropertyItem(items[0]);

                string tempFilename = filename + ".temp";
                myEncoderParameter = new EncoderParameter(myEncoder, (long)encoderValue);
                myEncoderParameters.Param[0] = myEncoderParameter;
                jpeg.Save(tempFilename, myImageCodecInfo, myEncoderParameters);
                jpeg.Dispose();
                jpeg = null;

                GC.Collect();


                // remove the old one and rename the new one

                File.Delete(filename);
                File.Move(tempFilename, filename);
                File.Delete(tempFilename);
            }
            catch (Exception ex)
            {
                Console.Out.WriteLine("MPUtilities.RotateJPEGImage exception: {0}", ex);
            }
        }

        /// <summary>
        /// Returns the first installed GDI+ encoder whose MimeType equals mimeType exactly
        /// (ordinal, case-sensitive), or null if there is none.
        /// </summary>
        public static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }

            return null;
        }

        /// <summary>
        /// Matches the whole of str against a pattern in which '?' is any one character and '*' any
        /// run, including none, comparing case-sensitively. Backtracking only returns to the most
        /// recent '*', letting it absorb one more character each time.
        /// </summary>
        public static bool CompareWildcard(string str, string withWildcards)
        {
            int charI = 0;
            int wildcardI = 0;
            int retryCharI = 0;
            int afterStarI = 0;

            // compare up to the first '*'
            while (charI < str.Length && wildcardI < withWildcards.Length && withWildcards[wildcardI] != '*')
            {
                if (withWildcards[wildcardI] != str[charI] && withWildcards[wildcardI] != '?')
                    // no match
                    return false;

                ++charI;
                ++wildcardI;
            }

            // The first loop stops only at a '*' or at an end, so afterStarI is always set before
            // a mismatch here. Example: "abcd" with "a*d" reaches '*' at charI 1. 'd' fails
            // against 'b' and against 'c', each failure restarting after '*' one character later.
            // It then matches 'd', both strings end, and the result is true.
            while (charI < str.Length && wildcardI < withWildcards.Length)
            {
                if (withWildcards[wildcardI] == '*')
                {
                    ++wildcardI;

                    if (wildcardI >= withWildcards.Length)
                        // matched all the way to end of the wildcard string
                        return true;

                    // remember where to start over if the rest doesn't match
                    afterStarI = wildcardI;
                    retryCharI = charI + 1;
                }
                else if (withWildcards[wildcardI] == str[charI] || withWildcards[wildcardI] == '?')
                {
                    // a match, on to next char
                    ++wildcardI;
                    ++charI;
                }
                else
                {
                    // no match, let the last '*' take one more character
                    wildcardI = afterStarI;
                    charI = retryCharI;
                    ++retryCharI;
                }
            }

            // there might still be wildcard characters that need to be taken care of
            // These are characters that may match nothing, ie: 'abc' and 'abc*'
            // both match the same

            for (; wildcardI < withWildcards.Length && withWildcards[wildcardI] == '*'; ++wildcardI) ;

            // return true if we have got through both strings here
            // else false
            return charI >= str.Length && wildcardI >= withWildcards.Length;
        }

        /// <summary>
        /// Keeps the first occurrence of each element in its original order and refills the same
        /// list instance, so callers holding it see the change. Contains uses default equality and
        /// scans the kept items each time.
        /// </summary>
        internal static void RemoveDuplicates<T>(List<T> list)
        {
            List<T> temp = new List<T>(list.Count);

            foreach (T ele in list)
            {
                if (!temp.Contains(ele))
                    temp.Add(ele);
            }

            list.Clear();
            list.AddRange(temp);
        }

        /// <summary>
        /// Deletes, rather than replaces, each character from Path.GetInvalidPathChars; path must
        /// not be null.
        /// </summary>
        public static string RemoveInvalidFileSystemCharactersFromPath(string path)
        {
            string cleanedPath = path;
            char[] invalidList = Path.GetInvalidPathChars();
            foreach (char invalidChar in invalidList)
                cleanedPath = cleanedPath.Replace(invalidChar.ToString(), "");

            return cleanedPath;
        }

        public static string RemoveInvalidFileSystemCharactersFromFileName(string fileName)
        {
            string cleanedPath = fileName;
            // Unlike the path variant, null passes through as null; the invalid set holds the
            // directory separators too, so "a/b.txt" becomes "ab.txt".
            if (cleanedPath != null)
            {
                char[] invalidList = Path.GetInvalidFileNameChars();
                foreach (char invalidChar in invalidList)
                    // remove the directory char also, since it's not appropriate here
                    // for just a file name.
                    cleanedPath = cleanedPath.Replace(invalidChar.ToString(), "");
            }
            return cleanedPath;
        }

        /// <summary>
        /// replaces any invalid charaters with the underscore _ char
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string DummyizeInvalidFileChars(string fileName)
        {
            string cleanedName = fileName;

            // Unlike the removal variants, this keeps the length: "a:b?.txt" becomes "a_b_.txt".
            // Null is returned as null.
            if (fileName != null)
            {
                char[] invalidList = Path.GetInvalidFileNameChars();
                foreach (char invalidChar in invalidList)
                    cleanedName = cleanedName.Replace(invalidChar, '_');
            }
            return cleanedName;
        }

        /// <summary>
        /// Returns path unchanged when no file exists there; otherwise it tries "name (2).ext",
        /// "name (3).ext" and so on in the same folder. Each candidate is built from the original
        /// name kept in outputPath, so suffixes never stack.
        /// </summary>
        public static string IncrementFilePathIfNeeded(string path)
        {
            string outputPath = path;

            int i = 2;
            while (File.Exists(path))
            {
                string fileName = Path.GetFileNameWithoutExtension(outputPath);
                string newFileName = string.Format("{0} ({1})", fileName, i.ToString());
                newFileName += Path.GetExtension(outputPath);
                path = Path.Combine(Path.GetDirectoryName(outputPath), newFileName);

                ++i;
            }

            return path;
        }

        /// <summary>
        /// Creates and returns folderPath when it does not exist yet. Otherwise it creates the
        /// first missing sibling from "name (1)" to "name (9999)" and returns it, or returns null
        /// when all of them exist.
        /// </summary>
        public static string CreateAndIncrementFolder(string folderPath)
        {
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
                return folderPath;
            }

            const int maxNum = 10000;

            string basePath = Path.GetDirectoryName(folderPath);
            string folderName = Path.GetFileName(folderPath);

            for (int nextAvail = 1; nextAvail < maxNum; ++nextAvail)
            {
                string path = Path.Combine(basePath, string.Format("{0} ({1})", folderName, nextAvail));
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                    return path;
                }
            }

            return null;
        }

        // enforce a standard for file names
        public static string GetCleanFileNameElement(string elementName, string elementType)
        {
            string fileName = RemoveInvalidFileSystemCharactersFromFileName(elementName);
            // A null name, or one that loses every character to cleaning, becomes "Unknown " plus
            // the type, e.g. "Unknown Album"; otherwise the cleaned name is trimmed.
            if (string.IsNullOrEmpty(fileName))
                fileName = "Unknown " + elementType;
            else
                fileName = fileName.Trim();

            return fileName;
        }

        /// <summary>
        /// Makes a temporary copy of a file in the system temp directory.
        /// </summary>
        /// <param name="originalPath"></param>
        /// <param name="newFileName">Can be null, in which case a temp file will be generated.</param>
        /// <returns>The path to the temporary file</returns>
        public static string MakeTempCopy(string originalPath, string newFileName)
        {
            try
            {
                string tempPath = System.IO.Path.GetTempPath();
                string tempFilePath = null;

                if (newFileName == null)
                {
                    // make a totally temporary file
                    tempFilePath = System.IO.Path.GetTempFileName();
                    // Overwrite must be allowed, since GetTempFileName has already created an
                    // empty file at this path.
                    System.IO.File.Copy(originalPath, tempFilePath, true);
                }
                else
                {
                    // try to use the filename that was passed in
                    tempFilePath = System.IO.Path.Combine(tempPath, newFileName);
                    string requestedFilePath = tempFilePath;

                    // increment until no collision
                    int i = 0;
                    // The counter starts at 1 and is applied to the requested name each time:
                    // "a.txt", then "a (1).txt", "a (2).txt".
                    while (System.IO.File.Exists(tempFilePath))
                    {
                        ++i;
                        string extension = System.IO.Path.GetExtension(requestedFilePath);
                        string name = System.IO.Path.GetFileNameWithoutExtension(requestedFilePath);
                        tempFilePath = string.Format("{0} ({1}){2}", name, i, extension);
                        tempFilePath = System.IO.Path.Combine(tempPath, tempFilePath);
                    }

                    System.IO.File.Copy(originalPath, tempFilePath);

                }

                return tempFilePath;
            }
            catch (Exception ex)
            {
                // Any failure, such as a missing source, is logged and falls through to the null
                // return.
                LogViewer.LogEvent(string.Format("Caught exception: {0}", ex.ToString()));
            }

            return null;
        }

        public static bool IsImageTypeExtension(string fileExt)
        {
            fileExt = fileExt.ToLower();

            return ((fileExt == ".jpg") || (fileExt == ".jpeg") || (fileExt == ".bmp") ||
                (fileExt == ".gif") || (fileExt == ".png"));
        }

        public static bool IsVCardTypeExtension(string fileExt)
        {
            return (fileExt == ".vcf");
        }

        public static string StripExtensionFromFileName(string filename)
        {
            int extOffset;
            if(filename.EndsWith(".loc.vcf"))
                extOffset = filename.IndexOf(".loc.vcf");
            else
                extOffset = filename.LastIndexOf(".");
            filename = filename.Substring(0, extOffset);

            return filename;
        }

        /// <summary>
        /// Set on the first read of TempDirectory and never reset, even when creating the folder
        /// fails.
        /// </summary>
        static string _tempDirectory = null;

        /// <summary>
        /// Returns the temporary directory app's tempdir within the systemtemp, if it exists
        /// otherwise, tries to create it
        /// </summary>
        public static string TempDirectory
        {
            get
            {
                // After the first read the folder is not checked again, so one removed later is
                // not recreated by this property.
                if (_tempDirectory == null)
                {
                    _tempDirectory = Path.Combine(Path.GetTempPath(), "iBrowse");

                    if (!Directory.Exists(_tempDirectory))
                    {
                        LogViewer.LogEvent("Creating temp dir: " + _tempDirectory);
                        try
                        {
                            Directory.CreateDirectory(_tempDirectory);
                            LogViewer.LogEvent("done.");
                        }
                        catch (Exception ex)
                        {
                            // Creation errors are only logged; the path is returned all the same.
                            LogViewer.LogEvent(
                                string.Format("Unable to create temporary directory {0}   ERROR CODE: {1}",
                                _tempDirectory, ex.ToString()));
                        }
                    }
                }

                return _tempDirectory;
            }
        }

        /// <summary>
        /// Deletes only the files directly inside TempDirectory, not subfolders, and silently skips
        /// any that cannot be deleted. The busy message is added and removed around each single
        /// deletion.
        /// </summary>
        public static void CleanTempDir()
        {
            if (Directory.Exists(TempDirectory))
            {
                string[] fileNames = Directory.GetFiles(TempDirectory);
                foreach(string fileName in fileNames)
                {
                    string msg = "Cleaning cached files";
                    IEBusyStatusManager.AddBusyStatusMessage(msg);

                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (Exception)
                    {
                    }
                    IEBusyStatusManager.RemoveBusyStatusMessage(msg);
                }
            }
        }

        /// <summary>
        /// Null or empty gives None, and a null extension gives Unknown. The extension is
        /// lowercased and compared with dotted entries, so ".JPG" counts as Image. ".amr" is
        /// checked before the lists and gives Voicemail; ".m4v" is in the audio list and gives
        /// Audio.
        /// </summary>
        public static IEPreviewType PreviewTypeWithFileName(string fn)
        {
            if (string.IsNullOrEmpty(fn)) { return IEPreviewType.None; }

            string[] image_types = new string[] { ".jpg", ".jpeg", ".gif", ".thm", ".bmp", ".tiff", ".png" };
            string[] video_types = new string[] { ".mp4", ".mov", ".avi" };
            string[] audio_types = new string[] { ".mp3", ".m4p", ".caf", ".wav", ".au", ".midi", ".mid", ".m4b", ".m4v", ".m4a" };

            string fileExt = IDeviceLibrary.IDPathInfo.UnixGetPathExtension(fn);

            if (fileExt == null) { return IEPreviewType.Unknown; }
            fileExt = fileExt.ToLower();

            if (fileExt == ".amr")
            {
                return IEPreviewType.Voicemail;
            }
            else if (image_types.Contains(fileExt))
            {
                return IEPreviewType.Image;
            }
            else if (video_types.Contains(fileExt))
            {
                return IEPreviewType.Video;
            }
            else if (audio_types.Contains(fileExt))
            {
                return IEPreviewType.Audio;
            }

            return IEPreviewType.Unknown;
        }


        public static void OpenWebpageURL(string url)
        {
            // Passes url straight to Process.Start; any exception it throws reaches the caller.
            System.Diagnostics.Process.Start(url);
        }

        internal static void OpenInWindowsExplorerThreadStart(object pathArg)
        {
            string path = pathArg as string;
            System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = path;
            process.Start();
        }

        /// <summary>
        /// Process.Start runs on a new thread, so the caller returns at once and any exception from
        /// it is raised on that thread, not the caller's. The path travels as the thread's object
        /// argument and is cast back in OpenInWindowsExplorerThreadStart.
        /// </summary>
        internal static void OpenInWindowsExplorer(string path)
        {
            System.Threading.Thread th = new System.Threading.Thread(OpenInWindowsExplorerThreadStart);
            th.Start(path);
        }

        //restrict filenames to 150 characters.
        public static string restrictFileNameTo150Chars(string fn)
        {
            // we;re going to truncate to 146 character
            // just to be safe since windows may not necessarily count
            // the '.' in their count for MAX_PATH
            const int newLen = 146;

            string trimmedFileName = fn;
            // Only names over 150 characters change. The part before the extension is cut to 146
            // characters and the extension kept, so a 160-character "x…x.txt" becomes 146
            // characters plus ".txt", 150 in all. GetFileNameWithoutExtension also drops any
            // directory part.
            if (fn.Length > 150)
            {
                string extension = System.IO.Path.GetExtension(fn);
                string filename = System.IO.Path.GetFileNameWithoutExtension(fn);
                trimmedFileName = filename.Substring(0, Math.Min(filename.Length, newLen)) + extension;
            }
            return trimmedFileName;
        }

        //determine which version of windows the user is running
        public static bool IsWindowsXP()
        {
            System.OperatingSystem OSInfo = System.Environment.OSVersion;
            System.Version OSVersion = OSInfo.Version;
            // Vista and later releases report a major version of 6 or more, so only earlier
            // Windows releases return true.
            return OSVersion.Major < 6;
        }
    }

    internal class ParserUtilities
    {
        /// <summary>
        /// Null or DBNull gives 0. Text that is not a plain number is cut at the first '-':
        /// "123-456" gives 123, and "-5x" gives 0. Without a '-', Remove throws and the exception
        /// is logged. 0 then comes back, since a failed TryParse leaves value at 0.
        /// </summary>
        internal static long PolishRawSQLLong(object rawValue)
        {
            if (rawValue == null || rawValue == DBNull.Value)
            {
                return 0;
            }
            long value = 0;
            try
            {
                if (Int64.TryParse(rawValue.ToString(), out value))
                {
                    return value;
                }
                else
                {
                    string str = rawValue.ToString();
                    if (Int64.TryParse(str.Remove(str.IndexOf("-")), out value))
                    {
                        return value;
                    }
                }
            }
            catch (Exception ex)
            {
                LogViewer.LogException(ex);
                return value;
            }
            return 0;
        }

        /// <summary>
        /// Returns the first offset in source where all of search appears, or -1. The outer bound
        /// keeps current inside source, and an empty search matches at 0. Example: {1,2,3,2,3} with
        /// {2,3} gives 1.
        /// </summary>
        internal static int FindFirstIndex(byte[] source, byte[] search)
        {

            for (int start = 0; start <= source.Length - search.Length; start++)
            {
                int matching = 0;
                for (int current = start; matching < search.Length; current++)
                {
                    if (source[current] != search[matching])
                    {
                        break;
                    }
                    matching++;
                }
                if (matching == search.Length)
                {
                    return start;
                }
            }
            return -1;
        }

        /// <summary>
        /// Finds the first index i where dict.key[i] equals key (ordinal, case-sensitive) and
        /// returns dict.Items[i] as text. This relies on the two collections lining up by index; a
        /// missing key gives "", not null.
        /// </summary>
        internal static string ValueForKeyInDict(string key, dict dict)
        {
            int foundIndex = -1;
            for (int index = 0; index <= dict.key.Length - 1; index++)
            {
                if (key == dict.key[index])
                {
                    foundIndex = index;
                    break;
                }
            }
            if (foundIndex >= 0)
            {
                return dict.Items[foundIndex].ToString();
            }
            else
            {
                return "";
            }
        }

        internal static string SafelyGetValueFromDictionaryKeyAsString(string key, Dictionary<string, object> dictObj)
        {
            // A missing key gives null, unlike ValueForKeyInDict, which gives "".
            if (dictObj.ContainsKey(key))
            {
                return dictObj[key].ToString();
            }
            else
            {
                return null;
            }
        }

        internal static object SafelyGetValueFromDictionaryKey(string key, Dictionary<string, object> dictObj)
        {
            if (dictObj.ContainsKey(key))
            {
                return dictObj[key];
            }
            return null;
        }
    }

    internal class SortAdorner : Adorner
    {
        /// <summary>
        /// Both triangles are 10 units wide and 5 high; the ascending one points up, the descending
        /// one down.
        /// </summary>
        private static readonly Geometry _AscGeometry = Geometry.Parse("M 0,5 L 10,5 L 5,0 Z");
        private static readonly Geometry _DescGeometry = Geometry.Parse("M 0,0 L 10,0 L 5,5 Z");

        /// <summary>
        /// Set only by the constructor, so showing the other direction takes a new adorner.
        /// </summary>
        public ListSortDirection Direction { get; private set; }

        public SortAdorner(UIElement element, ListSortDirection dir) : base(element)
        {
            this.Direction = dir;
        }

        /// <summary>
        /// Draws nothing when the adorned element is under 20 units wide. Otherwise the triangle's
        /// left edge sits 15 units from the element's right edge, leaving a 5-unit margin, and it
        /// is centred vertically. The pushed transform is popped so later drawing in this context
        /// is not offset.
        /// </summary>
        protected override void OnRender(DrawingContext drawingContext)
        {
            base.OnRender(drawingContext);
            Size size = AdornedElement.RenderSize;

            if (size.Width < 20)
                return;

            drawingContext.PushTransform(
                new TranslateTransform(
                    AdornedElement.RenderSize.Width - 15,
                    (AdornedElement.RenderSize.Height - 5) / 2));

            drawingContext.DrawGeometry(Brushes.Black, null,
                this.Direction == ListSortDirection.Ascending ? _AscGeometry : _DescGeometry);

            drawingContext.Pop();
        }
    }
}
