/*
 * Represents one monitored root folder in a backup set. It turns file-system change events under
 * that root into calls on the set's task processor, and it tracks folders excluded from backup. It
 * persists itself as a cloud user setting keyed by its original root, in a category built from the
 * set's SetId. The owning set is linked by the constructor or by FromString, and both then call
 * DecodeParameter. SetExcludeFolderList sends synthetic Deleted and Created events through the
 * same OnChange path that the monitor uses.
 */
using GladCoreLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using user;

namespace DraviFen
{
    [DataContract(Namespace = "")]
    public class TargetFolder : TargetFolderBase, FolderChangeSubscriberInterface
    {
        
        public string IconColor
        {
            get { return MMCStyleBase.StyleContext.IconColor; }
        }
        public string BtnColor
        {
            get
            {
                return MMCStyleBase.StyleContext.BtnColor;
            }
        }
        public string HightLightBorderColor
        {
            get
            {
                return MMCStyleBase.StyleContext.HightLightBorderColor;
            }
        }
        BackupSet mBackupSet = null;
        public BackupSet TargetBackupSet
        {
            get { return mBackupSet; }
            set { mBackupSet = value; }
        }
        
        public TargetFolder(string root,BackupSet bs)
        {
            mBackupSet = bs;
            // Collapses doubled backslashes, so the same root written either way yields the same
            // settings key.
            OriginalTargetFolderRoot = root.Trim().Replace("\\\\", "\\");
            DecodeParameter();
            
        }
        public TargetFolder()
        {

        }
        public void TryAddExcludeFolder(String ef)
        {
            // Only paths under the root are accepted. With root C:\Docs, C:\Docs\tmp is added but
            // C:\Docsx\tmp is not. The prefix check is case-sensitive, and duplicates are not
            // checked.
            if (ef.StartsWith(TargetFolderRoot + "\\"))
                ExcludedFolderList.Add(new ExcludedFolder(ef));
        }

        /// <summary>
        /// The file node is not consulted; the decision rests on the path alone.
        /// </summary>
        public bool IsExcluded(String FullPath, FileNode fn)
        {
            return IsExcludedFolder(FullPath);
        }
        public bool IsExcludedFolder(String FullPath)
        {
            if (ExcludedFolderList == null || ExcludedFolderList.Count == 0)
                return false;

            foreach (ExcludedFolder ef in ExcludedFolderList)
            {
                // Exact, case-insensitive match, so a file inside an excluded folder does not
                // match here.
                if (String.Compare(FullPath, ef.FolderName, true) == 0)
                    return true;
            }
            return false;
        }
        //****************************
        //                           *
        //  FolderChangeMonitorMgr   *
        //                           *
        //****************************
        public string MonitorRootFolder
        {
            // The folder-change monitor watches this root. BackupSet skips the subscription when
            // the root is empty.
            get{ return TargetFolderRoot;}
        }//MonitorRootFolder()

        public void OnChange(WatcherChangeTypes type, String ChangeTarget,String OldTarget)
        {
            // Events outside the filter are dropped before any path rewriting.
            if (!AllowedEvent(type, ChangeTarget))
                return;

            // Every occurrence of the root is replaced by mPrefix. For example, with root C:\Docs
            // and prefix P, C:\Docs\a.txt becomes P\a.txt. The processor receives both the
            // rewritten paths and the raw ones.
            String RealChangeTarget = ChangeTarget.Replace(TargetFolderRoot, mPrefix);
            String realOldTarget = OldTarget;
            if (!String.IsNullOrEmpty(OldTarget))
                realOldTarget = OldTarget.Replace(TargetFolderRoot, mPrefix);

            // Events that arrive before the set has a processor are dropped.
            if(mBackupSet!=null)
            {
                if (mBackupSet.TaskProcessor != null)
                    mBackupSet.TaskProcessor.OnChange(type, RealChangeTarget, realOldTarget, ChangeTarget, OldTarget);
            }

 
        }//OnChange(WatcherChangeTypes type, String ChangeTarget)

        public Boolean AllowedEvent(WatcherChangeTypes type, String ChangeTarget)
        {
            // An empty filter blocks every event. Otherwise the target must begin with the filter,
            // using the culture-sensitive, case-sensitive StartsWith.
            if (String.IsNullOrEmpty(mFilter))
                return false;

            
            if (!ChangeTarget.StartsWith(mFilter))
                return false;

            return true;
        }
        //=============================
        public void ForceSync()
        {
            // Lists only the top level of the root.
            DirResult dr = ClientOSEnv.LocalListDir(TargetFolderRoot,null);

            Result rc = new Result();
            if (dr == null)
                return;

            // A null, failed or empty listing is traced by reason and ends the seeding without
            // sending any events.
            if (!dr.Success)
            {
                if (dr.Reason == FAILED_REASON.PATH_NOT_FOUND.ToString())
                {
                    GTrace.TraceI("[backup][seeding]List dir, not found:" + TargetFolderRoot + "," + dr.Reason);
                }
                else if (dr.Reason == FAILED_REASON.PERMISSION_DENIED.ToString())
                {
                    GTrace.TraceI("[backup][seeding]List dir, access denied:" + TargetFolderRoot + "," + dr.Reason);
                }
                else
                    GTrace.TraceI("[backup][seeding]List dir bad result:" + TargetFolderRoot + "," + dr.Reason);
                return;
            }

            if (dr.Contents == null || dr.Contents.Count == 0)
            {
                GTrace.TraceI("[backup][seeding]List dir empty:" + TargetFolderRoot);
                return;
            }


            // Each top-level entry is reported as Created. The event goes through AllowedEvent and
            // the path rewriting in OnChange like a real change.
            foreach (FileNode fn in dr.Contents)
            {
                string ChangeTarget = TargetFolderRoot + "\\" + fn.Key;
                OnChange( WatcherChangeTypes.Created, ChangeTarget,"");
            }
        }//ForceSync()

