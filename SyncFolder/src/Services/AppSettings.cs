/*
 * Stores the app's persistent settings in the local application data container. Simple flags and
 * values each get their own key, account credentials are composite values with a data-protected
 * password, and per-task backup results are composite values under keys TaskResult-0, TaskResult-1
 * and so on. One lazily created instance is reached through Instance, and its constructor loads
 * every stored task result into TaskBackupResults. The task-result methods keep that list and the
 * numbered keys in step, so list position N is stored at TaskResult-N. A one-slot semaphore
 * serializes the task-result methods; the credential and simple setting accessors don't take it.
 */
#region Using Directives

using FluentFTP.Helpers;
using Renci.SshNet.Security;
using SyncFolder.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage;
using Windows.Storage.Streams;

#endregion Using Directives

namespace SyncFolder.Services
{
    public class AppSettings
    {
        /// <summary>
        /// Single shared instance, created on the first read of Instance and kept for the life of
        /// the process.
        /// </summary>
        private static AppSettings sInstance;

        /// <summary>
        /// Reports whether the instance was already created, without creating it, so callers can
        /// avoid the constructor's load of all task results.
        /// </summary>
        public static bool InstanceExists
        {
            get { return sInstance != null; }
        }

        public static AppSettings Instance
        {
            get
            {
                // The instance is created on first use, and that construction immediately runs
                // LoadAllTaskBackupResults.
                if (sInstance == null)
                {
                    sInstance = new AppSettings();
                }

                return sInstance;
            }
        }

        /// <summary>
        /// Message of the last exception caught by GetUserCredentialAsync; it is reset to null at
        /// the start of each call to that method.
        /// </summary>
        public string LastError { get; private set; }

        #region Properties

        public List<TaskBackupResult> TaskBackupResults { get; private set; }

        /// <summary>
        /// One-slot semaphore guarding TaskBackupResults and the TaskResult-N keys. It is not
        /// reentrant, so a method holding it must not call another method that waits on it.
        /// </summary>
        private SemaphoreSlim _settingsSemaphore = new SemaphoreSlim(1);
        private ApplicationDataContainer _localSettings = ApplicationData.Current.LocalSettings;

        /// <summary>
        /// True as soon as any key is stored in local settings, including credentials and task
        /// results, not only the properties below.
        /// </summary>
        public bool Exists
        {
            get { return _localSettings.Values.Count != 0; }
        }

        public bool TermsOfUseAccepted
        {
            get
            {
                // A missing key reads as false, so each boolean setting defaults to off until it
                // is first written.
                return _localSettings.Values.ContainsKey("TermsOfUseAccepted") &&
                    (bool)_localSettings.Values["TermsOfUseAccepted"];
            }
            set { _localSettings.Values["TermsOfUseAccepted"] = value; }
        }

        /// <summary>
        /// Cached version; a Major of 0 means nothing is cached yet, so the getter goes back to
        /// storage.
        /// </summary>
        private Windows.ApplicationModel.PackageVersion _version;
        public Windows.ApplicationModel.PackageVersion Version
        {
            get
            {
                if (_version.Major != 0)
                {
                    return _version;
                }

                // With no stored version, the default all-zero value is returned and nothing is
                // cached, so the next read checks storage again.
                if (!_localSettings.Values.ContainsKey("PackageVersion"))
                {
                    return _version;
                }

                // The version is stored as "Major;Minor;Build;Revision"; for example "1;4;12;0"
                // gives Major 1, Minor 4, Build 12, Revision 0.
                string[] parts = ((string)_localSettings.Values["PackageVersion"]).Split(';');
                _version.Major = Convert.ToUInt16(parts[0]);
                _version.Minor = Convert.ToUInt16(parts[1]);
                _version.Build = Convert.ToUInt16(parts[2]);
                _version.Revision = Convert.ToUInt16(parts[3]);

                return _version;
            }
            set
            {
                // Caches the value and persists it in the same semicolon-separated form the getter
                // parses.
                _version = value;
                _localSettings.Values["PackageVersion"] =
                    string.Format("{0};{1};{2};{3}", _version.Major, _version.Minor, _version.Build, _version.Revision);
            }
        }

