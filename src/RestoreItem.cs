/*
 * Describes one path chosen for restore, with optional excluded sub-items. It is stored as JSON in
 * cloud user settings, keyed by ItemPath, in a category named from the restore task id. Because
 * the class is a data contract, Json.NET writes only the members tagged as data members, under
 * their short JSON names. The task id and the icon are not stored, so FromString takes the task id
 * as a parameter.
 */
using GladCoreLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using user;

namespace DraviFen
{
    [DataContract(Namespace = "")]
    public class RestoreItem
    {
        protected List<RestoreItem> mExcludedItemList = new List<RestoreItem>();
        protected string mItemPath = "";
        protected string mOrigItemPath = "";
        protected bool mIsFolder = false;

        [DataMember]
        [JsonProperty(PropertyName = "ip")]
        public string ItemPath
        {
            get { return mItemPath; }
            set { mItemPath = value; }
        }
        [DataMember]
        [JsonProperty(PropertyName = "oip")]
        public string OriginalPath
        {
            get { return mOrigItemPath; }
            set { mOrigItemPath = value; }
        }
        [DataMember]
        [JsonProperty(PropertyName = "if")]
        public bool IsFolder
        {
            get { return mIsFolder; }
            set { mIsFolder = value; }
        }
        [DataMember]
        [JsonProperty(PropertyName = "efl")]
        public List<RestoreItem> ExcludedItems
        {
            get { return mExcludedItemList; }
            set { mExcludedItemList = value; }

        }
        /// <summary>
        /// Folders get a fixed marker; files get an icon looked up from their path.
        /// </summary>
        public string ItemIcon
        {
            get
            {
                if (mIsFolder)
                    return "#";
                else
                    return CommonUtilsShared.GetFileIcon(ItemPath);
            }
        }
        public string mRTaskId = null;

        public RestoreItem(string p, bool isf,string tid)
        {
            // The path is trimmed here; it is also the settings key used by Save and Delete.
            ItemPath = p.Trim();
            IsFolder = isf;
            mRTaskId = tid;
        }
        public RestoreItem()
        {

        }
        public bool IsExcluded(string RelPath)
        {
            if (ExcludedItems == null || ExcludedItems.Count == 0)
                return false;

            foreach (RestoreItem ef in ExcludedItems)
            {
                // Exact, case-insensitive match on each excluded item's path; paths nested below
                // an excluded item are not matched.
                if (String.Compare(RelPath, ef.ItemPath, true) == 0)
                    return true;
            }
            return false;
        }

        public bool Delete()
        {
            CSSettings.DeleteCloudUserSetting(ItemPath, "restore_item-" + mRTaskId, false);

            return true;
        }
        public bool Save(bool ForceSync)
        {
            string s = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(ItemPath, s, "restore_item-" + mRTaskId, ForceSync);
        }
        public static RestoreItem FromString(string rtid,string s)
        {
            RestoreItem rc = FromString<RestoreItem>(s);
            if (rc != null)
            {
                rc.mRTaskId = rtid;
            }
            return rc;
        }


        public string GetString()
        {
            // Properties that hold their default values are left out of the JSON.
            string s = JsonConvert.SerializeObject(this, Formatting.Indented, new JsonSerializerSettings() { DefaultValueHandling = DefaultValueHandling.Ignore });

            // JSON longer than 5000 characters is compressed and tagged with the four-character
            // GZIP prefix. For example, 6000 characters of JSON are stored as GZIP followed by the
            // compressed text, and FromString strips exactly those four characters before
            // unzipping.
            if (s.Length > 5000)
            {
                s = "GZIP" + StringCompressor.ZipToString(s);
               
            }

            return s;
            
        }
        public static T FromString<T>(string s)
        {
            if (s.StartsWith("GZIP"))
                s = StringCompressor.UnzipFromString(s.Substring(4));

            return JsonConvert.DeserializeObject<T>(s);
        }
    }
}
