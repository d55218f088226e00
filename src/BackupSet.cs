/*
 * Holds one backup set: its target folders, its schedule settings and the task processor that runs
 * its backups, and persists them as cloud user settings. Initialize subscribes each target folder
 * to folder-change monitoring, then loads and starts the processor. The status properties and UI
 * query methods read through that processor, so they need Initialize to have run first. The set
 * record is stored under its SetId in the "cloud_backup_sets" category. Each folder is stored
 * separately in a category built from the SetId, and FromString reads those folders back through
 * LoadTargetFolder.
 */
using GladCoreLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using user;

namespace DraviFen
{
    [DataContract(Namespace = "")]
    public class BackupSet : GladBackupSetBase
    {
        /// <summary>
        /// Sub-tasks that the processor reports as running. Every access locks this list, because
        /// the processor adds and removes entries while readers copy it.
        /// </summary>
        List<GladBackupSubRunningTask> mRunningTasks = new List<GladBackupSubRunningTask>();
        BackupScheduleSettings mScheduleSettings = null;
        BackupTaskProcessor mBackupProcessor = null;

        /// <summary>
        /// LoadTargetFolder and the TargetFolders setter replace this list outright, so a reference
        /// taken earlier stops tracking the set.
        /// </summary>
        List<TargetFolder> mTargetFolders = new List<TargetFolder>();
        public BackupSet()
        {
            // Both constructors stamp the set with the local client instance id.
            DeviceId = ClientOSEnv.InstanceId;
        }
        public BackupSet(string Name, Guid Id)
        {
            SetName = Name;
            SetId = Id;

            DeviceId = ClientOSEnv.InstanceId;
        }
        //-----------------------------
        public bool Initialize()
        {
            // Subscribing happens before the processor is assigned. Until then,
            // TargetFolder.OnChange finds TaskProcessor null and drops any change event it
            // receives.
            SubscribeToFolderChanges(mTargetFolders);

            // The processor receives this set. From here on, every status property and UI query
            // dereferences mBackupProcessor.
            mBackupProcessor = BackupTaskProcessor.LoadCurrentProcessor(this);
            mBackupProcessor.StartBackupProcessWorker();
            
            return true;
        }
        public virtual void ForceStart()
        {
            // A forced run resumes a paused set first. Resume clears Paused and rewrites the set
            // record without forcing a cloud sync.
            if(Paused)Resume(false);
            if (mBackupProcessor != null) mBackupProcessor.ForceStart();

        }//ForceStart()
        /// <summary>
        /// Pause and Resume only flip the flag and rewrite the set record through SaveSet; the
        /// folders and schedule are not rewritten.
        /// </summary>
        public virtual void Pause(bool ForceSyncCloud = false)
        {
            Paused = true;
            SaveSet(ForceSyncCloud);
        }//Pause
        public virtual void Resume(bool ForceSyncCloud = false)
        {
            Paused = false;
            SaveSet(ForceSyncCloud);
        }//Resume
        public virtual void TakeSnapshot(string SnapshotName,bool FullSnapshot)
        {
            // As in ForceStart, a snapshot request on a paused set resumes it before handing off
            // to the processor.
            if (Paused) Resume(false);
            if (mBackupProcessor != null) mBackupProcessor.TakeSnapshot( SnapshotName,  FullSnapshot);
        }

        // Function for BackupTaskProcessor
        public virtual void AddRunningTask(GladBackupSubRunningTask st)
        {
            // The processor calls this method and RemoveRunningTask. Both take the same lock that
            // GetRuningTasks uses.
            lock(mRunningTasks)
            {
                try
                {
                    mRunningTasks.Add(st);
                }
                catch(Exception )
                {
                    ;
                }
            }
        }
        public virtual void RemoveRunningTask(GladBackupSubRunningTask st)
        {
            lock (mRunningTasks)
            {
                try
                {
                    mRunningTasks.Remove(st);
                }
                catch (Exception )
                {
                    ;
                }
            }


        }
        public virtual List<GladBackupSubRunningTask> GetRuningTasks()
        {
            // Copies the list under the lock, so callers can enumerate the result while the
            // processor keeps changing mRunningTasks.
            List<GladBackupSubRunningTask> rc = new List<GladBackupSubRunningTask>();
            lock (mRunningTasks)
            {
                foreach (GladBackupSubRunningTask r in mRunningTasks)
                    rc.Add(r);
            }
            return rc;
        }

