/*
 * Runs the built DraviFen.exe under mono as its own process, passing the env's data and depot
 * folders as arguments. Commands go in on standard input, one per line with tab-separated
 * arguments, and each gets one answer line: "OK", a tab and the answer, or "FAIL", a tab and a
 * reason. Closing the input lets the process end. A second run over the same data folder shows
 * that the sets saved by the first are loaded at start.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DraviFen.Tests
{
    public class StartTests
    {
        static string[] RunStart(TestEnv env, string input)
        {
            // Both folder paths are quoted, so paths with spaces arrive as single arguments.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "DraviFen.exe") + "\" \"" + env.Data + "\" \"" + env.Depot + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                // Closing standard input is the only signal for the process to end, and the wait
                // below fails the test after 60 seconds.
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000), "the start did not exit at the end of its input");
                // The trailing newline is trimmed, so the last answer does not leave an empty
                // element.
                return output.TrimEnd('\n').Split('\n');
            }
        }

        [Fact]
        public void TheStartAnswersCommandsAndLoadsTheSavedSets()
        {
            TestEnv env = new TestEnv();
            // A fixed id lets the second run ask for the set that the first run added.
            string id = "0f4e2d7c-1b3a-4c5d-8e9f-a0b1c2d3e4f5";
            string set = "{\"sn\":\"Started\",\"si\":\"" + id + "\"}";

            // A completed restore task is saved before the start, so the subtask queries have a
            // real task with nothing Pending.
            RestoreTask done = new RestoreTask { DeviceId = TestEnv.Device, TaskStatus = RestoreTaskStaus.completed };
            done.Save(false);

            // A command that throws is answered FAIL, and the start reads on.
            string[] first = RunStart(env, "AddNewBackupSet\t" + TestEnv.B64(set, TestEnv.Idle, TestEnv.Folder(env.Src))
                + "\nGetAllBackupSetsString\nNoSuchCommand\nPollRestoreTaskStatus\tnope\n"
                + "GetRestoreSubTaskCountByStatus\t" + done.TaskId + "\tPending\nGetRestorePendingSubTasks\t" + done.TaskId + "\tPending\t10\n");
            Assert.Equal("OK\t", first[0]);
            Assert.Contains("\"Started\"", first[1]);
            Assert.StartsWith("FAIL\t", first[2]);
            // The reason begins with "Guid", as the test expects for an id that is not a GUID.
            Assert.StartsWith("FAIL\tGuid", first[3]);
            Assert.Equal(new[] { "OK\t0", "OK\t[]" }, first.Skip(4));

            string[] second = RunStart(env, "GetBackupSetTargetFolders\t" + id + "\n");
            // The answer holds the source folder's name, "src", so the set was loaded from the
            // data folder.
            Assert.Contains(Path.GetFileName(env.Src), second[0]);
            Assert.StartsWith("OK\t", second[0]);
        }
    }
}
