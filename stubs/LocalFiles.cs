// Replaces the product's core library (namespace GladCoreLib), which can't be had: local files and
// folders, cloud path names, folder change notification and display helpers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace GladCoreLib
{
    public static class CommonUtilsShared
    {
        static string SpanText(TimeSpan s)
        {
            if (s.TotalDays >= 1) return (int)s.TotalDays + " days";
            if (s.TotalHours >= 1) return (int)s.TotalHours + " hours";
            if (s.TotalMinutes >= 1) return (int)s.TotalMinutes + " minutes";
            return (int)Math.Max(0, s.TotalSeconds) + " seconds";
        }

        public static string GetRelativeTimeString(DateTime t) { return SpanText(DateTime.Now - t) + " ago"; }
        public static string GetRelativeFutureTimeString(DateTime t) { return "in " + SpanText(t - DateTime.Now); }
        public static string GetRelativeTimeDuration(DateTime start, DateTime end) { return SpanText(end - start); }

        public static string FormatBytes(long n)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double v = n;
            int u = 0;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString("0.#") + " " + units[u];
        }

        // The icon of a file is its extension's name, or "?" without one.
        public static string GetFileIcon(string path)
        {
            string ext = new CloudPath(path).Ext;
            return ext.Length > 1 ? ext.Substring(1).ToLower() : "?";
        }
    }

    public class CloudPath
    {
        public string RelName { get; private set; }
        public string Ext { get; private set; }

        public CloudPath(string path)
        {
            RelName = GetRelName(path);
            int dot = RelName.LastIndexOf('.');
            Ext = dot < 0 ? "" : RelName.Substring(dot);
        }

        public static string GetRelName(string path)
        {
            return path.Substring(path.LastIndexOf('/') + 1);
        }
    }

    public class LocalFile
    {
        readonly string mPath;
        public LocalFile(string path) { mPath = path; }

        public FileInfo Info { get { return new FileInfo(mPath); } }
        public long FileSize { get { return Info.Exists ? Info.Length : 0; } }
        public FileStream FileContent { get { return new FileStream(mPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); } }

        public string FileHash
        {
            get
            {
                using (MD5 md5 = MD5.Create())
                using (FileStream fs = FileContent)
                    return BitConverter.ToString(md5.ComputeHash(fs)).Replace("-", "");
            }
        }
    }

    // Local paths are in the code's Windows form: either separator may stand between the parts.
    public static class LocalOSFileSys
    {
        public static string DesktopFolder { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        public static string DownloadFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"); } }

        public static string BuildLocalPath(string root, string cloudPath, bool backslashes, bool trailingSeparator)
        {
            string p = root.TrimEnd('\\', '/') + "\\" + cloudPath.Trim('/');
            if (backslashes) p = p.Replace('/', '\\');
            return trailingSeparator ? p + "\\" : p;
        }

        public static void EnsureLocalDirExists(string path, bool isFile)
        {
            Directory.CreateDirectory(isFile ? path.Substring(0, Math.Max(1, path.LastIndexOfAny(new[] { '\\', '/' }))) : path);
        }

        public static bool FileExists(string path) { return File.Exists(path); }

        // The first free "name (n).ext" beside the file.
        public static string GetDupFileName(string path)
        {
            int sep = path.LastIndexOfAny(new[] { '\\', '/' });
            int dot = path.LastIndexOf('.');
            if (dot <= sep) dot = path.Length;
            for (int n = 1; ; n++)
            {
                string p = path.Substring(0, dot) + " (" + n + ")" + path.Substring(dot);
                if (!File.Exists(p) && !Directory.Exists(p)) return p;
            }
        }

        public static void RenameToDupfile(string path) { File.Move(path, GetDupFileName(path)); }
    }

    public interface FolderChangeSubscriberInterface
    {
        string MonitorRootFolder { get; }
        void OnChange(WatcherChangeTypes type, string ChangeTarget, string OldTarget);
    }

    // Watches a folder and its subfolders and hands each change on as root + "\" + the relative path.
    public static class FolderChangeMonitorMgr
    {
        static readonly List<FileSystemWatcher> sWatchers = new List<FileSystemWatcher>();

        public static void SubscribeToFolderChange(string root, FolderChangeSubscriberInterface subscriber)
        {
            FileSystemWatcher w = new FileSystemWatcher(root) { IncludeSubdirectories = true };
            // Mono raises events on several threads at once; Windows hands them on one at a time.
            FileSystemEventHandler h = (o, e) => { lock (w) subscriber.OnChange(e.ChangeType, Target(root, e.Name), ""); };
            w.Created += h;
            w.Changed += h;
            w.Deleted += h;
            w.Renamed += (o, e) =>
            {
                // As on Windows, only a new name in the same folder is a rename; a move is a delete and a create.
                lock (w)
                if (Path.GetDirectoryName(e.Name) == Path.GetDirectoryName(e.OldName))
                    subscriber.OnChange(e.ChangeType, Target(root, e.Name), Target(root, e.OldName));
                else
                {
                    subscriber.OnChange(WatcherChangeTypes.Deleted, Target(root, e.OldName), "");
                    subscriber.OnChange(WatcherChangeTypes.Created, Target(root, e.Name), "");
                }
            };
            w.EnableRaisingEvents = true;
            lock (sWatchers) sWatchers.Add(w);
        }

        static string Target(string root, string rel)
        {
            return string.IsNullOrEmpty(rel) ? "" : root + "\\" + rel.Replace('/', '\\');
        }
    }
}
