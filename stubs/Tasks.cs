// Replaces the product's core library (namespace GladCoreLib), which can't be had: the subtask queue and
// audit kept in the data folder, and the worker that runs subtasks a few at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using user;

namespace GladCoreLib
{
    public interface AsyncTaskHandlerInterface
    {
        void HandleSingleTask(GladBackupSubRunningTask task);
    }

    public class AsyncTaskHandler
    {
        readonly AsyncTaskHandlerInterface mHandler;
        readonly SemaphoreSlim mSlots = new SemaphoreSlim(4);
        readonly object mLock = new object();
        int mRunning = 0;

        public AsyncTaskHandler(AsyncTaskHandlerInterface handler) { mHandler = handler; }

        public void ScheduleTask(GladBackupSubRunningTask task)
        {
            mSlots.Wait();
            lock (mLock) mRunning++;
            ThreadPool.QueueUserWorkItem(o =>
            {
                try { mHandler.HandleSingleTask(task); }
                catch (Exception ex) { GTrace.TraceException("[async]" + task.TaskName, ex); }
                finally
                {
                    mSlots.Release();
                    lock (mLock) { mRunning--; Monitor.PulseAll(mLock); }
                }
            });
        }

        public void WaitAllDone()
        {
            lock (mLock)
                while (mRunning > 0) Monitor.Wait(mLock);
        }
    }

    // A subtask while it runs: the subtask's own fields, and its progress.
    public class GladBackupSubRunningTask
    {
        public GladBackupSubRunningTask(GladSubtask subtask) { SubTask = subtask; }

        [JsonIgnore]
        public GladSubtask SubTask { get; private set; }
        public string TaskId { get { return SubTask.TaskId; } set { SubTask.TaskId = value; } }
        public long SubtaskId { get { return SubTask.SubtaskId; } set { SubTask.SubtaskId = value; } }
        public string TaskName { get { return SubTask.TaskName; } set { SubTask.TaskName = value; } }
        public string TaskPara1 { get { return SubTask.TaskPara1; } set { SubTask.TaskPara1 = value; } }
        public string TaskPara2 { get { return SubTask.TaskPara2; } set { SubTask.TaskPara2 = value; } }
        public string TaskPara3 { get { return SubTask.TaskPara3; } set { SubTask.TaskPara3 = value; } }
        public string Status { get { return SubTask.Status; } set { SubTask.Status = value; } }
        public string Note { get; set; }
        public long TotalSize { get; set; }
        public long ProgressSize { get; set; }
    }

    // The queue of one set's or one restore task's subtasks, kept in the data folder.
    // Succeeded and skipped subtasks leave it.
    public class BackupSyncSubTask
    {
        static readonly string Pending = SubtaskStatus.Pending.ToString();
        readonly string mFile;
        List<GladSubtask> mTasks = new List<GladSubtask>();

        public BackupSyncSubTask(string taskId)
        {
            mFile = Path.Combine(ClientOSEnv.DataFolder, "subtasks-" + taskId + ".json");
        }

        public void Initialize()
        {
            lock (this)
                if (File.Exists(mFile)) mTasks = JsonConvert.DeserializeObject<List<GladSubtask>>(File.ReadAllText(mFile));
        }

        void Store() { CSSettings.StoreFile(mFile, mTasks); }

        static List<T> Copy<T>(IEnumerable<GladSubtask> l) { return JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(l)); }

        public void AddSubTasks(List<GladSubtask> subtasks)
        {
            lock (this)
            {
                long next = mTasks.Count == 0 ? 0 : mTasks.Max(t => t.SubtaskId) + 1;
                foreach (GladSubtask s in Copy<GladSubtask>(subtasks))
                {
                    s.SubtaskId = next++;
                    s.Status = Pending;
                    mTasks.Add(s);
                }
                Store();
            }
        }

        public long GetSubTaskCount() { lock (this) return mTasks.Count; }

