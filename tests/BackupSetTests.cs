/*
 * Exercises the backup manager through a fresh TestEnv per test, each with its own temporary data,
 * depot and source folders. A test adds a set, drives it through the manager's string commands and
 * reads each answer from Result.Context through Ok, which fails the test on an unsuccessful
 * Result. Results are checked against the set's live copy in the depot, found through env.Live,
 * and against the JSON the manager answers, parsed with Newtonsoft. Runs happen on worker threads,
 * so tests poll with WaitFor instead of expecting a call to finish the work. Several tests call
 * Reload, which builds a new manager over the same data folder, to check what survives a restart.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GladCoreLib;
using Newtonsoft.Json.Linq;
using user;
using Xunit;
using static DraviFen.Tests.TestEnv;

namespace DraviFen.Tests
{
    public class BackupSetTests
    {
        [Fact]
        public void AddNewBackupSetShowsTheSetAndItsFolder()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();

            // The set list is JSON text, so a substring check is enough to find the new id.
            Assert.Contains(id, Ok(env.Mgr.GetAllBackupSetsString()));
            JArray folders = JArray.Parse(Ok(env.Mgr.GetBackupSetTargetFolders(id)));
            // "otfr" is the root key that TestEnv.Folder writes, and Single also asserts that the
            // set holds exactly one folder.
            Assert.Equal(env.Src, (string)folders.Single()["otfr"]);
        }

        [Fact]
        public void ForceStartSeedsTheSetAndTakesTheInitialSnapshot()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            env.Seed(id);

            // Src is Root/src, so cloud paths begin with the folder's own name: src/a.txt lands at
            // Depot/dev1/<set id>/live/src/a.txt.
            Assert.Equal("hello", File.ReadAllText(env.Live(id, "src/a.txt")));
            Assert.Equal("world", File.ReadAllText(env.Live(id, "src/sub/b.txt")));
            JToken snap = env.Snapshots(id).Single();
            Assert.Equal("Snapshot - Initial Seeding", (string)snap["Name"]);
            // The six newline-separated fields are the set id, the folder "src", the snapshot id,
            // an empty field, "0" and "false"; RuleTests expects "Bad parameter" when only two are
            // given.
            JArray files = (JArray)JObject.Parse(Ok(env.Mgr.ListSnapshotDir(id + "\nsrc\n" + snap["SnapshotId"] + "\n\n0\nfalse")))["Contents"];
            // Only the top level is listed: sub appears as an entry, and sub/b.txt does not.
            Assert.Equal(new[] { "a.txt", "sub" }, files.Select(f => (string)f["Key"]));
            // The count is 2, for a.txt and sub/b.txt, so the folder sub is not counted; the
            // answer is a JSON string rather than a number.
            Assert.Equal("2", (string)JObject.Parse(Ok(env.Mgr.GetBackupSetStatus(id)))["FileCount"]);
        }

        [Fact]
        public void AScheduleStartsABackupByItself()
        {
            TestEnv env = new TestEnv();
            // bpi is in minutes, as Idle's 600 is ten hours, so an interval of 0 lets the set
            // start by itself soon after it is added.
            string id = env.AddSourceSet("{\"st\":3,\"bpi\":0}");
            WaitFor(() => env.SuccessfulRuns(id) > 0, "a scheduled run");
            // The pause stops the zero-interval set from starting further runs after the test has
            // what it waited for.
            Ok(env.Mgr.PauseBackupSet(id));

            Assert.True(File.Exists(env.Live(id, "src/a.txt")));
        }

        [Fact]
        public void RealTimeSyncSendsCreatedChangedAndDeletedFilesToTheDepot()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            env.Seed(id);

            // These writes go through the watched Src folder, so only the watcher can carry them
            // to the depot; no run is forced.
            env.Write("sub/new.txt", "new");
            env.Write("a.txt", "changed");
            File.Delete(Path.Combine(env.Src, "sub", "b.txt"));

            WaitFor(() => File.Exists(env.Live(id, "src/sub/new.txt")) && !File.Exists(env.Live(id, "src/sub/b.txt"))
                && File.ReadAllText(env.Live(id, "src/a.txt")) == "changed", "the changes in the depot");

            // Events in the order the watcher hands them on, for files kept outside the watched folder: files
            // created and renamed before the next commit, one gone by the time its creation is handled, a file
            // copied into sub and then its original deleted, and a file changed before one of the same name is
            // deleted elsewhere.
            BackupTaskProcessor p = env.Mgr.GetBackupSetById(id).TaskProcessor;
            // loose lies outside Src, so the watcher never sees these files and only the direct
            // OnChange calls below report them.
            string loose = Path.Combine(env.Root, "loose");
            string renamed = env.Write("m.txt", "renamed", loose), copied = env.Write("sub/a.txt", "copied", loose);
            // The arguments are the change type, the new cloud path, the old cloud path, the new
            // local path and the old local path; loose/n.txt is never written, so the test expects
            // its content to reach the depot only through the rename to m.txt.
            p.OnChange(WatcherChangeTypes.Created, "src/n.txt", "", Path.Combine(loose, "n.txt"), "");
            p.OnChange(WatcherChangeTypes.Renamed, "src/m.txt", "src/n.txt", renamed, Path.Combine(loose, "n.txt"));
            p.OnChange(WatcherChangeTypes.Created, "src/k.txt", "", env.Write("k.txt", "kept", loose), "");
            // The file is moved on disk before the rename is reported, so when the Created event
            // for k.txt is handled only l.txt exists.
            File.Move(Path.Combine(loose, "k.txt"), Path.Combine(loose, "l.txt"));
            p.OnChange(WatcherChangeTypes.Renamed, "src/l.txt", "src/k.txt", Path.Combine(loose, "l.txt"), Path.Combine(loose, "k.txt"));
            p.OnChange(WatcherChangeTypes.Created, "src/sub/a.txt", "", copied, "");
            // Src/a.txt is still on disk, yet the test expects the reported deletion to remove
            // src/a.txt from the depot.
            p.OnChange(WatcherChangeTypes.Deleted, "src/a.txt", "", Path.Combine(env.Src, "a.txt"), "");
            p.OnChange(WatcherChangeTypes.Changed, "src/sub/new.txt", "", env.Write("new.txt", "edited", loose), "");
            // The deleted src/new.txt shares only its name with src/sub/new.txt, and the test
            // expects sub/new.txt to keep the "edited" text.
            p.OnChange(WatcherChangeTypes.Deleted, "src/new.txt", "", Path.Combine(env.Src, "new.txt"), "");
            WaitFor(() => File.Exists(env.Live(id, "src/m.txt")) && File.Exists(env.Live(id, "src/l.txt"))
                && File.Exists(env.Live(id, "src/sub/a.txt")) && !File.Exists(env.Live(id, "src/a.txt")) && File.ReadAllText(env.Live(id, "src/sub/new.txt")) == "edited",
                "the renamed, moved and edited files in the depot");
        }

        [Fact]
        public void AddSnapshotTakesANamedSnapshot()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            env.Seed(id);

            // After a restart the next run is a run of its own, listed beside the seeding run.
            Ok(env.Reload().AddSnapshot(id + "\nMy snapshot\nfalse"));
            WaitFor(() => env.Snapshots(id).Any(s => (string)s["Name"] == "My snapshot"), "the named snapshot");
            // Two successful runs means the seeding run plus the run for the named snapshot,
            // counted by the reloaded manager.
            WaitFor(() => env.SuccessfulRuns(id) == 2, "both runs in the past runs");
        }

        [Fact]
        public void DeviceSnapshotsAnswerForThisDeviceAndFailWithoutTheDepot()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            env.Seed(id);

            // Seeding made one snapshot, so Single finds it; the parameter is the device, the set
            // id and "set".
            string snap = (string)JArray.Parse(Ok(env.Mgr.GetDeviceSnapshots(Device + "\n" + id + "\nset"))).Single()["SnapshotId"];
            // A sub-path such as src/sub lists only that folder's entries, here b.txt.
            JArray files = (JArray)JObject.Parse(Ok(env.Mgr.ListDeviceSnapshotDir(Device + "\n" + id + "\nset\nsrc/sub\n" + snap)))["Contents"];
            Assert.Equal("b.txt", (string)files.Single()["Key"]);

            // The access point is pointed at a folder that does not exist; it is put back before
            // the asserts, so it stays on this test's depot even if an assert throws.
            ClientOSEnv.AccessPoint = Path.Combine(env.Root, "missing");
            Result r = env.Mgr.GetDeviceSnapshots(Device + "\n" + id + "\nset");
            ClientOSEnv.AccessPoint = env.Depot;
            Assert.False(r.Success);
            Assert.StartsWith("Failed to retrieve snapshot list:", r.Reason);
        }

        [Fact]
        public void PollBackupSetRunAnswersRunningIdleAndPaused()
        {
            TestEnv env = new TestEnv();
            // Three hundred files make the run last long enough for a poll to catch it running.
            for (int i = 0; i < 300; i++) env.Write("f" + i + ".txt", "file " + i);
            string id = env.AddSet(Idle, Folder(env.Src));

            Ok(env.Mgr.ForceStartBackupSet(id));
            // Poll answers "2|…" while a run is going, "1|in N hours" or "1|in N minutes" while
            // idle with a next start, and "0" when paused.
            WaitFor(() => Ok(env.Mgr.PollBackupSetRun(id)).StartsWith("2|"), "the running answer");
            WaitFor(() => env.SuccessfulRuns(id) > 0, "the run's end");
            // The worker sets the next start time once it looks at the schedule again, within seconds.
            WaitFor(() => Regex.IsMatch(Ok(env.Mgr.PollBackupSetRun(id)), @"^1\|in \d+ (hours|minutes)$"), "the next start time");
            Ok(env.Mgr.PauseBackupSet(id));
            Assert.Equal("0", Ok(env.Mgr.PollBackupSetRun(id)));
        }

        [Fact]
        public void PauseAndResumeAreKeptAcrossAReload()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();

            Ok(env.Mgr.PauseBackupSet(id));
            // The reload shows that the pause is saved rather than held only in the manager.
            Assert.Equal("0", Ok(env.Reload().PollBackupSetRun(id)));
            Ok(env.Mgr.ResumeBackupSet(id));
            // A daily set answers its next start time as soon as it is loaded.
            Ok(env.Mgr.SaveBackupSetScheduleSettings("{\"BackupSetId\":\"" + id + "\",\"st\":0,\"stt\":" + (DateTime.Now.Hour + 3) % 24 + "}"));
            // RuleTests shows a daily start at minute 59 of its hour, so at 10:20 with hour 13 the
            // next start is 13:59; the test accepts an answer of 2 or 3 hours.
            Assert.Matches(@"^1\|in [23] hours$", Ok(env.Reload().PollBackupSetRun(id)));
        }

        [Fact]
        public void SetBackupSetNameAndEditBackupSetChangeNameAndSchedule()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();

            Ok(env.Mgr.SetBackupSetName(id, "Renamed"));
            // The new name is checked with quotes, so it must appear as a JSON string value in the
            // list.
            Assert.Contains("\"Renamed\"", Ok(env.Mgr.GetAllBackupSetsString()));

            string set = "{\"sn\":\"Edited\",\"si\":\"" + id + "\"}";
            // The base64 text holds the set line and the schedule line, with no folder lines.
            Ok(env.Mgr.EditBackupSet(B64(set, "{\"st\":3,\"bpi\":700,\"spi\":30}")));
            // The name and both interval values are read only after a reload, so the edit must be
            // saved to disk.
            env.Reload();
            Assert.Contains("\"Edited\"", Ok(env.Mgr.GetAllBackupSetsString()));
            JObject s = JObject.Parse(Ok(env.Mgr.GetBackupSetScheduleSettings(id)));
            Assert.Equal(700, (int)s["bpi"]);
            Assert.Equal(30, (int)s["spi"]);
        }

        [Fact]
        public void SaveBackupSetScheduleSettingsIsWhatGetAnswers()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();

            // Only the fields given are checked afterwards: bpi and the real-time sync flag rts.
            Ok(env.Mgr.SaveBackupSetScheduleSettings("{\"BackupSetId\":\"" + id + "\",\"st\":3,\"bpi\":900,\"rts\":false}"));
            JObject s = JObject.Parse(Ok(env.Mgr.GetBackupSetScheduleSettings(id)));
            Assert.Equal(900, (int)s["bpi"]);
            Assert.False((bool)s["rts"]);
        }

        [Fact]
        public void TargetFoldersAreAddedExcludedAndDeleted()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            env.Write("skip/c.txt", "skipped");
            // The second argument to Folder becomes an "efl" entry, so Src\skip is left out of the
            // set's folder.
            Ok(env.Mgr.EditTargetFolder(B64(id, Folder(env.Src, env.Src + "\\skip"))));
            env.Seed(id);
            Assert.True(File.Exists(env.Live(id, "src/a.txt")));
            Assert.False(Directory.Exists(env.Live(id, "src/skip")));

            string other = Path.Combine(env.Root, "other");
            env.Write("d.txt", "added", other);
            // The set is already seeded, so the test expects the added folder to be copied without
            // a forced run.
            Ok(env.Mgr.AddTargetFolder(B64(id, Folder(other))));
            WaitFor(() => File.Exists(env.Live(id, "other/d.txt")), "the added folder in the depot");
            env.Write("e.txt", "watched", other);
            // A write made after the add reaches the depot too, so the test expects the new folder
            // to be watched.
            WaitFor(() => File.Exists(env.Live(id, "other/e.txt")), "a change in the added folder in the depot");

            // Unlike the add and edit commands, the delete takes plain newline-separated text: the
            // set id and the folder's path.
            Ok(env.Mgr.DeleteTargetFolder(id + "\n" + other));
            Assert.DoesNotContain(other, Ok(env.Reload().GetBackupSetTargetFolders(id)));
            Assert.Contains(env.Src, Ok(env.Mgr.GetBackupSetTargetFolders(id)));
        }

        [Fact]
        public void DeleteBackupSetRemovesTheSetForGood()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();

            Ok(env.Mgr.DeleteBackupSet(id));
            // Right after deletion the same manager can no longer load the set, and the reload
            // shows it is gone from disk as well.
            Assert.Equal(FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString(), env.Mgr.GetBackupSetStatus(id).Reason);
            Assert.DoesNotContain(id, Ok(env.Reload().GetAllBackupSetsString()));
        }

        [Fact]
        public void PendingSubTasksAreListedCountedAndDeleted()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            env.Seed(id);
            // With the set paused, the change's subtasks are expected to stay Pending, so they can
            // be listed and deleted.
            Ok(env.Mgr.PauseBackupSet(id));

            env.Write("queued.txt", "queued");
            // The watcher may report the new file as created and as changed: one subtask for each.
            WaitFor(() => Ok(env.Mgr.GetSubTaskCountByStatus(id + "\nPending")) != "0", "the queued change");
            JArray tasks = JArray.Parse(Ok(env.Mgr.GetDisplayPendingSubTasks(id + "\nPending\n10")));
            // The count and the listing agree whether the watcher queued one subtask or two, as
            // the count comes back as a string.
            Assert.Equal(Ok(env.Mgr.GetSubTaskCountByStatus(id + "\nPending")), tasks.Count.ToString());
            Assert.All(tasks, t => Assert.Equal("src/queued.txt", (string)t["TaskPara1"]));

            // DeleteSubTask is called with each listed SubtaskId and must answer true for each
            // one.
            foreach (JToken t in tasks) Assert.True(env.Mgr.GetBackupSetById(id).DeleteSubTask((long)t["SubtaskId"]));
            Assert.Equal("0", Ok(env.Mgr.GetSubTaskCountByStatus(id + "\nPending")));
        }

        [Fact]
        public void MigrateLegacySettingsFillsTheDefaultSet()
        {
            TestEnv env = new TestEnv();
            string other = Path.Combine(env.Root, "other");

            // The value is newline-separated paths, and the empty line between them must not add a
            // folder.
            env.Mgr.MigrateLegacySettings(new GSettingRecord { Name = "folders", Value = env.Src + "\n\n" + other });
            JToken set = JArray.Parse(Ok(env.Reload().GetAllBackupSetsString())).Single();
            Assert.Equal(BackupMgrBase.LeagcyBackupSetName, (string)set["sn"]);
            JArray folders = JArray.Parse(Ok(env.Mgr.GetBackupSetTargetFolders((string)set["si"])));
            // Ordering by length puts Root/src ahead of Root/other, since "src" has 3 letters and
            // "other" has 5, matching the expected array.
            Assert.Equal(new[] { env.Src, other }, folders.Select(f => (string)f["otfr"]).OrderBy(f => f.Length));
        }
    }
}
