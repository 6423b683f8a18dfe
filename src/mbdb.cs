using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace iExplorer.mbdbdump
{
    /// <summary>
    /// Reads the Manifest.mbdb of an iTunes backup: one record per backed-up file, in the order
    /// the database holds them.
    /// </summary>
    internal static class mbdb
    {
        // one file of the backup, as the database describes it
        internal class MBFileRecord
        {
            public string Domain;
            public string Path;

            // name of the stored file inside the device's backup folder:
            // lower-case hex SHA-1 of Domain + "-" + Path
            public string key;
        }

        // reads deviceBackupPath/Manifest.mbdb; null when it is missing or not a manifest.
        // checkFiles drops records whose stored file is missing; dump writes each record to the console
        public static MBFileRecord[] ReadBackup(string deviceBackupPath, bool checkFiles, bool dump)
        {
            string manifestPath = System.IO.Path.Combine(deviceBackupPath, "Manifest.mbdb");
            if (!File.Exists(manifestPath))
            {
                return null;
            }

            List<MBFileRecord> result = new List<MBFileRecord>();

            using (BinaryReader reader = new BinaryReader(File.OpenRead(manifestPath)))
            {
                try
                {
                    // header is "mbdb" 05 00
                    byte[] header = reader.ReadBytes(6);
                    if (header.Length != 6 || Encoding.ASCII.GetString(header, 0, 4) != "mbdb" || header[4] != 5 || header[5] != 0)
                    {
                        return null;
                    }

                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        MBFileRecord record = new MBFileRecord();
                        record.Domain = ReadString(reader);
                        record.Path = ReadString(reader);
                        ReadString(reader);     // LinkTarget
                        ReadString(reader);     // DataHash
                        ReadString(reader);     // EncryptionKey
                        int mode = (int)ReadBigEndian(reader, 2);
                        ReadBigEndian(reader, 8);       // inode
                        for (int i = 0; i < 5; i++)
                        {
                            ReadBigEndian(reader, 4);   // UserId, GroupId, LastModified, LastAccessed, Created
                        }
                        long size = (long)ReadBigEndian(reader, 8);
                        reader.ReadByte();              // Flag
                        int propertyCount = reader.ReadByte();
                        for (int i = 0; i < propertyCount; i++)
                        {
                            ReadString(reader);     // name
                            ReadString(reader);     // value
                        }

                        record.key = Sha1Hex(record.Domain + "-" + record.Path);

                        if (dump)
                        {
                            Console.Out.WriteLine("{0} {1} {2} {3}-{4}", record.key, Convert.ToString(mode, 8), size, record.Domain, record.Path);
                        }

                        if (checkFiles && !File.Exists(System.IO.Path.Combine(deviceBackupPath, record.key)))
                        {
                            continue;
                        }
                        result.Add(record);
                    }
                }
                catch (EndOfStreamException)
                {
                    // cut short, so not a manifest we can read
                    return null;
                }
            }

            return result.ToArray();
        }

        // when the backup was last written: the write time of its Manifest.mbdb, or null when there is none
        public static DateTime? LastBackedupDate(string deviceBackupPath)
        {
            string manifestPath = System.IO.Path.Combine(deviceBackupPath, "Manifest.mbdb");
            if (!File.Exists(manifestPath))
            {
                return null;
            }
            return File.GetLastWriteTime(manifestPath);
        }

        // big-endian 16-bit length and that many bytes of UTF-8; 0xFFFF means empty
        private static string ReadString(BinaryReader reader)
        {
            int length = (int)ReadBigEndian(reader, 2);
            if (length == 0xFFFF)
            {
                return "";
            }
            byte[] bytes = reader.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }

        // count bytes (at most 8) as one big-endian number
        private static ulong ReadBigEndian(BinaryReader reader, int count)
        {
            ulong value = 0;
            for (int i = 0; i < count; i++)
            {
                value = (value << 8) | reader.ReadByte();
            }
            return value;
        }

        private static string Sha1Hex(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(text));
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
