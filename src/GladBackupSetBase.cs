/*
 * Holds a backup set's name, Guid, device id, default flag and paused flag, and converts it to and
 * from JSON, gzip-compressing and prefixing with "GZIP" any text over 5000 characters.
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using Newtonsoft.Json;

namespace DraviFen
{
	[DataContract(Namespace = "")]
	public class GladBackupSetBase
	{
		private string mName = "";
		private Guid mID;
		private string mDeviceId = "";
		private bool mDefaultSet = false;
		private bool mPaused = false;

		[DataMember()]
		[JsonProperty("sn")]
		public string SetName {
			get { return mName; }
			set { mName = value; }
		}

		[DataMember()]
		[JsonProperty("si")]
		public Guid SetId {
			get { return mID; }
			set { mID = value; }
		}	

		[DataMember()]
		[JsonProperty("did")]
		public string DeviceId {
			get { return mDeviceId; }
			set { mDeviceId = value; }
		}

		[DataMember()]
		[JsonProperty("mds")]
		public bool DefaultBackupSet {
			get { return mDefaultSet; }
			set { mDefaultSet = value; }
		}

		[DataMember()]
		[JsonProperty("pau")]
		public bool Paused {
			get { return mPaused; }
			set { mPaused = value; }
		}


		public string GetString ()
		{
			// Ignore drops members at their type default, such as a false Paused or an empty Guid;
			// since the field defaults match those values, reading the text back restores them.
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
