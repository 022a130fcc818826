using Newtonsoft.Json;

namespace SyncFolder.Tests
{
    /// <summary>
    /// Requests as the store app sends them; tasks are serialized the way its DataContract
    /// serializer writes them (enums as numbers).
    /// </summary>
    public static class Requests
    {
        public const int BlindCopy = 0, MirrorOneDirectional = 1, MirrorBiDirectional = 3;
        public const int LocalOrNetwork = 1;

        /// <summary>A task between two local folders; extra holds further MirrorCopyOptions members.</summary>
        public static object Task(string id, string source, string destination, int syncType = MirrorOneDirectional, bool simulate = false, object extra = null)
        {
            var task = Newtonsoft.Json.Linq.JObject.FromObject(new
            {
                ID = id,
                Name = "Task " + id,
                SynchronizationType = syncType,
                SourceDriveType = LocalOrNetwork,
                SourcePath = source,
                DestinationDriveType = LocalOrNetwork,
                DestinationPath = destination
            });
            if (extra != null)
                task.Merge(Newtonsoft.Json.Linq.JObject.FromObject(extra));
            return new { Task = task, SourceDriveLetter = "?:", DestinationDriveLetter = "?:", Simulate = simulate };
        }

        public static object ExecJob(bool shutDown, params object[] tasks)
        {
            return new { Request = "ExecJob", Tasks = JsonConvert.SerializeObject(tasks), IsBGTaskRequest = false, IsFirstSchedularRun = false, ShutDown = shutDown };
        }

        public static object ExecJob(params object[] tasks) => ExecJob(false, tasks);
    }
}
