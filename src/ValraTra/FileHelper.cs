/*
 * Wraps file-system calls for creating, appending, reading, copying and deleting files. Most
 * methods swallow every exception, so the caller gets no error signal, only an unchanged file or
 * an empty or null result. Creation goes through one shared lock, while Append creates the file if
 * needed and then writes outside that lock. GetFiles is the one method that lets I/O errors
 * propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace ValraTra
{
    public class FileHelper
    {
        /// <summary>
        /// Shared by both FileCreate overloads. Monitor locks are reentrant, so the overwrite
        /// overload can call the create-if-missing overload while it already holds the lock.
        /// </summary>
        static object _lock = new object();
        /// <summary>
        /// Replaces the file: any existing one is deleted, an empty one is created, then data is
        /// appended as a single line, so the result ends with a newline.
        /// </summary>
        public static void FileCreate(string filePath,string data)
        {
            try
            {
                lock (_lock)
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    FileCreate(filePath);
                    Append(filePath, data);
                }
            }
            catch (Exception ex)
            {
            }
        }
        public static void FileCreate(string filePath)
        {
            try
            {
                lock (_lock)
                {
                    if (!File.Exists(filePath))
                    {
                        // Creates an empty file and releases the handle at once, so later opens
                        // are not blocked by it.
                        using (FileStream fs = File.Create(filePath))
                        {
                            fs.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        public static void DeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Only a null or whitespace suffix deletes anything, and then it removes the whole tree
        /// recursively.
        /// </summary>
        public static void DeleteDirectory(string path, string suffix = null)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(suffix))
                {
                    Directory.Delete(path, true);
                    return;
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Adds the full paths of the files directly in path, then recurses into subdirectories
        /// when isDeep is true. Results go into the same list, which is returned; a folder's files
        /// come before those of its subfolders.
        /// </summary>
        public static List<string> GetFiles(string path, System.Collections.Generic.List<string> fList, bool isDeep)
        {
            System.IO.DirectoryInfo dir = new System.IO.DirectoryInfo(path);
            System.IO.FileSystemInfo[] fileinfo = dir.GetFileSystemInfos();
            foreach (var finfo in fileinfo.Where(x => !(x is System.IO.DirectoryInfo)))  //判断是否是文件夹
            {
                fList.Add(finfo.FullName);
            }
            foreach (var dirInfo in fileinfo.Where(x => isDeep && x is System.IO.DirectoryInfo))  //判断是否是文件夹
            {
                fList = GetFiles(dirInfo.FullName, fList, isDeep);
            }
            return fList;
        }

        public static void CopyFile(string sPath,string tPath,string searchPattern)
        {
            try
            {
                DirectoryInfo source = new DirectoryInfo(sPath);
                FileSystemInfo[] files = source.GetFileSystemInfos(searchPattern);
                foreach (var item in files)
                {
                    try
                    {
                        // sPath and tPath are joined to the name by plain concatenation, so both
                        // must end with a directory separator. Existing targets are overwritten,
                        // and a failed copy skips only that file.
                        File.Copy(sPath+item.Name, tPath+item.Name,true);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        public static void Append(string filePath, string data)
        {
            try
            {
                FileCreate(filePath);
                // Opened in append mode, so earlier content stays and data plus a line break goes
                // at the end.
                using (FileStream fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Write))
                {
                    StreamWriter writer = new StreamWriter(fs);
                    writer.WriteLine(data);
                    writer.Flush();
                    writer.Close();
                    fs.Close();
                }
            }
            catch (Exception ex)
            {
            }
        }
        public static string[] ReadLine(string filePath,int lineIndex=0)
        {
            List<string> lines = new List<string>();
            try
            {
                if (!File.Exists(filePath))
                    return lines.ToArray();
                using (StreamReader sr = new StreamReader(filePath, Encoding.UTF8, true))
                {
                    string str = string.Empty;
                    int index = 0;
                    // index counts every physical line, blank ones included, before the skip test.
                    // With lineIndex 2 the first two lines are dropped, and blank lines are never
                    // returned.
                    while ((str = sr.ReadLine()) != null)
                    {
                        index++;
                        if (string.IsNullOrWhiteSpace(str))
                            continue;
                        if (index <= lineIndex)
                            continue;
                        lines.Add(str);
                    }
                }
                return lines.ToArray();
            }
            catch (Exception ex)
            {
                return lines.ToArray();
            }
        }

        public static string ReadAll(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return null;
                // Null means either a missing file or a read error; callers cannot tell the two
                // apart.
                return File.ReadAllText(filePath, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                return null;
            }
        }

    }
}
