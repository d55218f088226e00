/*
 * Keeps an in-memory list of backup sets loaded from user settings and serves it through
 * string-in, Result-out operations. BaseInitalize must run first because it fills the shared list,
 * and lookup by id, add and delete all hold the same lock on it. Query methods find a set by id,
 * call into it and put JSON or plain text in Result.Context. Command methods decode
 * newline-separated or Base64 parameters, change and persist the set, then call virtual On...
 * hooks that subclasses override. Restore calls are handed straight to RestoreManager, and the
 * other Result methods turn exceptions into Reason text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GladCoreLib;
using user;


namespace DraviFen
{
    /// <summary>
    /// Implements BackupMgrInterface and leaves deserialization, set creation, add, delete and the
    /// notification hooks virtual so a subclass can supply its own BackupSet type and reactions.
    /// The Result-returning methods, apart from the RestoreManager pass-throughs, catch every
    /// exception and report its text in Reason.
    /// </summary>
    public class BackupMgrBase : BackupMgrInterface
    {
        /// <summary>
        /// Cached backup sets shared by every lookup. It is null until BaseInitalize runs and is
        /// never null afterwards, because a missing settings entry becomes an empty list.
        /// GetBackupSetById, AddBackupSet and DeleteBackupSet hold mBackupSetsLock while using it.
        /// </summary>
        List<BackupSet> mBackupSets = null;
        /// <summary>
        /// A private lock object, so outside code that locks on this instance can neither block nor
        /// join these critical sections.
        /// </summary>
        private object mBackupSetsLock = new object();

        /// <summary>
        /// User-settings key under which each saved backup set is stored as one NamedValue holding
        /// its serialized form. InternalGetAllBackupSets reads every value under this key.
        /// </summary>
        public const string TagCloudBackupSets = "cloud_backup_sets";
        public const string TagCurrentBackupInfo = "current_backup_info";
        public const string TagtBackupSetScheduleSettings = "backup_schedule_settings";
        public const string TagBackupSetInfo = "backup_set_info";
        public const string TagBackupSetTargetFolders = "backup_set_targets";
        public const string TagBackupSetTaskRun = "backup_task_run";
        public const string TagBackupSetLastTaskRun = "backup_task_run_last";
        public const string TagBackupSetCurrentTaskRun = "backup_task_run_current";
        
        public const string TagRestoreTask= "restore_task";
        public const string TagRestoreItem = "restore_item";

        /// <summary>
        /// Name given to the default set that GetDefaultBackupSet builds when no stored set is
        /// flagged DefaultBackupSet.
        /// </summary>
        public const string LeagcyBackupSetName = "Default Backup Set";

        /// <summary>
        /// Loads the sets from settings, replaces the cache and initializes each set, all under the
        /// lock, so no lookup can see a set before it is initialized. The returned list is the
        /// cached instance itself, so sets added or removed later through AddBackupSet or
        /// DeleteBackupSet show up in it.
        /// </summary>
        public List<BackupSet> BaseInitalize()
        {
            GTrace.TraceI("[BackupMgrBase][init]");
            lock (mBackupSetsLock)
            {
                mBackupSets = InternalGetAllBackupSets();
                // InternalGetAllBackupSets returns null when nothing is stored under the tag. An
                // empty list keeps later foreach loops and Count from throwing.
                if (mBackupSets == null)
                    mBackupSets = new List<BackupSet>();

                GTrace.TraceI("[BackupMgrBase][init]" + mBackupSets.Count);
                //
                foreach (BackupSet bs in mBackupSets)
                    bs.Initialize();
            }
            return mBackupSets;
        }

        /// <summary>
        /// Builds fresh BackupSet objects from settings on every call and never reads or changes
        /// mBackupSets. It returns null when the settings key is absent, and an empty list when the
        /// key exists but no entry could be read.
        /// </summary>
        private List<BackupSet> InternalGetAllBackupSets()
        {
            // Each returned Value holds one serialized backup set. The Name is used only in trace
            // lines.
            List<NamedValue> nvs = CSSettings.GetUserSettings(TagCloudBackupSets);
            if (nvs == null)
                return null;

            GTrace.TraceI("[BackupMgr]nvs count:" + nvs.Count);
            List<BackupSet> BackupSets = new List<BackupSet>();
            foreach (NamedValue nv in nvs)         
            {
                // Each entry gets its own try, so a corrupt value is logged and skipped while the
                // rest still load. With three entries where the second throws, the result holds
                // two sets.
                try
                {
                    GTrace.TraceI("[BackupMgr]nv:" + nv.Name + "," + nv.Value);
                    // Goes through the virtual deserializer so a subclass can produce its own
                    // BackupSet type. A null result is dropped without a trace line.
                    BackupSet bs = DeselizedBackupSetFromString(nv.Value);
                                    
                    if (bs != null)
                    {
                        //Json can not handle excludefolders
                        bs.LoadTargetFolder();
                        BackupSets.Add(bs);
                    }
                }
                catch (Exception ex)
                {
                    // Newlines in the exception text are replaced with the [cshell] marker so the
                    // whole stack trace stays on one trace line.
                    GTrace.TraceI("[BackupMgr]nv:" + nv.Name + "," + ex.ToString().Replace("\n", "[cshell]"));
                }
            }
            return BackupSets;
        }

        /// <summary>
        /// Reads the stored sets again instead of using the cache and returns the first one flagged
        /// DefaultBackupSet. When none is flagged, it returns a newly built set named
        /// LeagcyBackupSetName with a fresh Guid. That object is neither saved nor added to the
        /// cache here, so the caller must save it.
        /// </summary>
        public BackupSet GetDefaultBackupSet()
        {
            List<BackupSet> BackupSets = InternalGetAllBackupSets();
            if (BackupSets != null && BackupSets.Count != 0)
            {
                foreach (BackupSet bs in BackupSets)
                {
                    if (bs.DefaultBackupSet)
                        return bs;
                }
            }

            //Create the default
            //We need to create from base class, because it is common to both client os and enterprise
            return CreateBackupSet(LeagcyBackupSetName, Guid.NewGuid(), true);
        }

        /// <summary>
        /// Serializes the whole cached list to JSON. If BaseInitalize hasn't run, the list is null
        /// and the call fails with CANNOT_LOAD_BACKUPSET instead of returning the JSON text null.
        /// </summary>
        public Result GetAllBackupSetsString()
        {
            Result rt = new Result();
            try
            {
                //To make it more efficiency, we need to persist bs instance in memory, hot copy to reduce disk IO
                if (mBackupSets == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                lock (mBackupSetsLock) rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(mBackupSets);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr]GetAllBS", ex);
            }

            return rt;
        }
       
        /// <summary>
        /// Para is one string of newline-separated fields and must have exactly six of them. p[0]
        /// picks the set and p[1] through p[3] are passed on as strings. p[4] must parse as Int32
        /// and p[5] as bool, or the parse throws and the catch reports the exception text.
        /// </summary>
        public Result ListSnapshotDir(string Para)
        {
            Result rt = new Result();
            try
            {
                //0: backup set id
                //1: snapshot id
                //2: dir name
                //3: isRecursive
                //4: depth
                string[] p = Para.Split(new char[] { '\n' });
                // Any count other than six fails before the lookup. A string with no newline gives
                // one field and stops here.
                if (p.Length != 6)
                {
                    rt.Reason = "Bad parameter";
                    return rt;
                }


                BackupSet bs = GetBackupSetById(p[0]);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                DirResult DirResult = bs.ListSnapshotDir(p[1],p[2], p[3],Int32.Parse(p[4]), bool.Parse(p[5]));
                // A null listing is replaced by an empty DirResult, so Context always holds an
                // object's JSON rather than null.
                if (DirResult == null)
                    DirResult = new DirResult();


                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(DirResult);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][ListSnapshotDir]", ex);
            }
            return rt;
        }

        /// <summary>
        /// Returns the set's past runs as a JSON array. A null list from the set becomes an empty
        /// array, so a set with no history yields [] with Success true.
        /// </summary>
        public Result GetPastBackupRuns(string SetId)
        {
            Result rt = new Result();
           
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                List<BackupTaskRun> ListRuns = bs.GetPastBackupRuns();
                if (ListRuns == null)
                    ListRuns = new List<BackupTaskRun>();

                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(ListRuns);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetPastBackupRuns]", ex);
            }
            return rt;
        }

        /// <summary>
        /// Lists restore tasks from RestoreManager without reference to any backup set. A null list
        /// is sent as an empty JSON array.
        /// </summary>
        public Result GetRestoreTasks()
        {
            //Currently only interactive
            Result rt = new Result();
            try
            {
                List<RestoreTask> ListTasks = RestoreManager.GetRestoreTasks();
                if (ListTasks == null)
                    ListTasks = new List<RestoreTask>();

                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(ListTasks);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetPastBackupRuns]", ex);
            }
            return rt;
        }

        /// <summary>
        /// Takes three newline-separated fields: the set id, a task id and a value that must parse
        /// as Int64. The set's pending subtasks for that task come back as a JSON array, which is
        /// empty when the set returns null.
        /// </summary>
        public Result GetDisplayPendingSubTasks(string Para)
        {
            Result rt = new Result();
            try
            {
                //0 Backup set id
                //1 task id
                //2 timestamp buffer
                string[] p = Para.Split(new char[] { '\n' });
                if (p.Length != 3)
                {
                    rt.Reason = "Bad parameter";
                    return rt;
                }

                BackupSet bs = GetBackupSetById(p[0]);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                List<SubTask> ListSubTasks = bs.GetDisplayPendingSubTasks(p[1], Int64.Parse(p[2]));
                if (ListSubTasks == null)
                    ListSubTasks = new List<SubTask>();

                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(ListSubTasks);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetDisplayPendingSubTasks]", ex);
            }

            return rt;
        }

        /// <summary>
        /// Context carries the count as plain decimal text, not JSON, so a count of 42 becomes 42.
        /// The status field goes to the set as a raw string, so BackupSet decides which values it
        /// accepts.
        /// </summary>
        public Result GetSubTaskCountByStatus(string Para)
        {
            Result rt = new Result();

            try
            {
                //0: backup set id
                //1: status
                string[] p = Para.Split(new char[] { '\n' });
                if (p.Length != 2)
                {
                    rt.Reason = "Bad parameter";
                    return rt;
                }

                BackupSet bs = GetBackupSetById(p[0]);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                long count = bs.GetSubTaskCountByStatus(p[1]);
                rt.Context = count + "";
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetDisplayPendingSubTasks]", ex);
            }
            return rt;
        }

        /// <summary>
        /// These restore queries pass the raw parameter straight to RestoreManager and return its
        /// Result unchanged. Nothing is parsed, checked or caught here, so an exception from
        /// RestoreManager reaches the caller.
        /// </summary>
        public Result GetRestorePendingSubTasks(string Para)
        {
            return RestoreManager.GetRestorePendingSubTasks(Para);
        }

        public Result GetRestoreRunningTasks(string Para)
        {
            return RestoreManager.GetRestoreRunningTasks(Para);
        }

        public Result GetRestoreSubTaskCountByStatus(string Para)
        {
            return RestoreManager.GetRestoreSubTaskCountByStatus(Para);
        }
    

        public Result GetRestoreTask(string Para)
        {
            return RestoreManager.GetRestoreTask(Para);
        }


        public Result GetRestoreTaskItems(string Para)
        {
            return RestoreManager.GetRestoreTaskItems(Para);
        }

        /// <summary>
        /// Snapshots come from the set's own TaskProcessor. GetDeviceSnapshots is the path for a
        /// device reached through the client API.
        /// </summary>
        public Result GetSnapshots(string SetId)
        {
            Result rt = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                List<Snapshot> snapshosts = bs.TaskProcessor.EnumerateSnapshots();
                if (snapshosts == null)
                {
                    snapshosts = new List<Snapshot>();
                }


                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(snapshosts);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetSnapshots]", ex);
            }

            return rt;
        }


        /// <summary>
        /// Builds a BackupClientAPI from the access point and session token held in ClientOSEnv
        /// plus the three parameter fields. Initialize must succeed before EnumerateSnapshots is
        /// called. No cached set is looked up, so p[0] is passed on even if no local set has that
        /// id.
        /// </summary>
        public Result GetDeviceSnapshots(string Para)
        {
            //This one uses the last API login
            Result rt = new Result();

            try
            {
                //0: backup set id
                //1: device id
                //2: os type
                string[] p = Para.Split(new char[] { '\n' });
                if (p.Length != 3)
                {
                    rt.Reason = "Bad parameter";
                    return rt;
                }


                BackupClientAPI ClientApi = new BackupClientAPI(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, p[0], p[1], p[2]);
                Result initrt = ClientApi.Initialize();
                // A null Result and an unsuccessful one are reported separately. The second
                // appends the inner Reason, so a failed init with Reason X gives Failed to
                // retrieve snapshot list:X.
                if (initrt == null)
                {
                    rt.Reason = string.Format("Failed to retrieve snapshot list");
                    return rt;
                }
                if (!initrt.Success)
                {
                    rt.Reason = string.Format("Failed to retrieve snapshot list:{0}", initrt.Reason);
                    return rt;
                }


                // Listing starts only after a successful Initialize. Its own null and failed
                // results are reported the same way as the init checks.
                EnumSnapshotResult esr = ClientApi.EnumerateSnapshots();
                if (esr == null)
                {
                    rt.Reason = string.Format("Failed to retrieve snapshot list");
                    return rt;
                }
                if (!esr.Success)
                {
                    rt.Reason = string.Format("Failed to retrieve snapshot list:{0}", esr.Reason);
                    return rt;
                }

                // A null Snapshots list is sent as an empty JSON array, so callers can tell no
                // snapshots apart from a failed call by Success.
                List<Snapshot> snapshosts = esr.Snapshots;
                if (snapshosts == null)
                {
                    snapshosts = new List<Snapshot>();
                }

                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(snapshosts);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetDeviceSnapshots]", ex);
            }

            return rt;
        }

        /// <summary>
        /// Uses the same connection steps as GetDeviceSnapshots, with two more fields: the snapshot
        /// id in p[3] and the directory in p[4]. The listing always passes null, 0 and false for
        /// its last three arguments, unlike ListSnapshotDir, which takes them from the parameter.
        /// </summary>
        public Result ListDeviceSnapshotDir(string Para)
        {
            Result rt = new Result();

            try
            {
                //0: backup set id
                //1: device id
                //2: os type
                //3: snapshotid
                //4: dir name
                string[] p = Para.Split(new char[] { '\n' });
                if (p.Length != 5)
                {
                    rt.Reason = "Bad parameter";
                    return rt;
                }


                BackupClientAPI ClientApi = new BackupClientAPI(ClientOSEnv.AccessPoint, ClientOSEnv.SessionToken, p[0], p[1], p[2]);
                Result initrt = ClientApi.Initialize();
                if (initrt == null)
                {
                    rt.Reason = string.Format("Failed to connect to backup depot");
                    return rt;
                }
                if (!initrt.Success)
                {
                    rt.Reason = string.Format("Failed to connect to backup depot:{0}", initrt.Reason);
                    return rt;
                }

                DirResult DirResult = ClientApi.ListSnapshotDir(p[3], p[4], null, 0,false);
                // When the listing is null, Success is still set true and the failure appears only
                // as DirResult.Reason inside Context. Callers must read that field to tell an
                // empty directory from a failed listing.
                if (DirResult == null)
                {
                    DirResult = new DirResult();
                    DirResult.Reason = FAILED_REASON.CANNOT_LIST_SNAPSHOT_DIR.ToString();
                }

                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(DirResult);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetDeviceSnapshots]", ex);
            }

            return rt;
        }

        /// <summary>
        /// Wraps the set in a BackupSetStatus built at call time and serializes that, so Context
        /// shows the set's state at this moment.
        /// </summary>
        public Result GetBackupSetStatus(string SetId)
        {
            Result rt = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }


                BackupSetStatus status = new BackupSetStatus(bs);
                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(status);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetBackupSetStatus]", ex);
            }

            return rt;
        }

        /// <summary>
        /// Returns the Result from SetSetName itself, so success and reason come from the set.
        /// Unlike EditBackupSet, it calls neither SaveSet nor OnBackupSetChanged here.
        /// </summary>
        public Result SetBackupSetName(string SetId, string Name)
        {
            Result rt = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                rt = bs.SetSetName(Name);
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetBackupSetStatus]", ex);
            }

            return rt;
        }

        /// <summary>
        /// Para is a serialized BackupScheduleSettings, and its BackupSetId selects which cached
        /// set receives the values.
        /// </summary>
        public Result SaveBackupSetScheduleSettings(string Para)
        {
            Result rt = new Result();
            try
            {
                //Parameter: json string for backupschedulesettings
                BackupScheduleSettings BackupSettings = BackupScheduleSettings.FromString(Para);

                BackupSet bs = GetBackupSetById(BackupSettings.BackupSetId);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }


                //Save BackupSettings
                BackupScheduleSettings ScheduleSettings = bs.ScheduleSettings;
                // Fields are copied onto the set's existing ScheduleSettings object rather than
                // replacing it, so the set keeps the same object. Every field is copied even when
                // unchanged, and no change hook is called. If the set has no ScheduleSettings,
                // this throws and the catch reports it.
                ScheduleSettings.ScheduleType = BackupSettings.ScheduleType;
                ScheduleSettings.WeekDay = BackupSettings.WeekDay;
                ScheduleSettings.MonthDay = BackupSettings.MonthDay;
                ScheduleSettings.StartTime = BackupSettings.StartTime;
                ScheduleSettings.EndTime = BackupSettings.EndTime;
                ScheduleSettings.BackupInterval = BackupSettings.BackupInterval;
                ScheduleSettings.IntervalType = BackupSettings.IntervalType;

                ScheduleSettings.RealTimeSync = BackupSettings.RealTimeSync;
                ScheduleSettings.SyncupInterval = BackupSettings.SyncupInterval;

                ScheduleSettings.Save(false);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][SaveBackupSetScheduleSettings]", ex);
            }

            return rt;
        }

        /// <summary>
        /// A set without ScheduleSettings reports NOT_INITIALIZED instead of serializing null.
        /// </summary>
        public Result GetBackupSetScheduleSettings(string SetId)
        {
            Result rt = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                if (bs.ScheduleSettings == null)
                {
                    rt.Reason = FAILED_REASON.NOT_INITIALIZED.ToString();
                    return rt;
                }

                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(bs.ScheduleSettings);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetBackupSetScheduleSettings]", ex);
            }

            return rt;
        }

        /// <summary>
        /// A set with no folder list yields an empty JSON array rather than null.
        /// </summary>
        public Result GetBackupSetTargetFolders(string SetId)
        {
            Result rt = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                List<TargetFolder> tfs = bs.TargetFolders;
                if (tfs == null)
                    tfs = new List<TargetFolder>();

                rt.Context = Newtonsoft.Json.JsonConvert.SerializeObject(tfs);
                rt.Success = true;
            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                GTrace.TraceException("[BackupMgr][GetBackupSetTargetFolders]", ex);
            }
            return rt;
        }     
   
         /// <summary>
         /// Trims the id and compares it case-insensitively, so the lower- and upper-case forms
         /// below match the same set. It iterates mBackupSets, so BaseInitalize must have run
         /// first. It returns null when nothing matches, and every caller here turns that into
         /// CANNOT_LOAD_BACKUPSET.
         /// </summary>
         public BackupSet GetBackupSetById(string SetId)
         {
             SetId = SetId.Trim();

             //259404e3-9d28-4c2f-a8d4-f8dc45d049d7
             //259404E3-9D28-4C2F-A8D4-F8DC45D049D7
             lock (mBackupSetsLock)
             {
                 foreach (BackupSet bs in mBackupSets)
                 {
                     if (string.Compare(bs.SetId.ToString(), SetId, true) == 0)
                         return bs;
                 }
             }
             
             return null;
         }    

         //Backward compatible code from backupmon

         //Migrate code is called by the values of ConnectorData, which was the destop backup functionality in earlier versions
         //the data may need to migrated in the new backup set structure, the gsr.name is folder
         public virtual void MigrateLegacySettings(GSettingRecord gsr)
         {
             //Always in the initial setup process
             //Single backup location: legacy code
             GTrace.TraceI("[BackupMgr][setting] migrate tagert:" + gsr.Name + "," + gsr.Value);
             // Every failure, including one from GetDefaultBackupSet, is only traced, so migration
             // never throws to its caller. GetDefaultBackupSet may return a new unsaved set, and
             // the Save after the loop is what persists it.
             try
             {
                 //Default backup set
                 BackupSet DefaultBS = GetDefaultBackupSet();//by default
                 
                 // An empty legacy value means no folders were configured, so the default set is
                 // deleted instead of being filled. A value made only of newlines is not empty, so
                 // it reaches the split and adds nothing.
                 if (string.IsNullOrEmpty(gsr.Value))
                 {
                     DefaultBS.Delete();
                     return;
                 }

                 //We pass the parameter into backup correctly
                 //find targets once
                 string[] ps = gsr.Value.Split('\n');
                 // The value holds one folder per line. Each line is trimmed and blank lines are
                 // skipped, so two folders separated by a blank line add two include paths. All
                 // paths go onto the one default set, which is saved once after the loop.
                 foreach (string p in ps)
                 {
                     string P1 = p.Trim();
                     if (!string.IsNullOrEmpty(P1))
                     {
                         DefaultBS.AddIncludePath(P1);
                     }
                 }

                 //Save the settings
                 DefaultBS.Save(false);
             }
             catch (Exception ex)
             {
                 GTrace.TraceI("[BackupMgr][setting] migrate tagert excep:" + ex.ToString().Replace("\n", "[cshell]"));
             }
         }

        /// <summary>
        /// Notification hooks with empty defaults, for subclasses to override. Where they are
        /// called here, they run after the set's own change and outside mBackupSetsLock; for
        /// example, OnBackupSetPaused runs after bs.Pause(true).
        /// </summary>
        public virtual void OnBackupSetAdded(BackupSet bs)
        {}

        public virtual void OnBackupSetPaused(BackupSet bs)
        {}

        public virtual void OnBackupSetChanged(BackupSet bs)
        {}

        public virtual void OnBackupSetDeleted(BackupSet bs)
        {
        }

        public virtual void OnBackupSetResumed(BackupSet bs)
        {}

        //Interface impl
        public virtual void AddBackupSet(BackupSet bs)
        {
            // Saves, then initializes, then caches the set, all under the lock, so
            // GetBackupSetById can't return it before both steps finish. If Save or Initialize
            // throws, the set is not added to the list.
            lock (mBackupSetsLock)
            {
                bs.Save(false);
                bs.Initialize();
                mBackupSets.Add(bs);
            }
        }

        /// <summary>
        /// Removes the set from the cache before deleting its stored data, under the lock, so no
        /// lookup finds a set that is being deleted. Remove does nothing for a set that isn't
        /// cached, and Delete still runs.
        /// </summary>
        public virtual void DeleteBackupSet(BackupSet bs)
        {
            lock (mBackupSetsLock)
            {
                mBackupSets.Remove(bs);
                bs.Delete();
            }
        }

        //Subclass can derived from this function
        public virtual BackupSet DeselizedBackupSetFromString(string BSString)
        {
            // Virtual so a subclass can return its own BackupSet subtype. Loading, AddNewBackupSet
            // and EditBackupSet all deserialize through here.
            return GladBackupSetBase.FromString<BackupSet>(BSString);    
        }

        /// <summary>
        /// Builds the set in memory only; it is neither saved nor cached.
        /// </summary>
        public virtual BackupSet CreateBackupSet(string Name, Guid Id,bool DefaultBs)
        {
            BackupSet BS = new BackupSet(Name, Id);
            BS.DefaultBackupSet = DefaultBs;
            return BS;     
        }
        /// <summary>
        /// Pauses the set, then notifies subclasses. Failures go into Reason without a trace call,
        /// unlike the query methods.
        /// </summary>
        public Result PauseBackupSet(string SetId)
        {
            Result rt = new Result();
            try
            {
                BackupSet bs = GetBackupSetById(SetId);
                if (bs == null)
                {
                    rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                    return rt;
                }

                bs.Pause(true);
                this.OnBackupSetPaused(bs);

                rt.Success = true;

            }
            catch (Exception ex)
            {
                rt.Reason = ex.ToString();
                rt.Success = false;
            }

            return rt;
        }


         /// <summary>
         /// Mirrors PauseBackupSet: it resumes the set, then calls OnBackupSetResumed.
         /// </summary>
         public Result ResumeBackupSet(string SetId)
         {
             Result rt = new Result();
             try
             {
                 BackupSet bs = GetBackupSetById(SetId);
                 if (bs == null)
                 {
                     rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                     return rt;
                 }

                 bs.Resume(true);
                 this.OnBackupSetResumed(bs);
                 rt.Success = true;

             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }

         public Result AddSnapshot(string Para)
         {
             //Parameter SnapshotName
             //Parameter 2: isnewshadowcopy
             ////098a0ca8-f24b-472d-9f80-9583958bfb1e_2012-12-05_16.28.02-777_ns
             Result rt = new Result();
             try
             {
                 //0: backup set id
                 //1: snapshot name
                 //2: isnewshadowcopy
                 string[] p = Para.Split(new char[] { '\n' });
                 if (p.Length != 3)
                 {
                     rt.Reason = "Bad parameter";
                     return rt;
                 }


                 // The three fields are the set id, the snapshot name and a bool flag. The flag is
                 // parsed before the set is looked up, so a value that isn't a bool fails with the
                 // parse exception even for an unknown id.
                 bool IsNewShadowCopy = bool.Parse(p[2]);

                 BackupSet bs = GetBackupSetById(p[0]);
                 if (bs == null)
                 {
                     rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                     return rt;
                 }

                 bs.TakeSnapshot(p[1], IsNewShadowCopy);
                 rt.Success = true;
             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }



         /// <summary>
         /// Looks up the set and calls ForceStart on it. No hook is called for this action.
         /// </summary>
         public Result ForceStartBackupSet(string SetId)
         {
             Result rt = new Result();
             try
             {
                 BackupSet bs = GetBackupSetById(SetId);
                 if (bs == null)
                 {
                     rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                     return rt;
                 }

                 bs.ForceStart();
                 rt.Success = true;

             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }

         /// <summary>
         /// Resolves the id, then calls the virtual BackupSet overload, so a subclass override of
         /// deletion also applies here.
         /// </summary>
         public Result DeleteBackupSet(string SetId)
         {
             Result rt = new Result();
             try
             {
                 BackupSet bs = GetBackupSetById(SetId);
                 if (bs == null)
                 {
                     rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                     return rt;
                 }

                 DeleteBackupSet(bs);
                 rt.Success = true;
             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }

         /// <summary>
         /// Context is a small pipe-separated text. It is 0 when paused, 2|progress|summary while
         /// TaskProcessor's run is processing, and 1|next backup time otherwise. Pause is
         /// checked first, so a paused set reports 0 even during a run.
         /// </summary>
         public Result PollBackupSetRun(string SetId)
         {
             Result rt = new Result();

             //Semantic of poll task run 
             //First status - 2 - "Bac  kup started"
             //             - 1  - "Not started due to schedule, next start"
             //             - 0  -   "Paused. Resume to continue"
             try
             {
                 BackupSet bs = GetBackupSetById(SetId);
                 if (bs == null)
                 {
                     rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                     return rt;
                 }

                 if (bs.Paused)
                 {
                     rt.Context = "0";
                 }
                 else if (bs.TaskProcessor.BackupTaskStatus == GladBackupTaskStatus.STATUS_PROCESSING)
                 {
                     // The summary uses &nbsp; pairs for spacing. With progress 40, 10 total, 4
                     // processed and 1 failed, Context is 2|40|Total Changes:10&nbsp;&nbsp;Changes
                     // Processed:4&nbsp;&nbsp;Failed:1.
                     rt.Context = "2|" + bs.TaskProgress + "|Total Changes:" + bs.TotalTaskCount + "&nbsp;&nbsp;Changes Processed:" + bs.ProcessedCount +
                         "&nbsp;&nbsp;Failed:" + bs.FailedTaskCount;
                 }
                 else
                 {
                     rt.Context = "1|" + bs.NextBackupTime;
                 }
                 rt.Success = true;
             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }


         /// <summary>
         /// Para is Base64 of UTF-8 text whose lines are the backup set JSON, the schedule settings
         /// JSON, then zero or more target folder entries. A bad Base64 string throws in
         /// FromBase64String and is reported in Reason.
         /// </summary>
         public Result AddNewBackupSet(string Para)
         {
             //Base64 blob, separated by \n
             //Multiple items

             Result rt = new Result();

             try
             {
                 byte[] bytes = Convert.FromBase64String(Para);
                 string B64String = System.Text.Encoding.UTF8.GetString(bytes);
                 string[] Ps = B64String.Split(new char[] { '\n' });

                 // The set and schedule lines are required and folder lines are optional. A
                 // decoded text with no newline gives one item and stops here.
                 if (Ps.Length < 2)
                 {
                     rt.Reason = "Bad backup set configuration";
                     return rt;
                 }

                 //We need to find derived backup set classes to call subclass
                 BackupSet bs = DeselizedBackupSetFromString(Ps[0]);

                 BackupScheduleSettings bss = BackupScheduleSettings.FromString(Ps[1]);

                 //Suppose device id has been changed
                 bs.DeviceId = ClientOSEnv.InstanceId;

                 // Before the set and schedule are linked both ways, the set's DeviceId is
                 // overwritten with this client's InstanceId, whatever the incoming JSON said.
                 bs.ScheduleSettings = bss;
                 bss.TargetBackupSet = bs;

                 //Has new field of target folders
                 //BackupSet.IncludePathString is always set to null otherwise it will screw up this service
                 //2 is the start of target folders
                 bs.TargetFolders = new List<TargetFolder>();
                 // The folder list is rebuilt only from lines at index 2 onward, replacing any
                 // list that came with the set JSON. Blank lines and entries that deserialize to
                 // null are skipped; for the lines set, schedule, blank, folder, Ps has four items
                 // and one folder is added.
                 if (Ps.Length > 2)
                 {
                     for (int i = 2; i < Ps.Length; i++)
                     {
                         if (string.IsNullOrEmpty(Ps[i]))
                             continue;

                         TargetFolder tf = TargetFolderBase.FromString<TargetFolder>(Ps[i]);
                         if (tf == null)
                             continue;

                         tf.DecodeParameter();

                         tf.TargetBackupSet = bs; //backlink TargetBackupSet from sub class
                         bs.TargetFolders.Add(tf);
                     }
                 }

                 // AddBackupSet runs only after the folders and their backlinks are attached, so
                 // its Save and Initialize see the complete set.
                 AddBackupSet(bs);
                 rt.Success = true;
             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }


         //AddTargetFolder
         public Result AddTargetFolder(string Para)
         {
             //Base64 blob, separated by \n
             //Multiple items

             Result rt = new Result();

             try
             {
                 // Para is Base64 of UTF-8 lines: the set id first, then one target folder entry
                 // per line. At least two lines must be present, although the folder lines may be
                 // blank.
                 byte[] bytes = Convert.FromBase64String(Para);
                 string B64String = System.Text.Encoding.UTF8.GetString(bytes);
                 string[] Ps = B64String.Split(new char[] { '\n' });

                 if (Ps.Length < 2)
                 {
                     rt.Reason = "Bad backup set configuration";
                     return rt;
                 }

                 BackupSet bs = GetBackupSetById(Ps[0]);
                 if (bs == null)
                 {
                     rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                     return rt;
                 }

                 // Folders are collected first and handed to the set in one AddTargetFolders call
                 // after the loop. If any line throws, none of them are added.
                 List<TargetFolder> tfs = new List<TargetFolder>();

                 //Has new field of target folders
                 //BackupSet.IncludePathString is always set to null otherwise it will screw up this service
                {
                    // Parsing matches AddNewBackupSet but starts at index 1, because index 0 holds
                    // the id. Here the backlink is set before DecodeParameter runs.
                    for (int i = 1; i < Ps.Length; i++)
                    {
                        if (string.IsNullOrEmpty(Ps[i]))
                            continue;

                        TargetFolder tf = TargetFolderBase.FromString<TargetFolder>(Ps[i]);
                        if (tf == null)
                            continue;

                        tf.TargetBackupSet = bs; //backlink TargetBackupSet from sub class
                        tf.DecodeParameter();

                        tfs.Add(tf);
                    }
                }

                 //Adding target folders
                 bs.AddTargetFolders(tfs,true);
                 rt.Success = true;
             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }

         /// <summary>
         /// Uses the same Base64 layout as AddTargetFolder, but each entry only updates a folder
         /// the set already has.
         /// </summary>
         public Result EditTargetFolder(string Para)
         {
             //Base64 blob, separated by \n
             //Multiple items

             Result rt = new Result();

             try
             {
                 byte[] bytes = Convert.FromBase64String(Para);
                 string B64String = System.Text.Encoding.UTF8.GetString(bytes);
                 string[] Ps = B64String.Split(new char[] { '\n' });

                 if (Ps.Length < 2)
                 {
                     rt.Reason = "Bad backup set configuration";
                     return rt;
                 }

                 BackupSet bs = GetBackupSetById(Ps[0]);
                 if (bs == null)
                 {
                     rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                     return rt;
                 }

                 //Has new field of target folders
                 //BackupSet.IncludePathString is always set to null otherwise it will screw up this service
                 {
                     for (int i = 1; i < Ps.Length; i++)
                     {
                         if (string.IsNullOrEmpty(Ps[i]))
                             continue;

                         TargetFolder tf = TargetFolderBase.FromString<TargetFolder>(Ps[i]);
                         if (tf == null)
                             continue;
      
                         // Folders match by OriginalTargetFolderRoot using string.Compare's
                         // default case-sensitive comparison, and only ExcludedFolderList is
                         // copied. The first match is saved at once and the loop stops. An entry
                         // with no matching root is ignored, and Success is still reported.
                         foreach (TargetFolder origintf in bs.TargetFolders)
                         {
                             if (string.Compare(tf.OriginalTargetFolderRoot,origintf.OriginalTargetFolderRoot) == 0)
                             {
                                 origintf.ExcludedFolderList = tf.ExcludedFolderList;
                                 origintf.Save(true);
                                 break;
                             }
                         }
                     }
                 }

                 rt.Success = true;
             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }

         /// <summary>
         /// Unlike the other folder commands, Para is plain text, not Base64: the set id and a
         /// folder root on two lines.
         /// </summary>
         public Result DeleteTargetFolder(string Para)
         {
             //Param only w/ OriginalTargetFolderRoot
             Result rt = new Result();

             try
             {
                 //0: backup set id
                 //1: targetfolder root

                 string[] p = Para.Split(new char[] { '\n' });
                 if (p.Length != 2)
                 {
                     rt.Reason = "Bad backup set configuration";
                     return rt;
                 }


                 BackupSet bs = GetBackupSetById(p[0]);
                 if (bs == null)
                 {
                     rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                     return rt;
                 }


                 // Only the first folder whose root matches exactly is deleted, and the loop stops
                 // right after the delete. When no root matches, nothing changes and Success is
                 // still true.
                 foreach (TargetFolder tf in bs.TargetFolders)
                 {
                     if (string.Compare(p[1], tf.OriginalTargetFolderRoot) == 0)
                     {
                         bs.DeleteTargetFolder(tf);
                         break;
                     }
                 }

                 rt.Success = true;
             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }

         /// <summary>
         /// The incoming set JSON is used only for its SetId and SetName, and the schedule line
         /// only for its fields. Lines after the second are not read, so target folders are not
         /// edited here.
         /// </summary>
         public Result EditBackupSet(string Para)
         {
             //Base64 blob, separated by \n
             //Multiple items

             Result rt = new Result();

             try
             {
                 byte[] bytes = Convert.FromBase64String(Para);
                 string B64String = System.Text.Encoding.UTF8.GetString(bytes);
                 string[] Ps = B64String.Split(new char[] { '\n' });

                 if (Ps.Length < 2)
                 {
                     rt.Reason = "Bad backup set configuration";
                     return rt;
                 }

                 BackupSet bs = DeselizedBackupSetFromString(Ps[0]);
                 BackupScheduleSettings bss = BackupScheduleSettings.FromString(Ps[1]);

                 //Find backup set object from id
                 BackupSet OriginalBs = GetBackupSetById(bs.SetId.ToString());
                 if (OriginalBs == null)
                 {
                     rt.Reason = FAILED_REASON.CANNOT_LOAD_BACKUPSET.ToString();
                     return rt;
                 }

                 bool changed = false;
               
                 //copy the changes
                 if (string.Compare(OriginalBs.SetName, bs.SetName) != 0)
                 {
                     // A new name is applied and the set record saved right away, before the
                     // schedule is compared, so a later schedule failure still leaves the new name
                     // in place.
                     OriginalBs.SetSetName(bs.SetName);
                     OriginalBs.SaveSet(true);
                     changed = true;
                 }

                 BackupScheduleSettings OriginalBss = OriginalBs.ScheduleSettings;
                 {
                     //check copy
                     try
                     {
                         // Each schedule field is compared and copied on its own, and the flag
                         // records whether any of them differed. The settings are saved only in
                         // that case, so an unchanged schedule causes no write. A null OriginalBss
                         // throws inside this inner try.
                         bool scheduleSettingChanged = false;
                         if (OriginalBss.ScheduleType != bss.ScheduleType)
                         {
                             OriginalBss.ScheduleType = bss.ScheduleType;
                             scheduleSettingChanged = true;
                         }
                         if (OriginalBss.WeekDay != bss.WeekDay)
                         {
                             OriginalBss.WeekDay = bss.WeekDay;
                             scheduleSettingChanged = true;
                         }
                         if (OriginalBss.MonthDay != bss.MonthDay)
                         {
                             OriginalBss.MonthDay = bss.MonthDay;
                             scheduleSettingChanged = true;
                         }
                         if (OriginalBss.StartTime != bss.StartTime)
                         {
                             OriginalBss.StartTime = bss.StartTime;
                             scheduleSettingChanged = true;
                         }
                         if (OriginalBss.EndTime != bss.EndTime)
                         {
                             OriginalBss.EndTime = bss.EndTime;
                             scheduleSettingChanged = true;
                         }
                         if (OriginalBss.BackupInterval != bss.BackupInterval)
                         {
                             OriginalBss.BackupInterval = bss.BackupInterval;
                             scheduleSettingChanged = true;
                         }

                         if (OriginalBss.IntervalType != bss.IntervalType)
                         {
                             OriginalBss.IntervalType = bss.IntervalType;
                             scheduleSettingChanged = true;
                         }

                         //Real time
                         if (OriginalBss.RealTimeSync != bss.RealTimeSync)
                         {
                             OriginalBss.RealTimeSync = bss.RealTimeSync;
                             scheduleSettingChanged = true;
                         }
                         if (OriginalBss.SyncupInterval != bss.SyncupInterval)
                         {
                             OriginalBss.SyncupInterval = bss.SyncupInterval;
                             scheduleSettingChanged = true;
                         }

                         if (scheduleSettingChanged)
                         {
                             changed = true;
                             OriginalBss.Save(true);
                         }
                     }
                     catch (Exception ex)
                     {
                         // An error here returns with only the message and skips the change hook,
                         // even if the name was already saved above.
                         rt.Reason = ex.Message;
                         return rt;
                     }
                 }

                 //Call notify
                 if (changed)
                 {
                     // The hook runs once per edit, whether the name, the schedule or both
                     // changed.
                     this.OnBackupSetChanged(OriginalBs);
                 }

                 rt.Success = true;
             }
             catch (Exception ex)
             {
                 rt.Reason = ex.ToString();
                 rt.Success = false;
             }
             return rt;
         }

         /// <summary>
         /// Restore commands are forwarded unchanged. RestoreManager parses the parameter and
         /// builds the Result.
         /// </summary>
         public Result AddRestoreTask(string Para)
         {
             return RestoreManager.AddRestoreTask(Para);
         }

         public Result PollRestoreTaskStatus(string TaskId)
         {
             return RestoreManager.PollRestoreTaskStatus(TaskId);
         }

         public Result GetRestoreAudit(string RestoreTaskId)
         {
             return RestoreManager.GetRestoreAudit(RestoreTaskId);
         }

         public Result DeleteRestoreTask(string TaskId)
         {
             return RestoreManager.DeleteRestoreTask(TaskId);
         }

         public Result RetryRestoreTask(string TaskId)
         {
             return RestoreManager.RetryRestoreTask(TaskId);
         }


        
         public Result GetRestoreAuditEx(string Para)
         {
             return RestoreManager.GetRestoreAuditEx(Para);
         }

    }
}
