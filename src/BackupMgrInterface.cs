/*
 * Program.Run matches a command line's first tab field to these method names by reflection, so
 * each name must stay unique: an overload makes GetMethod throw AmbiguousMatchException, which Run
 * does not catch. A line such as ListSnapshotDir, a tab, a, a tab, b reaches a one-string method
 * as Para "a\nb".
 */
using GladCoreLib;
using user;

namespace DraviFen
{
    /// <summary>
    /// The commands of the backup manager, each string-in and Result-out, as BackupMgrBase serves them.
    /// </summary>
    public interface BackupMgrInterface
    {
        /// <summary>
        /// Parameterless commands drop any fields that follow the name on the line.
        /// </summary>
        Result GetAllBackupSetsString();
        Result ListSnapshotDir(string Para);
        Result GetPastBackupRuns(string SetId);
        Result GetRestoreTasks();
        Result GetDisplayPendingSubTasks(string Para);
        Result GetSubTaskCountByStatus(string Para);
        Result GetRestorePendingSubTasks(string Para);
        Result GetRestoreRunningTasks(string Para);
        Result GetRestoreSubTaskCountByStatus(string Para);
        Result GetRestoreTask(string Para);
        Result GetRestoreTaskItems(string Para);
        Result GetSnapshots(string SetId);
        Result GetDeviceSnapshots(string Para);
        Result ListDeviceSnapshotDir(string Para);
        Result GetBackupSetStatus(string SetId);
        /// <summary>
        /// Run fills these two only when the line holds exactly two fields after the name; any
        /// other count answers FAIL with Bad parameter.
        /// </summary>
        Result SetBackupSetName(string SetId, string Name);
        Result SaveBackupSetScheduleSettings(string Para);
        Result GetBackupSetScheduleSettings(string SetId);
        Result GetBackupSetTargetFolders(string SetId);
        /// <summary>
        /// The fields after the name, joined by newlines, become the record's Value; with nothing
        /// returned, Run answers OK unless this throws.
        /// </summary>
        void MigrateLegacySettings(GSettingRecord gsr);
        Result PauseBackupSet(string SetId);
        Result ResumeBackupSet(string SetId);
        Result AddSnapshot(string Para);
        Result ForceStartBackupSet(string SetId);
        Result DeleteBackupSet(string SetId);
        Result PollBackupSetRun(string SetId);
        Result AddNewBackupSet(string Para);
        Result AddTargetFolder(string Para);
        Result EditTargetFolder(string Para);
        Result DeleteTargetFolder(string Para);
        Result EditBackupSet(string Para);
        Result AddRestoreTask(string Para);
        Result PollRestoreTaskStatus(string TaskId);
        Result GetRestoreAudit(string RestoreTaskId);
        Result DeleteRestoreTask(string TaskId);
        Result RetryRestoreTask(string TaskId);
        Result GetRestoreAuditEx(string Para);
    }
}
