// Replaces the product's core library (namespace GladCoreLib), which can't be had: its status codes and plain data types.
using System;
using System.Collections.Generic;
using user;

namespace GladCoreLib
{
    public enum FAILED_REASON
    {
        CANNOT_LOAD_BACKUPSET, CANNOT_LIST_SNAPSHOT_DIR, NOT_INITIALIZED, EXISTED, NOT_FOUND, PATH_NOT_FOUND,
        LOCAL_ACCESS_DENIED, PERMISSION_DENIED, INVALID_PARAM_FORMAT, TASK_NOT_FOUND
    }

    // INITIAL_STATUS is 0, so a saved processor state that omits its default loads back as the same value.
    public enum GladBackupStatus
    {
        INITIAL_STATUS, CreatingSeedingList, ProcessingInitialSeeding, SeedingFinished, ProcessingBackup,
        BackupFinished, BackupFailed, ProcessingRestore
    }

    public enum GladBackupTaskStatus
    {
        BACKUP_UNKNOWN, STATUS_CREATED, STATUS_PROCESSING, STATUS_SUCCESS, STATUS_ERROR, ACTIVE, INACTIVE, Stopped
    }

    public class GSettingRecord
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Snapshot
    {
        public string SnapshotId { get; set; }
        public string Name { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class EnumSnapshotResult : Result
    {
        public List<Snapshot> Snapshots { get; set; }
    }

    public class BasicFileInfo
    {
        public bool FileExist { get; set; }
        public bool IsFolder { get; set; }
    }

    // A queued subtask as the display queries list it.
    public class SubTask : GladSubtask
    {
    }

    public class TaskProcessAuditEntrty
    {
        public string AuditType { get; set; }
        public string Subject { get; set; }
        public string Trace { get; set; }
        public DateTime TraceTime { get; set; }
    }

    public class MMCStyleBase
    {
        public static MMCStyleBase StyleContext { get; } = new MMCStyleBase();
        public string IconColor { get; } = "#1E73BE";
        public string BtnColor { get; } = "#2E8B57";
        public string HightLightBorderColor { get; } = "#F0A030";
    }
}
