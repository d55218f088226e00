using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GladCoreLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using user;
using Xunit;

// The sets' and restores' worker threads can't be stopped, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraviFen.Tests
{
    /// <summary>
    /// A test's own data, depot and source folders, with a backup manager started as the program starts it.
    /// </summary>
    public class TestEnv
    {
        // Continuous every ten hours: a set that never starts by itself during a test.
        public const string Idle = "{\"st\":3,\"bpi\":600}";
        public const string Device = "dev1";
        public readonly string Root, Data, Depot, Src;
        public BackupMgrBase Mgr;

        public TestEnv()
        {
            Root = Path.Combine(Path.GetTempPath(), "dravifen-" + Guid.NewGuid().ToString("N"));
            Data = Path.Combine(Root, "data");
            Depot = Path.Combine(Root, "depot");
            Src = Path.Combine(Root, "src");
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(Depot);
            Directory.CreateDirectory(Src);
            ClientOSEnv.DataFolder = Data;
            ClientOSEnv.AccessPoint = Depot;
            ClientOSEnv.InstanceId = Device;
            ClientOSEnv.SessionToken = "";
            Reload();
            RestoreManager.Start();
        }

        // A new manager over the same data folder, as after a restart.
        public BackupMgrBase Reload()
        {
            Mgr = new BackupMgrBase();
            Mgr.BaseInitalize();
            return Mgr;
        }

        public static string B64(params string[] lines)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("\n", lines)));
        }

        public static string Folder(string root, params string[] excluded)
        {
            return JsonConvert.SerializeObject(new { otfr = root, efl = excluded.Select(e => new { fn = e }) });
        }

        public string AddSet(string schedule, params string[] folderLines)
        {
            string id = Guid.NewGuid().ToString();
            string set = JsonConvert.SerializeObject(new { sn = "Set " + id, si = id });
            Ok(Mgr.AddNewBackupSet(B64(new[] { set, schedule }.Concat(folderLines).ToArray())));
            return id;
        }

        // A set over Src holding a.txt and sub/b.txt.
        public string AddSourceSet(string schedule = Idle)
        {
            Write("a.txt", "hello");
            Write("sub/b.txt", "world");
            return AddSet(schedule, Folder(Src));
        }

        public string Write(string rel, string text, string root = null)
        {
            string p = Path.Combine(root ?? Src, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            return p;
        }

        // A file of the set's live copy in the depot.
        public string Live(string setId, string cloudPath)
        {
            return Path.Combine(Depot, Device, setId, "live", cloudPath);
        }

        public static string Ok(Result r)
        {
            Assert.True(r.Success, r.Reason);
            return r.Context;
        }

        public static void WaitFor(Func<bool> done, string what, int seconds = 90)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        public int SuccessfulRuns(string setId)
        {
            return JArray.Parse(Ok(Mgr.GetPastBackupRuns(setId)))
                .Count(r => (int)r["rs"] == (int)GladBackupTaskStatus.STATUS_SUCCESS);
        }

        public void Seed(string setId)
        {
            int before = SuccessfulRuns(setId);
            Ok(Mgr.ForceStartBackupSet(setId));
            WaitFor(() => SuccessfulRuns(setId) > before, "a successful run");
        }

        public JArray Snapshots(string setId)
        {
            return JArray.Parse(Ok(Mgr.GetSnapshots(setId)));
        }

        // Adds a restore of the set's "src" folder and answers the new task's id.
        public string Restore(string setId, string snapshotId, string option, string target, params string[] excluded)
        {
            string item = string.Join("|", new[] { Src, "src" }.Concat(excluded));
            Ok(Mgr.AddRestoreTask(B64(Device, setId + "|set", snapshotId + "|snap", "3|" + option + "|" + target, item)));
            return (string)JArray.Parse(Ok(Mgr.GetRestoreTasks())).Last(t => (string)t["ol"] == target)["ti"];
        }

        public string WaitRestoreEnd(string taskId)
        {
            string status = null;
            WaitFor(() => (status = Ok(Mgr.PollRestoreTaskStatus(taskId))).StartsWith("1|") && status != "1|created",
                "the restore's end");
            return status;
        }
    }
}
