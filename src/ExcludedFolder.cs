/*
 * Holds one excluded folder name, serialized as "fn", and stamps each new instance with the
 * current time in ticks, which is not serialized.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace DraviFen
{
	[DataContract(Namespace = "")]
	public class ExcludedFolder
	{
		private String mFolderName = null;

		[DataMember()]
		[JsonProperty("fn")]
		public String FolderName {
			get { return mFolderName; }
			set { mFolderName = value; }
		}
			
		public long VersionTick { get; set; }

		public ExcludedFolder(String f) {
			FolderName = f;
			VersionTick = DateTime.Now.Ticks;
		}

		public ExcludedFolder() {
			VersionTick = DateTime.Now.Ticks;
		}


	}
}
