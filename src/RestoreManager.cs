/*
 * Keeps a static, lock-guarded list of restore tasks and offers static entry points that take
 * string parameters (bare task ids, newline-separated fields, or base64 text) and answer with a
 * Result whose Success, Reason and Context carry the outcome. Tasks enter the list in two ways:
 * Start rebuilds them from the "restore_task" user settings, and AddRestoreTask saves, starts and
 * then registers a new one. The query methods find a task by turning the id into a Guid and
 * scanning the list under the lock. They then read its status, audit entries, sub-tasks or the
 * task itself, and most of them serialize the answer to JSON with Newtonsoft. Deleting by id falls
 * back to removing the cloud setting when the id is not in the list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GladCoreLib;
using user;
using Newtonsoft.Json;



namespace DraviFen
{
    public class RestoreManager
    {
        // List of restore tasks
        static List<RestoreTask> mRestoreTasks = new List<RestoreTask>();

        /*
         * This function gets all the restore tasks
         */
        public static List<RestoreTask> GetRestoreTasks()
        {
            // The caller gets back the same list instance the other methods change; the lock is
            // held only while the reference is returned.
            lock (mRestoreTasks)
                return mRestoreTasks;
        }


        /*
         * This function deletes a the restore task
         */
        public static void DeleteRestoreTask(RestoreTask rt )
        {
            // The task is deleted with false before the list is searched, so this happens even
            // when rt is not in the list; the string overload instead passes true.
            rt.Delete(false);   // delete the task itself

            lock (mRestoreTasks)
            {
                // find the restore task in the current list
                foreach (RestoreTask t in mRestoreTasks)
                {
                    // delete the selected restore task
                    if (t.TaskId.Equals(rt.TaskId))
                    {

                        // Removing an element while a foreach runs over the list would make the
                        // next iteration throw; the return right after Remove ends the loop first.
                        mRestoreTasks.Remove(t);
                        return;
                    }
                }
            }

        }

        /*
         * This function deletes a the restore task
         */
        public static Result DeleteRestoreTask(string TaskId)
        {
            Result rt = new Result();
            lock (mRestoreTasks)
            {
                // find the restore task in the current list
                foreach (RestoreTask t in mRestoreTasks)
                {
                    // delete the selected restore task
                    if (t.TaskId.Equals(new Guid(TaskId)))
                    {
                        t.Delete(true);
                        mRestoreTasks.Remove(t);
                        rt.Success = true;
                        return rt;
                    }
                }            
            }
            // not in the current task, delete it from the cloud settings

            rt.Success = CSSettings.DeleteCloudUserSetting(TaskId, "restore_task", true );
            return rt;
        }


        /*
         *   restore task param:
         *  <devicid>
         *  \n
         *  <set id>   <set name> 
         *  \n
         *  <snapshot name>  <gmt>
         *  \n
         * <restore option>|<other path>
         *  <restoreitemid> (original path ) [|excluded item ori paht]
         *  \n
         *  <restoreitemid >
         * 
         */
        public static Result AddRestoreTask(string Para)
        {
            Result re = new Result();
            // Every early exit returns the Result with only Reason set, so Success keeps whatever
            // default Result gives it.
            if (string.IsNullOrEmpty(Para))
            {
                re.Reason = "Empty parameter";
                return re;
            }

            try
            {
                // Para must be base64 of UTF-8 text; invalid base64 throws FormatException, which
                // the catch below turns into Reason.
                byte[] byParam = Convert.FromBase64String(Para);
                string strParam = System.Text.Encoding.UTF8.GetString(byParam);
                // split it 
                string[] vParam = strParam.Split('\n');

                // Five lines is the minimum: device, set, snapshot, option, and item lines from
                // index 4 on; blank item lines still pass this check and are weeded out later.
                if (vParam.Length < 5)
                {
                    re.Reason = "Bad parameter";
                    return re;
                }

                string DeviceId = vParam[0].Trim();
                // The set and snapshot lines are each split as "first|second"; if a line has no
                // '|', reading the second field throws IndexOutOfRangeException, caught below.
                string[] vset = vParam[1].Trim().Split('|');
                string[] vss = vParam[2].Trim().Split('|');
                string[] vopt = vParam[3].Trim().Split('|');

                RestoreTask rt = new RestoreTask();

                // Example: the option line "3|1|D:\out" gives LocationType other, RestoreOption
                // from 1 and OtherLocation "D:\out"; any first field other than "0", "2" or "3",
                // including "1", leaves downloads.
                rt.LocationType = RestoreLocationType.downloads;
                if ( vopt[0] == "0" )
                    rt.LocationType = RestoreLocationType.original;
                else if (vopt[0] == "2")
                    rt.LocationType = RestoreLocationType.desktop;
                else if (vopt[0] == "3")
                    rt.LocationType = RestoreLocationType.other;
                    
                // int.Parse throws on non-numeric text, and the enum cast takes any integer,
                // whether or not it matches a named member.
                rt.RestoreOption= (RestoreExistFileOption)int.Parse(vopt[1]);

                rt.DeviceId = DeviceId;
                rt.SetId = new Guid(vset[0]);
                rt.SetName = vset[1];
                rt.SnapshotId = vss[0];
                rt.Snapshotname = vss[1];
                // OtherLocation is set only when the option line has exactly three fields; with
                // two or with four or more it stays unset.
                if( vopt.Length == 3 )
                    rt.OtherLocation = vopt[2];

                // restore items
                for (int i = 4; i < vParam.Length; i++)
                {
                    // Each item line has the form "first|second|excluded...", with the first field
                    // stored as OriginalPath and the second passed to the RestoreItem constructor;
                    // blank lines are skipped.
                    if( string.IsNullOrEmpty( vParam[i] ) ) continue;

                    string[] vitem = vParam[i].Split('|');
                    // Lines whose first field is empty or only whitespace are skipped, but a
                    // non-blank line with no '|' has one field, so reading vitem[1] throws and the
                    // whole task is rejected through the catch.
                    if( string.IsNullOrEmpty( vitem[0] ) ) continue;
                    if( string.IsNullOrEmpty( vitem[0].Trim() ) ) continue;

                    if( string.IsNullOrEmpty( vitem[1] ) ) continue;
                    if( string.IsNullOrEmpty( vitem[1].Trim() ) ) continue;
                    
                    RestoreItem item = new RestoreItem ( vitem[1].Trim(),
                        true, rt.TaskId.ToString() );
                    item.OriginalPath = vitem[0].Trim();
                    // exclude items
                    for (int j = 2; j < vitem.Length; j++)
                    {
                        if( string.IsNullOrEmpty( vitem[j]))continue;
                        if( string.IsNullOrEmpty( vitem[j].Trim() )) continue;
                        // The item and each of its excluded items get rt.TaskId's string as their
                        // third constructor argument.
                        item.ExcludedItems.Add ( new RestoreItem ( vitem[j].Trim(),
                            true, rt.TaskId.ToString()));
                    }

                    rt.RestoreItemList.Add(item);
                }

                // Even with a valid header, a parameter whose item lines were all skipped is
                // refused here and nothing is saved or started.
                if (rt.RestoreItemList.Count == 0)
                {
                    re.Reason = "no selected retore items";
                    return re;
                }

                // ForceSync is true; the other overload saves, starts and only then lists the
                // task.
                AddRestoreTask(rt, true);
                re.Success = true;

            }
            catch (Exception ex)
            {
                // Reason gets ex.ToString(), stack trace included, while the JSON query methods
                // further down report only ex.Message.
                re.Reason = ex.ToString();
            }

            return re;

        }

        /// <summary>
        /// This function will collect task status of a particular restore task
        /// </summary>
        /// <param name="RestoreTaskId"></param>
        /// <returns></returns>
        public static Result PollRestoreTaskStatus( string RestoreTaskId )
        {
            Result r = new Result();

            // find the task in the restore manager's task list
            RestoreTask task = null;
            lock ( mRestoreTasks )
            {
                foreach ( RestoreTask rt in mRestoreTasks )
                {
                    // No try block surrounds this lookup, so a malformed id throws FormatException
                    // to the caller when the list is not empty.
                    if ( rt.TaskId.Equals( new Guid( RestoreTaskId )))
                    {
                        task = rt;
                        break;
                    }
                }
            }

            if ( task == null )
            {
                r.Success = false;
                r.Reason = "Restore task not found";
                return r;
            }


            // Paused is checked first, so a paused task reports "0" whatever its status. Example
            // for a running task with progress 40, total 100, processed 40 and failed 2:
            // "2|40|Total files:100&nbsp;&nbsp;Files restored:40&nbsp;&nbsp;Failed:2".
            if (task.Paused)
            {
                // Pause and resume
                r.Context = "0";       // paused 
            }
            else if (task.TaskStatus == RestoreTaskStaus.discovering || task.TaskStatus == RestoreTaskStaus.processing)
            {
                // processing
                r.Context = "2|" + task.TaskProgress + "|Total files:" + task.TotalTaskCount 
                            + "&nbsp;&nbsp;Files restored:" + task.ProcessedCount
                            + "&nbsp;&nbsp;Failed:" + task.FailedCount;
            }
            else
            {
                // complete or failure
                r.Context = "1|" + task.TaskStatus.ToString();
            }

            r.Success = true;
            return r;

        }


        /// <summary>
        /// This function will retry a failed/incomplete restore task
        /// </summary>
        /// <param name="RestoreTaskId"></param>
        /// <returns></returns>
        public static Result RetryRestoreTask(string RestoreTaskId )
        {
            Result r = new Result();

            // find the task in the restore manager's task list
            RestoreTask task = null;
            lock ( mRestoreTasks )
            {
                foreach ( RestoreTask rt in mRestoreTasks )
                {
                    if ( rt.TaskId.Equals( new Guid( RestoreTaskId )))
                    {
                        task = rt;
                        break;
                    }
                }
            }

            if ( task == null )
            {
                r.Success = false;
                r.Reason = "Restore task not found";
                return r;
            }

            // Retry is called whatever the task's current status or Paused flag; Success is set
            // only after Retry returns without throwing.
            task.Retry();
            r.Success = true;
            return r;
        }


        /// <summary>
        /// Get a restore task's audit
        /// </summary>
        /// <param name="RestoreTaskId"></param>
        /// <returns></returns>
        public static Result GetRestoreAudit( string RestoreTaskId)
        {
            Result r = new Result();

            // find the task in the restore manager's task list
            RestoreTask task = null;
            lock ( mRestoreTasks )
            {
                foreach ( RestoreTask rt in mRestoreTasks )
                {
                    if ( rt.TaskId.Equals( new Guid( RestoreTaskId )))
                    {
                        task = rt;
                        break;
                    }
                }
            }

            if ( task == null )
            {
                r.Success = false;
                r.Reason = "Restore task not found";
                return r;
            }


            // Always asks for a fixed window: offset 0 and at most 400 entries.
            List<TaskProcessAuditEntrty> audits = task.GetAuditTrace( 0, 400 );


            StringBuilder sb = new StringBuilder();
            // A null or empty audit list still yields Success true, with Context as an empty
            // string.
            if ( audits != null && audits.Count != 0 )
            {
                foreach ( TaskProcessAuditEntrty te in audits )
                {
                    // One line per entry with tab-separated type, subject, trace and time; the
                    // time is converted to UTC and written in the "u" universal sortable pattern,
                    // which ends in "Z".
                    sb.AppendLine( te.AuditType.ToString() + "\t"
                                   + te.Subject + "\t" + te.Trace + "\t" 
                                      + te.TraceTime.ToUniversalTime().ToString("u"));
                }
            }

            r.Success = true;
            r.Context = sb.ToString();

            return r;

        }

        // same as GetRestoreAudit, with the following parameter
        // task id: format 1-1-11-1-11
        // offset: long
        // count: int
        // replied with a string list in context
        public static Result GetRestoreAuditEx(string Para)
        {
            Result r = new Result();

            // find the task in the restore manager's task list
            RestoreTask task = null;
            string[] vp = Para.Split('\n');
            // The parameter must be exactly three lines: task id, offset and count; a trailing
            // newline adds a fourth empty element and fails this check.
            if (vp.Length != 3)
            {
                r.Reason = FAILED_REASON.INVALID_PARAM_FORMAT.ToString();
                return r;
            }
            try
            {
                lock (mRestoreTasks)
                {
                    foreach (RestoreTask rt in mRestoreTasks)
                    {
                        // Unlike in PollRestoreTaskStatus, the lookup here is inside the try, so a
                        // malformed id is caught and its message returned as Reason.
                        if (rt.TaskId.Equals(new Guid(vp[0])))
                        {
                            task = rt;
                            break;
                        }
                    }
                }

                if (task == null)
                {
                    r.Success = false;
                    r.Reason = FAILED_REASON.TASK_NOT_FOUND.ToString();
                    return r;
                }

                // A non-numeric offset or count throws from Parse and is reported through the
                // catch.
                List<TaskProcessAuditEntrty> audits = task.GetAuditTrace(long.Parse(vp[1]), int.Parse(vp[2]));
                // A null result becomes an empty list, so Context is "[]" rather than "null".
                if (audits == null)
                    audits = new List<TaskProcessAuditEntrty>();

                string auditString = JsonConvert.SerializeObject(audits, Formatting.None);

                r.Success = true;
                r.Context = auditString;
            }
            catch (Exception ex)
            {
                r.Reason = ex.Message;
                GTrace.TraceException("[GetRestoreAuditEx]", ex);
            }
            return r;
        }

        public static Result GetRestorePendingSubTasks( string Para )
        {
            Result re = new Result();
            RestoreTask rt = null;
            string[] vp = Para.Split('\n');
            // Exactly three lines: task id, a string passed straight to GetDisplayPendingSubTasks,
            // and a value parsed as long.
            if( vp.Length != 3 )
            {
                re.Reason = FAILED_REASON.INVALID_PARAM_FORMAT.ToString();
                return re;
            }

            try
            {

                lock (mRestoreTasks)
                {
                    foreach (RestoreTask brt in mRestoreTasks)
                    {
                        if (brt.TaskId.Equals(new Guid(vp[0])))
                        {
                            rt = brt;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    re.Success = false;
                    re.Reason = FAILED_REASON.TASK_NOT_FOUND.ToString();
                    return re;
                }


                List<GladCoreLib.SubTask> subList = rt.GetDisplayPendingSubTasks( vp[1], long.Parse( vp[2] ));
                // A null result is replaced with an empty list so the JSON is "[]".
                if (subList == null)
                    subList = new List<GladCoreLib.SubTask>();

                string subString = JsonConvert.SerializeObject(subList, Formatting.None);

                re.Success = true;
                re.Context = subString;
            }
            catch (Exception ex)
            {
                re.Reason = ex.Message;
                GTrace.TraceException("[GetRestorePendingSubTasks]", ex);
            }

            return re;

        }

        public static Result GetRestoreRunningTasks( string Para )
        {
            Result re = new Result();
            RestoreTask rt = null;
            try
            {
                lock (mRestoreTasks)
                {
                    foreach (RestoreTask brt in mRestoreTasks)
                    {
                        // Para is the bare task id, with no line splitting, unlike the
                        // neighbouring methods.
                        if (brt.TaskId.Equals(new Guid( Para )))
                        {
                            rt = brt;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    re.Success = false;
                    re.Reason =  FAILED_REASON.TASK_NOT_FOUND.ToString();
                    return re;
                }


                List<GladBackupSubRunningTask> subList = rt.GetRunningTasks();
                // A null result is replaced with an empty list so Context is "[]".
                if (subList == null)
                    subList = new List<GladBackupSubRunningTask>();

                string subString = JsonConvert.SerializeObject(subList, Formatting.None);
               
                re.Success = true;
                re.Context = subString;
            }
            catch (Exception ex)
            {
                re.Reason = ex.Message;
                GTrace.TraceException("[GetRestoreRunningTasks]", ex);
            }

            return re;

        }

        // param: <task id>\n<status/StatusClass>
        public static Result GetRestoreSubTaskCountByStatus( string Para )
        {
            Result re = new Result();
            RestoreTask rt = null;
            string[] vp = Para.Split('\n');
            // Exactly two lines: task id and the status text, which is passed unparsed to
            // GetSubTaskCountByStatus.
            if( vp.Length != 2 )
            {
                re.Reason = FAILED_REASON.INVALID_PARAM_FORMAT.ToString();
                return re;
            }

            try
            {

                lock (mRestoreTasks)
                {
                    foreach (RestoreTask brt in mRestoreTasks)
                    {
                        if (brt.TaskId.Equals(new Guid(vp[0])))
                        {
                            rt = brt;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    re.Success = false;
                    re.Reason = FAILED_REASON.TASK_NOT_FOUND.ToString();
                    return re;
                }


                long countResult = rt.GetSubTaskCountByStatus(vp[1]);

                re.Success = true;
                // The count is sent as its decimal string.
                re.Context = "" + countResult;
            }
            catch (Exception ex)
            {
                re.Reason = ex.Message;
                GTrace.TraceException("[GetRestoreSubTaskCountByStatus]", ex);
            }

            return re;

        }

        /// <summary>
        /// This function will get a restore task itself
        /// </summary>
        /// <param name="RestoreTaksId"></param>
        /// <returns></returns>
        public static Result GetRestoreTask( string RestoreTaksId )
        {
            Result re = new Result();
            RestoreTask rt = null;
            try
            {


                lock (mRestoreTasks)
                {
                    foreach (RestoreTask brt in mRestoreTasks)
                    {
                        if (brt.TaskId.Equals(new Guid(RestoreTaksId)))
                        {
                            rt = brt;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    re.Success = false;
                    re.Reason = FAILED_REASON.TASK_NOT_FOUND.ToString();
                    return re;
                }

                // The whole task object is serialized in one line without indentation, not just
                // selected fields.
                string taskStr = JsonConvert.SerializeObject(rt, Formatting.None);

                re.Success = true;
                re.Context = taskStr;
            }
            catch (Exception ex)
            {
                re.Reason = ex.Message;
                GTrace.TraceException("[GetRestoreSubTaskCountByStatus]", ex);
            }

            return re;

        }

        public static Result GetRestoreTaskItems( string RestoreTaksId )
        {
            Result re = new Result();
            RestoreTask rt = null;
            try
            {


                lock (mRestoreTasks)
                {
                    foreach (RestoreTask brt in mRestoreTasks)
                    {
                        if (brt.TaskId.Equals(new Guid(RestoreTaksId)))
                        {
                            rt = brt;
                            break;
                        }
                    }
                }

                if (rt == null)
                {
                    re.Success = false;
                    re.Reason = FAILED_REASON.TASK_NOT_FOUND.ToString();
                    return re;
                }

                // Only the task's item list is serialized, not the task itself.
                string taskStr = JsonConvert.SerializeObject(rt.RestoreItemList, Formatting.None);

                re.Success = true;
                re.Context = taskStr;
            }
            catch (Exception ex)
            {
                re.Reason = ex.Message;
                GTrace.TraceException("[GetRestoreSubTaskCountByStatus]", ex);
            }

            return re;

        }


        

        /*
         * Add a restore task
         */
        public static void AddRestoreTask(RestoreTask rt, bool ForceSync )
        {
            rt.Save( ForceSync ); // Save the task first so that we can retrive status at the client side
            // The task is added to the list only after Save and Start both return, so lookups by
            // id miss it until then, and if either throws it never enters the list.
            rt.Start();

            lock (mRestoreTasks)
            {
                mRestoreTasks.Add(rt);
            }

        }


        /// <summary>
        /// Call once at startup: each "restore_task" setting value is deserialized into a task,
        /// then initialized, started and listed in that order.
        /// </summary>
        static public void Start()
        {           
            GTrace.TraceI("[restore][mgr]start");

            // Load from task file
            List<NamedValue> vr = CSSettings.GetUserSettings("restore_task");
            // With no stored settings the list stays as it is and the method returns early.
            if ( vr == null || vr.Count == 0 )
            {
                GTrace.TraceI("[restore][mgr]start: no restore tasks");
                return;
            }

            GTrace.TraceI("[restore][mgr]start:" + vr.Count );
            foreach (NamedValue nv in vr )
            {
                try
                {
                    // A value that fails to deserialize, or a task whose Initialize or Start
                    // throws, is logged and skipped without being listed, and the loop goes on
                    // with the next setting.
                    RestoreTask t = RestoreTask.FromString<RestoreTask>(nv.Value);
                    GTrace.TraceI( "[restore][mgr]LOAD:" + t.TaskId + "," + t.SetName );
                    t.Initialize();
                    t.Start();
                    mRestoreTasks.Add(t);
                }
                catch (Exception ex)
                {
                    GTrace.TraceE("[restore][ngr]start,ex:"+ex.ToString());
                    continue;
                }
            }
        }
    }
}
