/*
 * Compresses and decompresses data with GZip for byte arrays, Base64 strings, single files and the
 * top level of a directory. It also builds or extracts zip archives through a temporary staging
 * folder. The string overloads layer text encoding and Base64 over the byte overloads, so both
 * sides must use the same encoding. None of the methods catch exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;

namespace ValraTra
{
    public class GZipStreamHelper
    {
        public static byte[] Compress(byte[] input)
        {
            using (MemoryStream outBuffer = new MemoryStream())
            {
                using (GZipStream compressionStream = new GZipStream(outBuffer, CompressionMode.Compress))
                {
                    compressionStream.Write(input, 0, input.Length);

                    // The GZip footer is written only when the stream closes, so it must close
                    // before ToArray or the output is incomplete.
                    compressionStream.Close();
                    return outBuffer.ToArray();
                }
            }
        }

        public static string Compress(string input, Encoding encoding = null)
        {
            // Encoding.Default depends on the machine, so compressed text should be decompressed
            // with the same explicit encoding.
            if (encoding == null)
                encoding = Encoding.Default;
            byte[] buffer = Compress(encoding.GetBytes(input));
            return Convert.ToBase64String(buffer);
        }

        public static void Compress(FileInfo f)
        {
            using (FileStream originalFileStream = f.OpenRead())
            {
                // Skips hidden files and files already ending in .gz. Any other file gets a
                // sibling with .gz appended, which replaces an existing one.
                if ((File.GetAttributes(f.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden & f.Extension != ".gz")
                {
                    using (FileStream compressedFileStream = File.Create(f.FullName + ".gz"))
                    {
                        using (var compressionStream = new GZipStream(compressedFileStream, CompressionMode.Compress, true))
                        {
                            originalFileStream.CopyTo(compressionStream);
                        }
                    }
                }
            }
        }

        public static void Compress(DirectoryInfo dir)
        {
            foreach (FileInfo fi in dir.GetFiles())
            {
                Compress(fi);
            }
        }

        /// <summary>
        /// sourceFile is the source directory. Each named file is copied into folder, the folder is
        /// zipped to folder plus .zip, and then the staging folder is removed.
        /// </summary>
        public static void Compress(string sourceFile, string folder, string[] fileNames)
        {
            Directory.CreateDirectory(folder);

            foreach (string fileName in fileNames)
                System.IO.File.Copy(sourceFile + "\\" + fileName, folder + "\\" + fileName, true);

            ZipFile.CreateFromDirectory(folder, folder + ".zip");
            Directory.Delete(folder, true);
        }

        public static byte[] Decompress(byte[] input)
        {
            using (MemoryStream inBuffer = new MemoryStream(input))
            {
                using (GZipStream decompressionStream = new GZipStream(inBuffer, CompressionMode.Decompress))
                {
                    using (MemoryStream outBuffer = new MemoryStream())
                    {
                        decompressionStream.CopyTo(outBuffer);
                        return outBuffer.ToArray();
                    }
                }
            }
        }
        public static string Decompress(string input, Encoding encoding = null)
        {
            if (encoding == null)
                encoding = Encoding.Default;
            byte[] buffer = Convert.FromBase64String(input);
            return encoding.GetString(Decompress(buffer));
        }

        public static void Decompress(FileInfo f)
        {

            using (FileStream originalFileStream = f.OpenRead())
            {
                string currentFileName = f.FullName;
                // Drops only the last extension, so a.txt.gz becomes a.txt; an existing file with
                // that name is replaced.
                string newFileName = currentFileName.Remove(currentFileName.Length - f.Extension.Length);

                using (FileStream decompressedFileStream = File.Create(newFileName))
                {
                    using (var decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(decompressedFileStream);
                    }
                }
            }
        }

        /// <summary>
        /// Treats every top-level file as GZip data, whatever its extension.
        /// </summary>
        public static void Decompress(DirectoryInfo dir)
        {
            foreach (FileInfo fi in dir.GetFiles())
            {
                Decompress(fi);
            }
        }
        public static void Decompress(string zipPath, string folder)
        {
            // Removes the target folder first, so extraction starts from an empty folder instead
            // of failing on files that already exist.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            ZipFile.ExtractToDirectory(zipPath, folder);
        }
    }
}