        static void Stat(List<GladSubtask> l, ref long start, ref long end, ref long count)
        {
            count = l.Count;
            start = l.Count == 0 ? 0 : l.Min(t => t.SubtaskId);
            end = l.Count == 0 ? 0 : l.Max(t => t.SubtaskId);
        }

        // start and end span the ids still queued, whatever their status, so that a caller that goes on
        // from start finds the subtasks RestartTask makes pending again; count is that status's own.
        public void GetTaskStat(string status, ref long start, ref long end, ref long count)
        {
            lock (this)
            {
                Stat(mTasks, ref start, ref end, ref count);
                count = mTasks.Count(t => t.Status == status);
            }
        }

        public void GetNonPeningTaskStat(ref long start, ref long end, ref long count)
        {
            lock (this) Stat(mTasks.Where(t => t.Status != Pending).ToList(), ref start, ref end, ref count);
        }

        public List<GladSubtask> GetSubTasks(string status, long from, long to)
        {
            lock (this) return Copy<GladSubtask>(mTasks.Where(t => t.Status == status && t.SubtaskId >= from && t.SubtaskId < to));
        }

        public void UpdateSubtaskStatus(List<GladSubtask> subtasks)
        {
            lock (this)
            {
                foreach (GladSubtask s in subtasks)
                {
                    GladSubtask held = mTasks.FirstOrDefault(t => t.SubtaskId == s.SubtaskId);
                    if (held == null) continue;
                    held.Status = s.Status;
                    if (s.Status == SubtaskStatus.Succeeded.ToString() || s.Status == SubtaskStatus.Skipped.ToString())
                        mTasks.Remove(held);
                }
                Store();
            }
        }

        public void RestartTask()
        {
            lock (this)
            {
                foreach (GladSubtask t in mTasks)
                    if (t.Status == SubtaskStatus.Running.ToString() || t.Status == SubtaskStatus.Failed.ToString())
                        t.Status = Pending;
                Store();
            }
        }

        public void ResetSubtasks()
        {
            lock (this)
            {
                mTasks.Clear();
                Store();
            }
        }

        public List<SubTask> GetDisplaySubTasks(string status, long maxCount)
        {
            lock (this) return Copy<SubTask>(mTasks.Where(t => t.Status == status).Take((int)maxCount));
        }

        public long GetSubTaskCountByStatus(string status)
        {
            lock (this) return mTasks.Count(t => t.Status == status);
        }

        public bool DeleteSubTask(long id)
        {
            lock (this)
            {
                bool removed = mTasks.RemoveAll(t => t.SubtaskId == id) > 0;
                Store();
                return removed;
            }
        }
    }

    // A task's audit entries, one JSON line each in the data folder.
    public class TaskProcessAudit
    {
        readonly string mFile;
        readonly List<TaskProcessAuditEntrty> mEntries = new List<TaskProcessAuditEntrty>();

        public TaskProcessAudit(string taskId)
        {
            mFile = Path.Combine(ClientOSEnv.DataFolder, "audit-" + taskId + ".log");
        }

        public void Initialize()
        {
            lock (this)
                if (File.Exists(mFile))
                    foreach (string l in File.ReadAllLines(mFile))
                        mEntries.Add(JsonConvert.DeserializeObject<TaskProcessAuditEntrty>(l));
        }

        public void AuditW(string subject, string trace) { Add("Warning", subject, trace); }
        public void AuditE(string subject, string trace) { Add("Error", subject, trace); }

        void Add(string type, string subject, string trace)
        {
            TaskProcessAuditEntrty e = new TaskProcessAuditEntrty { AuditType = type, Subject = subject, Trace = trace, TraceTime = DateTime.Now };
            lock (this)
            {
                mEntries.Add(e);
                File.AppendAllText(mFile, JsonConvert.SerializeObject(e) + Environment.NewLine);
            }
        }

        public List<TaskProcessAuditEntrty> GetAuditTrace(long sinceTicks, int maxEntries)
        {
            lock (this) return mEntries.Where(e => e.TraceTime.Ticks > sinceTicks).Take(maxEntries).ToList();
        }
    }
}
