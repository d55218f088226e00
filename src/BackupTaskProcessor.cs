/*
 * Runs the backup cycle for one backup set, between its local target folders and cloud storage.
 * StartBackupProcessWorker creates the cloud client and the subtask store, then starts WorkerFunc.
 * WorkerFunc waits for the schedule or a forced start, and ProcessBackup then walks
 * BackupHandler's state machine: it either scans folders into seeding subtasks or cuts a snapshot
 * once changes were counted. File-system events arrive through OnChange, pass the temp and
 * exclusion filters, are merged into the in-memory mSubTasks list and are committed in batches to
 * mSubTaskMgr. ProcessSubTasks drains that store in id windows: folder, delete and rename tasks
 * run inline, and uploads go to an AsyncTaskHandler that calls HandleSingleTask back.
 */
namespace DraviFen
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.Serialization;
    using System.IO;
    using System.Threading;

    using GladCoreLib;
    using user;

    /// <summary>
    /// DataContract with an empty namespace lets Save and LoadCurrentProcessor round-trip the
    /// processor through GetString and FromString. The class implements AsyncTaskHandlerInterface,
    /// so the AsyncTaskHandler created in ProcessSubtasks can call back into HandleSingleTask. That
    /// callback and AddFinishedTask can then run alongside the worker, which is why ProcessSubTasks
    /// calls WaitAllDone before it flushes.
    /// </summary>
    [DataContract(Namespace = "")]
    public class BackupTaskProcessor : BackupTaskProcessorBase, AsyncTaskHandlerInterface
    {
        //Member variables
        private BackupSet mBackupSet = null;
        /// <summary>
        /// Cloud API client, created in StartBackupProcessWorker. It is null until then, so
        /// snapshot listing, folder creation and uploads all depend on the worker having been
        /// started.
        /// </summary>
        private BackupClientAPI mBackupClient = null;
        /// <summary>
        /// Persistent subtask store for this set, keyed by the set id string.
        /// InternalProcessSubTasks reads pending id ranges from it, and AddFinishedTask writes
        /// statuses back to it.
        /// </summary>
        private BackupSyncSubTask mSubTaskMgr = null;
        /// <summary>
        /// Created lazily by ProcessSubtasks on the first upload or restore-file task and reused
        /// afterwards. ProcessSubTasks waits on it only once it exists.
        /// </summary>
        private AsyncTaskHandler mAsyncHandler = null;

        /// <summary>
        /// Failure ceiling for one pass. InternalProcessSubTasks stops once the run's FailedCount
        /// exceeds it, so the 1001st failure ends the pass with false.
        /// </summary>
        private long mMaxFailedTask = 1000;
        /// <summary>
        /// Next id stamped on a new subtask by AddSubTask, post-incremented per task. It starts at
        /// 0 for each processor instance.
        /// </summary>
        private long mCurrentSubtaskid = 0;
        /// <summary>
        /// Time the last run was recorded, reset by RecordBackupRun. ProcessInterBackupTasks does
        /// nothing until RealTimeSyncInterval seconds have passed since it.
        /// </summary>
        private DateTime mLastRealSyncTime = DateTime.Now;

        /// <summary>
        /// Guards mSubTasks. The merge methods hold it while calling AddSubTask, which takes it
        /// again; this works because a C# lock is reentrant for the thread already holding it.
        /// </summary>
        private object mPendingSubtaskLock = new object();
        /// <summary>
        /// Guards mFinishSubTasks, which both the worker and the async upload callbacks append to
        /// through AddFinishedTask.
        /// </summary>
        private object mSubtaskLock = new object();

        /// <summary>
        /// Guards swaps of the mSnapshots reference; the remote enumeration itself runs outside it.
        /// </summary>
        private object mSnapshotsLock = new object();
        /// <summary>
        /// Pending subtasks from scans and file events that are not yet committed. AddSubTask
        /// flushes them to mSubTaskMgr at 100 entries; otherwise CommitPendingTasks does.
        /// </summary>
        protected List<GladSubtask> mSubTasks = new List<GladSubtask>();
        /// <summary>
        /// Finished subtasks whose status is not yet written to the store. They are flushed every
        /// 10 entries by AddFinishedTask and at the end of ProcessSubTasks.
        /// </summary>
        protected List<GladSubtask> mFinishSubTasks = new List<GladSubtask>();
        /// <summary>
        /// Cached snapshot list. It is null until the first successful enumeration and is then
        /// replaced whole on each refresh.
        /// </summary>
        public List<Snapshot> mSnapshots = null;

        /// <summary>
        /// Thread running WorkerFunc; StartBackupProcessWorker starts it as its last step.
        /// </summary>
        private Thread mProcessThread = null;
        /// <summary>
        /// Auto-reset, so each Set releases a single WaitOne. ForceStart and TakeSnapshot signal
        /// it, and WorkerFunc polls it with 5-second timeouts.
        /// </summary>
        private AutoResetEvent mStartEvent = new AutoResetEvent(false);
        /// <summary>
        /// End of the current schedule window, computed together with NextBackupStartTime by the
        /// running-time methods.
        /// </summary>
        private DateTime mNextStopTime = DateTime.Now;

        /// <summary>
        /// Snapshot name requested by TakeSnapshot. CreateSnapshot uses it once and clears it, and
        /// RecordBackupRun clears it too. While it is set, DetectFullBackupSetting leaves the
        /// full-backup flag alone.
        /// </summary>
        private string mNextsnapShotName = null;
        /// <summary>
        /// Run being processed; CurrentTaskRun recreates it whenever it is null.
        /// </summary>
        private BackupTaskRun mCurrentTaskRun = null;
        /// <summary>
        /// The run archived by the most recent RecordBackupRun, or the one loaded at worker start.
        /// </summary>
        private BackupTaskRun mLastTaskRun = null;

        /// <summary>
        /// Case-insensitive dictionaries used as sets of file extensions, with key and value
        /// holding the same text. LoadFilters fills them and IsExcludedExt reads them.
        /// </summary>
        private Dictionary<string, string> mExcludedFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> mVMFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Dictionary<string, string> mBackupFilter = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Whole file names that are never uploaded, matched case-insensitively in IsExcludedFile.
        /// </summary>
        private Dictionary<string, string> mDisableFileList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Lower-cased name prefixes and suffixes from settings. IsExcludedFile lower-cases the
        /// name before testing them.
        /// </summary>
        private List<string> mDisablePre = new List<string>();
        private List<string> mDisableEnd = new List<string>();

        /// <summary>
        /// Opt-in flags read in LoadFilters. While they are false, IsExcludedExt drops .exe, .iso,
        /// backup-image and virtual-machine extensions.
        /// </summary>
        private bool mAllowBackupExes = false;
        private bool mAllowBackupIso = false;
        private bool mAllowBackupBackup = false;
        private bool mAllowBackupVM = false;

        /// <summary>
        /// Set by WorkerFunc after each ProcessBackup. The continuous schedule adds its interval to
        /// this value.
        /// </summary>
        private DateTime mLastCompleteTime = DateTime.Now;

        /// <summary>
        /// Number of files queued by the seeding scan, reset to zero before each scan.
        /// </summary>
        private int mTotalFilesScaned = 0;

        /// <summary>
        /// Callback from the async handler for one upload or restore task. It zeroes the size
        /// counters, lists the task as running, and sends the three backup task names to BackupFile
        /// and every other name, such as restorefile, to RestoreFile. On success the uploaded byte
        /// count is added to the run totals. Status is set before AddFinishedTask because that
        /// method reads it to count failures and skips.
        /// </summary>
        public void HandleSingleTask(GladBackupSubRunningTask gt)
        {
            gt.TotalSize = 0;
            gt.ProgressSize = 0;
            AddRunningTask(gt);
            bool f = false;
            if (gt.TaskName == "backupfile" || gt.TaskName == "backupupdatedfile"
                || gt.TaskName == "backupcreatefile")
            {
                f = BackupFile(gt);
            }
            else
            {
                f = RestoreFile(gt);
            }
            if (!f)
            {
                gt.Status = SubtaskStatus.Failed.ToString();
            }
            else
            {
                mCurrentTaskRun.OnSingleFileUploaded(gt.ProgressSize);
                gt.Status = SubtaskStatus.Succeeded.ToString();
            }
            RemoveRunningTask(gt);
            AddFinishedTask(gt.SubTask);
        }

        /// <summary>
        /// Maps the upload result to a task outcome. A null result or an unexplained failure
        /// returns false and fills gt.Note only when it is empty, so an earlier note is kept. A
        /// file that was denied, not found, or no longer on disk is audited but returns true, so
        /// the subtask is marked succeeded instead of counting as failed.
        /// </summary>
        private bool BackupFile(GladBackupSubRunningTask gt)
        {
            LocalFile lf = new LocalFile(gt.TaskPara2);
            Result r = UploadLocalFileToCloud(lf, gt);
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "Backup File, Failed: " + gt.TaskPara1 + ", " + gt.TaskPara2);
                if (string.IsNullOrEmpty(gt.Note)) gt.Note = "upload failed";
                return false;
            }
            else if (r.Success) return true;
            else if (r.Reason == FAILED_REASON.LOCAL_ACCESS_DENIED.ToString()
                || r.Reason == FAILED_REASON.NOT_FOUND.ToString())
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "Backup File, Failed: " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", " + r.Reason);
                return true;
            }
            else if (!File.Exists(gt.TaskPara2))
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "Backup File, Failed: " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", not fond:" + r.Reason);
                return true;
            }
            else
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "Backup File, Failed: " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", " + r.Reason);
                if (string.IsNullOrEmpty(gt.Note))
                {
                    gt.Note = "upload failed:" + r.Reason;
                }
                return false;
            }
        }

        private bool RestoreFile(GladBackupSubRunningTask gt)
        {
            return true;
        }

        /// <summary>
        /// One full run. It marks the run started and decides on a full backup unless one is
        /// already requested, which TakeSnapshot can do. It then runs the state machine and finally
        /// closes and archives the run. RecordBackupRun receives whatever BackupHandler returned,
        /// including null.
        /// </summary>
        private void ProcessBackup()
        {
            CurrentTaskRun.StartProcess();
            InitializeBackupRunParameter();
            if (!mCurrentTaskRun.FullBackup) DetectFullBackupSetting();
            Result r = BackupHandler();
            RecordBackupRun(r);
        }

        /// <summary>
        /// Idle-time work, called by WorkerFunc when a scheduled run cannot start. Until seeding
        /// has begun processing it does nothing, so event tasks stay in memory. Otherwise it
        /// commits pending event tasks; then, when real-time sync is on, the interval has passed
        /// and the set is not paused, it makes up to three ProcessSubTasks passes.
        /// </summary>
        private void ProcessInterBackupTasks()
        {
            if (BackupStatus == GladBackupStatus.INITIAL_STATUS) return;
            if (BackupStatus == GladBackupStatus.CreatingSeedingList) return;
            if (BackupStatus == GladBackupStatus.ProcessingInitialSeeding) return;
            // The commit comes before the real-time checks, so event-generated tasks reach the
            // store even when real-time sync is off.
            CommitPendingTasks();
            if (!RealTimeSync) return;
            // Example: with the last run recorded at 12:00:00 and the default interval of 10
            // seconds, this returns until 12:00:10.
            if (mLastRealSyncTime.AddSeconds(RealTimeSyncInterval) > DateTime.Now) return;
            // Copy of the counter that AddFinishedTask increments. It is compared afterwards to
            // decide whether processor state must be saved.
            long changes = ChangesSinceLastSnapshot;
            if (IsTaskPaused()) return;
            if (mCurrentTaskRun == null) mCurrentTaskRun = new BackupTaskRun(mBackupSet);
            BackupTaskStatus = GladBackupTaskStatus.ACTIVE;
            bool f = false;
            // ProcessSubTasks returns true only when the store is empty, so up to three passes are
            // made to work off retried tasks.
            for (int i = 0; i < 3; ++i)
            {
                f = ProcessSubTasks();
                if (f)
                {
                    break;
                }
            }
            if (changes != ChangesSinceLastSnapshot) Save();
            BackupTaskStatus = GladBackupTaskStatus.INACTIVE;
        }

        /// <summary>
        /// State machine over BackupStatus. A fresh or half-scanned set is scanned and seeded, and
        /// an interrupted seeding resumes. After a finished or failed run, a full backup reseeds
        /// everything; otherwise a snapshot is cut and sync work follows. A null or unsuccessful
        /// intermediate result is returned at once.
        /// </summary>
        private Result BackupHandler()
        {
            Result r = new Result();
            GTrace.TraceI("[Backup][BackupHandler]" + BackupStatus + "," + SetName);
            switch (BackupStatus)
            {
                case GladBackupStatus.INITIAL_STATUS:
                case GladBackupStatus.CreatingSeedingList:
                    r = CreateInitilSeedingTask();
                    // Seeding proceeds only when the scan succeeded; in that case
                    // CreateInitilSeedingTask has already moved the status to
                    // ProcessingInitialSeeding.
                    if (r == null || !r.Success) return r;
                    return ProcessSeedingTask();
                case GladBackupStatus.ProcessingInitialSeeding:
                    return ProcessSeedingTask();
                case GladBackupStatus.SeedingFinished:
                case GladBackupStatus.BackupFinished:
                case GladBackupStatus.BackupFailed:
                    if (mCurrentTaskRun.FullBackup)
                    {
                        r = CreateInitilSeedingTask();
                        if (r == null || !r.Success) return r;
                        return ProcessSeedingTask();
                    }
                    // Returns null when no changes were counted, which ends the run through the
                    // check below.
                    r = CreateBackupSnapshot();
                    if (r == null || !r.Success) return r;
                    // CreateSnapshot clears mNextsnapShotName, so after a successful snapshot this
                    // returns unless the status is now ProcessingBackup.
                    if (BackupStatus != GladBackupStatus.ProcessingBackup && string.IsNullOrEmpty(mNextsnapShotName)) return r;
                    return ProcessSyncTask();
                case GladBackupStatus.ProcessingBackup:
                    return ProcessSyncTask();
                case GladBackupStatus.ProcessingRestore:
                    return ProcessRestoreTask();
                default:
                    return r;
            }
        }

        /// <summary>
        /// A status change is persisted together with the processor and the current run, except
        /// during a restore, where only the in-memory status changes.
        /// </summary>
        private void UpdateTargetStatus(GladBackupStatus Status)
        {
            BackupStatus = Status;
            if (BackupStatus != GladBackupStatus.ProcessingRestore)
            {
                Save();
                CurrentTaskRun.SaveAsCurrentRun();
            }
        }

        private Result ProcessSyncTask()
        {
            return null;
        }

        /// <summary>
        /// Cuts a snapshot only when AddFinishedTask has counted changes since the last one. The
        /// name is the local clock in the "u" pattern, unless TakeSnapshot queued a name, which
        /// CreateSnapshot uses instead.
        /// </summary>
        private Result CreateBackupSnapshot()
        {
            if (ChangesSinceLastSnapshot != 0)
            {
                GTrace.TraceI("[backup][cbs]changes:" + ChangesSinceLastSnapshot + "," + SetName);
                return CreateSnapshot("Snapshot - " + DateTime.Now.ToString("u"));
            }
            GTrace.TraceI("[backup][cbs]no chnage," + SetName);
            return null;
        }

        /// <summary>
        /// Closes the run and rotates it. The finished run is saved as the last run, and a fresh
        /// inactive run replaces it and is saved as current. The real-time timer and any requested
        /// snapshot name are reset so the next run starts clean.
        /// </summary>
        private void RecordBackupRun(Result r)
        {
            CurrentTaskRun.EndProcess(r);
            EnforceRetentionPolicy();
            mLastTaskRun = mCurrentTaskRun;
            mLastTaskRun.SaveAsLastRun();
            mCurrentTaskRun = new BackupTaskRun(mBackupSet);
            mCurrentTaskRun.BackupTaskStatus = GladBackupTaskStatus.INACTIVE;
            mCurrentTaskRun.SaveAsCurrentRun();
            mLastRealSyncTime = DateTime.Now;
            mNextsnapShotName = null;
        }

        private void EnforceRetentionPolicy()
        {
        }

        /// <summary>
        /// Turns a run into a full backup when more than FullBackupDays have passed since
        /// LastFullBackupTime. Example: with FullBackupDays 7 and the last full backup 8.5 days
        /// ago, 8.5 &gt; 7, so FullBackup is true; at exactly 7.0 days it stays false. A setting of
        /// 0 disables the check, and a pending named snapshot keeps whatever TakeSnapshot set.
        /// </summary>
        private void DetectFullBackupSetting()
        {
            if (FullBackupDays == 0 || !string.IsNullOrEmpty(mNextsnapShotName)) return;
            if ((DateTime.Now - LastFullBackupTime).TotalDays > FullBackupDays)
            {
                mCurrentTaskRun.FullBackup = true;
                Trace.WriteLine(string.Format("[cshell][Backup] mCurrentTaskRun.FullBackup is true - Now: {0}, LastFullBackupTime: {1}",
                    DateTime.Now, LastFullBackupTime));
            }
            else
            {
                mCurrentTaskRun.FullBackup = false;
                Trace.WriteLine(string.Format("[cshell][Backup] mCurrentTaskRun.FullBackup is false - Now: {0}, LastFullBackupTime: {1}",
                    DateTime.Now, LastFullBackupTime));
            }
        }

        private void InitializeBackupRunParameter()
        {
        }

        private string GetSnapshotName()
        {
            return "snapshot_" + DateTime.Now.ToUniversalTime().ToString("u");
        }

        /// <summary>
        /// Audit entries go only to the trace, tagged with the audit type and the set name.
        /// </summary>
        protected void AddProcessAudit(SeedDataAuditType type, string trace)
        {
            GTrace.TraceI("[Backup][" + type + "][" + SetName + "]" + trace);
        }

        private bool IsTaskPaused()
        {
            return mBackupSet.Paused;
        }

        /// <summary>
        /// The exclusion tables are filled at construction, so IsTempFile can filter events as soon
        /// as they arrive.
        /// </summary>
        public BackupTaskProcessor(BackupSet bs)
        {
            mBackupSet = bs;
            LoadFilters();
        }

        /// <summary>
        /// Leaves the backup set null. Every property that reads mBackupSet, such as SetName or
        /// SetId, needs a set assigned first, as LoadCurrentProcessor does.
        /// </summary>
        public BackupTaskProcessor()
        {
            mBackupSet = null;
            LoadFilters();
        }

        /// <summary>
        /// Builds the tables IsTempFile relies on. It adds fixed lock, partial and temp extensions,
        /// then virtual-machine and backup-image extensions, then extensions, names, prefixes and
        /// suffixes from settings, and finally the opt-in flags. Dictionary.Add throws on a
        /// duplicate key, so each fixed extension may appear only once in these calls.
        /// </summary>
        private void LoadFilters()
        {
            mExcludedFilter.Add(".xlk", ".xlk");
            mExcludedFilter.Add(".SA~X", ".SA~X");
            mExcludedFilter.Add(".lck", ".lck");
            mExcludedFilter.Add(".sza~lock", ".sza~lock");
            mExcludedFilter.Add(".open", ".open");
            mExcludedFilter.Add(".pdnbak", ".pdnbak");
            mExcludedFilter.Add(".crdownload", ".crdownload");
            mExcludedFilter.Add(".pdnsave", ".pdnsave");
            mExcludedFilter.Add(".dbl", ".dbl");
            mExcludedFilter.Add(".$$", ".$$");
            mExcludedFilter.Add(".tmp", ".tmp");
            mExcludedFilter.Add(".partial", ".partial");
            mExcludedFilter.Add(".ds$", ".ds$");
            mExcludedFilter.Add(".s$$", ".s$$");
            mExcludedFilter.Add(".laccdb", ".laccdb");
            mExcludedFilter.Add(".idlk", ".idlk");
            mExcludedFilter.Add(".vsdx", ".vsdx");
            mVMFilter.Add(".hdd", ".hdd");
            mVMFilter.Add(".hds", ".hds");
            mVMFilter.Add(".pvm", ".pvm");
            mVMFilter.Add(".pvs", ".pvs");
            mVMFilter.Add(".vdi", ".vdi");
            mVMFilter.Add(".vfd", ".vfd");
            mVMFilter.Add(".vhd", ".vhd");
            mVMFilter.Add(".vmc", ".vmc");
            mVMFilter.Add(".vmdk", ".vmdk");
            mVMFilter.Add(".vmem", ".vmem");
            mVMFilter.Add(".vmsd", ".vmsd");
            mVMFilter.Add(".vmsn", ".vmsn");
            mVMFilter.Add(".vmss", ".vmss");
            mVMFilter.Add(".vmtm", ".vmtm");
            mVMFilter.Add(".vmwarevm", ".vmwarevm");
            mVMFilter.Add(".vmx", ".vmx");
            mVMFilter.Add(".vmxf", ".vmxf");
            mVMFilter.Add(".vsv", ".vsv");
            mVMFilter.Add(".nvram", ".nvram");
            mVMFilter.Add(".vud", ".vud");
            mVMFilter.Add(".xva", ".xva");
            mBackupFilter.Add(".bck", ".bck");
            mBackupFilter.Add(".bkf", ".bkf");
            mBackupFilter.Add(".rbf", ".rbf");
            mBackupFilter.Add(".tib", ".tib");

            //Drop specific filters
            string s = WOSSettings.GetString("DropExcludeList");
            // The setting lists extensions in brackets. Example: "[.ldb][.abc]" loses its "["
            // characters to become ".ldb].abc]", then splits on "]" into ".ldb", ".abc" and an
            // empty tail that is skipped. When the setting is empty, .ldb and .pst are excluded by
            // default; when it is set, only the listed extensions are added.
            if (string.IsNullOrEmpty(s))
            {
                if (!mExcludedFilter.ContainsKey(".ldb")) mExcludedFilter.Add(".ldb", ".ldb");
                if (!mExcludedFilter.ContainsKey(".pst")) mExcludedFilter.Add(".pst", ".pst");
            }
            else
            {
                s = s.Replace("[", "");
                string [] ss = s.Split(new char[] { ']' });
                foreach (string ext in ss)
                {
                    string t = ext.Trim();
                    if (string.IsNullOrEmpty(t))
                    {
                        continue;
                    }
                    // ContainsKey is case-insensitive here, so ".LDB" is not added twice and Add
                    // cannot throw on a repeat.
                    if (! mExcludedFilter.ContainsKey(t)) mExcludedFilter.Add(t, t);
                }
            }

            // Fixed names that are excluded in any folder, compared case-insensitively against the
            // file name.
            mDisableFileList.Add("thumbs.db", "thumbs.db");
            mDisableFileList.Add("folder.gif", "folder.gif");
            mDisableFileList.Add("folder.jpg", "folder.jpg");
            mDisableFileList.Add("desktop.ini", "desktop.ini");
            string a = WOSSettings.GetString("DisablePutList");
            if (!string.IsNullOrEmpty(a))
            {
                // Names are separated by colons and trimmed. Example: "a.txt : b.log" yields
                // "a.txt" and "b.log"; an empty piece between two colons is skipped.
                string[] ss = a.Split(new char[] { ':' });
                foreach (string f in ss)
                {
                    string t = f.Trim();
                    if (string.IsNullOrEmpty(t))
                    {
                        continue;
                    }
                    if (mDisableFileList.ContainsKey(t))
                    {
                        continue;
                    }
                    try
                    {
                        mDisableFileList.Add(t, f);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            string b = WOSSettings.GetString("DisablePutListPre");
            if (! string.IsNullOrEmpty(b))
            {
                string[] ss = b.Split(new char[] { ':' });
                foreach (string f in ss)
                {
                    string t = f.Trim();
                    if (string.IsNullOrEmpty(t))
                    {
                        continue;
                    }
                    // Stored lower-cased because IsExcludedFile compares against the lower-cased
                    // name.
                    mDisablePre.Add(t.ToLower());
                }
            }

            string c = WOSSettings.GetString("DisablePutListEnd");
            if (!string.IsNullOrEmpty(c))
            {
                string[] ss = c.Split(new char[] { ':' });
                foreach (string f in ss)
                {
                    string t = f.Trim();
                    if (string.IsNullOrEmpty(t))
                    {
                        continue;
                    }
                    mDisableEnd.Add(t.ToLower());
                }
            }

            // All four flags default to false, so those file types are skipped unless a setting
            // turns them on.
            mAllowBackupExes = WOSSettings.GetBoolean("AllowBackupExes", false);
            mAllowBackupIso = WOSSettings.GetBoolean("AllowBackupIso", false);
            mAllowBackupBackup = WOSSettings.GetBoolean("AllowBackupBackup", false);
            mAllowBackupVM = WOSSettings.GetBoolean("AllowBackupVM", false);
        }

        /// <summary>
        /// Removes the saved processor state for this set; Save writes it under the same key.
        /// </summary>
        public bool Delete()
        {
            return CSSettings.DeleteCloudUserSetting(SetId.ToString(), "current_backup_info", false);
        }

        /// <summary>
        /// Persists processor state under "current_backup_info", scoped to the set id.
        /// UpdateTargetStatus and ProcessInterBackupTasks call it.
        /// </summary>
        public bool Save()
        {
            string d = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(SetId.ToString(), d, "current_backup_info", false);
        }

        /// <summary>
        /// Restores saved processor state for a set. It falls back to a fresh processor when
        /// nothing is stored or the string does not parse. The backup set is attached from the
        /// argument, not from the stored text, so the result is bound to the set passed in.
        /// </summary>
        public static BackupTaskProcessor LoadCurrentProcessor(BackupSet bs)
        {
            string d = CSSettings.GetSingleUserSetting(bs.SetId.ToString(), "current_backup_info");
            if (string.IsNullOrEmpty(d)) return new BackupTaskProcessor(bs);

            BackupTaskProcessor p = FromString<BackupTaskProcessor>(d);
            if (p == null) return new BackupTaskProcessor(bs);

            p.mBackupSet = bs;
            return p;
        }

        /// <summary>
        /// A name queued by TakeSnapshot wins over the caller's name and is used only once. The run
        /// records the name before the remote call. On success the snapshot cache is refreshed, so
        /// EnumerateSnapshots shows the new snapshot.
        /// </summary>
        private Result CreateSnapshot(string SnapshotName)
        {
            if (! string.IsNullOrEmpty(mNextsnapShotName)) SnapshotName = mNextsnapShotName;
            mNextsnapShotName = null;
            mCurrentTaskRun.SnapshotName = SnapshotName;
            GTrace.TraceI("[backup]create snapshot:" + SnapshotName);
            Result r = mBackupClient.CreateSnapshot(SnapshotName);
            if (r != null && r.Success) ForceRefreshSnapshots();
            return r;
        }

        /// <summary>
        /// Replaces the cache only on success; a failed enumeration keeps the old list.
        /// </summary>
        public void ForceRefreshSnapshots()
        {
            EnumSnapshotResult sp = mBackupClient.EnumerateSnapshots();
            if (sp == null || !sp.Success) return;
            lock (mSnapshotsLock)
            {
                mSnapshots = sp.Snapshots;
            }
        }
        /// <summary>
        /// Returns the cached list when there is one; otherwise it queries the cloud and caches the
        /// result. The query runs outside the lock, so two first callers may both query and the
        /// later assignment wins. Null means the query failed, and the returned list is the same
        /// object held in mSnapshots.
        /// </summary>
        public List<Snapshot> EnumerateSnapshots()
        {
            lock (mSnapshotsLock)
            {
                if (mSnapshots != null) return mSnapshots;
            }
            EnumSnapshotResult sp = mBackupClient.EnumerateSnapshots();
            if (sp == null || !sp.Success) return null;
            lock (mSnapshotsLock)
            {
                mSnapshots = sp.Snapshots;
            }
            return sp.Snapshots;
        }

        public DirResult ListSnapshotDir(string path, string snapshotid = null, string marker = null, int maxkey = 0, bool folderOnly = false)
        {
            return mBackupClient.ListSnapshotDir(path, snapshotid, marker, maxkey, folderOnly);
        }

        public string SetName
        {
            get
            {
                return mBackupSet.SetName;
            }
        }

        public Guid SetId
        {
            get
            {
                return mBackupSet.SetId;
            }
        }

        public List<TargetFolder> TargetFolders
        {
            get
            {
                return mBackupSet.TargetFolders;
            }
        }

        /// <summary>
        /// With no schedule settings, real-time sync counts as on.
        /// </summary>
        public bool RealTimeSync
        {
            get {
                if (mBackupSet.ScheduleSettings == null) return true;
                return mBackupSet.ScheduleSettings.RealTimeSync;
            }
        }

        /// <summary>
        /// Seconds between real-time passes; defaults to 10 when there are no schedule settings.
        /// </summary>
        public int RealTimeSyncInterval
        {
            get {
                if (mBackupSet.ScheduleSettings == null) return 10;
                    return mBackupSet.ScheduleSettings.SyncupInterval;
                }
        }

        /// <summary>
        /// Creates the run lazily under lock(this), the same lock AddFinishedTask holds while
        /// bumping the run counters.
        /// </summary>
        public BackupTaskRun CurrentTaskRun
        {
            get
            {
                lock (this)
                {
                    if (mCurrentTaskRun == null) mCurrentTaskRun = new BackupTaskRun(mBackupSet);
                    return mCurrentTaskRun;
                }
            }
        }

        public BackupTaskRun LastTaskRun
        {
            get
            {
                lock (this)
                {
                    return mLastTaskRun;
                }
            }
        }

        /// <summary>
        /// Status lives on the current run, so it starts fresh whenever RecordBackupRun swaps in a
        /// new run.
        /// </summary>
        public GladBackupTaskStatus BackupTaskStatus
        {
            get
            {
                return CurrentTaskRun.BackupTaskStatus;
            }
            set
            {
                CurrentTaskRun.BackupTaskStatus = value;
            }
        }

        /// <summary>
        /// Order matters here. Runs and schedule are loaded first, then the subtask store and cloud
        /// client are created and the next start time is computed. Only then is the thread started,
        /// so WorkerFunc never sees a null client or store. SetNextStartTime reads
        /// ScheduleSettings.ScheduleType, so LoadScheduleSettings has to return settings here.
        /// </summary>
        public void StartBackupProcessWorker()
        {
            mCurrentTaskRun = BackupTaskRun.GetCurrentTaskRun(mBackupSet);
            mLastTaskRun = BackupTaskRun.GetLastTaskRun(mBackupSet);
            // No saved current run means this set has none yet, so a new run is created and saved
            // immediately.
            if (mCurrentTaskRun == null)
            {
                mCurrentTaskRun = new BackupTaskRun(mBackupSet);
                mCurrentTaskRun.SaveAsCurrentRun();
            }
            mBackupSet.ScheduleSettings = BackupScheduleSettings.LoadScheduleSettings(mBackupSet);
            ThreadStart ts = new ThreadStart(WorkerFunc);
            mProcessThread = new Thread(ts);

            mSubTaskMgr = new BackupSyncSubTask(SetId.ToString());
            mSubTaskMgr.Initialize();

            mBackupClient = new BackupClientAPI(
                ClientOSEnv.AccessPoint,
                ClientOSEnv.SessionToken,
                ClientOSEnv.InstanceId,
                SetId.ToString(),
                SetName);

            SetNextStartTime();

            mProcessThread.Start();
        }

        /// <summary>
        /// Makes a run happen now: the worker's next WaitOne returns true and calls ProcessBackup
        /// without checking the schedule.
        /// </summary>
        public void ForceStart()
        {
            NextBackupStartTime = DateTime.Now;
            mStartEvent.Set();
        }

        /// <summary>
        /// Requests a named snapshot. A FullSnapshot of true survives because ProcessBackup skips
        /// DetectFullBackupSetting for full runs, and a pending name makes DetectFullBackupSetting
        /// keep a false value too. The signal then starts the run.
        /// </summary>
        public void TakeSnapshot(string SnapshotName, bool FullSnapshot)
        {
            if (mCurrentTaskRun == null) mCurrentTaskRun = new BackupTaskRun(mBackupSet);
            mCurrentTaskRun.FullBackup = FullSnapshot;
            mNextsnapShotName = SnapshotName;
            NextBackupStartTime = DateTime.Now;
            mStartEvent.Set();
        }

        /// <summary>
        /// Blocks the worker until the cloud client initializes, retrying every 30 seconds with no
        /// limit. Nothing else in WorkerFunc runs before that.
        /// </summary>
        private void InitializeClient()
        {
            foreach (TargetFolder s in TargetFolders)
            {
                GTrace.TraceI("[bss][commit][" + SetName + "]Target folder:" + s.TargetFolderRoot);
            }

            while (true)
            {
                Result r = mBackupClient.Initialize();

                if (r == null)
                {
                    GTrace.TraceI("[Backup][clientinit]failed");
                }
                else if (! r.Success)
                {
                    GTrace.TraceI("[Backup][clientinit]failed:" + r.Reason);
                }
                else
                {
                    break;
                }
                try
                {
                    Thread.Sleep(30000);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Worker loop. Every 5 seconds it checks for a forced start, then for a scheduled one;
        /// when neither applies, it does idle real-time work through ProcessInterBackupTasks. After
        /// a scheduled run it stays in an inner loop until CanStop reports the window is over, so
        /// the same window does not trigger a second run.
        /// </summary>
        public void WorkerFunc()
        { 
            InitializeClient();
            EnumerateSnapshots();
            while (true)
            {
                // Reset on every cycle, so the status shows inactive between runs.
                BackupTaskStatus = GladBackupTaskStatus.INACTIVE;
                if (mStartEvent.WaitOne(5000))
                {
                    GTrace.TraceI("[Backup]forcestart:" + SetName);
                    ProcessBackup();
                    mLastCompleteTime = DateTime.Now;
                }
                else if (CanStartNow())
                {
                    ProcessBackup();
                    mLastCompleteTime = DateTime.Now;
                    SetNextStartTime();
                    while (true)
                    {
                        if (mStartEvent.WaitOne(5000))
                        {
                            // WaitOne consumed the signal; setting it again makes the outer loop's
                            // WaitOne return at once and run the forced backup.
                            mStartEvent.Set();
                            break;
                        }

                        // Example for a daily start at hour 2: a run finishing at 02:40 waits here
                        // until 03:00, when the hour no longer matches.
                        if (CanStop())
                        {
                            GTrace.TraceI("[Backup]Backup stop:[" + mBackupSet.ScheduleSettings.ScheduleType + "]" 
                                + NextBackupStartTime.ToLocalTime().ToString() + "," 
                                + mNextStopTime.ToLocalTime().ToString() + ","
                                + DateTime.Now.ToLocalTime().ToString());
                            break;
                        }
                    }
                }
                else
                {
                    GTrace.TraceI("[Backup]can not start:" + SetName);
                    ProcessInterBackupTasks();
                }
            }
        }

        /// <summary>
        /// Decides whether a scheduled run may start; missing settings or a paused set mean no. The
        /// next start time is recomputed first. Daily, weekly and monthly schedules start when the
        /// current local hour and day match NextBackupStartTime; continuous schedules start once
        /// now is past it.
        /// </summary>
        private bool CanStartNow()
        {
            if (mBackupSet.ScheduleSettings == null)
            {
                GTrace.TraceI("[Backup]can not start, no schedule setting:" + SetName);
                return false;
            }

            if (IsTaskPaused())
            {
                GTrace.TraceI("[Backup]can not start, paused:" + SetName);
                return false;
            }
            SetRunningTime(false);

            DateTime now = DateTime.Now.ToLocalTime();
            GTrace.TraceI("[Backup][canstart]" 
                + SetName + "," 
                + mBackupSet.ScheduleSettings.ScheduleType + "," 
                + now.ToString() + "," 
                + NextBackupStartTime.ToLocalTime().ToString());

            if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettings.Schedule_Daily
                || mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettings.Schedule_Monthly
                || mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettings.Schedule_Weekly)
            {
                // Start times sit at minute 59, so a match covers hh:00 up to hh:59. Example: with
                // start hour 2 and the time 02:10, today's 02:59 has not passed, so hour and day
                // match and this returns true. At 01:30 the hour differs, and after 02:59 the
                // start moves to tomorrow.
                if (now.Hour == NextBackupStartTime.Hour
                    && now.Day == NextBackupStartTime.Day) return true;
            }
            else if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettings.Schedule_Continously)
            {
                if (now > NextBackupStartTime) return true;
            }
            return false;
        }

        /// <summary>
        /// Ends the post-run wait. A daily schedule ends when the hour changes, weekly and monthly
        /// schedules when the hour or day changes, and a continuous schedule at once.
        /// SetRunningTime(true) recomputes the continuous start from mLastCompleteTime, which
        /// WorkerFunc has just updated.
        /// </summary>
        private bool CanStop()
        {
            SetRunningTime(true);
            DateTime now = DateTime.Now.ToLocalTime();
            if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettings.Schedule_Daily)
            {
                if (now.Hour != NextBackupStartTime.Hour) return true;
            }
            else if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettings.Schedule_Monthly
                || mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettings.Schedule_Weekly)
            {
                if (now.Hour != NextBackupStartTime.Hour
                    || now.Day != NextBackupStartTime.Day) return true;
            }
            else if (mBackupSet.ScheduleSettings.ScheduleType == BackupScheduleSettings.Schedule_Continously)
            {
                return true;
            }
            return false;
        }

        private void SetNextStartTime()
        {
            SetRunningTime(false);
        }

        /// <summary>
        /// Dispatches on schedule type; any other type leaves the times unchanged. CanStop passes
        /// End as true; CanStartNow and SetNextStartTime pass false.
        /// </summary>
        public void SetRunningTime(bool End)
        {
            switch (mBackupSet.ScheduleSettings.ScheduleType)
            {
                case BackupScheduleSettings.Schedule_Daily:
                    SetDailyRunningTime(End);
                    break;
                case BackupScheduleSettings.Schedule_Weekly:
                    SetWeeklyRunningTime(End);
                    break;
                case BackupScheduleSettings.Schedule_Monthly:
                    SetMonthlyRunningTime(End);
                    break;
                case BackupScheduleSettings.Schedule_Continously:
                    SetContinousRunningTime(End);
                    break;
            }
        }

        /// <summary>
        /// Daily window. With End false, the start is today at StartTime:59 local time, moved to
        /// tomorrow if that has already passed; with End true it only traces. The stop time wraps
        /// past midnight: start hour 22 and end hour 2 give 24 - 22 + 2 = 4 hours, so the window
        /// runs from 22:59 to 02:59.
        /// </summary>
        private void SetDailyRunningTime(bool End)
        {
            int Hour = mBackupSet.ScheduleSettings.StartTime;
            int EndHour = mBackupSet.ScheduleSettings.EndTime;
            
            if (End)
            {
                GTrace.TraceI("[Backup][end]Daily Runtime:"
                    + SetName + ","
                            + NextBackupStartTime.ToLocalTime().ToString() + ","
                            + mNextStopTime.ToLocalTime().ToString());
            }
            else
            {
                DateTime now = DateTime.Now.ToLocalTime();
                DateTime st = new DateTime(now.Year, now.Month, now.Day, Hour, 59, 0, DateTimeKind.Local);
                if (st < now) st = st.AddDays(1);
                NextBackupStartTime = st;
                if (EndHour > Hour) mNextStopTime = st.AddHours(EndHour - Hour);
                else mNextStopTime = st.AddHours(24 - Hour + EndHour);

                if (End)
                {
                    GTrace.TraceI("[Backup][end]Daily Runtime:"
                        + SetName + ","
                    + NextBackupStartTime.ToLocalTime().ToString() + ","
                    + mNextStopTime.ToLocalTime().ToString());
                }
                else
                {
                    GTrace.TraceI("[Backup]Daily Runtime:"
                        + SetName + ","
                        + NextBackupStartTime.ToLocalTime().ToString() + ","
                        + mNextStopTime.ToLocalTime().ToString());
                }
            }
        }

        /// <summary>
        /// Weekly window. It moves today forward to the configured weekday, using DayOfWeek
        /// numbering where Sunday is 0. Example: on a Wednesday (3) with WeekDay 1, since 3 &gt; 1
        /// it adds 7 - (3 - 1) = 5 days to reach Monday. On the Monday itself it adds 0, plus
        /// another 7 days if hh:59 has already passed.
        /// </summary>
        private void SetWeeklyRunningTime(bool End)
        {
            int Hour = mBackupSet.ScheduleSettings.StartTime;
            int EndHour = mBackupSet.ScheduleSettings.EndTime;
            int WeekDay = mBackupSet.ScheduleSettings.WeekDay;

            if (End)
            {
                GTrace.TraceI("[Backup][End]Weekly Runtime:"
                    + SetName + ","
                    + NextBackupStartTime.ToLocalTime().ToString() + ","
                    + mNextStopTime.ToLocalTime().ToString());
            }
            else
            {
                DateTime now = DateTime.Now.ToLocalTime();
                int day = now.Day;
                if ((int)(now.DayOfWeek) > WeekDay) day += (7 - ((int)(now.DayOfWeek) - WeekDay));
                else day += (WeekDay - (int)(now.DayOfWeek));
                // The offset is applied through AddDays rather than the day field, so crossing a
                // month end stays valid.
                DateTime st = new DateTime(now.Year, now.Month, now.Day, Hour, 59, 0, DateTimeKind.Local).AddDays(day - now.Day);
                if (st < now) st = st.AddDays(7);
                NextBackupStartTime = st;
                if (EndHour > Hour) mNextStopTime = st.AddHours(EndHour - Hour);
                else mNextStopTime = st.AddHours(24 - Hour + EndHour);

                GTrace.TraceI("[Backup]Weekly Runtime:"
                    + SetName + ","
                    + NextBackupStartTime.ToLocalTime().ToString() + ","
                    + mNextStopTime.ToLocalTime().ToString());
            }
        }

        /// <summary>
        /// Monthly window. MonthDay is zero-based in settings, hence the +1, and it is clipped to
        /// the length of the month. Example: a setting of 30 gives day 31, which becomes 30 in a
        /// 30-day month. If that moment has passed, AddMonths moves it one month on, clipping the
        /// day again if the next month is shorter.
        /// </summary>
        private void SetMonthlyRunningTime(bool End)
        {
            int Hour = mBackupSet.ScheduleSettings.StartTime;
            int EndHour = mBackupSet.ScheduleSettings.EndTime;
            int MonthDay = mBackupSet.ScheduleSettings.MonthDay + 1;

            if (End)
            {
                GTrace.TraceI("[Backup][end]Monthly Runtime:"
                    + SetName + ","
                    + NextBackupStartTime.ToLocalTime().ToString() + ","
                    + mNextStopTime.ToLocalTime().ToString());
            }
            else
            {
                DateTime now = DateTime.Now.ToLocalTime();
                int day = Math.Min(MonthDay, DateTime.DaysInMonth(now.Year, now.Month));
                DateTime st = new DateTime(now.Year, now.Month, day, Hour, 59, 0, DateTimeKind.Local);
                if (st < now) st = st.AddMonths(1);
                NextBackupStartTime = st;
                if (EndHour > Hour) mNextStopTime = st.AddHours(EndHour - Hour);
                else mNextStopTime = st.AddHours(24 - Hour + EndHour);

                GTrace.TraceI("[Backup]Monthly Runtime:"
                    + SetName + ","
                    + NextBackupStartTime.ToLocalTime().ToString() + ","
                    + mNextStopTime.ToLocalTime().ToString());
            }
        }

        /// <summary>
        /// Continuous schedule. The next start is the last completion plus the interval, in minutes
        /// or otherwise hours, with a stop two minutes later. Example: with an interval of 30
        /// minutes and a last completion at 10:00, CanStartNow turns true after 10:30. Both values
        /// of End compute the same times.
        /// </summary>
        private void SetContinousRunningTime(bool End)
        {
            int Interval = mBackupSet.ScheduleSettings.BackupInterval;
            int IntervalType = mBackupSet.ScheduleSettings.IntervalType;

            if (End)
            {
                if (IntervalType == BackupScheduleSettings.IntervalType_Minutes)
                {
                    NextBackupStartTime = mLastCompleteTime.AddMinutes(Interval);
                    mNextStopTime = NextBackupStartTime.AddMinutes(2);
                }
                else
                {
                    NextBackupStartTime = mLastCompleteTime.AddHours(Interval);
                    mNextStopTime = NextBackupStartTime.AddMinutes(2);
                }
            }
            else
            {
                if (IntervalType == BackupScheduleSettings.IntervalType_Minutes)
                {
                    NextBackupStartTime = mLastCompleteTime.AddMinutes(Interval);
                    mNextStopTime = NextBackupStartTime.AddMinutes(2);
                }
                else
                {
                    NextBackupStartTime = mLastCompleteTime.AddHours(Interval);
                    mNextStopTime = NextBackupStartTime.AddMinutes(2);
                }
            }

            GTrace.TraceI("[Backup]continoues Runtime:"
                    + SetName + ","
                    + NextBackupStartTime.ToLocalTime().ToString() + ","
                    + mNextStopTime.ToLocalTime().ToString());
        }

        /// <summary>
        /// Seeding setup. It resets status, store and run counters, scans every target folder into
        /// backupfile and backupcreatedir subtasks, commits the remainder and moves to
        /// ProcessingInitialSeeding. A failed scan leaves the status at CreatingSeedingList, so the
        /// next run scans again. An exception is turned into a Result carrying its message.
        /// </summary>
        private Result CreateInitilSeedingTask()
        {
            try
            {
                GTrace.TraceI("[backup]initial seeding:" + SetName);

                ResetTaskHandlingStasticsForSeeding();
                GTrace.TraceI("[backup]Satrt scan folder:" + SetName);
                mTotalFilesScaned = 0;
                Result r1 = ScanFolderTargetForInitialSeeding();
                if (r1 != null && r1.Success)
                {
                    // AddSubTask commits only every 100 entries, so the last partial batch has to
                    // be flushed before the status allows seeding to run.
                    CommitPendingTasks();
                    UpdateTargetStatus(GladBackupStatus.ProcessingInitialSeeding);
                }
                else
                {
                    if (r1 == null) AddProcessAudit(SeedDataAuditType.PROCESS_ERROR, "Seeding failed");
                    else AddProcessAudit(SeedDataAuditType.PROCESS_ERROR, "Seeding failed:" + r1.Reason);
                }
                return r1;
            }
            catch (Exception ex)
            {
                Result r = new Result();
                r.Reason = ex.Message;
                GTrace.TraceI("[backup]initial seeding:excp:" + SetName + "," + ex.ToString().Replace("\n", "\n[cshell]"));
                return r;
            }
        }

        /// <summary>
        /// Makes up to three passes over the seeded tasks. Only when the store is empty does it
        /// record the full-backup time, mark SeedingFinished and cut a snapshot named either for a
        /// full backup or for initial seeding. The snapshot result does not change the returned
        /// result.
        /// </summary>
        private Result ProcessSeedingTask()
        {
            CurrentTaskRun.CurrentStatus = "Process seeding task";
            Result r1 = new Result();
            AddProcessAudit(SeedDataAuditType.PROCESS, "Process seeding task" + SetName);

            for (int i = 0; i < 3; ++i)
            {
                r1.Success = ProcessSubTasks();
                if (r1.Success)
                {
                    break;
                }
            }

            if (r1.Success)
            {
                LastFullBackupTime = DateTime.Now;
                UpdateTargetStatus(GladBackupStatus.SeedingFinished);
                if (mCurrentTaskRun.FullBackup) CreateSnapshot("Snapshot - Full");
                else CreateSnapshot("Snapshot - Initial Seeding");
            }
            return r1;
        }

        /// <summary>
        /// The status is saved as CreatingSeedingList before the store is cleared, so an
        /// interrupted reset still leads to a rescan on the next run.
        /// </summary>
        private void ResetTaskHandlingStasticsForSeeding()
        {
            CurrentTaskRun.CurrentStatus = "Create initial seeding tasks";
            if (mCurrentTaskRun.FullBackup) CurrentTaskRun.CurrentStatus = "Create full snapshot backup tasks";
            UpdateTargetStatus(GladBackupStatus.CreatingSeedingList);
            mSubTaskMgr.ResetSubtasks();
            CurrentTaskRun.Reset();
        }

        /// <summary>
        /// Targets with no resolved root are audited and skipped, and the first scan error stops
        /// the remaining targets. Each target's relative paths begin with its root folder's name.
        /// Example: root C:\Data\Docs with file a.txt gives the relative path Docs/a.txt and the
        /// local path C:\Data\Docs\a.txt.
        /// </summary>
        private Result ScanFolderTargetForInitialSeeding()
        {
            Result r1 = new Result();
            r1.Success = true;
            foreach (TargetFolder s in TargetFolders)
            {
                if (string.IsNullOrEmpty(s.TargetFolderRoot))
                {
                    AddProcessAudit(SeedDataAuditType.SCAN_ERROR, "Target folder not exists:" + s.OriginalTargetFolderRoot);
                }
                else
                {
                    GTrace.TraceI("[backup][scan]" + SetName + "," + s.TargetFolderRoot);
                    r1 = RecurScanFolderForInitialSeeding(s.TargetFolderRoot, Path.GetFileName(s.TargetFolderRoot), s);
                    if (r1 == null || !r1.Success) return r1;
                }
            }
            return r1;
        }

        /// <summary>
        /// Depth-first scan that queues one subtask per folder and per file. Folders that vanished
        /// or deny access count as success, so one bad folder does not fail the whole seeding; any
        /// other listing failure returns the DirResult itself. Each folder is queued before its
        /// contents, so in mSubTasks a folder's create task comes before its children.
        /// </summary>
        private Result RecurScanFolderForInitialSeeding(string LocalFolder, string RelFolder, TargetFolder tf)
        {
            DirResult d = ClientOSEnv.LocalListDir(LocalFolder, null);
            Result r1 = new Result();
            if (d == null)
            {
                GTrace.TraceI("[backup][seeding]List dir null result:" + LocalFolder);
                return d;
            }
            if (!d.Success)
            {
                if (d.Reason == FAILED_REASON.NOT_FOUND.ToString())
                {
                    GTrace.TraceI("[backup][seeding]List dir, not found:" + LocalFolder + "," + d.Reason);
                    r1.Success = true;
                    return r1;
                }
                else if (d.Reason == FAILED_REASON.LOCAL_ACCESS_DENIED.ToString())
                {
                    GTrace.TraceI("[backup][seeding]List dir, access denied:" + LocalFolder + "," + d.Reason);
                    AddProcessAudit(SeedDataAuditType.SCAN_ERROR, "folder excluded, access denied:" + LocalFolder);
                    r1.Success = true;
                    return r1;
                }
                else
                {
                    GTrace.TraceI("[backup][seeding]List dir bad result:" + LocalFolder + "," + d.Reason);
                    return d;
                }
            }

            if (d.Contents == null || d.Contents.Count == 0)
            {
                GTrace.TraceI("[backup][seeding]List dir empty:" + LocalFolder);
                r1.Success = true;
                return r1;
            }

            foreach (FileNode fn in d.Contents)
            {
                string subLocalPath = LocalFolder + "\\" + fn.Key;
                string subRelPath;
                if (string.IsNullOrEmpty(RelFolder)) subRelPath = fn.Key;
                else subRelPath = RelFolder + "/" + fn.Key;

                // The target folder's own exclusions are applied before the temp-file filter.
                if (tf.IsExcluded(subLocalPath, fn))
                {
                    continue;
                }

                if (fn.IsFolder)
                {
                    if (IsTempFile(subRelPath, true)) continue;
                    // TaskPara1 holds the cloud-relative path and TaskPara2 the local path.
                    AddSubTask("backupcreatedir", subRelPath, subLocalPath, "");
                    r1 = RecurScanFolderForInitialSeeding(subLocalPath, subRelPath, tf);
                    if (r1 == null || !r1.Success) return r1;
                }
                else
                {
                    if (IsTempFile(subRelPath, false)) continue;
                    // Only files that pass every filter are counted.
                    mTotalFilesScaned++;
                    AddSubTask("backupfile", subRelPath, subLocalPath, "");
                }
            }

            r1.Success = true;
            return r1;
        }

        /// <summary>
        /// Creates a cloud folder, treating EXISTED as success. On NOT_FOUND it creates the parent
        /// first and then retries, but it stops when the parent path has no slash. Example: if
        /// Docs/A/B fails, Docs/A is tried; if that fails too, its parent Docs has no slash, so the
        /// failure is returned.
        /// </summary>
        private Result RecursiveCreateFolder(string path)
        {
            Result r = mBackupClient.CreateFolder(path);
            if (r == null) return r;
            if (r.Success) return r;
            else if (r.Reason == FAILED_REASON.EXISTED.ToString())
            {
                r.Success = true;
                return r;
            }
            else if (r.Reason == FAILED_REASON.NOT_FOUND.ToString())
            {
                //Parent folder not exist, retry from by dump down
                int p = path.LastIndexOf('/');
                if (p == -1) return r;
                string parent = path.Substring(0, p);
                if (!parent.Contains("/")) return r;
                r = RecursiveCreateFolder(parent);
                if (r != null && r.Success) r = mBackupClient.CreateFolder(path);
            }
            return r;
        }

        /// <summary>
        /// A null result fails the task with the note "generic failure"; otherwise the cloud's
        /// reason becomes the note, replacing any earlier one.
        /// </summary>
        private bool HandleMkDir(GladBackupSubRunningTask gt)
        {
            AddProcessAudit(SeedDataAuditType.PROCESS,
                "Create Folder: " + gt.TaskPara1);
            Result r = RecursiveCreateFolder(gt.TaskPara1);
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "Create Folder, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;
            }
            else if (r.Success) return true;
            else
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "Create Folder, Failed: " + gt.TaskPara1 + ", " + r.Reason);
                gt.Note = r.Reason;
                return false;
            }
        }

        /// <summary>
        /// Same outcome rules as HandleMkDir, applied to deleting a cloud file.
        /// </summary>
        private bool HandleDeleteFile(GladBackupSubRunningTask gt)
        {
            AddProcessAudit(SeedDataAuditType.PROCESS,
                "Delete file: " + gt.TaskPara1);
            Result r = mBackupClient.DeleteFile(gt.TaskPara1);
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                "delete file, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;
            }
            else if (r.Success) return true;
            else
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "delete file, Failed: " + gt.TaskPara1 + ", " + r.Reason);
                gt.Note = r.Reason;
                return false;
            }
        }

        /// <summary>
        /// Same outcome rules as HandleMkDir, applied to deleting a cloud folder.
        /// </summary>
        private bool HandleDeleteFolder(GladBackupSubRunningTask gt)
        {
            AddProcessAudit(SeedDataAuditType.PROCESS,
                "Delete folder: " + gt.TaskPara1);
            Result r = mBackupClient.DeleteFolder(gt.TaskPara1);
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                "delete folder, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;
            }
            else if (r.Success) return true;
            else
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "delete folder, Failed: " + gt.TaskPara1 + ", " + r.Reason);
                gt.Note = r.Reason;
                return false;
            }
        }

        /// <summary>
        /// Generic delete queued from events, where the local item is already gone, so the cloud is
        /// asked whether the path is a file or a folder. A missing item counts as done, and a
        /// failed lookup fails the task.
        /// </summary>
        private bool HandleDelete(GladBackupSubRunningTask gt)
        {
            /*
             * We need first check if the item exists on the cloud as file or folder
             */
            BasicFileInfo info = mBackupClient.GetFileInfo(gt.TaskPara1);
            if (info == null)
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "delete, Failed to get cloud info: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;
            }
            if (!info.FileExist)
            {
                AddProcessAudit(SeedDataAuditType.PROCESS,
                    "Delete unknown type, not exists: " + gt.TaskPara1);
                return true;
            }
            if (info.IsFolder) return HandleDeleteFolder(gt);
            return HandleDeleteFile(gt);
        }

        /// <summary>
        /// Renames on the cloud by the old path in TaskPara2, using the name CloudPath.GetRelName
        /// takes from the new path in TaskPara1. This matches the parameter order that
        /// AddRenameFileTask queues.
        /// </summary>
        private bool HandleRenameFile(GladBackupSubRunningTask gt)
        {
            AddProcessAudit(SeedDataAuditType.PROCESS,
                "rename file: " + gt.TaskPara1 + "," + gt.TaskPara2);

            Result r = mBackupClient.Rename(gt.TaskPara2, CloudPath.GetRelName(gt.TaskPara1));
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "rename file, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;
            }
            else if (r.Success) return true;
            else
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "rename file, Failed: " + gt.TaskPara1 + ", " + r.Reason);
                gt.Note = r.Reason;
                return false;
            }
        }

        /// <summary>
        /// Same call as HandleRenameFile, matching the parameter order queued by
        /// AddRenameFolderTask.
        /// </summary>
        private bool HandleRenameFolder(GladBackupSubRunningTask gt)
        {
            AddProcessAudit(SeedDataAuditType.PROCESS,
               "rename folder: " + gt.TaskPara1 + "," + gt.TaskPara2);

            Result r = mBackupClient.Rename(gt.TaskPara2, CloudPath.GetRelName(gt.TaskPara1));
            if (r == null)
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "rename folder, Failed: " + gt.TaskPara1);
                gt.Note = "generic failure";
                return false;
            }
            else if (r.Success) return true;
            else
            {
                AddProcessAudit(SeedDataAuditType.PROCESS_ERROR,
                    "rename folder, Failed: " + gt.TaskPara1 + ", " + r.Reason);
                gt.Note = r.Reason;
                return false;
            }
        }

        private bool HandleMove(GladBackupSubRunningTask gt)
        {
            return true;
        }

        private bool HandleGhostRename(GladBackupSubRunningTask gt)
        {
            return true;
        }

        private bool HandleGhostCreate(GladBackupSubRunningTask gt)
        {
            return true;
        }

        private bool HandleGhostChange(GladBackupSubRunningTask gt)
        {
            return true;
        }

		/// <summary>
		/// A full permission backup covers twenty years back from the end time in TaskPara2.
		/// DateTime.Parse throws FormatException on text it cannot read, and nothing here catches
		/// it.
		/// </summary>
		private bool HandleFullBackupPerms(GladBackupSubRunningTask gt)
		{
			DateTime endTime = DateTime.Parse(gt.TaskPara2);
            DateTime startTime = endTime.AddYears(-20);
			return BackupPerms(gt, gt.TaskPara1, startTime, endTime);
		}

		/// <summary>
		/// The incremental range runs from TaskPara2 to TaskPara3, both parsed the same way.
		/// </summary>
		private bool HandleIncrementalBackupPerms(GladBackupSubRunningTask gt)
		{
			DateTime startTime = DateTime.Parse(gt.TaskPara2);
			DateTime endTime = DateTime.Parse(gt.TaskPara3);
			return BackupPerms(gt, gt.TaskPara1, startTime, endTime);
		}

        private bool BackupPerms(GladBackupSubRunningTask gt, string Root, DateTime Start, DateTime End)
        {
            return true;
        }
		
        /// <summary>
        /// One pass over the subtask store. It syncs counts into the run, processes the tasks,
        /// waits for every async upload, flushes buffered finished statuses and syncs the counts
        /// again. It returns true only when the store's subtask count is zero afterwards, which is
        /// what the three-pass loops check.
        /// </summary>
        public bool ProcessSubTasks()
        {
            long assignedEnd = 0;
            long assigned = 0;
            CurrentTaskRun.FailedCount = 0;
            long count = mSubTaskMgr.GetSubTaskCount();
            mSubTaskMgr.GetNonPeningTaskStat(ref assignedEnd, ref assignedEnd, ref assigned);
            CurrentTaskRun.SyncWithDB(count, assigned);
            bool f = InternalProcessSubTasks();
            // Uploads still running would call AddFinishedTask after the flush below, so the wait
            // has to come first.
            if (mAsyncHandler != null) mAsyncHandler.WaitAllDone();

            lock (mSubtaskLock)
            {
                // Fewer than ten leftovers never trigger AddFinishedTask's own flush, so they are
                // written here.
                if (mFinishSubTasks != null && mFinishSubTasks.Count > 0) mSubTaskMgr.UpdateSubtaskStatus(mFinishSubTasks);
                mFinishSubTasks = new List<GladSubtask>();
            }

            count = mSubTaskMgr.GetSubTaskCount();
            mSubTaskMgr.GetNonPeningTaskStat(ref assignedEnd, ref assignedEnd, ref assigned);
            CurrentTaskRun.SyncWithDB(count, assigned);
            if (count != 0) return false;
            return true;
        }

        /// <summary>
        /// Read-only views of the store, listing subtasks or counting them by status.
        /// </summary>
        public List<SubTask> GetDisplaySubTasks(string Status, long MaxCount)
        {
            return mSubTaskMgr.GetDisplaySubTasks(Status, MaxCount);
        }

        public long GetSubTaskCountByStatus(string Status)
        {
            return mSubTaskMgr.GetSubTaskCountByStatus(Status);
        }

        public bool DeleteSubTask(long Index)
        {
            return mSubTaskMgr.DeleteSubTask(Index);
        }

        /// <summary>
        /// Each saved past run is parsed separately, and one that throws is left out rather than
        /// failing the whole list. No saved settings gives an empty list.
        /// </summary>
        public List<BackupTaskRun> GetPastBackupRuns()
        {
            List<NamedValue> ss = CSSettings.GetUserSettings("backup_task_run-" + mBackupSet.SetId.ToString());
            List<BackupTaskRun> l = new List<BackupTaskRun>();
            if (ss == null) return l;
            foreach (NamedValue nv in ss)
            {
                try
                {
                    BackupTaskRun t = BackupTaskRun.FromString(mBackupSet, nv.Value);
                    l.Add(t);
                }
                catch (Exception)
                {
                }
            }
            return l;
        }

        /// <summary>
        /// Works through the pending subtasks in id windows. Start, End and Pending describe the
        /// pending range; AssignedEnd and Assigned describe tasks already taken. When nothing is
        /// pending but tasks were taken, RestartTask is called and the stats are reread, with the
        /// taken tasks counted as failures; if still nothing is pending, the pass fails. Tasks
        /// below AssignedEnd run as one batch, and the rest run in windows sized by PickCount.
        /// </summary>
        protected bool InternalProcessSubTasks()
        {
            long Start = 0, End = 0, Pending = 0, Running = 0, AssignedEnd = 0, Assigned = 0;
            mSubTaskMgr.GetTaskStat(SubtaskStatus.Pending.ToString(), ref Start, ref End, ref Pending);
            mSubTaskMgr.GetNonPeningTaskStat(ref AssignedEnd, ref AssignedEnd, ref Assigned);
            mSubTaskMgr.RestartTask();
            CurrentTaskRun.FailedCount = 0;
            CurrentTaskRun.SkipCount = 0;

            GTrace.TraceI("[Backup]taskstate"
                + Start + "," + End + "," + Pending + "," + Running + "," + AssignedEnd + "," + Assigned);

            long current = Start;
            if (Pending == 0)
            {
                // Nothing pending and nothing assigned means the store holds no work, so the pass
                // succeeds.
                if (Assigned == 0) return true;
                mSubTaskMgr.RestartTask();
                mSubTaskMgr.GetTaskStat(SubtaskStatus.Pending.ToString(), ref Start, ref End, ref Pending);
                mSubTaskMgr.GetNonPeningTaskStat(ref AssignedEnd, ref AssignedEnd, ref Assigned);
                CurrentTaskRun.SyncWithDB(Pending + Assigned, Assigned);
                CurrentTaskRun.SkipCount = 0;
                CurrentTaskRun.FailedCount = Assigned;

                GTrace.TraceI("[Backup]taskstate, after restart:" + Start + "," + End + ","
                    + Pending + "," + Running + "," + AssignedEnd + "," + Assigned);
                if (Pending == 0) return false;
            }


            List<GladSubtask> subtasks = null;
            if (current < AssignedEnd)
            {
                subtasks = mSubTaskMgr.GetSubTasks(SubtaskStatus.Pending.ToString(), current, AssignedEnd);
                if (subtasks == null)
                {
                    AddProcessAudit(SeedDataAuditType.PROCESS_ERROR, "failed to enumerate subtasks:"
                        + current + "," + AssignedEnd);
                    return false;
                }
                ProcessSubtasks(subtasks);
                // More than mMaxFailedTask failures end the pass early with false.
                if (mCurrentTaskRun.FailedCount > mMaxFailedTask) return false;
                current = AssignedEnd;
            }

            // Adaptive window size: it doubles after an empty window and halves when a window is
            // less than half full, never dropping below 10. Example: window 0 to 10 is empty, so
            // PickCount becomes 20; window 10 to 30 returns 5 tasks, and since 5 < 10 it becomes
            // 10 again.
            int PickCount = 10;
            // End + 1 keeps the window that starts exactly at End inside the loop.
            while (current < End + 1)
            {
                // Pause is checked once per window; the pass reports false so callers try again
                // later.
                if (IsTaskPaused())
                {
                    AddProcessAudit(SeedDataAuditType.PROCESS_ERROR, "backup task paused:" + current);
                    return false;
                }

                long next = current + PickCount;
                GTrace.TraceI("[Backup]query:" + current + " - " + next);
                subtasks = mSubTaskMgr.GetSubTasks(SubtaskStatus.Pending.ToString(), current, next);
                if (subtasks == null)
                {
                    AddProcessAudit(SeedDataAuditType.PROCESS_ERROR, "failed to enumerate subtasks:"
                        + current + "," + next);
                    return false;
                }
                if (subtasks.Count == 0)
                {
                    PickCount = PickCount * 2;
                }
                else
                {
                    if (subtasks.Count < PickCount / 2) PickCount = PickCount / 2;
                    if (PickCount < 10) PickCount = 10;
                    ProcessSubtasks(subtasks);
                    // Re-saving with the unchanged status persists the processor and the run after
                    // each batch, so progress is kept.
                    UpdateTargetStatus(BackupStatus);
                    if (mCurrentTaskRun.FailedCount > mMaxFailedTask)
                    {
                        return false;
                    }
                }
                current = next;
            }
            // Any failure during the pass makes it return false, even though every window was
            // read.
            if (mCurrentTaskRun.FailedCount != 0) return false;
            return true;
        }

        public void AddRunningTask(GladBackupSubRunningTask st)
        {
            mBackupSet.AddRunningTask(st);
        }

        public void RemoveRunningTask(GladBackupSubRunningTask st)
        {
            mBackupSet.RemoveRunningTask(st);
        }

        /// <summary>
        /// Marks the whole batch Running in the store before doing any work, then handles each
        /// task. Upload and restore-file tasks are queued to the async handler and finish through
        /// HandleSingleTask; all other tasks run inline by name. Unknown names are marked Skipped
        /// and audited. A pause stops the loop, leaving the rest of the batch marked Running.
        /// </summary>
        private void ProcessSubtasks(List<GladSubtask> subtasks)
        {
            GTrace.TraceI("[backup]Process:" + subtasks.Count);
            if (subtasks.Count > 0)
            {
                foreach (GladSubtask s in subtasks)
                {
                    s.Status = SubtaskStatus.Running.ToString();
                }
                mSubTaskMgr.UpdateSubtaskStatus(subtasks);
            }

            GTrace.TraceI("[backup]Process, after mark running:" + subtasks.Count);

            foreach (GladSubtask s in subtasks)
            {
                GladBackupSubRunningTask gt = new GladBackupSubRunningTask(s);
                if (IsTaskPaused())
                {
                    break;
                }
                gt.TaskId = SetId.ToString();

                GTrace.TraceI("[backup]Proces:" + SetName + ", "
                    + gt.TaskName + ", " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", " + gt.TaskPara3);
                // These task names are queued and passed over here; HandleSingleTask later lists
                // each one as running and reports it finished.
                if (gt.TaskName == "backupfile" || gt.TaskName == "backupupdatedfile"
                    || gt.TaskName == "restorefile" || gt.TaskName == "backupcreatefile")
                {
                    if (mAsyncHandler == null) mAsyncHandler = new AsyncTaskHandler(this);
                    mAsyncHandler.ScheduleTask(gt);
                    continue;
                }

                // An inline task appears in the set's running list for as long as its handler
                // runs.
                AddRunningTask(gt);

                if (gt.TaskName == "createdir" || gt.TaskName == "backupcreatedir")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleMkDir(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "fullpermsbackup")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
					if (!HandleFullBackupPerms(gt))
					{
						gt.Status = SubtaskStatus.Failed.ToString();
					}
					else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
				else if (gt.TaskName == "diffpermsbackup")
				{
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
					if (!HandleIncrementalBackupPerms(gt))
					{
						gt.Status = SubtaskStatus.Failed.ToString();
					}
					else gt.Status = SubtaskStatus.Succeeded.ToString();
				}
                else if (gt.TaskName == "deletefile")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleDeleteFile(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else
                    {
                        // Only successful file deletes are counted on the run.
                        mCurrentTaskRun.OnSingleFileDeleted();
                        gt.Status = SubtaskStatus.Succeeded.ToString();

                    }
                }
                else if (gt.TaskName == "deletefolder")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleDeleteFolder(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "delete")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleDelete(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "renamefile")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleRenameFile(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "renamefolder")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleRenameFolder(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "ghostrename")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleGhostRename(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "ghostcreate")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleGhostCreate(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "ghostchange")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleGhostChange(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "move")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!HandleMove(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "backupfile")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!BackupFile(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else
                    {
                        mCurrentTaskRun.OnSingleFileUploaded(gt.ProgressSize);
                        gt.Status = SubtaskStatus.Succeeded.ToString();
                    }
                }
                else if (gt.TaskName == "backupupdatedfile")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!BackupFile(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else
                    {
                        CurrentTaskRun.OnSingleFileUploaded(gt.ProgressSize);
                        gt.Status = SubtaskStatus.Succeeded.ToString();
                    }
                }
                else if (gt.TaskName == "restoreperm")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!RestorePerm(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else if (gt.TaskName == "restorefile")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!RestoreFile(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else
                    {
                        CurrentTaskRun.OnSingleFileUploaded(gt.ProgressSize);
                        gt.Status = SubtaskStatus.Succeeded.ToString();
                    }
                }
                else if (gt.TaskName == "restorefolder")
                {
                    gt.TotalSize = 0;
                    gt.ProgressSize = 0;
                    if (!RestoreFolder(gt))
                    {
                        gt.Status = SubtaskStatus.Failed.ToString();
                    }
                    else gt.Status = SubtaskStatus.Succeeded.ToString();
                }
                else
                {
                    // Marked Skipped rather than Failed, so an unknown command does not count
                    // toward the failure limit.
                    gt.Status = SubtaskStatus.Skipped.ToString();
                    AddProcessAudit(SeedDataAuditType.PROCESS_ERROR, "bad command:" +
                        gt.SubtaskId + ", " + gt.TaskName + ", " + gt.TaskPara1 + ", " + gt.TaskPara2 + ", " + gt.TaskPara3);
                }

                // Every inline path ends here, so each task leaves the running list and has its
                // status buffered.
                RemoveRunningTask(gt);
                AddFinishedTask(gt.SubTask);
            }
        }

        /// <summary>
        /// Counts failures and skips on the run, buffers the task, and writes statuses to the store
        /// once ten are buffered. The write stays under the lock, so callbacks cannot interleave
        /// store updates. The processed and change counters are bumped under lock(this);
        /// ChangesSinceLastSnapshot is what CreateBackupSnapshot later checks.
        /// </summary>
        public void AddFinishedTask(GladSubtask gt)
        {
            if (gt.Status == SubtaskStatus.Failed.ToString())
            {
                CurrentTaskRun.OnSingleTaskFailed();
            }
            else if (gt.Status == SubtaskStatus.Skipped.ToString())
            {
                CurrentTaskRun.OnSingleTaskSkipped();
            }
            List<GladSubtask> ss = null;

            lock (mSubtaskLock)
            {
                mFinishSubTasks.Add(gt);
                if (mFinishSubTasks.Count >= 10)
                {
                    ss = mFinishSubTasks;
                    mFinishSubTasks = new List<GladSubtask>();
                }
                if (ss != null)
                {
                    mSubTaskMgr.UpdateSubtaskStatus(ss);
                }
            }
            lock (this)
            {
                CurrentTaskRun.ProcessedCount++;
                ChangesSinceLastSnapshot++;
            }
        }

        /// <summary>
        /// Queues one subtask with the next id and counts it on the run. At 100 pending entries it
        /// commits them to the store and saves the current run.
        /// </summary>
        protected void AddSubTask(string TaskName, string TaskPara1, string TaskPara2, string TaskPara3)
        {
            GladSubtask subtask = new GladSubtask();
            subtask.TaskId = SetId.ToString();
            subtask.SubtaskId = mCurrentSubtaskid++;
            subtask.TaskName = TaskName;
            subtask.TaskPara1 = TaskPara1;
            subtask.TaskPara2 = TaskPara2;
            subtask.TaskPara3 = TaskPara3;
            lock (mPendingSubtaskLock)
            {
                mSubTasks.Add(subtask);
                CurrentTaskRun.OnAddNewTask();
            }
            if (mSubTasks.Count >= 100)
            {
                CommitPendingTasks();
                CurrentTaskRun.SaveAsCurrentRun();
            }
        }

        /// <summary>
        /// Moves every pending subtask into the store and empties the list, tracing each one. Until
        /// this runs, event tasks are invisible to ProcessSubTasks.
        /// </summary>
        private void CommitPendingTasks()
        {
            lock (mPendingSubtaskLock)
            {
                foreach (GladSubtask s in mSubTasks)
                {
                    GTrace.TraceI("[bss][commit][" + SetName + "]Add:" + 
                        s.TaskName + "," + s.TaskPara1 + "," + s.TaskPara2);
                }
                mSubTaskMgr.AddSubTasks(mSubTasks);
                mSubTasks.Clear();
                GTrace.TraceI("[bss][commit][" + SetName + "]*********************************************");
            }
        }

        /// <summary>
        /// Entry point for file-system events. Events are ignored during a restore, before seeding
        /// starts, and while the seeding list is being built. Relative paths switch to forward
        /// slashes for cloud use, while full paths stay native for disk access; for example,
        /// Docs\a.txt becomes Docs/a.txt. The pending list is traced after each event.
        /// </summary>
        public void OnChange(WatcherChangeTypes ChangeType, string ChangeTarget, string OldTarget, string FullChangeTarget, 
            string FullOldTarget)
        {
            if (BackupStatus == GladBackupStatus.ProcessingRestore 
                || BackupStatus == GladBackupStatus.INITIAL_STATUS
                || BackupStatus == GladBackupStatus.CreatingSeedingList)
            {
                GTrace.TraceI("[bss][event]ignore bad status:" + 
                    ChangeType + "," + ChangeTarget + "," + OldTarget + "," + BackupStatus);
                return;
            }

            ChangeTarget = ChangeTarget.Replace("\\", "/");
            if (! string.IsNullOrEmpty(OldTarget))
                OldTarget = OldTarget.Replace("\\", "/");
            GTrace.TraceI("[bss][origin]" + ChangeType + "," + ChangeTarget + "," + OldTarget);
            switch (ChangeType)
            {
                case WatcherChangeTypes.Created:
                    OnFileFolderCreated(ChangeTarget, FullChangeTarget);
                    break;
                case WatcherChangeTypes.Changed:
                    OnFileChanged(ChangeTarget, FullChangeTarget);
                    break;
                case WatcherChangeTypes.Deleted:
                    OnFileFolderDeleted(ChangeTarget, FullChangeTarget);
                    break;
                case WatcherChangeTypes.Renamed:
                    OnFileFolderRenamed(ChangeTarget, OldTarget, FullChangeTarget, FullOldTarget);
                    break;
                case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted: //Ignore
                    break;
                default:
                    break;
            }
            ShowCurrentTask();
        }

        /// <summary>
        /// Checks on disk what the new item is: a folder is queued together with its contents, and
        /// a file as backupcreatefile. If the item has already vanished, the FileNotFoundException
        /// turns it into a ghostcreate. Any other error is only traced, and the event is dropped.
        /// </summary>
        private void OnFileFolderCreated(string ChangeTarget, string FullChangeTarget)
        {
            try
            {
                FileAttributes attr = File.GetAttributes(FullChangeTarget);
                if (IsTempFile(ChangeTarget, attr.HasFlag(FileAttributes.Directory))) return;
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    HandleAddFolder(ChangeTarget, FullChangeTarget);
                }
                else
                {
                    AddSubTask("backupcreatefile", ChangeTarget, FullChangeTarget, "");
                }
            }
            catch (FileNotFoundException)
            {
                GTrace.TraceI("[bss][event]created item no longer exists:" + ChangeTarget + "," + FullChangeTarget);
                if (IsTempFile(ChangeTarget, false)) return;
                HandleGhostedCreation(ChangeTarget, FullChangeTarget);
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[bss][event]rename, excep:" + ChangeTarget + "," + GetStringFromException(ex));
            }
        }

        /// <summary>
        /// The item is already gone, so its type cannot be read, and the file rules of IsTempFile
        /// are applied.
        /// </summary>
        private void OnFileFolderDeleted(string ChangeTarget, string FullChangeTarget)
        {
            if (IsTempFile(ChangeTarget, false)) return;
            AddDeleteTask(ChangeTarget, FullChangeTarget);
        }

        /// <summary>
        /// A folder renamed from an excluded name is queued as a new folder, because the cloud has
        /// no copy under the old name; a file in the same case is uploaded under its new name.
        /// Otherwise rename tasks are queued. If the item has vanished, a ghost rename is queued
        /// instead.
        /// </summary>
        private void OnFileFolderRenamed(string ChangeTarget, string OldTarget, string FullChangeTarget,
            string FullOldTarget)
        {
            try 
            {
                GTrace.TraceI("[bss][event]rename:" + ChangeTarget + "," + OldTarget 
                    + "," + FullChangeTarget + "," + FullOldTarget);
                FileAttributes attr = File.GetAttributes(FullChangeTarget);
                if (IsTempFile(ChangeTarget, attr.HasFlag(FileAttributes.Directory))) return;
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    if (IsTempFile(OldTarget, true))
                        AddSubTask("backupcreatedir", ChangeTarget, FullChangeTarget, "");
                    else
                        AddRenameFolderTask(ChangeTarget, OldTarget, FullChangeTarget, FullOldTarget);
                }
                else
                {
                    if (!IsTempFile(OldTarget, false))
                        AddRenameFileTask(ChangeTarget, OldTarget, FullChangeTarget, FullOldTarget);
                    else
                        AddFileUpdateTask(ChangeTarget, FullChangeTarget);
                }
            }
            catch (FileNotFoundException)
            {
                GTrace.TraceI("[bss][event]rename, item no longer exists:" + ChangeTarget + "," + OldTarget);
                // put into ghosts
                if (!IsTempFile(ChangeTarget, false)) 
                    AddRenameGhostTask(ChangeTarget, OldTarget, FullChangeTarget, FullOldTarget);
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[bss][event]rename, excep:" + ChangeTarget + "," + OldTarget + GetStringFromException(ex));
            }
        }

        /// <summary>
        /// Only file content changes matter; folder changes are ignored. A file that has vanished
        /// becomes a ghost change.
        /// </summary>
        private void OnFileChanged(string ChangeTarget, string FullChangeTarget)
        {
            try
            {
                if (IsTempFile(ChangeTarget, false)) return;
                FileAttributes attr = File.GetAttributes(FullChangeTarget);
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    GTrace.TraceI("[bss][event]folder change ignored:" + FullChangeTarget);
                    return;
                }
                else
                {
                    AddFileUpdateTask(ChangeTarget, FullChangeTarget);
                    return;
                }
            }
            catch (FileNotFoundException)
            {
                GTrace.TraceI("[bss][event]changed item no longer exists:" + ChangeTarget + "," + FullChangeTarget);
                if (!IsTempFile(ChangeTarget, false)) HandleGhostedFileChange(ChangeTarget, FullChangeTarget);
                return;
            }
            catch (Exception ex)
            {
                GTrace.TraceI("[bss][event]changed, excep:" + ChangeTarget + "," + GetStringFromException(ex));
                return;
            }
        }

        /// <summary>
        /// Queues the folder and everything under it, because the event names only the folder.
        /// </summary>
        private void HandleAddFolder(string ChangeTarget, string FullChangeTarget)
        {
            AddSubTask("backupcreatedir", ChangeTarget, FullChangeTarget, "");
            RecurAddFolder(ChangeTarget, FullChangeTarget);
        }

        /// <summary>
        /// Same walk as RecurScanFolderForInitialSeeding, with the same handling of missing and
        /// denied folders. It skips the target folder's IsExcluded check and does not count scanned
        /// files.
        /// </summary>
        private Result RecurAddFolder(string CloudRoot, string LocalRoot)
        {
            DirResult d = ClientOSEnv.LocalListDir(LocalRoot, null);
            Result r1 = new Result();
            if (d == null)
            {
                GTrace.TraceI("[bss]List dir null result:" + LocalRoot);
                return d;
            }
            if (!d.Success)
            {
                if (d.Reason == FAILED_REASON.NOT_FOUND.ToString())
                {
                    GTrace.TraceI("[bss]List dir, not found:" + LocalRoot + "," + d.Reason);
                    r1.Success = true;
                    return r1;
                }
                else if (d.Reason == FAILED_REASON.LOCAL_ACCESS_DENIED.ToString())
                {
                    GTrace.TraceI("[bss]List dir, access denied:" + LocalRoot + "," + d.Reason);
                    AddProcessAudit(SeedDataAuditType.SCAN_ERROR, "folder excluded, access denied:" + LocalRoot);
                    r1.Success = true;
                    return r1;
                }
                else
                {
                    GTrace.TraceI("[bss]List dir bad result:" + LocalRoot + "," + d.Reason);
                    return d;
                }
            }

            if (d.Contents == null || d.Contents.Count == 0)
            {
                GTrace.TraceI("[bss]List dir empty:" + LocalRoot);
                r1.Success = true;
                return r1;
            }

            foreach (FileNode fn in d.Contents)
            {
                string subLocalPath = LocalRoot + "\\" + fn.Key;
                string subRelPath;
                if (string.IsNullOrEmpty(CloudRoot)) subRelPath = fn.Key;
                else subRelPath = CloudRoot + "/" + fn.Key;

                if (fn.IsFolder)
                {
                    if (IsTempFile(subRelPath, true)) continue;
                    AddSubTask("backupcreatedir", subRelPath, subLocalPath, "");
                    r1 = RecurAddFolder(subRelPath, subLocalPath);
                    if (r1 == null || !r1.Success) return r1;
                }
                else
                {
                    if (IsTempFile(subRelPath, false)) continue;
                    AddSubTask("backupfile", subRelPath, subLocalPath, "");
                }
            }

            r1.Success = true;
            return r1;
        }

        /// <summary>
        /// Merges a file rename with pending work, searching newest first; the search stops at a
        /// pending task that already uses the new path. A pending create for the old path is
        /// replaced by a create at the new path. A pending ghost change is replaced by a delete of
        /// the old path plus an upload of the new one. Otherwise a renamefile task is queued.
        /// Example: a pending backupcreatefile Docs/n.txt renamed to Docs/b.txt leaves one
        /// backupcreatefile Docs/b.txt, with the old path in TaskPara3.
        /// </summary>
        protected void AddRenameFileTask(string ChangeTarget, string OldTarget, string FullChangeTarget,
            string FullOldTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    int c = mSubTasks.Count;
                    for (int i = c - 1; i >= 0; --i)
                    {
                        GladSubtask t = mSubTasks[i];
                        if (t.TaskPara1 == ChangeTarget)
                        {
                            break;
                        }
                        else if (OldTarget == t.TaskPara1)
                        {
                            if (t.TaskName == "ghostcreate" || t.TaskName == "backupcreatefile")
                            {
                                GTrace.TraceI("[bss][merge]rename ghost create:" + ChangeTarget + "," + OldTarget);
                                mSubTasks.Remove(t);
                                // AddSubTask takes the same lock again, which is allowed for the
                                // thread that already holds it.
                                AddSubTask("backupcreatefile", ChangeTarget, FullChangeTarget, OldTarget);
                                return;
                            }
                            else if (t.TaskName == "ghostchange")
                            {
                                GTrace.TraceI("[bss][merge]rename ghost change:" + ChangeTarget + "," + OldTarget);
                                mSubTasks.Remove(t);
                                AddSubTask("delete", OldTarget, ChangeTarget, FullChangeTarget);
                                AddSubTask("backupfile", ChangeTarget, FullChangeTarget, OldTarget);
                                return;
                            }
                            break;
                        }
                    }
                }
            }
            AddSubTask("renamefile", ChangeTarget, OldTarget, FullChangeTarget);
        }

        /// <summary>
        /// Folder counterpart of AddRenameFileTask: a pending create for the old path becomes a
        /// backupcreatedir for the new path; otherwise a renamefolder task is queued.
        /// </summary>
        protected void AddRenameFolderTask(string ChangeTarget, string OldTarget, string FullChangeTarget,
            string FullOldTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    int c = mSubTasks.Count;
                    for (int i = c - 1; i >= 0; --i)
                    {
                        GladSubtask t = mSubTasks[i];
                        if (t.TaskPara1 == ChangeTarget)
                        {
                            break;
                        }
                        else if (OldTarget == t.TaskPara1)
                        {
                            if (t.TaskName == "ghostcreate" || t.TaskName == "backupcreatedir")
                            {
                                GTrace.TraceI("[bss][merge]ghost create for rename:" + ChangeTarget + "," + OldTarget);
                                mSubTasks.Remove(t);
                                AddSubTask("backupcreatedir", ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                            break;
                        }
                    }
                }
            }
            AddSubTask("renamefolder", ChangeTarget, OldTarget, FullChangeTarget);
        }

        /// <summary>
        /// Collapses earlier pending uploads and deletes of the same path into one new upload. If a
        /// backupcreatefile for the path is pending, it returns before mSubTasks is replaced; the
        /// list stays as it was and the pending create handles the upload.
        /// </summary>
        private void AddFileUpdateTask(string ChangeTarget, string FullChangeTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    List<GladSubtask> l = new List<GladSubtask>();
                    foreach (GladSubtask s in mSubTasks)
                    {
                        if (s.TaskPara1 != ChangeTarget)
                        {
                            l.Add(s);
                            continue;
                        }
                        else if (s.TaskName == "backupfile")
                        {
                            GTrace.TraceI("[bss][merge]Add file change, remove old update");
                            continue;
                        }
                        else if (s.TaskName == "delete")
                        {
                            GTrace.TraceI("[bss][merge]Add file change, remove old delete");
                            continue;
                        }
                        else if (s.TaskName == "backupcreatefile")
                        {
                            GTrace.TraceI("[bss][merge]Add file change, newly create file");
                            return;
                        }
                        else
                        {
                            l.Add(s);
                        }
                    }
                    mSubTasks = l;
                }
            }
            AddSubTask("backupfile", ChangeTarget, FullChangeTarget, "");
        }

        /// <summary>
        /// Folds a delete into pending work. The newest pending task is checked first: an upload or
        /// create at another path with the same GetRelName result is treated as a move, and it is
        /// re-queued after a new delete. A ghost rename or create of the same path is dropped, with
        /// no delete queued. Otherwise older uploads, deletes and ghost changes of the path are
        /// removed, and a delete is queued.
        /// </summary>
        private void AddDeleteTask(string ChangeTarget, string FullChangeTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    GladSubtask t = mSubTasks[mSubTasks.Count - 1];
                    if (t.TaskName == "backupfile")
                    {
                        // Example: a pending backupfile B/x.doc followed by a delete of A/x.doc,
                        // where both names reduce to x.doc, becomes delete A/x.doc followed by
                        // backupfile B/x.doc.
                        string lastdelfilename = CloudPath.GetRelName(ChangeTarget);
                        string lastupdatefilename = CloudPath.GetRelName(t.TaskPara1);
                        if (lastupdatefilename == lastdelfilename
                            && ChangeTarget != t.TaskPara1)
                        {
                            GTrace.TraceI("[bss][merge]Add delete, move:" + ChangeTarget + "," + t.TaskPara1);
                            mSubTasks.Remove(t);
                            AddSubTask("delete", ChangeTarget, FullChangeTarget, "");
                            AddSubTask(t.TaskName, t.TaskPara1, t.TaskPara2, t.TaskPara3);
                            return;
                        }
                    }

                    if (t.TaskName == "ghostrename" && ChangeTarget == t.TaskPara1)
                    {
                        mSubTasks.Remove(t);
                        GTrace.TraceI("[bss][merge]Add delete, ignore ghost rename:" + ChangeTarget + "," + t.TaskPara1);
                        return;
                    }

                    if (t.TaskName == "backupcreatefile" || t.TaskName == "ghostcreate")
                    {
                        string lastdelfilename = CloudPath.GetRelName(ChangeTarget);
                        string lastcreatefilename = CloudPath.GetRelName(t.TaskPara1);
                        if (ChangeTarget != t.TaskPara1)
                        {
                            if (lastcreatefilename == lastdelfilename)
                            {
                                mSubTasks.Remove(t);
                                GTrace.TraceI("[bss][merge]Add delete, move:" + ChangeTarget + "," + t.TaskPara1);
                                AddSubTask("delete", ChangeTarget, FullChangeTarget, "");
                                AddSubTask(t.TaskName, t.TaskPara1, t.TaskPara2, t.TaskPara3);
                                return;
                            }
                        }
                        else
                        {
                            // A file created and deleted before it was committed never needs to
                            // reach the cloud, so both events are dropped.
                            mSubTasks.Remove(t);
                            GTrace.TraceI("[bss][merge]Add delete, ignore all:" + ChangeTarget + "," + t.TaskPara1);
                            return;
                        }
                    }
                    List<GladSubtask> l = new List<GladSubtask>();
                    foreach (GladSubtask s in mSubTasks)
                    {
                        if (s.TaskPara1 != ChangeTarget)
                        {
                            l.Add(s);
                            continue;
                        }
                        else if (s.TaskName == "backupfile")
                        {
                            GTrace.TraceI("[bss][merge]Add delete, ignore old backup file:" + ChangeTarget + "," + t.TaskPara1);
                            continue;
                        }
                        else if (s.TaskName == "delete")
                        {
                            GTrace.TraceI("[bss][merge]Add delete, ignore old delete:" + ChangeTarget + "," + t.TaskPara1);
                            continue;
                        }
                        else if (s.TaskName == "ghostchange")
                        {
                            GTrace.TraceI("[bss][merge]Add delete, ignore old ghost change file:" + ChangeTarget + "," + t.TaskPara1);
                            continue;
                        }
                        else l.Add(s);
                    }
                    mSubTasks = l;  //Refresh list
                }
            }
            AddSubTask("delete", ChangeTarget, FullChangeTarget, "");
        }

        /// <summary>
        /// Handles a rename whose item is already gone. The newest pending task for the old path is
        /// re-keyed to the new path: ghost tasks keep their kind, a pending create becomes
        /// ghostcreate, and a pending upload becomes ghostchange. A task of another kind for the
        /// old path does not stop the search. If nothing matches, a ghostrename task is queued.
        /// </summary>
        protected void AddRenameGhostTask(string ChangeTarget, string OldTarget, string FullChangeTarget,
            string FullOldTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    int c = mSubTasks.Count;
                    for (int i = c - 1; i >= 0; --i)
                    {
                        GladSubtask t = mSubTasks[i];
                        if (t.TaskPara1 == OldTarget)
                        {
                            if (t.TaskName == "ghostcreate"
                                || t.TaskName == "ghostchange")
                            {
                                GTrace.TraceI("[bss][merge]Add renmae ghost, source task is ghost:" + ChangeTarget + "," + OldTarget
                                    + "," + t.TaskPara1);
                                mSubTasks.Remove(t);
                                AddSubTask(t.TaskName, ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                            else if (t.TaskName == "backupcreatefile")
                            {
                                GTrace.TraceI("[bss][merge]Add renmae ghost, source create file:" + ChangeTarget + "," + OldTarget
                                    + "," + t.TaskPara1);
                                mSubTasks.Remove(t);
                                AddSubTask("ghostcreate", ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                            else if (t.TaskName == "backupfile")
                            {
                                GTrace.TraceI("[bss][merge]Add renmae ghost, source update file:" + ChangeTarget + "," + OldTarget
                                    + "," + t.TaskPara1);
                                mSubTasks.Remove(t);
                                AddSubTask("ghostchange", ChangeTarget, OldTarget, FullChangeTarget);
                                return;
                            }
                        }
                    }
                }
            }
            AddSubTask("ghostrename", ChangeTarget, OldTarget, FullChangeTarget);
        }

        /// <summary>
        /// A created item that vanished before it could be read is queued as ghostcreate.
        /// </summary>
        protected void HandleGhostedCreation(string ChangeTarget, string FullChangeTarget)
        {
            AddSubTask("ghostcreate", ChangeTarget, FullChangeTarget, "");
        }

        /// <summary>
        /// Adds a ghostchange unless a ghost task for the same path is already pending, so repeated
        /// events leave a single entry.
        /// </summary>
        protected void HandleGhostedFileChange(string ChangeTarget, string FullChangeTarget)
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count > 0)
                {
                    int c = mSubTasks.Count;
                    for (int i = c - 1; i >= 0; --i)
                    {
                        GladSubtask t = mSubTasks[i];
                        if (t.TaskPara1 == ChangeTarget
                            && (t.TaskName == "ghostcreate" || t.TaskName == "ghostchange"))
                        {
                            GTrace.TraceI("[bss][merge]Add ghost chnage, ignore old change:" +
                                t.TaskName + "," + ChangeTarget + "," + t.TaskPara1);
                            return;
                        }
                    }
                }
            }
            AddSubTask("ghostchange", ChangeTarget, FullChangeTarget, "");
        }

        /// <summary>
        /// Traces the whole pending list, taken under its lock.
        /// </summary>
        private void ShowCurrentTask()
        {
            lock (mPendingSubtaskLock)
            {
                if (mSubTasks.Count == 0) GTrace.TraceI("[bss][current][" + SetName + "]empty");
                foreach (GladSubtask s in mSubTasks)
                {
                    GTrace.TraceI("[bss][current][" + SetName + "]task:" + s.TaskName + "," + s.TaskPara1 + "," + s.TaskPara2);
                }
            }
        }

        private string GetStringFromException(Exception e)
        {
            return e.ToString().Replace("\n", "\n[cshell][exc]");
        }

        /// <summary>
        /// Decides whether a path is skipped by event handling and scans. Path fragments are
        /// checked first; folders then go to IsTempFolder, and files to the name exclusions and
        /// then the extension rules. A file without an extension is skipped only when its name
        /// starts with "atmp". A .docx whose name starts with "~" and an .ipt under an OldVersions
        /// folder are also skipped.
        /// </summary>
        private bool IsTempFile(string File, bool IsFolder)
        {
            if (File.Contains("sav/Autosave")) return true;
            if (File.Contains("System Volume Information")) return true;
            if (File.Contains("/Recycled/")) return true;
            // Temporary Internet Files are skipped unless the path also contains /sharelinks/.
            if (File.Contains("Temporary Internet Files") && !File.Contains("/sharelinks/")) return true;
            if (IsFolder) return IsTempFolder(File);

            CloudPath cp = new CloudPath(File);
            if (IsExcludedFile(cp)) return true;
            if (string.IsNullOrEmpty(cp.Ext))
            {
                if (cp.RelName.StartsWith("atmp")) return true;
                return false;
            }

            if (string.Compare(cp.Ext, ".docx", true) == 0 && cp.RelName.StartsWith("~")) return true;
            if (string.Compare(cp.Ext, ".ipt", true) == 0 && File.Contains("/OldVersions/")) return true;
            if (IsExcludedExt(cp.Ext)) return true;
            return false;
        }

        /// <summary>
        /// The first five checks are case-sensitive, while the name list is case-insensitive
        /// through its comparer. Prefixes and suffixes are matched against the lower-cased name.
        /// </summary>
        private bool IsExcludedFile(CloudPath cp)
        {
            if (cp.RelName.Contains("~salx")) return true;
            if (cp.RelName.Contains("~SA~X")) return true;
            if (cp.RelName.StartsWith("~$")) return true;
            if (cp.RelName.Contains(".rdg.new")) return true;
            if (cp.RelName.Contains(".rdg.old")) return true;
            if (mDisableFileList.ContainsKey(cp.RelName)) return true;
            string f = cp.RelName.ToLower();

            foreach (string s in mDisablePre)
            {
                if (f.StartsWith(s)) return true;
            }
            foreach (string s in mDisableEnd)
            {
                if (f.EndsWith(s)) return true;
            }
            return false;
        }

        /// <summary>
        /// The prefix rules use the lower-cased extension, some with length limits. Example:
        /// ".bak1234567" has 11 characters, more than 10, so it is skipped, while plain ".bak" is
        /// not caught here. The "_tmp" test reads the original casing. The fixed filter is
        /// case-insensitive, and the .exe, .iso, backup and VM checks apply only while their Allow
        /// flags are false.
        /// </summary>
        private bool IsExcludedExt(string Ext)
        {
            string ext = Ext.ToLower();
            if (ext.StartsWith(".vbm_") && Ext.Contains("_tmp")) return true;
            if (ext.StartsWith(".ind") && Ext.Length > 12) return true;
            if (ext.StartsWith(".bak") && Ext.Length > 10) return true;
            if (ext.StartsWith(".dwl")) return true;
            if (ext.StartsWith(".rgt")) return true;
            if (ext.StartsWith(".wbk")) return true;
            if (ext.StartsWith(".gcd")) return true;
            if (mExcludedFilter.ContainsKey(Ext)) return true;
            if (!mAllowBackupExes && string.Compare(ext, ".exe") == 0) return true;
            if (!mAllowBackupIso && string.Compare(ext, ".iso") == 0) return true;
            if (!mAllowBackupBackup && mBackupFilter.ContainsKey(ext)) return true;
            if (!mAllowBackupVM && mVMFilter.ContainsKey(ext)) return true;
            return false;
        }

        private bool IsTempFolder(string File)
        {
            return false;
        }

        private Result ProcessRestoreTask()
        {
            return null;
        }

        private bool RestoreFolder(GladBackupSubRunningTask gt)
        {
            return true;
        }

        private bool RestorePerm(GladBackupSubRunningTask gt)
        {
            return false;
        }

        /// <summary>
        /// Uploads one local file. A missing file gives NOT_FOUND, which BackupFile counts as done.
        /// The stream is disposed by the using block, and the upload carries the length, the UTC
        /// last-write time in "u" form and the file hash. On success, the cloud copy's
        /// last-modified time is set to the local last-write time. Any other exception returns its
        /// message as the reason, and BackupFile then checks whether the file still exists.
        /// </summary>
        private Result UploadLocalFileToCloud(LocalFile lf, GladBackupSubRunningTask gsub)
        {
            Result r = new Result();

            try
            {
                AddProcessAudit(SeedDataAuditType.PROCESS,
                    "UploadLocalFileToCloud: " + gsub.TaskPara1 + ", " +
                        gsub.TaskPara2 + ", " + lf.FileSize
                    );
                FileInfo ff = lf.Info;
                if (!ff.Exists)
                {
                    r.Reason = FAILED_REASON.NOT_FOUND.ToString();
                    return r;
                }

                gsub.TotalSize = lf.FileSize;
                using (FileStream file = lf.FileContent)
                {
                    r = mBackupClient.UploadFileToCloud(gsub, gsub.TaskPara1, file,
                        ff.Length, ff.LastWriteTime.ToUniversalTime().ToString("u"), 
                        lf.FileHash);
                    if (r != null && r.Success)
                    {
                        mBackupClient.SetLastModified(gsub.TaskPara1, ff.LastWriteTime);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                r.Reason = FAILED_REASON.NOT_FOUND.ToString();
                return r;
            }
            catch (Exception e)
            {
                r.Reason = e.Message;
                return r;
            }
            return r;
        }
    };
}
