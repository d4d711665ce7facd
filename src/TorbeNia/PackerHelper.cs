/*
 * Static file helpers. Unpack gunzips one file to a destination path after creating its folder,
 * HashFromFile returns a file's MD5 digest as lowercase hex, and GetFileLength returns a file's
 * size in bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorbeNia
{
    public class PackerHelper
    {
        public static void Unpack(string Source, string Destination)
        {
            using (FileStream inFileStream = new FileStream(Source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                FileInfo finfo = new FileInfo(Destination);

                //Provide some failsafe's, it's more of a just-in-case thing that in a occasional edge case won't destroy some data.
                if (!Directory.Exists(finfo.DirectoryName))
                {
                    finfo.Directory.Create();
                }

                // FileMode.Create truncates any existing destination file, so a failed
                // decompression can leave it partly written.
                using (FileStream outFileStream = new FileStream(Destination, FileMode.Create))
                {
                    // Disposing the GZipStream also closes inFileStream, because it is created
                    // without leaveOpen.
                    using (GZipStream unzip = new GZipStream(inFileStream, CompressionMode.Decompress))
                    {
                        unzip.CopyTo(outFileStream);
                    }
                }
            }
        }

        public static string HashFromFile(string File)
        {
            FileStream FS = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read);
            MD5CryptoServiceProvider Hash = new MD5CryptoServiceProvider();
            byte[] HashByte = Hash.ComputeHash(FS);
            FS.Close();
            StringBuilder sb = new StringBuilder();
            // Each byte becomes two lowercase hex digits, so the 16-byte MD5 digest gives a
            // 32-character string.
            for (int i = 0; i < HashByte.Length; i++) { sb.Append(HashByte[i].ToString("x2")); }

            return sb.ToString();
        }

        public static long GetFileLength(string File)
        {
            FileStream FS = new FileStream(File, FileMode.Open, FileAccess.Read, FileShare.Read);
            long Size = FS.Length;
            FS.Close();
            return Size;
        }
    }
}
