/*
 * A serializable snapshot of one backup set's display values. It is taken at construction, so it
 * can be sent or shown without touching the live set. Each field starts as an empty string or
 * zero, with status Stopped and not paused. The copying constructor overwrites these defaults from
 * the set's computed properties and from its processor.
 */
using GladCoreLib;
using System.Collections.Generic;
using System.Runtime.Serialization;
using user;

namespace DraviFen
{
    [DataContract(Namespace = "")]
    public class BackupSetStatus
    {
        string mLastBackupTime = "";
        [DataMember]
        public string LastBackupTime
        {
        	get { return mLastBackupTime; }
        	set { mLastBackupTime = value; }
        }
        string mNextBackupTime = "";
        [DataMember]
        public string NextBackupTime
        {
        	get { return mNextBackupTime; }
        	set { mNextBackupTime = value; }
        }
        string mLastBackupDuration = "";
        [DataMember]
        public string LastBackupDuration
        {
        	get { return mLastBackupDuration; }
        	set { mLastBackupDuration = value; }
        }
        string mFileCount = "";
        [DataMember]
        public string FileCount
        {
        	get { return mFileCount; }
        	set { mFileCount = value; }
        }
        /// <summary>
        /// Holds the 0 to 100 percentage computed by BackupSet.TaskProgress.
        /// </summary>
        long mTaskProgress = 0;
        [DataMember]
        public long TaskProgress
        {
        	get { return mTaskProgress; }
        	set { mTaskProgress = value; }
        }
        string mBackupSize = "";
        [DataMember]
        public string BackupSize
        {
        	get { return mBackupSize; }
        	set { mBackupSize = value; }
        }
        string mDeletdCount = "";
        [DataMember]
        public string DeletdCount
        {
        	get { return mDeletdCount; }
        	set { mDeletdCount = value; }
        }
        int mTotalTaskCount = 0;
        [DataMember]
        public int TotalTaskCount
        {
        	get { return mTotalTaskCount; }
        	set { mTotalTaskCount = value; }
        }
        long mProcessedCount = 0;
        [DataMember]
        public long ProcessedCount
        {
        	get { return mProcessedCount; }
        	set { mProcessedCount = value; }
        }
        long mFailedTaskCount = 0;
        [DataMember]
        public long FailedTaskCount
        {
        	get { return mFailedTaskCount; }
        	set { mFailedTaskCount = value; }
        }
        /// <summary>
        /// This value comes from the processor rather than from the set, so the constructor needs
        /// bs.TaskProcessor to be non-null.
        /// </summary>
        GladBackupTaskStatus mBackupTaskStatus = GladBackupTaskStatus.Stopped;
        [DataMember]
        public GladBackupTaskStatus BackupTaskStatus
        {
        	get { return mBackupTaskStatus; }
        	set { mBackupTaskStatus = value; }
        }
        bool mPaused = false;
        [DataMember]
        public bool Paused
        {
        	get { return mPaused; }
        	set { mPaused = value; }
        }
        //--------
        List<GladBackupSubRunningTask> mRunningTasks = new List<GladBackupSubRunningTask>();
        [DataMember]
        public List<GladBackupSubRunningTask> RunningTasks
        {
            get { return mRunningTasks; }
            set { mRunningTasks = value; }
        }
        

        
        /// <summary>
        /// Reads each BackupSet property once. Those properties dereference the set's processor, so
        /// the set must already be initialized.
        /// </summary>
        public BackupSetStatus(BackupSet bs)
        {
            LastBackupTime = bs.LastBackupTime;
            NextBackupTime = bs.NextBackupTime;
            LastBackupDuration = bs.LastBackupDuration;
            FileCount = bs.FileCount;
            TaskProgress = bs.TaskProgress;
            BackupSize = bs.BackupSize;
            DeletdCount = bs.DeletdCount;
            TotalTaskCount = bs.TotalTaskCount;
            ProcessedCount = bs.ProcessedCount;
            FailedTaskCount = bs.FailedTaskCount;
            Paused = bs.Paused;
            BackupTaskStatus = bs.TaskProcessor.BackupTaskStatus;
            // GetRuningTasks returns a copy taken under the set's lock, so later changes in the
            // set do not appear in this snapshot.
            RunningTasks = bs.GetRuningTasks();
        }
        /// <summary>
        /// The parameterless form keeps the declared defaults.
        /// </summary>
        public BackupSetStatus()
        {}
    }
}