        /// <summary>
        /// Renaming changes SetName in memory only and always reports success. Persisting the new
        /// name needs a later Save or SaveSet.
        /// </summary>
        public virtual Result SetSetName(string NewName)
        {
            Result rc = new Result();

            SetName = NewName;
            rc.Success = true;
            return rc;
        }
        public virtual string IconColor
        {
            // These style colors come from the shared style context, so every set returns the same
            // values.
            get{ return MMCStyleBase.StyleContext.IconColor;}
        }
        public virtual string BtnColor
        {
            get
            {
                return MMCStyleBase.StyleContext.BtnColor;
            }
        }
        public virtual string HightLightBorderColor
        {
            get
            {
                return MMCStyleBase.StyleContext.HightLightBorderColor;
            }
        }

        //===================
        public string LastFullBackupTime
        {
            get
            {
                return CommonUtilsShared.GetRelativeTimeString(mBackupProcessor.LastFullBackupTime);
            }
        }
        public virtual string LastBackupTime
        {
            get
            {
                // The properties based on LastTaskRun return an empty string until the processor
                // has a LastTaskRun to report.
                if (mBackupProcessor.LastTaskRun == null)
                    return "";
                else
                    return CommonUtilsShared.GetRelativeTimeString(mBackupProcessor.LastTaskRun.StartTime);
            }
        }
        public virtual string NextBackupTime
        {
            get
            {
                // A paused set shows the literal word instead of a next start time.
                if (Paused)
                    return "Paused";
                return CommonUtilsShared.GetRelativeFutureTimeString(mBackupProcessor.NextBackupStartTime);
            }
        }
        public virtual string LastBackupDuration
        {
            get
            {
                // The duration spans from the last run's StartTime to its EndTime.
                if (mBackupProcessor.LastTaskRun == null)
                    return ""; 
                else
                    return CommonUtilsShared.GetRelativeTimeDuration(mBackupProcessor.LastTaskRun.StartTime, mBackupProcessor.LastTaskRun.EndTime);
            }
        }
        public virtual BackupScheduleSettings ScheduleSettings
        {
            get
            {
                return mScheduleSettings;
            }
            set
            {
                mScheduleSettings = value;
            }
        }
        public virtual string FileCount
        {
            get
            {
                if (mBackupProcessor.LastTaskRun == null)
                    return "";
                else
                    return "" + mBackupProcessor.LastTaskRun.FileCount;
            }
        }
        public virtual long TaskProgress
        {
            get
            {
                // CurrentTaskRun is read once into a local, so the null check and the later reads
                // use the same run object.
                BackupTaskRun ctr = mBackupProcessor.CurrentTaskRun;
                if (ctr == null)
                    return 0;
                
                long tc = ctr.TotalTaskCount;
                long pc = ctr.ProcessedCount;

                // A run with no tasks yet reports 0 instead of dividing by zero.
                if (tc == 0)
                    return 0;

                // Clamping keeps the percentage from going above 100.
                if (pc > tc)
                    pc = tc;

                // Example: 50 processed of 200 gives (100.0*50)/200 = 25. With 250 processed of
                // 200, pc is clamped to 200 and the result is 100.
                return (int)( (100.0 * pc) / tc);
            }
            set
            {

            }
        }
        public virtual string BackupSize
        {
            get
            {
                if (mBackupProcessor.LastTaskRun == null)
                    return "";
                else
                    return CommonUtilsShared.FormatBytes(mBackupProcessor.LastTaskRun.TotalSize);
            }
        }
        public virtual string DeletdCount
        {
            get
            {
                if (mBackupProcessor.LastTaskRun == null)
                    return "";
                else
                    return "" + mBackupProcessor.LastTaskRun.DeleteCount;
            }
        }
        public virtual int TotalTaskCount
        {
            get
            {
                BackupTaskRun ctr = mBackupProcessor.CurrentTaskRun;
                if (ctr == null)
                    return 0;
                else
                    return ctr.TotalTaskCount;
            }
        }
        public virtual long ProcessedCount
        {
            get
            {
                BackupTaskRun ctr = mBackupProcessor.CurrentTaskRun;
                if (ctr == null)
                    return 0;
                else
                    return ctr.ProcessedCount;
            }
        }
        public virtual long FailedTaskCount
        {
            get
            {
                if (mBackupProcessor.CurrentTaskRun != null)
                    return mBackupProcessor.CurrentTaskRun.FailedCount;
                else
                    return 0;
            }
        }