        public bool AllwaysScanTarget
        {
            get
            {
                return _localSettings.Values.ContainsKey("AllwaysScanTarget") &&
                    (bool)_localSettings.Values["AllwaysScanTarget"];
            }

            set { _localSettings.Values["AllwaysScanTarget"] = value; }
        }

        public bool DontCopyEmptyFolders
        {
            get
            {
                return _localSettings.Values.ContainsKey("DontCopyEmptyFolders") &&
                    (bool)_localSettings.Values["DontCopyEmptyFolders"];
            }

            set { _localSettings.Values["DontCopyEmptyFolders"] = value; }
        }

        public bool SupportAdvSettingsPerTask
        {
            get
            {
                return _localSettings.Values.ContainsKey("SupportAdvSettingsPerTask") &&
                    (bool)_localSettings.Values["SupportAdvSettingsPerTask"];
            }

            set { _localSettings.Values["SupportAdvSettingsPerTask"] = value; }
        }

        public bool LoggingEnabled
        {
            get
            {
                return _localSettings.Values.ContainsKey("LoggingEnabled") && (bool)_localSettings.Values["LoggingEnabled"];
            }

            set { _localSettings.Values["LoggingEnabled"] = value; }
        }

        public string LanguagePrefStr
        {
            get
            {
                // A missing key is first written with an empty string, so the returned value is
                // never null and the key then exists in storage.
                if (!_localSettings.Values.ContainsKey("LanguagePrefStr"))
                {
                    _localSettings.Values["LanguagePrefStr"] = "";
                }

                return (string)_localSettings.Values["LanguagePrefStr"];
            }

            set { _localSettings.Values["LanguagePrefStr"] = value; }
        }

        public DateTime LastDateTimeSchedular
        {
            get
            {
                // On the first read, the current local time is stored and returned, so later reads
                // return that same time until the setter replaces it.
                if (!_localSettings.Values.ContainsKey("LastTimeSchedularStr"))
                {
                    _localSettings.Values["LastTimeSchedularStr"] = DateTime.Now.ToBinary().ToString();
                }

                string stringValue = (string)_localSettings.Values["LastTimeSchedularStr"];

                // The value is kept as the string form of DateTime.ToBinary, and FromBinary
                // restores it together with its DateTimeKind.
                return DateTime.FromBinary(long.Parse(stringValue));
            }

            set
            {
                string stringValue = value.ToBinary().ToString();

                _localSettings.Values["LastTimeSchedularStr"] = stringValue;
            }
        }

