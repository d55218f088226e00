/*
 * Tracks one backup task run: its identity, start and end times, status and running counters for
 * files, folders, deletions, skips, failures and bytes. Callers update the counters through the
 * OnSingle and OnAddNewTask methods, each under a lock on the instance, while SyncWithDB
 * recomputes ProcessedCount from totals the caller passes in. PendingTaskCount is derived from
 * TotalTaskCount and ProcessedCount and is not serialized, since the DataContract attribute limits
 * Json.NET to DataMember members. GetString and FromString give the GZIP-prefixed JSON round trip.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using user;
using Newtonsoft.Json;
using GladCoreLib;

namespace DraviFen
{
	[DataContract(Namespace = "")]
	public class BackupTaskRunBase
	{
		private string mTaskRunId = "";
		private string mSnapshotName = "";
		private DateTime mStartTime;
		private DateTime mEndTime;
		private Boolean mFullBackup;
		private GladBackupTaskStatus mRunStatus = GladBackupTaskStatus.BACKUP_UNKNOWN;
		private long mFileCount = 0;
		private long mDeleteCount = 0;
		private long mFolderCount = 0;
		private long mSkipCount = 0;
		private long mTotalSize = 0;
		private String mCurrentStatus = null;
		private long mFailedCount = 0;

		protected int mTotalTaskCount = 0;
		/// <summary>
		/// Starts at -1, meaning not yet known, which makes PendingTaskCount report -1 until
		/// SyncWithDB or Reset assigns it.
		/// </summary>
		protected long mProcessedCount = -1;


		[DataMember()]
		[JsonProperty("trid")]
		public String TaskRunId {
			get { return mTaskRunId; }
			set { mTaskRunId = value; }
		}

		[DataMember()]
		[JsonProperty("ssn")]
		public String SnapshotName {
			get { return mSnapshotName; }
			set { mSnapshotName = value; }
		}

		[DataMember()]
		[JsonProperty("st")]
		public DateTime StartTime {
			get { return mStartTime; }
			set { mStartTime = value; }
		}

		[DataMember()]
		[JsonProperty("et")]
		public DateTime EndTime {
			get { return mEndTime; }
			set { mEndTime = value; }
		}

		[DataMember()]
		[JsonProperty("fb")]
		public Boolean FullBackup {
			get { return mFullBackup; }
			set { mFullBackup = value; }
		}

		[DataMember()]
		[JsonProperty("rs")]
		public GladBackupTaskStatus BackupTaskStatus {
			get { return mRunStatus; }
			set { mRunStatus = value; }
		}

		[DataMember()]
		[JsonProperty("fc")]
		public long FileCount {
			get { return mFileCount; }
			set { mFileCount = value; }
		}

		[DataMember()]
		[JsonProperty("dc")]
		public long DeleteCount {
			get { return mDeleteCount; }
			set { mDeleteCount = value; }
		}

		[DataMember()]
		[JsonProperty("foc")]
		public long FolderCount {
			get { return mFolderCount; }
			set { mFolderCount = value; }
		}

		[DataMember()]
		[JsonProperty("skc")]
		public long SkipCount {
			get { return mSkipCount; }
			set { mSkipCount = value; }
		}

		[DataMember()]
		[JsonProperty("ts")]
		public long TotalSize {
			get { return mTotalSize; }
			set { mTotalSize = value; }
		}

		[DataMember()]
		[JsonProperty("cs")]
		public String CurrentStatus {
			get { return mCurrentStatus; }
			set { mCurrentStatus = value; }
		}

		[DataMember()]
		[JsonProperty("fac")]
		public long FailedCount {
			get { return mFailedCount; }
			set { mFailedCount = value; }
		}

		[DataMember()]
		[JsonProperty("ttc")]
		public int TotalTaskCount {
			get { return mTotalTaskCount; }
			set { mTotalTaskCount = value; }
		}

		[DataMember()]
		[JsonProperty("pc")]
		public long ProcessedCount {
			get { return mProcessedCount; }
			set { mProcessedCount = value; }
		}


		public long PendingTaskCount {
			get {
				// Returns -1 if either side is unknown; otherwise, for example, 10 total tasks
				// with 4 processed gives 6 pending.
				if (mTotalTaskCount == -1 || mProcessedCount == -1)
					return -1;
				return mTotalTaskCount - mProcessedCount;
			}
		}



		// Thread safe update stat counters
		public void OnSingleTaskFailed ()
		{
			// Each counter method locks the instance so that concurrent ++ updates, which are
			// read-modify-write steps, are not lost.
			lock (this) {
				mFailedCount++;
			}
		}

		public void OnSingleTaskSkipped ()
		{
			lock (this) {
				mSkipCount++;
			}
		}

		public void OnSingleFileDeleted ()
		{
			lock (this) {
				mDeleteCount++;
			}
		}

		public void OnSingleFileUploaded (long size)
		{
			lock (this) {
				mFileCount++;
				// Goes through the TotalSize property inside the same lock, so the file count and
				// byte total change together.
				TotalSize += size;
			}
		}


		public void SyncWithDB (long CurrentTotal, long CurrentDone)
		{
			lock (this) {
				GTrace.TraceI ("[br][syncwitdb]" + TotalTaskCount + "," + CurrentTotal + "," + CurrentDone);
				// Worked example: with TotalTaskCount 100, CurrentTotal 30 and CurrentDone 5,
				// ProcessedCount becomes 100 - 30 + 5 = 75, so PendingTaskCount becomes 25.
				ProcessedCount = TotalTaskCount - CurrentTotal + CurrentDone;
			}
		}

		public void OnAddNewTask ()
		{
			lock (this) {
				TotalTaskCount++;
			}
		}

		public void Reset ()
		{
			// Clears the task totals and the failure and skip counts but leaves FileCount,
			// DeleteCount and TotalSize; ProcessedCount becomes 0, so PendingTaskCount reads 0
			// rather than -1 afterwards.
			TotalTaskCount = 0;
			ProcessedCount = 0;
			FailedCount = 0;
			SkipCount = 0;
			GTrace.TraceI ("[br][Reset]" + TotalTaskCount);
		}


		public string GetString ()
		{
			string str = JsonConvert.SerializeObject (this, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings {
				DefaultValueHandling = DefaultValueHandling.Include
			});

			if (str.Length > 5000) {
				str = "GZIP" + StringCompressor.ZipToString (str);
			}
			return str;

		}

		public static T FromString<T> (string s)
		{
			if (s.StartsWith ("GZIP"))
				s = StringCompressor.UnzipFromString (s.Substring (4));
			
			return JsonConvert.DeserializeObject<T> (s);
		}

	}
}
