/*
 * Holds the persisted state of a backup task processor: the GladBackupStatus value, a full-backup
 * day count, the last full-backup and next start times, and a change counter. It converts to and
 * from JSON with the same GZIP-prefixed round trip used for backup schedule settings.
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
	public class BackupTaskProcessorBase
	{
		private GladBackupStatus mBackupStatus = GladBackupStatus.INITIAL_STATUS;

		private int mFullBackupDays = 0;
		private DateTime mLastFullBackupTime = DateTime.Now;
		private DateTime mNextStartTime = DateTime.Now;
		private long mChangesSinceLastSnapshot = 0;


		[DataMember()]
		[JsonProperty("gbs")]
		public GladBackupStatus BackupStatus {
			get { return mBackupStatus; }
			set { mBackupStatus = value; }
		}

		[DataMember()]
		[JsonProperty("fbd")]
		public int FullBackupDays {
			get { return mFullBackupDays; }
			set { mFullBackupDays = value; }
		}

		[DataMember()]
		[JsonProperty("lfbt")]
		public DateTime LastFullBackupTime {
			get { return mLastFullBackupTime; }
			set { mLastFullBackupTime = value; }
		}

		[DataMember()]
		[JsonProperty("nbsst")]
		public DateTime NextBackupStartTime {
			get { return mNextStartTime; }
			set { mNextStartTime = value; }
		}

		[DataMember()]
		[JsonProperty("csls")]
		public long ChangesSinceLastSnapshot {
			get { return mChangesSinceLastSnapshot; }
			set { mChangesSinceLastSnapshot = value; }
		}


		public string GetString ()
		{
			// Ignore omits members equal to their type default, such as a zero FullBackupDays or a
			// default DateTime; on reading, an omitted member keeps its field initializer, which
			// is DateTime.Now for both time fields.
			string str = JsonConvert.SerializeObject (this, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings {
				DefaultValueHandling = DefaultValueHandling.Ignore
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