        public void SetExcludeFolderList(List<string> efs)
        {
            List<ExcludedFolder> new_efs = new List<ExcludedFolder>();
            foreach (string s in efs)
            {
                bool Transfered = false;
                // A matching entry is moved from the old list to the new one. The break right
                // after Remove stops enumeration of the changed list.
                foreach (ExcludedFolder ef in ExcludedFolderList)
                {
                    if (String.Compare(ef.FolderName, s, true) == 0)
                    {
                        Transfered = true;
                        new_efs.Add(ef);
                        ExcludedFolderList.Remove(ef);
                        GTrace.TraceI("[TargetFolder]Keep old ef:" + s);
                        break;
                    }
                }
                if (Transfered)
                    continue;

                ExcludedFolder nef = new ExcludedFolder(s);
                new_efs.Add(nef);
                GTrace.TraceI("[TargetFolder]add ef:" + s);
                // Newly excluded paths are fed to OnChange as Deleted events.
                OnChange( WatcherChangeTypes.Deleted,s,"");
            }//foreach
            // Entries left in the old list are no longer excluded, so each is reported as Created.
            // Example: with old {A, B} and new {B, C}, B is kept, C gets a Deleted event and A
            // gets a Created event.
            foreach (ExcludedFolder ef in ExcludedFolderList)
            {
                GTrace.TraceI("[TargetFolder]remove ef:" + ef.FolderName);
                OnChange(WatcherChangeTypes.Created, ef.FolderName, "");
            }

            ExcludedFolderList = new_efs;
            // The folder is saved without forcing a cloud sync.
            Save(false);
            return;
        }
        /// <summary>
        /// Same reconciliation as SetExcludeFolderList, but it sends no events and does not save.
        /// </summary>
        public void ClientSetExcludeFolderList(List<string> efs)
        {
            List<ExcludedFolder> new_efs = new List<ExcludedFolder>();
            foreach (string s in efs)
            {
                bool Transfered = false;
                foreach (ExcludedFolder ef in ExcludedFolderList)
                {
                    if (String.Compare(ef.FolderName, s, true) == 0)
                    {
                        Transfered = true;
                        new_efs.Add(ef);
                        ExcludedFolderList.Remove(ef);
                        GTrace.TraceI("[TargetFolder]Keep old ef:" + s);
                        break;
                    }
                }
                if (Transfered)
                    continue;

                ExcludedFolder nef = new ExcludedFolder(s);
                new_efs.Add(nef);
                GTrace.TraceI("[TargetFolder]add ef:" + s);
            }//foreach
            foreach (ExcludedFolder ef in ExcludedFolderList)
            {
                GTrace.TraceI("[TargetFolder]remove ef:" + ef.FolderName);
            }

            ExcludedFolderList = new_efs;
            return;
        }
        public void AddExcludeFolder(String ef)
        {
            // A path already present, ignoring case, is skipped. Nothing is saved or reported in
            // either case.
            foreach (ExcludedFolder old in ExcludedFolderList)
            {
                if (String.Compare(old.FolderName, ef, true) == 0)
                {
                    return;
                }
                         
            }
            ExcludedFolder nef= new ExcludedFolder(ef);
            ExcludedFolderList.Add(nef);
        }

        //--------------
        public bool Delete()
        {
            // Uses the same key and category as Save, so the owning set must be linked first.
            CSSettings.DeleteCloudUserSetting(OriginalTargetFolderRoot, "backup_set_targets-" + mBackupSet.SetId, false);
            
            return true;
        }
        public bool Save(bool ForceSync)
        {
            string s = GetString();
            return CSSettings.AddOrUpdateCloudUserSetting(OriginalTargetFolderRoot, s, "backup_set_targets-" + mBackupSet.SetId, ForceSync);
            
        }
        public static TargetFolder FromString(BackupSet bs, string s)
        {
            // A deserialized folder has no owner until it is linked here. DecodeParameter then
            // runs just as it does in the constructor.
            TargetFolder rc = FromString<TargetFolder>(s);
            if(rc!=null)
            {
                rc.mBackupSet = bs;
                rc.DecodeParameter();
            }
            return rc;
        }
    }
}