        public bool DontShowStartupTaskDlg
        {
            get
            {
                return _localSettings.Values.ContainsKey("DontShowStartupTaskDlg") &&
                    (bool)_localSettings.Values["DontShowStartupTaskDlg"];
            }

            set { _localSettings.Values["DontShowStartupTaskDlg"] = value; }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// Private so the only way to get an instance is through Instance; task results are loaded
        /// eagerly here.
        /// </summary>
        private AppSettings()
        {
            LoadAllTaskBackupResults();
        }

        ~AppSettings()
        {
        }

        #endregion Constructor

        #region Public Methods

        #region User Credentials

        /// <summary>
        /// Returns the credential stored under resourceName. It returns null when the key is absent
        /// or when reading or decrypting throws, and in the second case the exception message is
        /// left in LastError.
        /// </summary>
        public async Task<UserCredential> GetUserCredentialAsync(string resourceName)
        {
            LastError = null;

            try
            {
                if (_localSettings.Values.ContainsKey(resourceName))
                {
                    // A credential is a composite value where "a" holds the account and "p" holds
                    // the Base64 text of the protected password bytes.
                    ApplicationDataCompositeValue composite = (ApplicationDataCompositeValue)_localSettings.Values[resourceName];
                    string account = (string)composite["a"];
                    string password = (string)composite["p"];

                    // An empty stored password means none was saved, so it is passed through
                    // without decryption.
                    if (!string.IsNullOrEmpty(password))
                    {
                        IBuffer protectedBuf = CryptographicBuffer.DecodeFromBase64String(password);
                        password = await DecryptAsync(protectedBuf);
                    }

                    return new UserCredential(resourceName, account, password);
                }
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }

            return null;
        }

        /// <summary>
        /// Stores or overwrites the credential under resourceName. A non-empty password is
        /// protected, then Base64 encoded; an empty or null password is stored as an empty string,
        /// which the readers skip decrypting.
        /// </summary>
        public async Task SaveUserCredentialAsync(string resourceName, string userName, string password)
        {
            ApplicationDataCompositeValue composite = new ApplicationDataCompositeValue();
            composite["a"] = userName;

            if (!string.IsNullOrEmpty(password))
            {
                string pwStr = CryptographicBuffer.EncodeToBase64String(await EncryptAsync(password));
                composite["p"] = pwStr;
            }
            else
            {
                composite["p"] = "";
            }

            _localSettings.Values[resourceName] = composite;
        }

        /// <summary>
        /// Removes the credential key if present; a missing key is silently ignored.
        /// </summary>
        public void DeleteUserCredential(string resourceName)
        {
            if (_localSettings.Values.ContainsKey(resourceName))
            {
                _localSettings.Values.Remove(resourceName);
            }
        }

        /// <summary>
        /// Lists every stored credential and decrypts each password. Unlike GetUserCredentialAsync
        /// there is no try/catch here, so a bad entry or a failed decryption propagates to the
        /// caller.
        /// </summary>
        public async Task<List<UserCredential>> GetUserCredentialsAsync()
        {
            List<UserCredential> result = new List<UserCredential>();
            // Credential entries are told apart from other settings only by key length. The fixed
            // setting keys and the TaskResult-N keys are all 36 characters or shorter, so a
            // credential is listed only if its resource name is longer than that.
            var cred = from p in _localSettings.Values where p.Key.Length > 36 select p;

            foreach (var credential in cred)
            {
                // The cast assumes every key longer than 36 characters holds a credential
                // composite value; any other value type there throws.
                ApplicationDataCompositeValue composite = (ApplicationDataCompositeValue)credential.Value;
                string account = (string)composite["a"];
                string password = (string)composite["p"];

                if (!string.IsNullOrEmpty(password))
                {
                    IBuffer protectedBuf = CryptographicBuffer.DecodeFromBase64String(password);
                    password = await DecryptAsync(protectedBuf);
                }

                result.Add(new UserCredential(credential.Key, account, password));
            }

            return result;
        }

        private async Task<IBuffer> EncryptAsync(string value)
        {
            // The "LOCAL=user" descriptor binds the protected data to the current Windows user on
            // this machine.
            DataProtectionProvider provider = new DataProtectionProvider("LOCAL=user");
            IBuffer inBuffer = CryptographicBuffer.ConvertStringToBinary(value, BinaryStringEncoding.Utf8);
            IBuffer encryptedBuf = await provider.ProtectAsync(inBuffer);

            return encryptedBuf;
        }

        private async Task<string> DecryptAsync(IBuffer encryptedBuf)
        {
            // The parameterless provider is the form used for unprotecting; the descriptor is read
            // from the protected data itself.
            DataProtectionProvider provider = new DataProtectionProvider();
            IBuffer unprotectedBuf = await provider.UnprotectAsync(encryptedBuf);
            string result = CryptographicBuffer.ConvertBinaryToString(BinaryStringEncoding.Utf8, unprotectedBuf);

            return result;
        }

        #endregion User Credentials

        #region TaskBackupResult

        /// <summary>
        /// Deletes TaskResult-0, TaskResult-1 and onward until the first missing index, then clears
        /// the in-memory list.
        /// </summary>
        public void RemoveAllTaskBackupResults()
        {
            _settingsSemaphore.Wait();

            int index = 0;
            string key = "TaskResult-0";

            // Relies on the keys being contiguous; a key after a gap would be left in storage.
            while (_localSettings.Values.ContainsKey(key))
            {
                _localSettings.Values.Remove(key);
                index += 1;
                key = string.Format("TaskResult-{0}", index);
            }

            TaskBackupResults = new List<TaskBackupResult>();

            _settingsSemaphore.Release();
        }

        /// <summary>
        /// Rebuilds TaskBackupResults from storage in key order, so list index N matches key
        /// TaskResult-N. Loading stops at the first missing index.
        /// </summary>
        public void LoadAllTaskBackupResults()
        {
            _settingsSemaphore.Wait();

            TaskBackupResults = new List<TaskBackupResult>();
            int index = 0;
            string key = "TaskResult-0";

            while (_localSettings.Values.ContainsKey(key))
            {
                TaskBackupResult result = GetTaskBackupResultFromSettings(key);
                TaskBackupResults.Add(result);
                index += 1;
                key = string.Format("TaskResult-{0}", index);
            }

            _settingsSemaphore.Release();
        }

        /// <summary>
        /// Finds the result for taskId in memory. With refresh set, an existing entry is re-read
        /// from its TaskResult-N key and replaced in the list, and a missing entry is created and
        /// stored. Without refresh, an unknown id returns null.
        /// </summary>
        public TaskBackupResult GetTaskBackupResult(string taskId, bool refresh)
        {
            _settingsSemaphore.Wait();

            TaskBackupResult result = TaskBackupResults.FirstOrDefault(t => t.TaskId == taskId);

            // The non-short-circuit & is harmless here because both operands are plain booleans.
            if (result != null & refresh)
            {
                int pos = TaskBackupResults.IndexOf(result);
                // The list position doubles as the storage index because every change to the list
                // keeps keys and positions aligned.
                result = GetTaskBackupResultFromSettings(string.Format("TaskResult-{0}", pos));
                TaskBackupResults[pos] = result;
            }

            // Released before AddTaskBackupResult is called, because that method waits on the same
            // semaphore and would block forever otherwise.
            _settingsSemaphore.Release();

            if (result == null & refresh)
            {
                result = new TaskBackupResult(taskId);
                AddTaskBackupResult(result);
            }

            return result;
        }

        /// <summary>
        /// Appends a result and stores it under the next free index; for example, with three
        /// results stored it becomes TaskResult-3. A result whose TaskId already exists is ignored,
        /// and the stored one is not updated.
        /// </summary>
        public void AddTaskBackupResult(TaskBackupResult result)
        {
            _settingsSemaphore.Wait();

            if (!TaskBackupResults.Any(t => t.TaskId == result.TaskId))
            {
                TaskBackupResults.Add(result);
                SaveTaskBackupResultToSettings(string.Format("TaskResult-{0}", TaskBackupResults.Count - 1), result);
            }

            _settingsSemaphore.Release();
        }

        /// <summary>
        /// Removes the result with a matching TaskId and shifts every later entry down one key, so
        /// the keys stay contiguous for the load loop.
        /// </summary>
        public void RemoveTaskBackupResult(TaskBackupResult result)
        {
            _settingsSemaphore.Wait();

            TaskBackupResult storedResult = TaskBackupResults.FirstOrDefault(t => t.TaskId == result.TaskId);

            if (storedResult != null)
            {
                int pos = TaskBackupResults.IndexOf(storedResult);
                TaskBackupResults.Remove(storedResult);

                // Example: with TaskResult-0 to TaskResult-3, removing position 1 rewrites keys 1
                // and 2 from the shifted list; TaskResult-3 then holds a stale copy and is deleted
                // below.
                for (int index = pos; index < TaskBackupResults.Count; index++)
                {
                    SaveTaskBackupResultToSettings(string.Format("TaskResult-{0}", index), TaskBackupResults[index]);
                }

                string key = string.Format("TaskResult-{0}", TaskBackupResults.Count);

                if (_localSettings.Values.ContainsKey(key))
                {
                    _localSettings.Values.Remove(key);
                }
            }

            _settingsSemaphore.Release();
        }

        /// <summary>
        /// Replaces the in-memory entry with the same TaskId and rewrites its key; an unknown
        /// TaskId is ignored and not added.
        /// </summary>
        public void UpdateTaskBackupResult(TaskBackupResult result)
        {
            _settingsSemaphore.Wait();

            TaskBackupResult storedResult = TaskBackupResults.FirstOrDefault(t => t.TaskId == result.TaskId);

            if (storedResult != null)
            {
                int index = TaskBackupResults.IndexOf(storedResult);
                TaskBackupResults[index] = result;
                SaveTaskBackupResultToSettings(string.Format("TaskResult-{0}", index), result);
            }

            _settingsSemaphore.Release();
        }

        /// <summary>
        /// False if any task has a status ordered after Scheduled in the enum, or reports
        /// inaccessible source folders. This relies on the numeric order of TaskBackupStatus
        /// values.
        /// </summary>
        public bool AllTasksOk()
        {
            _settingsSemaphore.Wait();
            bool tasksOK = !TaskBackupResults.Any(m => m.Status > TaskBackupStatus.Scheduled || m.NrOfUnAuthSrcFolders != 0);
            _settingsSemaphore.Release();

            return tasksOK;
        }

        public IEnumerable<TaskBackupResult> ActiveTaskResults()
        {
            _settingsSemaphore.Wait();
            // ToList copies the matches while the semaphore is held, so callers enumerate a
            // snapshot rather than the live list.
            var activeResults = TaskBackupResults.Where(t => t.Status.IsBusyWithBackup()).ToList();
            _settingsSemaphore.Release();

            return activeResults;
        }

        /// <summary>
        /// Rebuilds one result from its composite value and returns null if the key is missing.
        /// Fields read without ContainsKey must be present or reading fails. Optional fields
        /// default to 0, false or an empty string, and NextScheduledDateTime falls back to
        /// StartDateTime.
        /// </summary>
        private TaskBackupResult GetTaskBackupResultFromSettings(string key)
        {
            TaskBackupResult result = null;

            if (_localSettings.Values.ContainsKey(key))
            {
                ApplicationDataCompositeValue composite = (ApplicationDataCompositeValue)_localSettings.Values[key];
                // Dates are stored as tick counts, and rebuilding them with new DateTime(ticks)
                // yields DateTimeKind.Unspecified whatever the original kind was.
                result = new TaskBackupResult((string)composite["TaskId"])
                {
                    Status = (TaskBackupStatus)composite["Status"],
                    StartDateTime = new DateTime((long)composite["StartDateTime"]),
                    FinishDateTime = new DateTime((long)composite["FinishDateTime"]),
                    NextScheduledDateTime = composite.ContainsKey("NextScheduledDateTime") ?
                    new DateTime((long)composite["NextScheduledDateTime"]) : new DateTime((long)composite["StartDateTime"]),
                    Progress = (int)composite["Progress"],
                    ScanProgress = composite.ContainsKey("ScanProgress") ? (int)composite["ScanProgress"] : 0,
                    ProgressIntervalTicks = (long)composite["ProgressIntervalTicks"],
                    NrOfFilesToCopy = (int)composite["NrOfFilesToCopy"],
                    NrOfFilesToDelete = composite.ContainsKey("NrOfFilesToDelete") ? (int)composite["NrOfFilesToDelete"] : 0,
                    NrOfFoldersToDelete = composite.ContainsKey("NrOfFoldersToDelete") ? (int)composite["NrOfFoldersToDelete"] : 0,
                    NrOfFoldersToRename = composite.ContainsKey("NrOfFoldersToRename") ? (int)composite["NrOfFoldersToRename"] : 0,
                    NrOfFoldersToSync = composite.ContainsKey("NrOfFoldersToSync") ? (int)composite["NrOfFoldersToSync"] : 0,
                    NrOfFilesAtSource = (int)composite["NrOfFilesAtSource"],
                    NrOfFilesAtDestination = composite.ContainsKey("NrOfFilesAtDestination") ? (int)composite["NrOfFilesAtDestination"] : 0,
                    NrOfFilesCopied = (int)composite["NrOfFilesCopied"],
                    NrOfFilesCopiedLocA = composite.ContainsKey("NrOfFilesCopiedLocA") ? (int)composite["NrOfFilesCopiedLocA"] : 0,
                    NrOfFilesCopiedLocB = composite.ContainsKey("NrOfFilesCopiedLocB") ? (int)composite["NrOfFilesCopiedLocB"] : 0,
                    NrOfFilesFailed = (int)composite["NrOfFilesFailed"],
                    NrOfUnAuthSrcFolders = composite.ContainsKey("NrOfUnAuthSrcFolders") ? (int)composite["NrOfUnAuthSrcFolders"] : 0,
                    NrOfFilesDeleted = composite.ContainsKey("NrOfFilesDeleted") ? (int)composite["NrOfFilesDeleted"] : 0,
                    NrOfFilesDeletedLocA = composite.ContainsKey("NrOfFilesDeletedLocA") ? (int)composite["NrOfFilesDeletedLocA"] : 0,
                    NrOfFilesDeletedLocB = composite.ContainsKey("NrOfFilesDeletedLocB") ? (int)composite["NrOfFilesDeletedLocB"] : 0,
                    NrOfFilesKept = composite.ContainsKey("NrOfFilesKept") ? (int)composite["NrOfFilesKept"] : 0,
                    NrOfConflictFiles = composite.ContainsKey("NrOfConflictFiles") ? (int)composite["NrOfConflictFiles"] : 0,
                    PortableSourceDeviceInserted =
                        composite.ContainsKey("PortableSourceDeviceInserted") ? (bool)composite["PortableSourceDeviceInserted"] : false,
                    PortableDestinationDeviceInserted =
                        composite.ContainsKey("PortableDestinationDeviceInserted") ?
                            (bool)composite["PortableDestinationDeviceInserted"] : false,
                    PhotosVideosImportDeviceId =
                        composite.ContainsKey("PhotosVideosImportDeviceId") ? (string)composite["PhotosVideosImportDeviceId"] : "",
                    LastStatus = (TaskBackupStatus)(composite.ContainsKey("LastStatus") ? (int)(TaskBackupStatus)composite["LastStatus"] : 0),
                    NrOfUnreportedFailures = composite.ContainsKey("NrOfUnreportedFailures") ? (int)composite["NrOfUnreportedFailures"] : 0,
                    LastRunSimulated = composite.ContainsKey("LastRunSimulated") ?
                        (bool)composite["LastRunSimulated"] : false,
                    NotExecutedBefore = composite.ContainsKey("NotExecutedBefore") ? (bool)composite["NotExecutedBefore"] : false,
                };

                // Sub-task results are stored as one JSON string. Without that key, SubTaskResults
                // keeps whatever the TaskBackupResult constructor set.
                if (composite.ContainsKey("SubTaskResults"))
                {
                    string subTaskResultsJson = (string)composite["SubTaskResults"];

                    // The string is turned back into UTF-16 bytes, an encoding the JSON
                    // serializer's reader detects on its own.
                    using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(subTaskResultsJson)))
                    {
                        DataContractJsonSerializer dcjson = new DataContractJsonSerializer(typeof(List<SubTaskBackupResult>));
                        result.SubTaskResults = (List<SubTaskBackupResult>)dcjson.ReadObject(ms);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes every field of a result to key, replacing any composite already there. Enums are
        /// stored as Int32 and dates as ticks, matching what GetTaskBackupResultFromSettings reads
        /// back.
        /// </summary>
        private void SaveTaskBackupResultToSettings(string key, TaskBackupResult result)
        {
            ApplicationDataCompositeValue composite = new ApplicationDataCompositeValue();
            composite["TaskId"] = result.TaskId;
            composite["LastStatus"] = Convert.ToInt32(result.LastStatus);
            composite["NrOfUnreportedFailures"] = result.NrOfUnreportedFailures;
            composite["Status"] = Convert.ToInt32(result.Status);
            composite["StartDateTime"] = result.StartDateTime.Ticks;
            composite["FinishDateTime"] = result.FinishDateTime.Ticks;
            composite["NextScheduledDateTime"] = result.NextScheduledDateTime.Ticks;
            composite["Progress"] = result.Progress;
            composite["ScanProgress"] = result.ScanProgress;
            composite["ProgressIntervalTicks"] = result.ProgressIntervalTicks;
            composite["NrOfFilesToCopy"] = result.NrOfFilesToCopy;
            composite["NrOfFilesToDelete"] = result.NrOfFilesToDelete;
            composite["NrOfFoldersToDelete"] = result.NrOfFoldersToDelete;
            composite["NrOfFoldersToRename"] = result.NrOfFoldersToRename;
            composite["NrOfFoldersToSync"] = result.NrOfFoldersToSync;
            composite["NrOfFilesAtSource"] = result.NrOfFilesAtSource;
            composite["NrOfFilesAtDestination"] = result.NrOfFilesAtDestination;
            composite["NrOfFilesCopied"] = result.NrOfFilesCopied;
            composite["NrOfFilesCopiedLocA"] = result.NrOfFilesCopiedLocA;
            composite["NrOfFilesCopiedLocB"] = result.NrOfFilesCopiedLocB;
            composite["NrOfFilesFailed"] = result.NrOfFilesFailed;
            composite["NrOfFilesDeleted"] = result.NrOfFilesDeleted;
            composite["NrOfFilesDeletedLocA"] = result.NrOfFilesDeletedLocA;
            composite["NrOfFilesDeletedLocB"] = result.NrOfFilesDeletedLocB;
            composite["NrOfFilesKept"] = result.NrOfFilesKept;
            composite["NrOfConflictFiles"] = result.NrOfConflictFiles;
            composite["NrOfUnAuthSrcFolders"] = result.NrOfUnAuthSrcFolders;
            composite["PortableSourceDeviceInserted"] = result.PortableSourceDeviceInserted;
            composite["PortableDestinationDeviceInserted"] = result.PortableDestinationDeviceInserted;
            composite["PhotosVideosImportDeviceId"] = result.PhotosVideosImportDeviceId;
            composite["LastRunSimulated"] = result.LastRunSimulated;
            composite["NotExecutedBefore"] = result.NotExecutedBefore;

            // The sub-task list is serialized to JSON in memory and stored as a string, because a
            // composite value holds only simple values.
            DataContractJsonSerializer dcjson = new DataContractJsonSerializer(typeof(List<SubTaskBackupResult>));

            using (MemoryStream ms = new MemoryStream())
            {
                dcjson.WriteObject(ms, result.SubTaskResults);
                // The stream is rewound so the reader starts at the beginning of the JSON just
                // written.
                ms.Position = 0;
                using (StreamReader sr = new System.IO.StreamReader(ms))
                {
                    composite["SubTaskResults"] = sr.ReadToEnd();
                    sr.Close();
                    ms.Close();
                }
            }

            _localSettings.Values[key] = composite;
        }

        #endregion TaskBackupResult

        #endregion Public Methods
    }
}
