// Replaces the product's core library (namespace GladCoreLib), which can't be had. The real client talks to
// the backup depot, a server that can't be had here; this one keeps the depot in the local folder that the
// access point names: one area a device and set, holding the live copy that backups update (live/) and the
// snapshots taken of it (snapshots/<id>/ beside snapshots/<id>.json). Cloud paths use '/'. The session
// token is not checked (sign-in is not rebuilt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using user;

namespace GladCoreLib
{
    public class ClientCoreSDKBase
    {
        protected readonly string mAccessPoint;
        protected readonly string mArea;

        public ClientCoreSDKBase(string accessPoint, string sessionToken, string deviceId, string setId, string setName)
        {
            mAccessPoint = accessPoint;
            mArea = Path.Combine(accessPoint ?? "", deviceId, setId);
        }

        protected string SnapshotsFolder { get { return Path.Combine(mArea, "snapshots"); } }

        // The depot file or folder of a cloud path, in the live copy or in a snapshot.
        protected string DepotPath(string cloudPath, string snapshotId = null)
        {
            string root = string.IsNullOrEmpty(snapshotId) ? Path.Combine(mArea, "live") : Path.Combine(SnapshotsFolder, snapshotId);
            return Path.Combine(root, (cloudPath ?? "").Trim('/').Replace('/', Path.DirectorySeparatorChar));
        }

        protected static Result Done(bool success, string reason = null)
        {
            return new Result { Success = success, Reason = success ? null : reason };
        }

        public Result DownloadFileFromCloud(GladBackupSubRunningTask task, string cloudPath, string localPath, string snapshotId)
        {
            string src = DepotPath(cloudPath, snapshotId);
            if (!File.Exists(src)) return Done(false, FAILED_REASON.NOT_FOUND.ToString());
            try
            {
                using (FileStream from = File.OpenRead(src))
                using (FileStream to = new FileStream(localPath, FileMode.Create, FileAccess.Write))
                    from.CopyTo(to);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Done(false, ex.Message);
            }
            task.ProgressSize = new FileInfo(src).Length;
            return Done(true);
        }
    }

    public class BackupClientAPI : ClientCoreSDKBase
    {
        public BackupClientAPI(string accessPoint, string sessionToken, string deviceId, string setId, string setName)
            : base(accessPoint, sessionToken, deviceId, setId, setName)
        {
        }

        public Result Initialize()
        {
            if (!Directory.Exists(mAccessPoint)) return Done(false, "backup depot not reachable: " + mAccessPoint);
            Directory.CreateDirectory(DepotPath(""));
            Directory.CreateDirectory(SnapshotsFolder);
            return Done(true);
        }

        public Result CreateFolder(string path)
        {
            string p = DepotPath(path);
            if (Directory.Exists(p)) return Done(false, FAILED_REASON.EXISTED.ToString());
            Directory.CreateDirectory(p);
            return Done(true);
        }

        public Result UploadFileToCloud(GladBackupSubRunningTask task, string path, Stream content, long length, string lastWriteUtc, string hash)
        {
            string p = DepotPath(path);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            using (FileStream fs = new FileStream(p, FileMode.Create, FileAccess.Write))
                content.CopyTo(fs);
            if (!string.IsNullOrEmpty(hash) && new LocalFile(p).FileHash != hash)
                return Done(false, "content changed during upload");
            task.ProgressSize = new FileInfo(p).Length;
            return Done(true);
        }

        public Result SetLastModified(string path, DateTime time)
        {
            string p = DepotPath(path);
            if (File.Exists(p)) File.SetLastWriteTime(p, time);
            else if (Directory.Exists(p)) Directory.SetLastWriteTime(p, time);
            else return Done(false, FAILED_REASON.NOT_FOUND.ToString());
            return Done(true);
        }

        public Result DeleteFile(string path)
        {
            string p = DepotPath(path);
            if (!File.Exists(p)) return Done(false, FAILED_REASON.NOT_FOUND.ToString());
            File.Delete(p);
            return Done(true);
        }

        public Result DeleteFolder(string path)
        {
            string p = DepotPath(path);
            if (!Directory.Exists(p)) return Done(false, FAILED_REASON.NOT_FOUND.ToString());
            Directory.Delete(p, true);
            return Done(true);
        }

        public BasicFileInfo GetFileInfo(string path)
        {
            string p = DepotPath(path);
            return new BasicFileInfo { IsFolder = Directory.Exists(p), FileExist = File.Exists(p) || Directory.Exists(p) };
        }

        // Gives the item a new name in the same folder.
        public Result Rename(string path, string newName)
        {
            string p = DepotPath(path);
            string np = Path.Combine(Path.GetDirectoryName(p), newName);
            if (File.Exists(p)) File.Move(p, np);
            else if (Directory.Exists(p)) Directory.Move(p, np);
            else return Done(false, FAILED_REASON.NOT_FOUND.ToString());
            return Done(true);
        }

        // Copies the live copy, with its files' times, under a new snapshot id; Context is the id.
        public Result CreateSnapshot(string name)
        {
            Snapshot s = new Snapshot { SnapshotId = Guid.NewGuid().ToString("N"), Name = name, CreateTime = DateTime.Now };
            CopyTree(DepotPath(""), DepotPath("", s.SnapshotId));
            File.WriteAllText(Path.Combine(SnapshotsFolder, s.SnapshotId + ".json"), JsonConvert.SerializeObject(s));
            Result r = Done(true);
            r.Context = s.SnapshotId;
            return r;
        }

        static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string f in Directory.GetFiles(from))
            {
                string t = Path.Combine(to, Path.GetFileName(f));
                File.Copy(f, t);
                File.SetLastWriteTimeUtc(t, File.GetLastWriteTimeUtc(f));
            }
            foreach (string d in Directory.GetDirectories(from))
                CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
        }

        public EnumSnapshotResult EnumerateSnapshots()
        {
            EnumSnapshotResult r = new EnumSnapshotResult();
            if (!Directory.Exists(SnapshotsFolder))
            {
                r.Reason = FAILED_REASON.NOT_FOUND.ToString();
                return r;
            }
            r.Snapshots = Directory.GetFiles(SnapshotsFolder, "*.json")
                .Select(f => JsonConvert.DeserializeObject<Snapshot>(File.ReadAllText(f)))
                .OrderBy(s => s.CreateTime).ToList();
            r.Success = true;
            return r;
        }

        // A folder's entries in a snapshot (the live copy when snapshotId is empty), by name, after the
        // marker's key; maxKeys 0 lists all.
        public DirResult ListSnapshotDir(string path, string snapshotId, string marker, int maxKeys, bool folderOnly)
        {
            DirResult r = ClientOSEnv.LocalListDir(DepotPath(path, snapshotId), null);
            if (!r.Success) return r;
            IEnumerable<FileNode> l = r.Contents.Where(n => !folderOnly || n.IsFolder).OrderBy(n => n.Key, StringComparer.Ordinal);
            if (!string.IsNullOrEmpty(marker)) l = l.Where(n => string.CompareOrdinal(n.Key, marker) > 0);
            if (maxKeys > 0) l = l.Take(maxKeys);
            r.Contents = l.ToList();
            return r;
        }
    }
}
