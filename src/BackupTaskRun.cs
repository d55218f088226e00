/*
 * Records one backup run of a set: its status, times and snapshot, plus display strings and
 * colours. A new run starts as STATUS_CREATED with a new id. StartProcess moves it to
 * STATUS_PROCESSING, and EndProcess sets success or error and saves it. Each run is stored under
 * its own id in a group named after the set, and can also be stored as the set's last or current
 * run.
 */
using System;
using Newtonsoft.Json;
using System.Net;
using System.Runtime.Serialization;

using user;
using GladCoreLib;

namespace DraviFen
{
    [DataContract(Namespace="")]
    public class BackupTaskRun : BackupTaskRunBase
    {
        public BackupSet mBackupSet = null;
        public BackupTaskRun(BackupSet bs)
        {
            mBackupSet = bs;
            // Each run gets a new Guid. Save and Delete use it as the setting key, so two runs of
            // the same set keep separate records.
            TaskRunId = Guid.NewGuid().ToString();
            this.BackupTaskStatus = GladBackupTaskStatus.STATUS_CREATED;
        }
        public string DisplayLastStartTime
        {
            get
            {
                return CommonUtilsShared.GetRelativeTimeString(StartTime);
            }
        }
        public string DisplaySnapshotName
        {
            get
            {
                string displayName = "Full backup - ";
                if (!FullBackup) displayName = "Incremental backup - ";
                // Example: an incremental run with no snapshot name gives "Incremental backup - "
                // followed by the relative start time.
                if (string.IsNullOrEmpty(SnapshotName)) return displayName + DisplayLastStartTime;
                return displayName + SnapshotName;
            }
        }
        public string DisplayDuration
        {
            get
            {
                return CommonUtilsShared.GetRelativeTimeDuration(StartTime, EndTime);
            }
        }
        public string StatusIcon
        {
            get
            {
                if( BackupTaskStatus == GladBackupTaskStatus.STATUS_SUCCESS )
                {
                    // Decodes a numeric HTML character reference into one character. A run that is
                    // still created or processing shows "?".
                    return WebUtility.HtmlDecode( "&#XF9;" );
                }
                if (BackupTaskStatus == GladBackupTaskStatus.STATUS_ERROR)
                {
                    return WebUtility.HtmlDecode("&#X10F;");
                }
                return "?";
            }
        }
        public string StatusIconColor
        {
            get
            {
                if (BackupTaskStatus == GladBackupTaskStatus.STATUS_SUCCESS)
                {
                    return "#00A000";
                }
                if (BackupTaskStatus == GladBackupTaskStatus.STATUS_ERROR)
                {
                    return "#A00000";
                }
                // Green for success, red for error, and yellow for every other status.
                return "#A0A000";
            }
        }
        public bool Delete()
        {
            // Removes only this run's own record, so any copy saved as the last or current run
            // stays. The method returns true in every case.
            CSSettings.DeleteCloudUserSetting(TaskRunId, "backup_task_run-" + mBackupSet.SetId, false);
            return true;
        }
        public bool Save()
        {
            string s = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(TaskRunId, s, "backup_task_run-" + mBackupSet.SetId, false); 
        }
        public bool SaveAsLastRun()
        {
            string s = GetString();
            // Keyed by set id rather than run id, so each call replaces the set's previous last
            // run. GetLastTaskRun reads this record back.
            return CSSettings.AddOrUpdateCloudUserSetting(mBackupSet.SetId.ToString(), s, "backup_task_run_last", false);
        }
        public bool SaveAsCurrentRun()
        {
            string s = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(mBackupSet.SetId.ToString(), s, "backup_task_run_current", false);
        }
        /// <summary>
        /// Attaches the set after parsing because the save and delete methods build their keys from
        /// mBackupSet.SetId. A null parse result is returned unchanged.
        /// </summary>
        public static BackupTaskRun FromString(BackupSet bs, string s)
        {
            BackupTaskRun btr = FromString<BackupTaskRun>(s);
            if (btr != null)
            {
                btr.mBackupSet = bs;
            }
            return btr;
        }
        public static BackupTaskRun GetLastTaskRun(BackupSet bs)
        {
            // Any exception from the read or the parse is caught, so callers get null both when no
            // record exists and when reading fails.
            try
            {
                string s = CSSettings.GetSingleUserSetting(bs.SetId.ToString(), "backup_task_run_last");
                if (string.IsNullOrEmpty(s)) return null;
                return BackupTaskRun.FromString(bs, s);
            }
            catch (Exception)
            {
            }
            return null;
        }
        public static BackupTaskRun GetCurrentTaskRun(BackupSet bs)
        {
            try
            {
                string s = CSSettings.GetSingleUserSetting(bs.SetId.ToString(), "backup_task_run_current");
                if (string.IsNullOrEmpty(s)) return null;
                return BackupTaskRun.FromString(bs, s);
            }
            catch (Exception)
            {
            }
            return null;
        }
        public void StartProcess()
        {
            this.BackupTaskStatus = GladBackupTaskStatus.STATUS_PROCESSING;
            this.StartTime = DateTime.Now;
        }
        public void EndProcess( user.Result r )
        {
            this.EndTime = DateTime.Now;
            // A null result counts as a failure. CurrentStatus is written only on failure, so a
            // successful run keeps its earlier status text.
            if (r == null)
            {
                this.BackupTaskStatus = GladBackupTaskStatus.STATUS_ERROR;
                this.CurrentStatus = "Failed";
            }
            else if (r.Success == false)
            {
                this.BackupTaskStatus = GladBackupTaskStatus.STATUS_ERROR;
                this.CurrentStatus = "Failed:" + r.Reason;
            }
            else
            {
                this.BackupTaskStatus = GladBackupTaskStatus.STATUS_SUCCESS;
            }
            // Saves only the per-run record. The last and current copies still need SaveAsLastRun
            // or SaveAsCurrentRun.
            this.Save();
        }
    }
}
