/*
 * Holds a backup schedule as int and bool fields and converts it to and from a JSON string.
 * ScheduleType takes one of the Schedule_ constants and IntervalType one of the IntervalType_
 * constants, though the setters accept any int. GetString and FromString form a round trip: text
 * longer than 5000 characters is gzip-compressed, Base64-encoded and prefixed with "GZIP", and
 * FromString strips that prefix before parsing.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json;

namespace DraviFen
{
	/// <summary>
	/// Because the class carries DataContract, Json.NET writes only members marked DataMember or
	/// JsonProperty; BackupSetId has no JsonProperty, so it is written under its own name.
	/// </summary>
	[DataContract(Namespace = "")]
	public class BackupScheduleSettingsBase
	{
		private int mScheduleType = Schedule_Daily;
		private int mWeekDay = 0;
		private int mMonthDay = 0;
		private int mStartTime = 19;
		private int mEndTime = 23;

		private int mBackupInterval = 10;
		private int mIntervalType = IntervalType_Minutes;

		private bool mRealTimeSync = true;
		private int mSyncupInterval = 10;

		private string mBackupSetId = "";

		public const int Schedule_Daily = 0;
		public const int Schedule_Weekly = 1;
		public const int Schedule_Monthly = 2;
		public const int Schedule_Continously = 3;

		public const int IntervalType_Minutes = 0;
		public const int IntervalType_Hours = 1;

		[DataMember()]
		[JsonProperty("st")]
		public int ScheduleType
		{
			get { return mScheduleType; }
			set { mScheduleType = value; }
		}


		[DataMember()]
		public string BackupSetId {
			get { return mBackupSetId; }
			set { mBackupSetId = value; }
		}

		[DataMember()]
		[JsonProperty("wkd")]
		public int WeekDay
		{
			get { return mWeekDay; }
			set { mWeekDay = value; }
		}

		[DataMember()]
		[JsonProperty("mhd")]
		public int MonthDay
		{
			get { return mMonthDay; }
			set { mMonthDay = value; }
		}

		[DataMember()]
		[JsonProperty("stt")]
		public int StartTime
		{
			get { return mStartTime; }
			set { mStartTime = value; }
		}

		[DataMember()]
		[JsonProperty("edt")]
		public int EndTime
		{
			get { return mEndTime; }
			set { mEndTime = value; }
		}

		[DataMember()]
		[JsonProperty("bpi")]
		public int BackupInterval
		{
			get { return mBackupInterval; }
			set { mBackupInterval = value; }
		}


		[DataMember()]
		[JsonProperty("ilt")]
		public int IntervalType
		{
			get { return mIntervalType; }
			set { mIntervalType = value; }
		}


		[DataMember()]
		[JsonProperty("rts")]
		public Boolean RealTimeSync
		{
			get { return mRealTimeSync; }
			set { mRealTimeSync = value; }
		}


		[DataMember()]
		[JsonProperty("spi")]
		public int SyncupInterval
		{
			get { return mSyncupInterval; }
			set { mSyncupInterval = value; }
		}



		public string GetString ()
		{
			// Include writes every member even at its type default, so a stored RealTimeSync of
			// false is read back as false instead of falling back to the true initializer.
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
			// Plain JSON from GetString starts with a brace, so only compressed text starts with
			// "GZIP"; Substring(4) drops exactly that prefix.
			if (s.StartsWith ("GZIP"))
				s = StringCompressor.UnzipFromString (s.Substring (4));
			
			return JsonConvert.DeserializeObject<T> (s);
		}





	}
}
