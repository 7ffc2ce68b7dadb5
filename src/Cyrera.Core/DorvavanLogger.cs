/*
 * Writes log lines to daily files under LogPath/logs/<level>/ and deletes old ones. Init stores
 * options that every call shares. Each Log* method hands its level to write, which drops the entry
 * unless the level reaches MinLogLevel and LogLevelRecords has a Local record for exactly that
 * level. Appending and pruning run under one lock, and write catches every exception, so logging
 * does not throw to the caller.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Cyrera.Core
{
    /// <summary>
    /// 日志级别，由低到高
    /// </summary>
    public enum EnumLogLevel
    {
        Cancel = 0,
        Verbose = 1,
        Debug = 2,
        Info = 3,
        Notice = 4,
        Warning = 5,
        Error = 6
    }

    /// <summary>
    /// 日志记录方式
    /// </summary>
    public enum EnumRecord
    {
        None = 0,
        /// <summary>
        /// 本地文件
        /// </summary>
        Local = 1
    }

    public class DorvavanLogLevel
    {
        public EnumLogLevel LogLevel { get; set; }
        public EnumRecord LogRecord { get; set; }
        /// <summary>
        /// 保留天数
        /// </summary>
        public int RetentionDays { get; set; }
    }

    public class DorvavanLogOption
    {
        public string LogPath { get; set; }
        public EnumLogLevel MinLogLevel { get; set; }
        /// <summary>
        /// write uses the first entry whose level matches and whose record is Local, and takes
        /// RetentionDays from it.
        /// </summary>
        public List<DorvavanLogLevel> LogLevelRecords { get; set; }
    }

    /// <summary>
    /// 按级别和日期写本地日志文件：LogPath/logs/级别/yyyy-MM-dd.log
    /// </summary>
    public class DorvavanLogger
    {
        private static DorvavanLogOption _option;
        private static readonly object _lock = new object();
        /// <summary>
        /// Holds the day each level's folder was last pruned, so pruning runs at most once per
        /// level per day, and runs again after Init clears it.
        /// </summary>
        private static readonly Dictionary<EnumLogLevel, DateTime> _cleaned = new Dictionary<EnumLogLevel, DateTime>();

        public static void Init(DorvavanLogOption option)
        {
            lock (_lock)
            {
                _option = option;
                _cleaned.Clear();
            }
        }

        public static void LogVerbose(string title, string linkId = null, object data = null, params object[] keys)
        {
            write(EnumLogLevel.Verbose, title, linkId, data, null, keys);
        }
        public static void LogDebug(string title, string linkId = null, object data = null, params object[] keys)
        {
            write(EnumLogLevel.Debug, title, linkId, data, null, keys);
        }
        public static void LogInfo(string title, string linkId = null, object data = null, params object[] keys)
        {
            write(EnumLogLevel.Info, title, linkId, data, null, keys);
        }
        public static void LogNotice(string title, string linkId = null, object data = null, params object[] keys)
        {
            write(EnumLogLevel.Notice, title, linkId, data, null, keys);
        }
        public static void LogWarn(string title, string linkId, object data, Exception ex, params object[] keys)
        {
            write(EnumLogLevel.Warning, title, linkId, data, ex, keys);
        }
        public static void LogError(string title, string linkId, object data, Exception ex, params object[] keys)
        {
            write(EnumLogLevel.Error, title, linkId, data, ex, keys);
        }

        private static void write(EnumLogLevel level, string title, string linkId, object data, Exception ex, object[] keys)
        {
            try
            {
                // Read once into a local so that a concurrent Init cannot swap the options partway
                // through a write.
                var option = _option;
                // Levels compare by numeric value, so a MinLogLevel of Warning lets through only
                // Warning and Error.
                if (option == null || level < option.MinLogLevel || string.IsNullOrWhiteSpace(option.LogPath))
                    return;
                var record = option.LogLevelRecords?.FirstOrDefault(x => x.LogLevel == level && x.LogRecord == EnumRecord.Local);
                if (record == null)
                    return;
                var sb = new StringBuilder();
                // Example line: 14:03:07.125 [Pay] 42 {"a":1} x,y, with any exception written on
                // the following lines.
                sb.Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(" [").Append(title).Append("] ").Append(linkId);
                if (data != null)
                    sb.Append(" ").Append(toText(data));
                if (keys != null && keys.Length > 0)
                    sb.Append(" ").Append(string.Join(",", keys.Select(toText)));
                if (ex != null)
                    sb.Append(Environment.NewLine).Append(ex);
                var folder = Path.Combine(option.LogPath, "logs", level.ToString());
                lock (_lock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), sb.ToString() + Environment.NewLine, Encoding.UTF8);
                    if (!_cleaned.ContainsKey(level) || _cleaned[level] != DateTime.Today)
                    {
                        _cleaned[level] = DateTime.Today;
                        foreach (var file in Directory.GetFiles(folder, "*.log"))
                        {
                            // Example: with RetentionDays 7 on the 10th, files last written before
                            // the 3rd are deleted. Today's file was just appended, so it survives.
                            if (File.GetLastWriteTime(file) < DateTime.Today.AddDays(-record.RetentionDays))
                                File.Delete(file);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private static string toText(object data)
        {
            // Strings are used as they are. Other objects become JSON with reference loops
            // skipped, or their ToString text if serialization throws.
            if (data == null || data is string)
                return (string)data;
            try
            {
                return JsonConvert.SerializeObject(data, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
            }
            catch (Exception)
            {
                return data.ToString();
            }
        }
    }
}