        //------------------
        public virtual List<TargetFolder> TargetFolders
        {
            get { return mTargetFolders; }
            // Assigning a new list does not subscribe its folders; subscription happens in
            // Initialize or AddTargetFolder.
            set { mTargetFolders = value; }
        }
        public BackupTaskProcessor TaskProcessor
        {
            get { return mBackupProcessor; }
        }

        //---------
        private void SubscribeToFolderChanges(IEnumerable<TargetFolder> folders)
        {
            foreach (TargetFolder f in folders)
            {
                // Folders without a monitor root are skipped. If subscribing one folder fails, the
                // failure is traced and the loop continues with the rest.
                if (String.IsNullOrEmpty(f.MonitorRootFolder))
                    continue;
                try
                {
                    FolderChangeMonitorMgr.SubscribeToFolderChange(f.MonitorRootFolder, f);
                }
                catch (Exception ex)
                {
                    GTrace.TraceException("[SubscribeToFolderChanges]Failed to monitor:" + f.MonitorRootFolder, ex);
                }


            }//foreach
        }
        //---
        public void OnChange(WatcherChangeTypes ChangeType, String ChangeTarget, String OldTarget)
        {

        }//OnChange(WatcherChangeTypes ChangeType, String ChangeTarget, String OldTarget)


        //------------------
        public bool IsIncludedAsTargetFolder(string RealPath)
        {
            foreach (TargetFolder f in mTargetFolders)
            {
                // Matches only the exact root, ignoring case; a path below a target folder does
                // not count.
                if (String.Compare(f.TargetFolderRoot, RealPath, true) == 0)
                    return true;
            }
            return false;
        }
        //-------------------

        public bool Delete()
        {
            // Deletes each folder record, then the schedule, then the set record. Only the result
            // of the last deletion is returned.
            foreach (TargetFolder tf in mTargetFolders)
                tf.Delete();
            if (ScheduleSettings != null)
                ScheduleSettings.Delete();

            return CSSettings.DeleteCloudUserSetting(SetId.ToString(), "cloud_backup_sets", false);
        }
        public bool Save(bool ForceSyncCloud)
        {
            // Writes every folder and the schedule before the set record; calling SaveSet alone
            // skips them.
            foreach (TargetFolder tf in mTargetFolders)
                tf.Save(ForceSyncCloud);
            if (ScheduleSettings != null)
                ScheduleSettings.Save(ForceSyncCloud);

            return SaveSet(ForceSyncCloud);
        }
        
        public bool SaveSet(bool ForceSyncCloud)
        {
            string s = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(SetId.ToString(), s, "cloud_backup_sets", ForceSyncCloud);
        }
        //*******************************
        //                              *
        //     set target folders       *
        //                              *
        //*******************************
        public void AddIncludePath(string p)
        {
            // Trims the path and collapses doubled backslashes into single ones, so a path typed
            // with doubled separators matches a stored root written with single ones. The
            // comparison ignores case and uses OriginalTargetFolderRoot.
            string np = p.Trim().Replace("\\\\", "\\");
            foreach (TargetFolder atf in mTargetFolders)
            {
                if (String.Compare(atf.OriginalTargetFolderRoot, np, true) == 0)
                {
                    GTrace.TraceI("[BackupMgrBase]Add target folder, already exists:" + p);
                    return;
                }
            }
            GTrace.TraceI("[BackupMgrBase]Add target folder:" + p);
            // The folder is only added to the list here. Unlike AddTargetFolder, it is not
            // subscribed, seeded or saved.
            TargetFolder tf = new TargetFolder(p, this);
            mTargetFolders.Add(tf);
            GTrace.TraceI("[BackupMgrBase]Add target folder:" + p + "," + mTargetFolders.Count);
        }//AddIncludePath
        /// <summary>
        /// Each folder goes through AddTargetFolder, which drops duplicates by TargetFolderRoot.
        /// The whole set is then persisted in one Save.
        /// </summary>
        public virtual void AddTargetFolders(List<TargetFolder> tfs, bool ForceSync=false)
        {
            GTrace.TraceI("[BackupMgrBase][atf]" + tfs.Count);
            foreach (TargetFolder tf in tfs)
            {
                GTrace.TraceI("[BackupMgrBase][atf]+++++++++" + tf.OriginalTargetFolderRoot + "," + tf.TargetFolderRoot + "," + tf.DisplayName);
                if (tf.ExcludedFolderList != null)
                {
                    foreach (ExcludedFolder ef in tf.ExcludedFolderList)
                    {
                        GTrace.TraceI("[BackupMgrBase][atf]" + ef.FolderName);
                    }
                }
                GTrace.TraceI("[BackupMgrBase][atf]---------");

                AddTargetFolder(tf);

            }
            Save(ForceSync);
        }

