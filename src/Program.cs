using System;
using System.IO;
using System.Reflection;
using GladCoreLib;
using user;

namespace DraviFen
{
    /// <summary>
    /// The start: DraviFen.exe [data folder] [depot folder], or the DRAVIFEN_DATA and DRAVIFEN_DEPOT
    /// environment variables. It reads one command a line from standard input, the command's name and
    /// its fields separated by tabs, and writes one answer a command: OK or FAIL, a tab, then Context or
    /// Reason. It exits when its input ends.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            ClientOSEnv.DataFolder = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("DRAVIFEN_DATA");
            ClientOSEnv.AccessPoint = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("DRAVIFEN_DEPOT");
            if (string.IsNullOrEmpty(ClientOSEnv.DataFolder) || string.IsNullOrEmpty(ClientOSEnv.AccessPoint))
            {
                Console.Error.WriteLine("usage: DraviFen.exe <data folder> <depot folder>");
                return 2;
            }
            Directory.CreateDirectory(ClientOSEnv.DataFolder);
            ClientOSEnv.SessionToken = Environment.GetEnvironmentVariable("DRAVIFEN_SESSION") ?? "";
            ClientOSEnv.InstanceId = Environment.GetEnvironmentVariable("DRAVIFEN_DEVICE") ?? Environment.MachineName;

            BackupMgrBase mgr = new BackupMgrBase();
            mgr.BaseInitalize();
            RestoreManager.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length != 0)
                    Console.WriteLine(Answer(Run(mgr, line.Split('\t'))));
            }
            // The sets' and restores' worker threads never end by themselves.
            Environment.Exit(0);
            return 0;
        }

        static Result Run(BackupMgrInterface mgr, string[] fields)
        {
            MethodInfo m = typeof(BackupMgrInterface).GetMethod(fields[0].Trim());
            if (m == null) return new Result { Reason = "Unknown command:" + fields[0] };

            string joined = string.Join("\n", fields, 1, fields.Length - 1);
            ParameterInfo[] ps = m.GetParameters();
            object[] values;
            if (ps.Length == 0) values = new object[0];
            else if (ps[0].ParameterType == typeof(GSettingRecord)) values = new object[] { new GSettingRecord { Value = joined } };
            else if (ps.Length == 2 && fields.Length == 3) values = new object[] { fields[1], fields[2] };
            else if (ps.Length == 2) return new Result { Reason = "Bad parameter" };
            else values = new object[] { joined };

            try { return (m.Invoke(mgr, values) as Result) ?? new Result { Success = true }; }
            catch (TargetInvocationException ex) { return new Result { Reason = ex.InnerException.Message }; }
        }

        static string Answer(Result r)
        {
            return (r.Success ? "OK\t" + r.Context : "FAIL\t" + r.Reason);
        }
    }
}
