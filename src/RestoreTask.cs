/*
 * Restores the files of one cloud snapshot to local disk and keeps the task's progress in user
 * settings so that a later run can resume it. Start prepares the audit log and the subtask store,
 * then runs WorkerFunc on its own thread. WorkerFunc retries client setup, walks the snapshot
 * folders to queue one "restorefile" subtask per file, and then feeds pending subtasks in ID-range
 * batches to an async handler. That handler calls back HandleSingleTask, which downloads the file,
 * and AddFinishedTask, which writes statuses back in groups of ten. TaskStatus decides which phase
 * a run or a Retry starts from. The counters share lock(this), and the running, pending and
 * finished subtask lists each have their own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.Serialization;

using GladCoreLib;

namespace DraviFen
{
    /// <summary>
    /// Serialized with Json.NET through GetString and FromString. Because the class carries
    /// DataContract, only members marked DataMember or JsonProperty are written, so the computed
    /// properties and InitClientSucceed are rebuilt after loading rather than restored.
    /// </summary>
    [DataContract(Namespace = "")]
    public class RestoreTask : AsyncTaskHandlerInterface
    {

        Guid mID;
        Guid mTID;
        string mName = "";
        string mDeviceId = "";
        string mSnapshotId = "";
        string mSnapshotname = "";
        bool mPaused = false;
        RestoreExistFileOption mRestoreOption = RestoreExistFileOption.overwrite;
        RestoreLocationType mLocationType = RestoreLocationType.downloads;
        string mOtherLocation = "";
        RestoreTaskStaus mTaskStatus = RestoreTaskStaus.created;

        /// <summary>
        /// Grows by each committed batch in CommitPendingTasks. PendingTaskCount treats -1 here or
        /// in mProcessedCount as "unknown".
        /// </summary>
        protected int mTotalTaskCount = 0;
        long mFailedCount = 0;
        protected long mProcessedCount = 0;

        long mSkipCount = 0;
        long mTotalSize = 0;
        long mFileCount = 0;
        /// <summary>
        /// Starts true so that TaskFailed reports no failure before the worker has tried to
        /// connect. It is not serialized, so a reloaded task starts true again.
        /// </summary>
        bool mInitClientSucceed = true;
        /// <summary>
        /// Replaced wholesale by LoadRestoreItems, and each item's record is saved and deleted
        /// alongside the task's own record.
        /// </summary>
        List<RestoreItem> mRestoreItemList = new List<RestoreItem>();
        List<GladBackupSubRunningTask> mRunningTasks = new List<GladBackupSubRunningTask>();



        /// <summary>
        /// Each JsonProperty name is the key stored in the saved JSON. Renaming one means values
        /// saved under the old key are no longer read back into this property.
        /// </summary>
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("sn")]
        public string SetName
        {
            get { return mName; }
            set { mName = value; }
        }
        
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("si")]
        public Guid SetId
        {
            get { return mID; }
            set { mID = value; }
        }


        [DataMember()]
        [Newtonsoft.Json.JsonProperty("ti")]
        public Guid TaskId
        {
            get { return mTID; }
            set { mTID = value; }
        }

        [DataMember()]
        [Newtonsoft.Json.JsonProperty("did")]
        public string DeviceId
        {
            get { return mDeviceId; }
            set { mDeviceId = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("snid")]
        public string SnapshotId
        {
            get { return mSnapshotId; }
            set { mSnapshotId = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("ssn")]
        public string Snapshotname
        {
            get { return mSnapshotname; }
            set { mSnapshotname = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("pau")]
        public bool Paused
        {
            get { return mPaused; }
            set { mPaused = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("ro")]
        public RestoreExistFileOption RestoreOption
        {
            get { return mRestoreOption; }
            set { mRestoreOption = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("lt")]
        public RestoreLocationType LocationType
        {
            get { return mLocationType; }
            set { mLocationType = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("ol")]
        public string OtherLocation
        {
            get { return mOtherLocation; }
            set { mOtherLocation = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("tst")]
        public RestoreTaskStaus TaskStatus
        {
            get { return mTaskStatus; }
            set { mTaskStatus = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("ttc")]
        public int TotalTaskCount
        {
            get { return mTotalTaskCount; }
            set { mTotalTaskCount = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("fac")]
        public long FailedCount
        {
            get { return mFailedCount; }
            set { mFailedCount = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("pc")]
        public long ProcessedCount
        {
            get { return mProcessedCount; }
            set { mProcessedCount = value; }
        }
        /// <summary>
        /// Remaining subtasks, or 0 when either count is -1. For example, 50 total with 20
        /// processed gives 30.
        /// </summary>
        public long PendingTaskCount
        {
            get
            {
                if (mTotalTaskCount == -1 || mProcessedCount == -1)
                    return 0;
                else
                    return mTotalTaskCount - mProcessedCount;
            }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("skc")]
        public long SkipCount
        {
            get { return mSkipCount; }
            set { mSkipCount = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("ts")]
        public long TotalSize
        {
            get { return mTotalSize; }
            set { mTotalSize = value; }
        }
        [DataMember()]
        [Newtonsoft.Json.JsonProperty("fc")]
        public long FileCount
        {
            get { return mFileCount; }
            set { mFileCount = value; }
        }
        public bool InitClientSucceed
        {
            get { return mInitClientSucceed; }
            set { mInitClientSucceed = value; }
        }


        /// <summary>
        /// Whole percent from 0 to 100, with processed clamped to total. For example, 37 of 120
        /// gives 100.0*37/120 = 30.83, truncated to 30. A zero total gives 0. The setter ignores
        /// its value.
        /// </summary>
        public long TaskProgress
        {
            get
            {
                long TotalCount = this.TotalTaskCount;
                long Processed = this.ProcessedCount;

                if (TotalCount == 0)
                    return 0;

                if (Processed > TotalCount)
                    Processed = TotalCount;
                

                return (int)(100.0 * Processed / TotalCount);
            }
            set
            {
                // do nothing
            }
        }

        /// <summary>
        /// These are the only conditions under which Retry will restart the worker. A failed client
        /// setup counts as failure whatever TaskStatus holds.
        /// </summary>
        public bool TaskFailed
        {
            get
            {
                if (InitClientSucceed == false)
                    return true;
                if (TaskStatus == RestoreTaskStaus.discover_failed)
                    return true;
                if (TaskStatus == RestoreTaskStaus.process_failed)
                    return true;
                return false;
            }
        }

        public List<RestoreItem> RestoreItemList
        {
            get
            {
                return mRestoreItemList;
            }
        }

        /// <summary>
        /// Every new instance gets a fresh TaskId. When Json.NET loads a saved task it runs this
        /// constructor and then overwrites TaskId from the "ti" key, so the saved ID is kept.
        /// </summary>
        public RestoreTask()
        {
            TaskId = Guid.NewGuid();
        }

        /// <summary>
        /// Call this once TaskId holds its final value, because the items are looked up by a key
        /// built from it.
        /// </summary>
        public void Initialize()
        {
            

            // load restore item
            LoadRestoreItems();
        }

        /// <summary>
        /// Relies on the subtask store that Start creates, so it can only be used after Start.
        /// </summary>
        public bool DeleteSubTask(long Index)
        {
            return mSubTaskMgr.DeleteSubTask(Index);
        }
        /// <summary>
        /// Removes each item's stored record first, then the task record kept under its TaskId in
        /// the "restore_task" group.
        /// </summary>
        public bool Delete(bool forcesync = false)
        {
            foreach (RestoreItem ri in mRestoreItemList)
                ri.Delete();


            return CSSettings.DeleteCloudUserSetting(TaskId.ToString(), "restore_task", forcesync);
        }

        /// <summary>
        /// Only raises the flag. The batch loop checks it before each batch and ProcessSubtasks
        /// checks it before each subtask, so subtasks already handed to the async handler still
        /// run.
        /// </summary>
        public void PauseRestore()
        {
            Paused = true;
        }

        /// <summary>
        /// Retry restarts only a task in a failed state. A paused run that stops with subtasks left
        /// ends as process_failed, and Retry then resumes processing. If the old worker thread is
        /// still alive, Retry reports "Still processing" and nothing is started.
        /// </summary>
        public void PesumeRestore()
        {
            Paused = false;
            Retry();
        }

        /// <summary>
        /// Writes every restore item and then the task record. SaveTask alone skips the items.
        /// </summary>
        public bool Save(bool ForceSyncCloud)
        {

            foreach (RestoreItem ri in mRestoreItemList)
                ri.Save(ForceSyncCloud);


            return SaveTask(ForceSyncCloud);
        }


        /// <summary>
        /// Stores the JSON form under this TaskId in the "restore_task" group. The flag chooses
        /// whether the cloud copy is synced now.
        /// </summary>
        public bool SaveTask(bool ForceSyncCloud)
        {
            string content = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(TaskId.ToString(), content, "restore_task", ForceSyncCloud);

        }

        /// <summary>
        /// Items live in a group named "restore_item-" plus the TaskId, one value per item. A value
        /// that fails to parse is logged and dropped, so the list can end up shorter than the
        /// stored group. A missing or empty group leaves an empty list.
        /// </summary>
        public void LoadRestoreItems()
        {
            


            List<user.NamedValue> items = CSSettings.GetUserSettings("restore_item-" + TaskId.ToString());


            mRestoreItemList = new List<RestoreItem>();

            if (items == null || items.Count == 0)
            {
                GTrace.TraceI("[restore][rt]load, no restore items:" + TaskId);
                return;
            }

            foreach (user.NamedValue v in items)
            {
                try
                {
                    RestoreItem ri = RestoreItem.FromString<RestoreItem>(v.Value);
                    // Gives each loaded item the ID of the task that owns it.
                    ri.mRTaskId = TaskId.ToString();
                    mRestoreItemList.Add(ri);
                    

                }
                catch (Exception ex)
                {
                    GTrace.TraceI("[restore][rt]load, ex:" + ex.ToString());
                }
            }

            GTrace.TraceI("[restore][rt]load:" + SetName + "," + Snapshotname + "," + mRestoreItemList.Count);
        }

        /// <summary>
        /// Indented JSON that includes default values. Anything longer than 5000 characters is
        /// compressed and prefixed with "GZIP", which is the marker FromString checks for.
        /// </summary>
        public string GetString()
        {
            String serializedString = Newtonsoft.Json.JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented,
                            new Newtonsoft.Json.JsonSerializerSettings
                            {
                                DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Include
                            });

            

            if (serializedString.Length > 5000)
            {

                serializedString = "GZIP" + StringCompressor.ZipToString(serializedString);

            }


            return serializedString;

        }

        /// <summary>
        /// Inverse of GetString. A "GZIP" prefix means the 4 marker characters are stripped and the
        /// rest is decompressed before Json.NET parses it.
        /// </summary>
        public static T FromString<T>(string s)
        {
            // unseralize string
            if (s.StartsWith("GZIP"))
                s = StringCompressor.UnzipFromString(s.Substring(4));


            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(s);
        }
        /// <summary>
        /// This and the next two queries use objects created in Start, so they can be called only
        /// after Start has run.
        /// </summary>
        public List<SubTask> GetDisplayPendingSubTasks(string Status, long MaxCount)
        {
            return mSubTaskMgr.GetDisplaySubTasks(Status, MaxCount);
        }

        public long GetSubTaskCountByStatus(string Status)
        {
            return mSubTaskMgr.GetSubTaskCountByStatus(Status);
        }
        public List<TaskProcessAuditEntrty> GetAuditTrace(long TraceTimeTick, int MaxEntry)
        {

            return mTaskAudit.GetAuditTrace(TraceTimeTick, MaxEntry);
        }


        #region Private members

        /// <summary>
        /// At most one worker thread at a time. Retry replaces this thread only once it has exited.
        /// </summary>
        Thread mProcessWorker = null;
        BackupSyncSubTask mSubTaskMgr = null;
        BackupClientAPI mRestoreClient = null;
        TaskProcessAudit mTaskAudit = null;

        AsyncTaskHandler mAsyncHandler = null;
        /// <summary>
        /// InternalProcessSubTasks abandons a pass once more than this many subtasks have failed
        /// during it.
        /// </summary>
        long mMaxFailedTask = 1000;
        /// <summary>
        /// Next subtask ID handed out by AddSubTask. It counts up from zero within this instance.
        /// </summary>
        long mCurrentSubtaskid = 0;
        /// <summary>
        /// Subtasks buffered during discovery, guarded by mPendingSubtaskLock, until
        /// CommitPendingTasks hands them to the subtask store.
        /// </summary>
        protected List<user.GladSubtask> mSubTasks = new List<user.GladSubtask>();
        object mPendingSubtaskLock = new object();
        

        object mSubtaskLock = new object();
        /// <summary>
        /// Finished subtasks waiting to be written back, guarded by mSubtaskLock. The list is
        /// swapped out rather than cleared when it is flushed.
        /// </summary>
        protected List<user.GladSubtask> mFinishSubTasks = new List<user.GladSubtask>();

        // Set operations
        public void Start()
        {
            // The audit log and the subtask store are created before the completed check, so the
            // query methods work even for a finished task. A completed task returns without
            // creating a client or a thread.
            AuditI("start", SetName + "," + Snapshotname);

            // initialize logger
            mTaskAudit = new TaskProcessAudit(TaskId.ToString());
            mTaskAudit.Initialize();

            // initialize data
            mSubTaskMgr = new BackupSyncSubTask(TaskId.ToString());
            mSubTaskMgr.Initialize();

            if (TaskStatus == RestoreTaskStaus.completed)
            {
                AuditI("Completed", SetName + "," + Snapshotname);
                return;
            }

            // Create restore client
            mRestoreClient = new BackupClientAPI(
                ClientOSEnv.AccessPoint,
                ClientOSEnv.SessionToken,
                DeviceId,
                SetId.ToString(),
                SetName);

            // start worker thread
            ThreadStart job = new ThreadStart(WorkerFunc);
            mProcessWorker = new Thread(job);
            mProcessWorker.Start();

        }

        /// <summary>
        /// Success is set only after a new worker thread has actually started. Every early return
        /// leaves a Reason on the result instead.
        /// </summary>
        public user.Result Retry()
        {
            user.Result r = new user.Result();
            AuditI("Retry", SetName + "," + Snapshotname + "," + TaskStatus);
            if (TaskFailed == false)
            {
                AuditE("Retry", SetName + "," + Snapshotname + ", bad status:" + TaskStatus);
                r.Reason = "Bad state";
                return r;
            }

            // Specific failure
            if (TaskStatus == RestoreTaskStaus.discover_failed)
            {

                // reset failed sub tasks, make them all pending
                mSubTaskMgr.ResetSubtasks();
                // Discovery will run again and CommitPendingTasks adds to TotalTaskCount, so the
                // counters are reset to avoid counting re-added subtasks twice.
                TotalTaskCount = 0;
                FailedCount = 0;
                SkipCount = 0;
                ProcessedCount = 0;

                // set state 
                TaskStatus = RestoreTaskStaus.discovering;
                

            }
            else if (TaskStatus == RestoreTaskStaus.process_failed)
            {

                // WorkerFunc discovers only for created, discovering or discover_failed, so this
                // state skips discovery and goes straight to the stored subtasks.
                TaskStatus = RestoreTaskStaus.processing;

            }
            else
            {
                // Reached when TaskFailed was true only because client setup failed while the
                // status was neither failure state.
                AuditE("Retry", SetName + "," + Snapshotname + ", bad status:" + TaskStatus);
                r.Reason = "Bad state";
                return r;
            }


            // Stores the new status before the thread starts, without forcing a cloud sync.
            SaveTask(false);


            // start worker thread
            try
            {
                // A thread that has finished is discarded and replaced. A live one blocks the
                // retry.
                if (mProcessWorker != null)
                {
                    if (mProcessWorker.IsAlive)
                    {
                        AuditE("Retry", SetName + "," + Snapshotname + ",still processing:" + TaskStatus);
                        r.Reason = "Still processing";
                        
                        return r;
                    }
                    else
                        mProcessWorker = null;

                }
                ThreadStart job = new ThreadStart(WorkerFunc);
                mProcessWorker = new Thread(job);
                mProcessWorker.Start();
                r.Success = true;
            }
            catch (Exception)
            {

            }
            return r;

        }

        void WorkerFunc()
        {

            // initialize storage client
            if (InitializeClient() == false)
            {
                AuditE("Worker", SetName + "," + Snapshotname + ", storage client failed to initilaize");
                // Marks the task as failed through TaskFailed without changing TaskStatus or
                // saving, so a Retry later resumes from the stored status.
                InitClientSucceed = false;
                return;
            }
            else
            {
                InitClientSucceed = true;
            }


            // discover all files to be restored

            if (TaskStatus == RestoreTaskStaus.created ||
                TaskStatus == RestoreTaskStaus.discovering ||
                TaskStatus == RestoreTaskStaus.discover_failed)
            {
                // A failed discovery stops the run here and is saved with a forced cloud sync.
                // Subtasks already committed stay in the store until Retry calls ResetSubtasks.
                if (DiscoverFilesToRestore() == false)
                {

                    AuditE("Discover", SetName + "," + Snapshotname + ", failed to discover");
                    TaskStatus = RestoreTaskStaus.discover_failed;
                    SaveTask(true);
                    return;

                }
            }


            // process each task item
            if (ProcessRestoreTasks() == false)
            {

                // Completion depends only on what ProcessRestoreTasks returns. The final save is
                // forced to sync so the outcome reaches the cloud copy.
                TaskStatus = RestoreTaskStaus.process_failed;

            }
            else
            {
                TaskStatus = RestoreTaskStaus.completed;

            }

            SaveTask(true);

        }


        /// <summary>
        /// A file item becomes a single subtask whose destination is the item's local root, with no
        /// timestamp. A folder item is walked by RestoreItemRecur. An empty root or a failed walk
        /// fails the whole discovery. The last CommitPendingTasks flushes whatever is left below
        /// the 100-entry batch size.
        /// </summary>
        bool DiscoverFilesToRestore()
        {

            // update state
            TaskStatus = RestoreTaskStaus.discovering;


            foreach (RestoreItem ri in mRestoreItemList)
            {
                string RootLocal = GetRestoreItemLocalRoot(ri);

                if (String.IsNullOrEmpty(RootLocal))
                {


                    AuditE("Discover", "[item][folder]" + ri .ItemPath+ ", invalid local path");
                    return false;
                }

                if (ri.IsFolder == false)
                {
                    // if it is a file, directly add into task
                    AuditI("Discover", "[item][file]" + ri.ItemPath + "," + RootLocal);

                    // create directory recursivly
                    LocalOSFileSys.EnsureLocalDirExists(RootLocal, true);

                    // add task item
                    AddSubTask("restorefile",
                        ri.ItemPath,
                        RootLocal, "");

                    continue;

                }

                if (RestoreItemRecur(ri, ri.ItemPath, GetRestoreItemLocalRoot(ri)) == false)
                {


                    AuditE("Discover", "[item][folder]" + ri.ItemPath + "," + RootLocal);
                    return false;
                }


            }


            CommitPendingTasks();
            return true;
        }

        /// <summary>
        /// Depth-first walk of one snapshot folder. Cloud paths are joined with "/" and local paths
        /// with "\". For example, CloudRel "docs" and LocalRel "C:\R\docs" with the key "a.txt"
        /// give "docs/a.txt" and "C:\R\docs\a.txt". An excluded folder returns true, which skips
        /// its whole subtree without failing. A failed listing makes the walk return false.
        /// </summary>
        bool RestoreItemRecur(RestoreItem ri, string CloudRel, string LocalRel)
        {
            // LocalRel is backslash concatenated, full local name is in the SubTask record

            if (string.IsNullOrEmpty(LocalRel))
            {

                AuditE("Discover", "[item][baddest]"+ ri.ItemPath + ","+ ri.IsFolder.ToString() + ","+ CloudRel + ","+ LocalRel);
                return false;
            }

            // test if pattern excluded

            if (ri.IsExcluded(CloudRel))
            {


                AuditW("Discover", "[item][excluded]" + ri.ItemPath + "," + ri.IsFolder.ToString() + "," + CloudRel + "," + LocalRel);
                return true;
            }


            AuditI("Discover", "[item]" + ri.ItemPath + "," + ri.IsFolder.ToString() + "," + CloudRel + "," + LocalRel);

            // create directory
            LocalOSFileSys.EnsureLocalDirExists(LocalRel, false);


            user.DirResult r = mRestoreClient.ListSnapshotDir(CloudRel, SnapshotId, null, 0, false);
            if (r == null)
            {


                AuditE("Discover", "[item][dir]failed:" + ri.ItemPath + "," + ri.IsFolder.ToString() + "," + CloudRel + "," + LocalRel);
                return false;

            }


            if (r.Success == false)
            {

                AuditE("Discover", "[item][dir]failed:" + ri.ItemPath + "," + ri.IsFolder.ToString() + "," + CloudRel + "," + LocalRel + "," + r.Reason);
                return false;

            }


            foreach (user.FileNode f in r.Contents)
            {

                // construct relative path
                string CloudPath = CloudRel + "/" + f.Key;
                string LocalPath = LocalRel + "\\" + f.Key;

                // Skips entries whose local path resolves outside the current folder. For example,
                // the key ".." gives "C:\R\docs\..", which resolves to "C:\R" and does not start
                // with "C:\R\docs\".
                if (IsWithinFolder(LocalRel, LocalPath) == false)
                {
                    AuditW("Discover", "[item][badname]" + ri.ItemPath + "," + ri.IsFolder.ToString() + "," + CloudPath + "," + LocalPath);
                    continue;
                }




                // Exclusion for subfolders is tested when the recursive call begins. Files are
                // tested just below.
                if (f.IsFolder)
                {

                    // recurrsive call


                    if (RestoreItemRecur(ri, CloudPath, LocalPath) == false)
                    {
                        AuditE("Discover", "[item]failed:" + ri.ItemPath + "," + ri.IsFolder.ToString() + "," + CloudPath + "," + LocalPath);
                        return false;
                    }



                }
                else
                {


                    // test if pattern excluded

                    if (ri.IsExcluded(CloudPath))
                    {

                        AuditW("Discover", "[item][excluded]" + ri.ItemPath + "," + ri.IsFolder.ToString() + "," + CloudPath + "," + LocalPath);
                        continue;


                    }



                    // The last-modified value is kept as a string. RestoreFile parses it later to
                    // set the file's write time.
                    AddSubTask("restorefile",
                    CloudPath,
                    LocalPath, f.LastModified);
                   

                }



            }
            return true;
        }

        /// <summary>
        /// Brings ProcessedCount in line with the stored subtasks, runs the batch loop, waits for
        /// the async work, and flushes the leftover finished statuses. It then counts again and
        /// succeeds only when the subtask store reports zero subtasks.
        /// </summary>
        bool ProcessRestoreTasks()
        {

            TaskStatus = RestoreTaskStaus.processing;



            // Before running restore operations, collect sub task statistics
            long AssignedEnd = 0;
            long Assigned = 0;
            FailedCount = 0;
            long TotalTasks = mSubTaskMgr.GetSubTaskCount();
            mSubTaskMgr.GetNonPeningTaskStat(ref AssignedEnd, ref AssignedEnd, ref Assigned);
            this.SyncWithDB(TotalTasks, Assigned);


            // Process sub tasks
            bool bInterupted = InternalProcessSubTasks();


            // Waits until every scheduled download has called AddFinishedTask, so that the flush
            // below catches every status still buffered (fewer than 10).
            if (mAsyncHandler != null)
                mAsyncHandler.WaitAllDone();

            // Write back all completed tasks
            lock (mSubtaskLock)
            {
                if (mFinishSubTasks != null && mFinishSubTasks.Count > 0)
                    mSubTaskMgr.UpdateSubtaskStatus(mFinishSubTasks);
                mFinishSubTasks = new List<user.GladSubtask>();
            }


            TotalTasks = mSubTaskMgr.GetSubTaskCount();
            mSubTaskMgr.GetNonPeningTaskStat(ref AssignedEnd, ref AssignedEnd, ref Assigned);
            this.SyncWithDB(TotalTasks, Assigned);

            if (TotalTasks != 0)
                return false;

            return true;
        }

        /// <summary>
        /// Start and End span the pending subtask IDs. AssignedEnd and Assigned come from the
        /// non-pending statistics. IDs below AssignedEnd are fetched in a single query and the rest
        /// in adaptive batches up to End inclusive. The method returns true only when no subtask
        /// failed and nothing stopped it.
        /// </summary>
        protected bool InternalProcessSubTasks()
        {
            long Start = 0;
            long End = 0;
            long Pending = 0;
            long TotalFailed = 0;

            long AssignedEnd = 0;
            long Assigned = 0;
            mSubTaskMgr.GetTaskStat(user.SubtaskStatus.Pending.ToString(), ref Start, ref End, ref Pending);
            mSubTaskMgr.GetNonPeningTaskStat(ref AssignedEnd, ref AssignedEnd, ref Assigned);


            // First restart all expired tasks
            mSubTaskMgr.RestartTask();

            // make sure failed task won't over limit count
            FailedCount = 0;
            SkipCount = 0;

            AuditI("Taskstate", Start + "," + End + "," + Pending + "," + TotalFailed + "," + AssignedEnd + "," + Assigned);


            long CurrentID = Start;

            // If all tasks are done, no need to query
            if (Pending == 0)
            {

                // Nothing pending and nothing assigned means everything is already done.
                if (Assigned == 0)
                    return true;

                // If no pending tasks, try restart all tasks
                mSubTaskMgr.RestartTask();


                // recompute status
                mSubTaskMgr.GetTaskStat(user.SubtaskStatus.Pending.ToString(), ref Start, ref End, ref Pending);
                mSubTaskMgr.GetNonPeningTaskStat(ref AssignedEnd, ref AssignedEnd, ref Assigned);
                // Counts the restarted subtasks as the remaining total.
                SyncWithDB(Pending + Assigned, Assigned);

                // Mark failed directly
                SkipCount =  0;
                // Subtasks still assigned after the restart are counted as failed. If none became
                // pending, the pass fails.
                FailedCount = Assigned;

                AuditI("taskstate", "after restart:" + Start + "," + End + "," + Pending + "," + TotalFailed + "," + AssignedEnd + "," + Assigned);


                if (Pending == 0)
                    return false;

            }

            List<user.GladSubtask> SubTaskArray = null;
            
         

            // First query assigned tasks

            if (CurrentID < AssignedEnd)
            {


                // Everything in the assigned range is handled in one call, and there is no pause
                // check before it.
                SubTaskArray = mSubTaskMgr.GetSubTasks(user.SubtaskStatus.Pending.ToString(), CurrentID, AssignedEnd);

                if (SubTaskArray == null)
                {
                    AuditE("Process", "failed to enumerate subtasks:" + CurrentID + "," + AssignedEnd);
                    return false;
                }

                // process subtasks
                ProcessSubtasks(SubTaskArray);

                // More than mMaxFailedTask failures, 1000 by default, abandon the pass.
                if (FailedCount > mMaxFailedTask)
                {

                    AuditE("Process", "too many failed task:" + FailedCount + "," + mMaxFailedTask);
                    return false;
                }

                // advance current id
                CurrentID = AssignedEnd;

            }



            // Now query un-assigned tasks in bactches
            int BatchSize = 10;
            // End is included in the range.
            while (CurrentID < End + 1)
            {

                // A pause ends the pass with false, so ProcessRestoreTasks sees subtasks left
                // over.
                if (Paused==true)
                {

                    AuditW("Process", "task paused:" + CurrentID);
                    return false;
                }

                // Batch size adapts to how sparse the IDs are. An empty batch doubles it, for
                // example 10 to 20 to 40. A batch less than half full halves it, but never below
                // 10. For example, 12 found in a batch of 40 gives 20, and 3 found in a batch of
                // 10 gives 5, raised back to 10.
                long NextID = CurrentID + BatchSize;

                AuditI("Process", "query:" + CurrentID + " - " + NextID);
                SubTaskArray = mSubTaskMgr.GetSubTasks(user.SubtaskStatus.Pending.ToString(), CurrentID, NextID);


                // process subtasks
                if (SubTaskArray == null)
                {
                    AuditE("Process", "failed to enumerate subtasks:" + CurrentID + "," + NextID);
                    return false;
                }


                // Adjust batch size to the number of subtasks found
                if (SubTaskArray.Count == 0)
                    BatchSize *= 2;
                else
                {
                    if (SubTaskArray.Count < BatchSize / 2)
                        BatchSize /= 2;
                    if (BatchSize < 10)
                        BatchSize = 10;

                    // process subtasks
                    ProcessSubtasks(SubTaskArray);

                    // persistent progress
                    this.Save(false);

                    if (FailedCount > mMaxFailedTask)
                        return false;
                }

                // advance current id
                CurrentID = NextID;

            }



            // Any failure during the pass, even below the limit, makes it return false.
            if (FailedCount != 0)
                return false;

            return true;

        }

        // Sub-Operations

        private void ProcessSubtasks(List<user.GladSubtask> subtasks)
        {

            // The whole batch is written as Running before anything is scheduled. If a pause stops
            // the loop, the subtasks not yet scheduled keep that Running status in the store.
            AuditI("Process", "Batch size:" + subtasks.Count);
            // mark all subtasks running
            if (subtasks.Count != 0)
            {
                foreach (user.GladSubtask gt in subtasks)
                    gt.Status = user.SubtaskStatus.Running.ToString();

                mSubTaskMgr.UpdateSubtaskStatus(subtasks);

            }
            AuditI("Process", "after mark running:" + subtasks.Count);

            foreach (user.GladSubtask gst in subtasks)
            {

                GladBackupSubRunningTask gt = new GladBackupSubRunningTask(gst);
                


                if (this.Paused==true)
                {

                    break;
                }


                // Get full path
                gt.TaskId = SetId.ToString();



                AuditI("Proces", SetName + ", " + gt.TaskName + ", " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", " + gt.TaskPara3);
                

                // create async task handler
                if (mAsyncHandler == null)
                    mAsyncHandler = new AsyncTaskHandler(this);



                // Process a single storage file
                // Operate by async dispatcher
                {
                    // The handler is created on first use and reused for every later subtask. It
                    // calls back HandleSingleTask, and ProcessRestoreTasks waits for it with
                    // WaitAllDone.
                    mAsyncHandler.ScheduleTask(gt);
                }



            }



        }


        // Async task wrapper

        /// <summary>
        /// AsyncTaskHandlerInterface implmentation
        /// </summary>
        /// <param name="gt"></param>
        public void HandleSingleTask(GladBackupSubRunningTask gt)
        {

            // Runs on the async handler's thread. The outcome is Failed when RestoreFile returns
            // false, and stays Skipped if RestoreFile chose to skip. Otherwise the file counts
            // toward FileCount and its ProgressSize toward TotalSize before the status becomes
            // Succeeded. Every outcome is passed to AddFinishedTask.
            gt.TotalSize = 0;
            gt.ProgressSize = 0;

            // Log start status
            AddRunningTask(gt);


            bool opResult = false;

         
                opResult = RestoreFile(gt);


            // Log finish status
            if (opResult == false)
            {
                gt.Status = user.SubtaskStatus.Failed.ToString();
            }
            else if (gt.Status != user.SubtaskStatus.Skipped.ToString())
            {
                this.OnSingleFileRestored(gt.ProgressSize);


                gt.Status = user.SubtaskStatus.Succeeded.ToString();
            }


            RemoveRunningTask(gt);

            // save status back
            AddFinishedTask(gt.SubTask);

        }



        /// <summary>
        /// A null destination means the existing-file option is skip, so the subtask is marked
        /// Skipped and true is returned. After a successful download, the write time is set from
        /// TaskPara3. An empty TaskPara3, as for single-file items, leaves the time alone, and a
        /// parse or IO error there is ignored.
        /// </summary>
        bool RestoreFile(GladBackupSubRunningTask gt)
        {
            // TaskPara1 - Cloud Location
            // Task2 - local location
            // task3 - last modify time


            // Local  path
            string LocalPath = GetRestoreFileDstPath(gt.TaskPara2);


            if (String.IsNullOrEmpty(LocalPath))
            {

                AuditW("file", "[skipexist]" + gt.TaskPara1 + "===>" + gt.TaskPara2);
                gt.Status = user.SubtaskStatus.Skipped.ToString();
                return true;
            }

            AuditI("file", gt.TaskPara1 + "===>" + LocalPath);


         


            user.Result r = mRestoreClient.DownloadFileFromCloud(gt, gt.TaskPara1, LocalPath, SnapshotId);
            if (r==null)
            {


                AuditE("file", "failed:" + gt.TaskPara1 + "===>" + LocalPath);
                return false;

            }


            if (r.Success == false)
            {

                AuditE("file", "failed:" + gt.TaskPara1 + "===>" + LocalPath + "," + r.Reason);
                return false;

            }
            

            // update last modify time

            if (!string.IsNullOrEmpty(gt.TaskPara3))
            {
                try
                {
                    DateTime ftime = DateTime.Parse(gt.TaskPara3);
                    System.IO.File.SetLastWriteTime(LocalPath, ftime);
                }
                catch (Exception)
                {

                }
            }


            return true;
        }
        // Callback for Async task finish
        public void AddFinishedTask(user.GladSubtask gt)
        {

            // update consecutive failed tasks
            if (gt.Status == user.SubtaskStatus.Failed.ToString())
            {

                // Failure and skip counts feed the failure limit and the saved statistics.
                OnSingleTaskFailed();
            }
            else
            if (gt.Status == user.SubtaskStatus.Skipped.ToString())
            {

                OnSingleTaskSkipped();
            }
            // The full buffer is swapped out under the lock but written outside it, so other
            // callbacks do not wait on the store. Writes go out in groups of 10, and
            // ProcessRestoreTasks flushes the rest.
            List<user.GladSubtask> ListToWrite = null;
            lock (mSubtaskLock)
            {
                mFinishSubTasks.Add(gt);

                // Write back DB
                if (!(mFinishSubTasks.Count < 10))
                {
                    ListToWrite = mFinishSubTasks;
                    mFinishSubTasks = new List<user.GladSubtask>();
                }


            }


            if (ListToWrite!=null)
            {

                mSubTaskMgr.UpdateSubtaskStatus(ListToWrite);

            }

            // update progress
            lock (this)
            {
                // Updated under lock(this), the same monitor that SyncWithDB and the statistics
                // helpers use.
                ProcessedCount++;
            }
        }



        // Callback for async task status changes
        public virtual void AddRunningTask(GladBackupSubRunningTask st)
        {
            // Other threads may call GetRunningTasks while callbacks add and remove tasks, so
            // every access goes through this list's own lock.
            lock (mRunningTasks)
            {
                mRunningTasks.Add(st);
            }
        }

        public virtual void RemoveRunningTask(GladBackupSubRunningTask st)
        {
            lock (mRunningTasks)
            {
                mRunningTasks.Remove(st);
            }
        }

        public List<GladBackupSubRunningTask> GetRunningTasks()
        {
            // Returns a snapshot copy so callers can iterate it without holding the lock.
            List<GladBackupSubRunningTask> copyTasks = new List<GladBackupSubRunningTask>();
            lock (mRunningTasks)
            {
                foreach (GladBackupSubRunningTask ut in mRunningTasks)
                    copyTasks.Add(ut);

            }

            return copyTasks;
        }

        #region Restore configuration related
        /// <summary>
        /// The item path is placed under the desktop, downloads or custom folder. The original
        /// option uses the item's OriginalPath as it is, and an unknown type keeps the item path
        /// itself. If an exception occurs it is logged, and Dst keeps whatever value it held. An
        /// empty result makes discovery fail.
        /// </summary>
        string GetRestoreItemLocalRoot(RestoreItem ri)
        {
            string Dst = ri.ItemPath;
            try
            {
                switch (this.LocationType)
                {
                    case RestoreLocationType.desktop:
                        Dst = LocalOSFileSys.BuildLocalPath(LocalOSFileSys.DesktopFolder, ri.ItemPath.Trim(), true, false);

                        break;
                    case RestoreLocationType.downloads:

                        Dst = LocalOSFileSys.BuildLocalPath(LocalOSFileSys.DownloadFolder, ri.ItemPath.Trim(), true, false);
                        break;
                    case RestoreLocationType.original:

                        Dst = ri.OriginalPath;
                        break;

                    case RestoreLocationType.other:
                        Dst = LocalOSFileSys.BuildLocalPath(OtherLocation, ri.ItemPath.Trim(), true, false);
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                GTrace.TraceException("[restore][Localroot]" + ri.ItemPath, ex);
            }


            GTrace.TraceI("[restore][Localroot]" + ri.ItemPath + "," + Dst);
            return Dst;

        }

        /// <summary>
        /// A file that does not exist yet always gets its own path. rename_new returns another name
        /// from GetDupFileName. rename_old renames the existing file out of the way and then reuses
        /// the path. skip returns null, which RestoreFile treats as Skipped.
        /// </summary>
        string GetRestoreFileDstPath(string LocalPath)
        {
            if (LocalOSFileSys.FileExists(LocalPath) == false)
                return LocalPath;

            switch (this.RestoreOption)
            {
                case RestoreExistFileOption.skip:

                    return null;

                case RestoreExistFileOption.overwrite:

                    return LocalPath;
                case RestoreExistFileOption.rename_new:
                    return LocalOSFileSys.GetDupFileName(LocalPath);

                case RestoreExistFileOption.rename_old:

                    LocalOSFileSys.RenameToDupfile(LocalPath);
                    break;
                default:
                    break;
            }
            return LocalPath;

        }
        #endregion
        #region Add subtask helpers


        /// <summary>
        /// Subtasks carry SetId as their task ID and a sequential subtask ID. The buffer is
        /// committed once it reaches 100 entries.
        /// </summary>
        protected void AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3)
        {

            // Construct a sub task
            user.GladSubtask gt = new user.GladSubtask();



            gt.TaskId = SetId.ToString();
            gt.SubtaskId = mCurrentSubtaskid++;
            gt.TaskName = TaskName;
            gt.TaskPara1 = TaskPara1;
            gt.TaskPara2 = TaskPara2;
            gt.TaskPara3 = TaskPara3;


            // Push to bacth buffer.
            lock (mPendingSubtaskLock)
            {
                mSubTasks.Add(gt);
            }



            if (mSubTasks.Count >= 100)
            {
                CommitPendingTasks();
            }
        }

        /// <summary>
        /// Under the buffer lock, each subtask is traced, the batch size is added to
        /// TotalTaskCount, the batch goes to the store, and the buffer is emptied. The task record
        /// is then saved so the new total persists.
        /// </summary>
        void CommitPendingTasks()
        {


            lock (mPendingSubtaskLock)
            {
                foreach (user.GladSubtask gt in mSubTasks)
                {

                    GTrace.TraceI("[restore][commit]" + "[" + SetName + "]" + "Add:" + gt.TaskName + "," + gt.TaskPara1 + "," + gt.TaskPara2);

                }
                TotalTaskCount += mSubTasks.Count;
                mSubTaskMgr.AddSubTasks(mSubTasks);



                mSubTasks.Clear();


                // Force sync to DB
                SaveTask(false);



                GTrace.TraceI("[bss][restore]" + "[" + SetName + "]" + "*********************************************");


            }









        }
        #endregion


        #region helpers
        /// <summary>
        /// The separator appended to the root stops a sibling such as "C:\R\docs2\x" from matching
        /// "C:\R\docs". The comparison ignores case. Any exception from path resolution counts as
        /// outside the folder.
        /// </summary>
        private static bool IsWithinFolder(string Folder, string Candidate)
        {
            try
            {
                string root = System.IO.Path.GetFullPath(Folder).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                string full = System.IO.Path.GetFullPath(Candidate);
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Up to 6 attempts, with a 5-second sleep after each failure, so a client that never
        /// initializes costs about 30 seconds before the worker gives up.
        /// </summary>
        bool InitializeClient()
        {

            for (int i = 0; i < 6; i++)
            {
                user.Result r1 = mRestoreClient.Initialize();
                if (r1 == null)
                {
                    GTrace.TraceI("[restore][clientinit]failed");
                }
                else
                if (r1.Success == false)
                {
                    GTrace.TraceI("[restore][clientinit]failed:" + r1.Reason);

                }
                else
                    return true;

                try
                {
                    Thread.Sleep(5000);

                }
                catch (Exception)
                {


                }

            }

            return false;
        }



        public void SyncWithDB(long CurrentTotal, long CurrentDone)
        {

            // Fix the probelm of queued subtasks not scanned by the worker.
            // Reset the total count to we reset in the worker loop
            lock (this)
            {
                GTrace.TraceI("[restore][syncwitdb]" + TotalTaskCount + "," + CurrentTotal + "," + CurrentDone);
                // Derives progress from what is left in the store. For example, a total of 200
                // with 50 remaining and 10 assigned gives 200 - 50 + 10 = 160.
                ProcessedCount = TotalTaskCount - CurrentTotal + CurrentDone;

            }

        }

        /// <summary>
        /// Goes only to the trace log. The type and set name go into the prefix.
        /// </summary>
        protected void AddProcessAudit(user.SeedDataAuditType type, string trace)
        {

            GTrace.TraceI("[restore][" + type + "]" + "[" + SetName + "]" + trace);


        }

        #region stastics helpers

        /// <summary>
        /// All statistics share lock(this) with ProcessedCount because async callbacks update them
        /// in parallel.
        /// </summary>
        public void OnSingleTaskFailed()
        {
            lock (this)
            {
                mFailedCount++;
            }
        }
        public void OnSingleTaskSkipped()
        {
            lock (this)
            {
                mSkipCount++;
            }
        }
        public void OnSingleFileRestored(long size)
        {
            lock (this)
            {

                mFileCount++;
                // Adds the bytes reported for the restored file.
                TotalSize += size;
            }
        }
        #endregion

        #region Auditing


        /// <summary>
        /// Info messages only reach the trace log. Warnings and errors also reach the task audit,
        /// but only after Start has created it.
        /// </summary>
        private void AuditI(string Subject, string Trace)
        {
            GladCoreLib.GTrace.TraceI("[restore][" + Subject + "]" + Trace);
        }
        private void AuditW(string Subject, string Trace)
        {

            GladCoreLib.GTrace.TraceW("[restore][" + Subject + "]" + Trace);
            if (mTaskAudit != null)
                mTaskAudit.AuditW(Subject, Trace);
        }
        private void AuditE(string Subject, string Trace)
        {

            GladCoreLib.GTrace.TraceE("[restore][" + Subject + "]" + Trace);
            if (mTaskAudit != null)
                mTaskAudit.AuditE(Subject, Trace);
        }
        #endregion
        #endregion


        #endregion

    }
}