        public virtual void DeleteTargetFolder(TargetFolder tf1)
        {
            
            foreach (TargetFolder tf in mTargetFolders)
            {
                // Matches by TargetFolderRoot, ignoring case. The loop returns right after Remove,
                // so enumeration does not continue over the changed list.
                if (String.Compare(tf.TargetFolderRoot, tf1.TargetFolderRoot, true) == 0)
                {
                    mTargetFolders.Remove(tf);
                    // Also deletes the folder's stored record, so LoadTargetFolder will not bring
                    // it back.
                    tf.Delete();
                    return;
                }
            }
        }//DeleteTargetFolder(TargetFolder tf1)

        private void AddTargetFolder(TargetFolder tf1)
        {
            // A folder whose root already exists, ignoring case, is ignored without any message.
            foreach (TargetFolder tf in mTargetFolders)
            {
                if (String.Compare(tf.TargetFolderRoot, tf1.TargetFolderRoot, true) == 0)
                {
                    return;
                }
            }
            mTargetFolders.Add(tf1);
            // A new folder is subscribed for change events, then seeded by ForceSync with Created
            // events for its current top-level contents.
            SubscribeToFolderChanges(new[] { tf1 });
            tf1.ForceSync();

        }//AddTargetFolder

        public static BackupSet FromString(string s)
        {
            

            // Deserialization restores the set record only; the folders come from their own
            // settings entries.
            BackupSet rc = FromString<BackupSet>(s);
            if (rc != null)
                rc.LoadTargetFolder();

            return rc;
        }
        public void LoadTargetFolder()
        {
            // This is the same category string that TargetFolder.Save and TargetFolder.Delete
            // build from SetId.
            string settingsprefix = "backup_set_targets-" + SetId.ToString();
            List<NamedValue> tf_s = CSSettings.GetUserSettings(settingsprefix);
            // When no folders are stored, the current list is kept unchanged.
            if (tf_s == null || tf_s.Count == 0)
                return;

            GTrace.TraceI("[BackupMgrBase][loadtarget]" + SetId);
            mTargetFolders = new List<TargetFolder>();
           

            foreach (NamedValue tf1_nv in tf_s)
            {
                TargetFolder tf1 = TargetFolder.FromString(this, tf1_nv.Value);
                // Entries that fail to parse, or that lack an original root, are skipped instead
                // of failing the whole load.
                if (tf1 == null)
                    continue;

                if (String.IsNullOrEmpty(tf1.OriginalTargetFolderRoot))
                    continue;

                GTrace.TraceI("[BackupMgrBase][loadtarget]" + tf1.OriginalTargetFolderRoot);

                mTargetFolders.Add(tf1);
            }

        }

        //=========================================
        //
        //                UI Query
        //
        //=========================================
       
        public virtual List<SubTask> GetDisplayPendingSubTasks(string Status, long MaxCount)
        {
            // The UI queries below pass straight through to the processor, so they need Initialize
            // to have run.
            return mBackupProcessor.GetDisplaySubTasks(Status, MaxCount);
        }
		public virtual Int64 GetSubTaskCountByStatus(String Status)
        {
            return mBackupProcessor.GetSubTaskCountByStatus(Status);
        }
        public bool DeleteSubTask(Int64 Index)
        {
            return mBackupProcessor.DeleteSubTask(Index);
        }

        public virtual List<BackupTaskRun> GetPastBackupRuns()
        {
            return mBackupProcessor.GetPastBackupRuns();
        }

        //----------------------------
        public virtual DirResult ListSnapshotDir(string path, string snapshotid = null, string marker = null, int maxkey = 0, bool folderOnly = false)
        {
            return mBackupProcessor.ListSnapshotDir(path, snapshotid, marker, maxkey, folderOnly);
        }
        


    }
}
