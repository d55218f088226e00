// Replaces the product's core library (namespace GladCoreLib), which can't be had: this device's
// environment, machine settings, the trace log and the user-settings store kept in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using user;

namespace GladCoreLib
{
    public static class ClientOSEnv
    {
        // The folder that holds settings, subtask queues, audits and the trace log.
        public static string DataFolder { get; set; }
        // The backup depot's location.
        public static string AccessPoint { get; set; }
        public static string SessionToken { get; set; }
        public static string InstanceId { get; set; }

        public static DirResult LocalListDir(string path, string pattern)
        {
            DirResult d = new DirResult();
            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                if (!di.Exists)
                {
                    d.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return d;
                }
                foreach (FileSystemInfo fi in di.GetFileSystemInfos(pattern ?? "*"))
                {
                    d.Contents.Add(new FileNode
                    {
                        Key = fi.Name,
                        IsFolder = (fi.Attributes & FileAttributes.Directory) != 0,
                        LastModified = fi.LastWriteTimeUtc.ToString("o")
                    });
                }
                d.Success = true;
            }
            catch (UnauthorizedAccessException)
            {
                d.Reason = FAILED_REASON.LOCAL_ACCESS_DENIED.ToString();
            }
            return d;
        }
    }

    // Machine settings, read from environment variables of the same name.
    public static class WOSSettings
    {
        public static string GetString(string key)
        {
            return Environment.GetEnvironmentVariable(key);
        }

        public static bool GetBoolean(string key, bool defaultValue)
        {
            bool b;
            return bool.TryParse(GetString(key), out b) ? b : defaultValue;
        }
    }

    // Appends time-stamped lines to trace.log in the data folder; never to standard output.
    public static class GTrace
    {
        static readonly object sLock = new object();

        public static void TraceI(string text) { Write("I", text); }
        public static void TraceW(string text) { Write("W", text); }
        public static void TraceE(string text) { Write("E", text); }
        public static void TraceException(string text, Exception ex) { Write("E", text + ":" + ex); }

        static void Write(string level, string text)
        {
            if (ClientOSEnv.DataFolder == null) return;
            lock (sLock)
            {
                File.AppendAllText(Path.Combine(ClientOSEnv.DataFolder, "trace.log"),
                    DateTime.Now.ToString("o") + " [" + level + "]" + text + Environment.NewLine);
            }
        }
    }

    // User settings: values keyed by (tag, name), kept in settings.json in the data folder.
    public static class CSSettings
    {
        static readonly object sLock = new object();
        static string sLoadedFrom;
        static Dictionary<string, Dictionary<string, string>> sTags;

        static Dictionary<string, Dictionary<string, string>> Tags()
        {
            string file = Path.Combine(ClientOSEnv.DataFolder, "settings.json");
            if (sLoadedFrom != file)
            {
                sTags = File.Exists(file)
                    ? JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))
                    : new Dictionary<string, Dictionary<string, string>>();
                sLoadedFrom = file;
            }
            return sTags;
        }

        static bool Store()
        {
            StoreFile(sLoadedFrom, sTags);
            return true;
        }

        // Writes a temporary file and moves it into place, so that a stop leaves the old content or the new.
        internal static void StoreFile(string file, object value)
        {
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonConvert.SerializeObject(value));
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        }

        public static List<NamedValue> GetUserSettings(string tag)
        {
            lock (sLock)
            {
                Dictionary<string, string> values;
                if (!Tags().TryGetValue(tag, out values) || values.Count == 0) return null;
                List<NamedValue> l = new List<NamedValue>();
                foreach (KeyValuePair<string, string> kv in values)
                    l.Add(new NamedValue { Name = kv.Key, Value = kv.Value });
                return l;
            }
        }

        public static string GetSingleUserSetting(string name, string tag)
        {
            lock (sLock)
            {
                Dictionary<string, string> values;
                string v;
                if (Tags().TryGetValue(tag, out values) && values.TryGetValue(name, out v)) return v;
                return null;
            }
        }

        // There is no cloud here, so forceSync asks nothing more than the local store.
        public static bool AddOrUpdateCloudUserSetting(string name, string value, string tag, bool forceSync)
        {
            lock (sLock)
            {
                Dictionary<string, string> values;
                if (!Tags().TryGetValue(tag, out values))
                    sTags[tag] = values = new Dictionary<string, string>();
                values[name] = value;
                return Store();
            }
        }

        public static bool DeleteCloudUserSetting(string name, string tag, bool forceSync)
        {
            lock (sLock)
            {
                Dictionary<string, string> values;
                if (Tags().TryGetValue(tag, out values) && values.Remove(name) && values.Count == 0)
                    sTags.Remove(tag);
                return Store();
            }
        }
    }
}
