/*
 * Tests restores through the manager. SeededSnapshot adds the source set, seeds it and answers the
 * id of its only snapshot, and env.Restore queues a restore of the set's "src" folder into a
 * chosen target. WaitRestoreEnd polls until the status begins with "1|" and is no longer
 * "1|created", then answers it, for example "1|completed". The tests then read the restored files
 * along with the task's JSON, its audit and its subtask queries. One test writes a RestoreTask and
 * its subtask queue directly, then starts RestoreManager to see the task resumed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GladCoreLib;
using Newtonsoft.Json.Linq;
using user;
using Xunit;
using static DraviFen.Tests.TestEnv;

namespace DraviFen.Tests
{
    public class RestoreTests
    {
        static string SeededSnapshot(TestEnv env, out string setId)
        {
            setId = env.AddSourceSet();
            env.Seed(setId);
            // Single also asserts that seeding made exactly one snapshot.
            return (string)env.Snapshots(setId).Single()["SnapshotId"];
        }

        [Fact]
        public void AddRestoreTaskRestoresFilesWithContentsAndTimes()
        {
            TestEnv env = new TestEnv();
            string id;
            string snap = SeededSnapshot(env, out id);
            string target = Path.Combine(env.Root, "out");

            // The item lands under the other folder by its cloud path.
            string task = env.Restore(id, snap, "2", target);
            Assert.Equal("1|completed", env.WaitRestoreEnd(task));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "src", "a.txt")));
            Assert.Equal("world", File.ReadAllText(Path.Combine(target, "src", "sub", "b.txt")));
            TimeSpan drift = File.GetLastWriteTimeUtc(Path.Combine(target, "src", "a.txt")) - File.GetLastWriteTimeUtc(Path.Combine(env.Src, "a.txt"));
            // Last write times are compared in UTC and must agree within one second.
            Assert.True(Math.Abs(drift.TotalSeconds) < 1, "restored time drifts by " + drift);

            // "fc" counts the restored files, here a.txt and sub/b.txt.
            Assert.Equal(2, (int)JObject.Parse(Ok(env.Mgr.GetRestoreTask(task)))["fc"]);
            Assert.Equal("src", (string)JArray.Parse(Ok(env.Mgr.GetRestoreTaskItems(task))).Single()["ip"]);
        }

        [Fact]
        public void AnExcludedCloudPathIsLeftOutAndAudited()
        {
            TestEnv env = new TestEnv();
            string id;
            string snap = SeededSnapshot(env, out id);
            string target = Path.Combine(env.Root, "out");

            // The excluded cloud path is added as a third pipe-separated field on the item line,
            // after the local folder and "src".
            string task = env.Restore(id, snap, "2", target, "src/sub");
            Assert.Equal("1|completed", env.WaitRestoreEnd(task));
            Assert.True(File.Exists(Path.Combine(target, "src", "a.txt")));
            Assert.False(Directory.Exists(Path.Combine(target, "src", "sub")));
            Assert.Contains("[excluded]", Ok(env.Mgr.GetRestoreAudit(task)));
            // Single asserts that the exclusion is the only entry in the extended audit.
            JToken entry = JArray.Parse(Ok(env.Mgr.GetRestoreAuditEx(task + "\n0\n10"))).Single();
            Assert.Contains("src/sub", (string)entry["Trace"]);
        }

        [Fact]
        public void RetryRunsAFailedRestoreAgainAndDeleteRemovesIt()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            string target = Path.Combine(env.Root, "out");

            // Nothing is in the live copy before the seeding, so the first discovery fails.
            string task = env.Restore(id, "", "2", target);
            Assert.Equal("1|discover_failed", env.WaitRestoreEnd(task));
            env.Seed(id);
            // A retry reuses the same task id, so WaitRestoreEnd polls that same task again.
            Ok(env.Mgr.RetryRestoreTask(task));
            Assert.Equal("1|completed", env.WaitRestoreEnd(task));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "src", "a.txt")));

            Ok(env.Mgr.DeleteRestoreTask(task));
            // After deletion the task can no longer be fetched, and it is gone from the task list
            // as well.
            Assert.False(env.Mgr.GetRestoreTask(task).Success);
            Assert.DoesNotContain(task, Ok(env.Mgr.GetRestoreTasks()));
        }

        [Fact]
        public void RestoreManagerStartResumesATaskStoppedMidway()
        {
            TestEnv env = new TestEnv();
            string id;
            string snap = SeededSnapshot(env, out id);
            string target = Path.Combine(env.Root, "out");
            Directory.CreateDirectory(Path.Combine(target, "sub"));

            // The task is built and saved with status processing, as a run that was underway
            // before a stop would leave it.
            RestoreTask saved = new RestoreTask { DeviceId = Device, SetId = new Guid(id), SnapshotId = snap, TotalTaskCount = 2,
                LocationType = RestoreLocationType.original, RestoreOption = RestoreExistFileOption.rename_new,
                TaskStatus = RestoreTaskStaus.processing };
            // The item restores "src" to its original location, which is set to target here.
            saved.RestoreItemList.Add(new RestoreItem("src", true, saved.TaskId.ToString()) { OriginalPath = target });
            saved.Save(false);
            // The queue as a stop leaves it: the first subtask Running, the second still Pending.
            BackupSyncSubTask queue = new BackupSyncSubTask(saved.TaskId.ToString());
            // Each subtask names a cloud path in TaskPara1 and a local path in TaskPara2, under
            // the task name "restorefile".
            queue.AddSubTasks(new[] { "a.txt", "sub/b.txt" }.Select(f => new GladSubtask { TaskName = "restorefile",
                TaskPara1 = "src/" + f, TaskPara2 = target + "\\" + f.Replace('/', '\\') }).ToList());
            // The first Pending subtask is marked Running and saved, so the queue looks as if a
            // stop came during that file.
            GladSubtask stopped = queue.GetSubTasks("Pending", 0, 1).Single();
            stopped.Status = "Running";
            queue.UpdateSubtaskStatus(new List<GladSubtask> { stopped });

            // This is a second Start after the one in TestEnv's constructor, and the test expects
            // it to pick up the saved task, including the subtask left Running.
            RestoreManager.Start();
            Assert.Equal("1|completed", env.WaitRestoreEnd(saved.TaskId.ToString()));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("world", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        }

        [Fact]
        public void SubTaskQueriesAnswerForARestore()
        {
            TestEnv env = new TestEnv();
            string id;
            string snap = SeededSnapshot(env, out id);
            string target = Path.Combine(env.Root, "out");
            // A folder stands where a.txt is restored, so that file fails.
            Directory.CreateDirectory(Path.Combine(target, "src", "a.txt"));

            string task = env.Restore(id, snap, "2", target);
            // One failed file fails the whole task with process_failed, while a.txt's sibling is
            // still attempted.
            Assert.Equal("1|process_failed", env.WaitRestoreEnd(task));
            Assert.Equal("1", Ok(env.Mgr.GetRestoreSubTaskCountByStatus(task + "\nFailed")));
            // The parameter is the task id, the status and 10.
            JToken failed = JArray.Parse(Ok(env.Mgr.GetRestorePendingSubTasks(task + "\nFailed\n10"))).Single();
            Assert.Equal("src/a.txt", (string)failed["TaskPara1"]);
            // Once the task has ended, no subtask is listed as running.
            Assert.Empty(JArray.Parse(Ok(env.Mgr.GetRestoreRunningTasks(task))));
        }
    }
}
