/*
 * Describes one backup source folder. Only OriginalTargetFolderRoot and ExcludedFolderList are
 * serialized, so DecodeParameter must run after OriginalTargetFolderRoot is set or read back; it
 * derives the real TargetFolderRoot, the display name, and the filter and prefix fields. A value
 * in angle brackets such as "<Desktop>" names a special folder, and anything else is treated as a
 * path, with environment variables expanded when it contains "%".
 */
using System;
using System.Runtime.Serialization;
using System.Xml;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using GladCoreLib;

namespace DraviFen
{
	[DataContract(Namespace = "")]
	public class TargetFolderBase
	{
		protected string mDisplayName = null;
		protected String mTargetFolderRoot = null;
		protected String mFilter = null;
		protected string mPrefix = null;
		protected List<ExcludedFolder> mExcludedFolderList = new List<ExcludedFolder>();

		protected string mOriginalTargetFolderRoot = null;


		[DataMember()]
		[JsonProperty("otfr")]
		public String OriginalTargetFolderRoot {
			get { return mOriginalTargetFolderRoot; }
			set { mOriginalTargetFolderRoot = value; }
		}

		[DataMember()]
		[JsonProperty("efl")]
		public List<ExcludedFolder> ExcludedFolderList {
			get { return mExcludedFolderList; }
			set { mExcludedFolderList = value; }
		}


		public String DisplayName {
			get {
				// OriginalTargetFolderRoot must be non-null here; a plain path is shown as is,
				// while a placeholder shows the name that DecodeParameter stored.
				if (!OriginalTargetFolderRoot.StartsWith ("<"))
					return OriginalTargetFolderRoot;
				else
					return mDisplayName;
			}
			set { mDisplayName = value; }
		}

		public String TargetFolderRoot {
			get { return mTargetFolderRoot; }
			set { mTargetFolderRoot = value; }
		}



		public string GetString ()
		{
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


		public void DecodeParameter ()
		{
			if (OriginalTargetFolderRoot == "<Desktop>") {
				mDisplayName = "Desktop Folder";
				TargetFolderRoot = System.Environment.GetFolderPath (Environment.SpecialFolder.DesktopDirectory);
			} else if (OriginalTargetFolderRoot == "<Document>") {
				mDisplayName = "Documents Folder";
				TargetFolderRoot = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
			} else if (OriginalTargetFolderRoot == "<Video>") {
				mDisplayName = "Video Folder";
				TargetFolderRoot = System.Environment.GetFolderPath (Environment.SpecialFolder.MyVideos);
			} else if (OriginalTargetFolderRoot == "<Music>") {
				mDisplayName = "Music Folder";
				TargetFolderRoot = System.Environment.GetFolderPath (Environment.SpecialFolder.MyMusic);
			} else if (OriginalTargetFolderRoot == "<Fav>") {
				mDisplayName = "Favorites Folder";
				TargetFolderRoot = System.Environment.GetFolderPath (Environment.SpecialFolder.Favorites);
			} else if (OriginalTargetFolderRoot == "<Picture>") {
				mDisplayName = "Picture Folder";
				TargetFolderRoot = System.Environment.GetFolderPath (Environment.SpecialFolder.MyPictures);
			} else {
				// For a plain path the stored name is its last segment, for example "Photos" for
				// C:\Data\Photos, though the DisplayName getter still returns the full path.
				mDisplayName = System.IO.Path.GetFileName (OriginalTargetFolderRoot);

				// Example: %USERPROFILE%\Docs becomes the Docs folder under the user's profile
				// directory; paths without "%" are used unchanged.
				if (OriginalTargetFolderRoot.Contains ("%"))
					TargetFolderRoot = System.Environment.ExpandEnvironmentVariables (OriginalTargetFolderRoot);
				else
					TargetFolderRoot = OriginalTargetFolderRoot;

			}

			GTrace.TraceI ("[backup][TargetFolder]" + mDisplayName + "," + OriginalTargetFolderRoot + "," + TargetFolderRoot);

			// The filter appends a backslash, so C:\Data becomes C:\Data\; the prefix is the
			// root's last segment, and it is empty if the root ends with a separator.
			mFilter = TargetFolderRoot + "\\";
			mPrefix = System.IO.Path.GetFileName (TargetFolderRoot);
		}
	}
}
