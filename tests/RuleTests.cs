/*
 * Checks the manager's rules. One test covers which malformed or unknown parameters each command
 * refuses and with what Reason, and another the four ways a restore treats a file that already
 * exists. A third covers which names seeding leaves out, by default and under environment
 * variables read when a set is added. The last covers the next start time each schedule type
 * computes.
 */
using System;
using System.IO;
using System.Linq;
using GladCoreLib;
using Xunit;
using static DraviFen.Tests.TestEnv;

namespace DraviFen.Tests
{
    public class RuleTests
    {
        [Fact]
        public void CommandsRefuseBadParameters()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            string unknown = Guid.NewGuid().ToString();
            BackupMgrBase m = env.Mgr;

            // Only two of the six fields that a working listing passes are given.
            Assert.Equal("Bad parameter", m.ListSnapshotDir(id + "\nsrc").Reason);
            // The snapshot's name and flag are missing, so only the set id is given.
            Assert.Equal("Bad parameter", m.AddSnapshot(id).Reason);
            // No folder line follows the set id.
            Assert.Equal("Bad backup set configuration", m.DeleteTargetFolder(id).Reason);
            // The set line is "{}", with no name "sn" or id "si".
            Assert.Equal("Bad backup set configuration", m.AddNewBackupSet(B64("{}")).Reason);
            Assert.Equal(FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString(), m.PauseBackupSet(unknown).Reason);
            Assert.Equal(FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString(), m.AddTargetFolder(B64(unknown, Folder(env.Src))).Reason);
            // Text that is not base64 fails, and its Reason is not checked.
            Assert.False(m.AddNewBackupSet("not base64!").Success);
            Assert.Equal("Empty parameter", m.AddRestoreTask("").Reason);
            // Only the device and set lines are given, without the snapshot, option or item lines.
            Assert.Equal("Bad parameter", m.AddRestoreTask(B64(Device, id + "|s")).Reason);
            // Every line is present, but the item line is empty.
            Assert.Equal("no selected retore items", m.AddRestoreTask(B64(Device, id + "|s", "|", "3|2|" + env.Root, "")).Reason);
            Assert.Equal("Restore task not found", m.PollRestoreTaskStatus(unknown).Reason);
            Assert.Equal(FAILED_REASON.TASK_NOT_FOUND.ToString(), m.GetRestoreTask(unknown).Reason);
            // An id alone, without the two further fields the extended audit takes, is refused as
            // a bad format before any lookup.
            Assert.Equal(FAILED_REASON.INVALID_PARAM_FORMAT.ToString(), m.GetRestoreAuditEx(unknown).Reason);
        }

        [Fact]
        public void RestoreHonoursTheExistingFileOptions()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            env.Seed(id);
            string snap = (string)env.Snapshots(id).Single()["SnapshotId"];

            // The index is the option number passed to Restore: 0 rename_new, 1 rename_old, 2
            // overwrite, 3 skip.
            string[] options = { "rename_new", "rename_old", "overwrite", "skip" };
            string[] tasks = new string[4];
            for (int o = 0; o < 4; o++)
            {
                string target = Path.Combine(env.Root, options[o]);
                // Each target already holds src/a.txt with "old", so every option meets an
                // existing file.
                env.Write("src/a.txt", "old", target);
                tasks[o] = env.Restore(id, snap, o.ToString(), target);
            }
            // All four tasks are queued before the first wait, so they may run at the same time.
            foreach (string t in tasks) Assert.Equal("1|completed", env.WaitRestoreEnd(t));

