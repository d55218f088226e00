/*
 * Stores a backup set's schedule settings as a string under the setting name
 * "backup_schedule_settings", keyed by the set's id. LoadScheduleSettings returns fresh settings
 * when nothing is stored or the parse gives null, and attaches the BackupSet that Save and Delete
 * need for the key.
 */
using Newtonsoft.Json;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace DraviFen
{
    [DataContract(Namespace="")]
    public class BackupScheduleSettings : BackupScheduleSettingsBase
    {
        /// <summary>
        /// Null after the parameterless constructor; Save and Delete read mBackupSet.SetId, so it
        /// must be set first through the other constructor, TargetBackupSet or
        /// LoadScheduleSettings.
        /// </summary>
        BackupSet mBackupSet = null;
        public BackupScheduleSettings()
        {
        }
        public BackupScheduleSettings(BackupSet bs)
        {
            mBackupSet = bs;
        }
        public BackupSet TargetBackupSet
        {
            get { return mBackupSet; }
            set { mBackupSet = value; }
        }
        public static new BackupScheduleSettings FromString(string s)
        {
            return FromString<BackupScheduleSettings>(s);
        }
        public static BackupScheduleSettings LoadScheduleSettings(BackupSet bs)
        {
            string s = GladCoreLib.CSSettings.GetSingleUserSetting(bs.SetId.ToString(), "backup_schedule_settings");
            if (string.IsNullOrEmpty(s)) return new BackupScheduleSettings(bs);
            BackupScheduleSettings settings = FromString(s);
            if (settings == null) return new BackupScheduleSettings(bs);
            // Attaches the given set to the parsed object so that its later Save and Delete calls
            // can build their key.
            settings.mBackupSet = bs;
            return settings;
        }
        public void Delete()
        {
            GladCoreLib.CSSettings.DeleteCloudUserSetting(mBackupSet.SetId.ToString(),"backup_schedule_settings", false);
        }
        public bool Save(bool ForceSync)
        {
            // Calls SetRunningTime(false) on the task processor before the settings string is
            // stored, and skips the call when the set has no processor.
            if( mBackupSet.TaskProcessor != null )
                mBackupSet.TaskProcessor.SetRunningTime(false);
            string s = GetString();
            return GladCoreLib.CSSettings.AddOrUpdateCloudUserSetting(mBackupSet.SetId.ToString(), s, "backup_schedule_settings", ForceSync);
        }
    }
}
