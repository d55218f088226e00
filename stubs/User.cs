// Replaces the product's core library (namespace user), which can't be had: the data types its callers use.
using System.Collections.Generic;

namespace user
{
    public class Result
    {
        public bool Success { get; set; }
        public string Reason { get; set; }
        public string Context { get; set; }
    }

    public class DirResult : Result
    {
        public List<FileNode> Contents { get; set; } = new List<FileNode>();
    }

    public class FileNode
    {
        public string Key { get; set; }
        public bool IsFolder { get; set; }
        public string LastModified { get; set; }
    }

    public class NamedValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class GladSubtask
    {
        public string TaskId { get; set; }
        public long SubtaskId { get; set; }
        public string TaskName { get; set; }
        public string TaskPara1 { get; set; }
        public string TaskPara2 { get; set; }
        public string TaskPara3 { get; set; }
        public string Status { get; set; }
    }

    public enum SubtaskStatus { Pending, Running, Failed, Succeeded, Skipped }

    public enum SeedDataAuditType { PROCESS, PROCESS_ERROR, SCAN_ERROR }
}