            Func<string, string, string> read = (o, f) => File.ReadAllText(Path.Combine(env.Root, o, "src", f));
            Assert.Equal("old", read("rename_new", "a.txt"));
            // rename_new keeps the old file and writes the restored one as "a (1).txt", while
            // rename_old does the reverse.
            Assert.Equal("hello", read("rename_new", "a (1).txt"));
            Assert.Equal("hello", read("rename_old", "a.txt"));
            Assert.Equal("old", read("rename_old", "a (1).txt"));
            Assert.Equal("hello", read("overwrite", "a.txt"));
            Assert.Equal("old", read("skip", "a.txt"));
        }

        [Fact]
        public void SeedingLeavesOutTemporaryLockAndProgramFiles()
        {
            TestEnv env = new TestEnv();
            // Only keep.txt and notes_draft are expected to remain: notes_draft ends, rather than
            // begins, with "draft", and it does not end with ".old".
            foreach (string f in new[] { "keep.txt", "x.tmp", "x.lck", "~$report.docx", "thumbs.db", "tool.exe", "draft_1.txt", "notes_draft", "x.old" })
                env.Write(f, f);
            // Names that begin with one of DisablePutListPre or end with one of DisablePutListEnd are left out.
            Environment.SetEnvironmentVariable("DisablePutListPre", "draft");
            Environment.SetEnvironmentVariable("DisablePutListEnd", ".old");
            string id = env.AddSet(Idle, Folder(env.Src));
            // The variables are cleared before the seeding, yet the test still expects them
            // applied, so they are read when the set is added.
            Environment.SetEnvironmentVariable("DisablePutListPre", null);
            Environment.SetEnvironmentVariable("DisablePutListEnd", null);
            env.Seed(id);
            Assert.Equal(new[] { "keep.txt", "notes_draft" }, Directory.GetFiles(env.Live(id, "src")).Select(Path.GetFileName).OrderBy(f => f));

            Environment.SetEnvironmentVariable("AllowBackupExes", "true");
            // The second set covers the same Src, but with exes allowed when it was added, so
            // tool.exe is copied for it alone.
            string withExes = env.AddSet(Idle, Folder(env.Src));
            Environment.SetEnvironmentVariable("AllowBackupExes", null);
            env.Seed(withExes);
            Assert.True(File.Exists(env.Live(withExes, "src/tool.exe")));
        }

        [Fact]
        public void SchedulesComputeTheirNextStartTimes()
        {
            TestEnv env = new TestEnv();
            string id = env.AddSourceSet();
            BackupTaskProcessor p = env.Mgr.GetBackupSetById(id).TaskProcessor;
            DateTime now = DateTime.Now;
            // The hour wraps at midnight: at 23:xx it is 1, and the daily start falls on the next
            // day at 1:59, still within one day.
            int hour = (now.Hour + 2) % 24;
            Func<string, DateTime> next = schedule =>
            {
                Ok(env.Mgr.SaveBackupSetScheduleSettings("{\"BackupSetId\":\"" + id + "\"," + schedule + "}"));
                // The value is read right after the save, so the save must update
                // NextBackupStartTime before it returns.
                DateTime t = p.NextBackupStartTime;
                Assert.True(t > now, "next start " + t + " is not after " + now);
                return t;
            };

            DateTime daily = next("\"st\":0,\"stt\":" + hour);
            Assert.Equal(new[] { hour, 59 }, new[] { daily.Hour, daily.Minute });
            Assert.True(daily < now.AddDays(1));

            // Three days ahead, wrapping within the week: from Friday (5) it is (5 + 3) % 7 = 1,
            // Monday.
            int weekDay = ((int)now.DayOfWeek + 3) % 7;
            DateTime weekly = next("\"st\":1,\"stt\":" + hour + ",\"wkd\":" + weekDay);
            Assert.Equal(new[] { weekDay, hour }, new[] { (int)weekly.DayOfWeek, weekly.Hour });
            Assert.True(weekly < now.AddDays(7));

            DateTime monthly = next("\"st\":2,\"stt\":" + hour + ",\"mhd\":4");
            // "mhd" 4 is expected to give the 5th of the month.
            Assert.Equal(new[] { 5, hour }, new[] { monthly.Day, monthly.Hour });
            Assert.True(monthly < now.AddMonths(1).AddDays(1));

            DateTime continuous = next("\"st\":3,\"bpi\":30");
            // A continuous interval of 30 minutes gives a start 28 to 30 minutes ahead.
            Assert.InRange(continuous, now.AddMinutes(28), now.AddMinutes(30));
            DateTime hourly = next("\"st\":3,\"bpi\":2,\"ilt\":" + BackupScheduleSettingsBase.IntervalType_Hours);
            // With the hours interval type, bpi 2 means two hours rather than two minutes.
            Assert.InRange(hourly, now.AddMinutes(118), now.AddHours(2));
        }
    }
}
