/*
 * Runs backup task requests one at a time and reports each stage to a host as ValueSet messages
 * sent through the context's background worker. For each request it loads or creates the persisted
 * TaskBackupResult and opens a per-task error log. It then hooks handlers onto a MirrorCopyJob
 * that update that result, animate the tray icon and send progress messages, and runs the job.
 * Afterwards it decides whether a toast is shown and writes the final counts back to the settings.
 * The _result field and the two icon counters are reset at the start of every task, and because
 * tasks never overlap they always describe the task that is running. RunAsync ends with a
 * JobFinished message whether the tasks succeed or throw.
 */
using SyncFolder.Model;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Resources;
using Windows.Foundation.Collections;
using AppSetting = SyncFolder.Services.AppSettings;
using System.Windows.Forms;
using SyncFolder.Win32Task.Properties;
using System.Drawing;

namespace SyncFolder.Win32Task.Services
{
   public class ExecTasksRequestHandler
   {
      /// <summary>
      /// Set by RunAsync to "BackupFinished" once both request lists have run, or to
      /// "ExceptionInBackup" when an exception escapes a task; it stays null until then.
      /// </summary>
      public string ExitReason { get; private set; }
      /// <summary>
      /// Supplies the BackgroundWorker that carries host messages, and the message type the host is
      /// currently sending, which the progress handlers check before sending another message.
      /// </summary>
      private Win32ApplicationContext _context;
      /// <summary>
      /// Assigned at the start of RunAsync; the error handler and the toast code read it, so
      /// nothing here works before RunAsync has run.
      /// </summary>
      private ResourceLoader _resourceManager;
      /// <summary>
      /// The handlers read this field rather than a local, so each of them updates whichever task's
      /// result is current; DoBackupJobAsync replaces it at the start of every task.
      /// </summary>
      private TaskBackupResult _result;
      /// <summary>
      /// Index of the last scan or copy frame shown; -1 means no frame has been shown since the
      /// task started.
      /// </summary>
      private int _currentScanProgressIconNr;
      private int _currentCopyProgressIconNr;

      /// <summary>
      /// Eleven frames indexed by PercentageCompleted / 10, so 0–9% shows frame 0 and 100% shows
      /// frame 10.
      /// </summary>
      private Icon[] _copyProgressIcons =
      { Resources.SyncFolderSysTrayIcon0,
        Resources.SyncFolderSysTrayIcon1,
        Resources.SyncFolderSysTrayIcon2,
        Resources.SyncFolderSysTrayIcon3,
        Resources.SyncFolderSysTrayIcon4,
        Resources.SyncFolderSysTrayIcon5,
        Resources.SyncFolderSysTrayIcon6,
        Resources.SyncFolderSysTrayIcon7,
        Resources.SyncFolderSysTrayIcon8,
        Resources.SyncFolderSysTrayIcon9,
        Resources.SyncFolderSysTrayIcon10
       };

      /// <summary>
      /// Six frames that are cycled one step per scan event, with no relation to a percentage.
      /// </summary>
      private Icon[] _scanProgressIcons =
      { Resources.SyncFolderSysTrayIconSP1,
        Resources.SyncFolderSysTrayIconSP2,
        Resources.SyncFolderSysTrayIconSP3,
        Resources.SyncFolderSysTrayIconSP4,
        Resources.SyncFolderSysTrayIconSP5,
        Resources.SyncFolderSysTrayIconSP6
       };

      /// <summary>
      /// The numeric value travels as the percentProgress argument of ReportProgress, so the
      /// receiver can tell message kinds apart without opening the ValueSet.
      /// </summary>
      public enum HostMessageType
      {
         None = 0,
         State = 1,
         ScanProgress = 2,
         CopyProgress = 3,
         TaskFinished = 4,
         JobFinished = 5
      }

      public ExecTasksRequestHandler(Win32ApplicationContext context)
      {
         _context = context;
      }

      public async Task RunAsync(List<TaskRequest> taskRequestsList, List<TaskRequest> postExecTaskRequestsList,
         bool isBackgroundRequest, bool isFirstRunFromSchedular, 
         CancellationToken cancelToken, NotifyIcon systrayNotifyIcon)
      {
         _resourceManager = ResourceLoader.GetForViewIndependentUse();

         try
         {
            // Each request is awaited before the next one starts, so tasks never overlap and the
            // shared per-task fields stay consistent.
            foreach (TaskRequest taskReq in taskRequestsList)
            {
               await DoBackupJobAsync(taskReq, isBackgroundRequest, isFirstRunFromSchedular, cancelToken, systrayNotifyIcon);
            }
            // Tasks queued with QueueJob while this job runs (they are added on the UI thread).
            for (int i = 0; ; i++)
            {
               TaskRequest taskReq;
               // Count is read again under the lock on every pass, so requests appended while an
               // earlier one runs are picked up too. For example, with one entry and a second
               // added during its run, i = 1 < 2 runs the new entry. The lock is released before
               // the job runs, so adding to the list is not blocked for the length of a backup.
               lock (postExecTaskRequestsList)
               {
                  if (i >= postExecTaskRequestsList.Count)
                     break;
                  taskReq = postExecTaskRequestsList[i];
               }
               await DoBackupJobAsync(taskReq, isBackgroundRequest, isFirstRunFromSchedular, cancelToken, systrayNotifyIcon);
            }
            ExitReason = "BackupFinished";
         }
         catch (Exception x)
         {
            // An exception from any task ends the whole loop, and the requests after it are not
            // run.
            ConditionalFileLogger.Log("Got exception in backup process. Exception: " + x.Message);
            ExitReason = "ExceptionInBackup";
         }
         // Sent on both the success path and the exception path, so the host is always told that
         // the job has ended.
         ValueSet msg = new ValueSet();
         msg.Add("MsgType", "ExecJobFinished");
         SendMessageToHost(msg, HostMessageType.JobFinished);
      }

      private async Task DoBackupJobAsync(TaskRequest taskReq, bool isBackgroundRequest, bool isFirstRunFromSchedular,
         CancellationToken cancelToken, NotifyIcon systrayNotifyIcon)
      {
         // Setting both counters to -1 forces the first scan event onto frame 0, and makes the
         // first copy-progress event always change the icon, because no frame index equals -1.
         _currentCopyProgressIconNr = -1;
         _currentScanProgressIconNr = -1;

         _result = AppSetting.Instance.GetTaskBackupResult(taskReq.Task.ID, true);

         // A task with no stored result gets a new one marked PendingBackup, and it is registered
         // before any handler calls UpdateTaskBackupResult on it.
         if (_result == null)
         {
            _result = new TaskBackupResult(taskReq.Task.ID);
            _result.Status = TaskBackupStatus.PendingBackup;

            AppSetting.Instance.AddTaskBackupResult(_result);
         }
         _result.StartDateTime = DateTime.Now;
         _result.Progress = 0;
         _result.LastRunSimulated = taskReq.Simulate;
         // Starting the interval clock at StartDateTime means the first progress message reports
         // the time since the task began.
         long prevElapsedTicks = _result.StartDateTime.Ticks;
         string logPath = Program.LocalFolderPath + "\\" + taskReq.Task.ID + ".log";

         // This logger receives the localized error lines for this task only, in a file named
         // after the task ID under the local folder.
         FileLogger taskErrorLogger = new FileLogger();
         taskErrorLogger.LoggingEnabled = true;
         taskErrorLogger.Create(logPath, 0,0);
         ConditionalFileLogger.Log("Created task log file " + logPath);
         MirrorCopyJob job = new MirrorCopyJob();

         // Shared by the per-file progress handler and the state handler, so a state change can
         // cancel a throttled send that is still pending.
         ActionThrottler throttler = new ActionThrottler();

         job.OnStateChange += (s, e) =>
         {
            // A state change cancels any pending throttled per-file progress message and resets
            // the tray icon, so a late copy-progress message or animation frame does not follow
            // the new state. The job's events come on the worker thread, so the icon is set on
            // the UI thread, where Mono's NotifyIcon paints it.
            throttler.Kill();
            MainThreadDispatcher.Instance.Run(icon => systrayNotifyIcon.Icon = (Icon)icon, Resources.SyncFolderSysTrayIcon16x16);

            // The progress counters are zeroed because each new state begins its own scan and copy
            // phase, while the planned counts come from the event.
            _result.Status = e.Status;
            _result.ScanProgress = 0;
            _result.Progress = 0;
            _result.NrOfFilesToCopy = e.NrOfFilesToCopy;
            _result.NrOfFilesAtSource = e.NrOfFilesAtSource;
            _result.NrOfFilesToDelete = e.NrOfFilesToDelete;
            _result.NrOfFoldersToSync = e.NrOfFoldersToSync;
            _result.NrOfFoldersToDelete = e.NrOfFoldersToDelete;
            _result.NrOfFoldersToRename = e.NrOfFoldersToRename;
            AppSetting.Instance.UpdateTaskBackupResult(_result);

            ValueSet msg = new ValueSet();
            msg.Add("MsgType", "TaskStatusIndication");
            msg.Add("TaskId", taskReq.Task.ID);
            msg.Add("Status", (int)e.Status);
            msg.Add("StartDateTime", _result.StartDateTime.Ticks);
            msg.Add("NrOfFilesAtSource", e.NrOfFilesAtSource);
            msg.Add("NrOfFilesToCopy", e.NrOfFilesToCopy);
            msg.Add("NrOfFilesToDelete", e.NrOfFilesToDelete);
            msg.Add("NrOfFoldersToRename", e.NrOfFoldersToRename);
            msg.Add("NrOfFoldersToSync", e.NrOfFoldersToSync);
            msg.Add("NrOfFoldersToDelete", e.NrOfFoldersToDelete);
            SendMessageToHost(msg, HostMessageType.State);
         };

         job.OnCopyError += (s, e) =>
         {
            // Every error goes to the conditional log in its raw form, and a localized text built
            // from it goes to the task's error log.
            ConditionalFileLogger.Log(string.Format("Copy error '{0}', errorCode: {1}. {2}", e.Error.ToString(), e.ErrorCode, e.Message));

            // Starts empty, so an error kind the switch does not list writes an empty line to the
            // task log; the "?? \"\"" only matters for resources used alone, because concatenation
            // in C# turns a null resource into an empty string.
            string msg = "";
            switch (e.Error)
            {
               case BackupError.CantCreateDestinationFolder:
                  msg = _resourceManager.GetString("CantCreateDestinationFolder") ?? "";
                  break;
               case BackupError.CantDeleteFile:
                  msg = _resourceManager.GetString("CantDeleteFile") + ": " + e.DestinationPath + ". " + e.Message;
                  break;
               case BackupError.CantDeleteFolder:
                  msg = _resourceManager.GetString("CantDeleteFolder") + ": " + e.DestinationPath + ". " + e.Message;
                  break;
               case BackupError.CantSyncFolder:
                  msg = _resourceManager.GetString("CantSyncFolder") + ": " + e.DestinationPath + ". " + e.Message;
                  break;
               case BackupError.CantScanFolder:
                  msg = _resourceManager.GetString("CantScanFolder") + ": " + e.FolderPath + ". " + e.Message;
                  break;
               case BackupError.CopyError:
                  msg = _resourceManager.GetString("CopyError") + ": " + e.SourcePath + " => " + e.DestinationPath +
                     ". Step: " + e.Step + ", HResult: 0x" + e.HResult.ToString("X8") +
                     " - " + e.Message;
                  break;
               case BackupError.DestinationDriveNotSpecified:
                  msg = _resourceManager.GetString("DestinationDriveNotSpecified") ?? "";
                  break;
               case BackupError.DestinationDriveNotAvailable:
                  msg = _resourceManager.GetString("DestinationDriveNotAvailable") + ": " + e.DestinationPath + " - " + e.Message;
                  break;
               case BackupError.DestinationPathNotAvailable:
                  msg = _resourceManager.GetString("DestinationPathNotAvailable") + ": " + e.DestinationPath;
                  break;
               case BackupError.SourceNetworkShareNotAccessible:
                  msg = string.Format("{0} ({1}): {2}", _resourceManager.GetString("SourceNetwShareNotAccessible"), e.ErrorCode, e.SourcePath);
                  break;
               case BackupError.DestinationNetworkShareNotAccessible:
                  msg = string.Format("{0} ({1}): {2}", _resourceManager.GetString("DestinationNetwShareNotAccessible"), e.ErrorCode, e.DestinationPath);
                  break;
               case BackupError.SourceDriveNotSpecified:
                  msg = _resourceManager.GetString("SourceDriveNotSpecified") ?? "";
                  break;
               case BackupError.SourceDriveNotAvailable:
                  msg = _resourceManager.GetString("SourceDriveNotAvailable") + ": " + e.SourcePath + " - " + e.Message;
                  break;
               case BackupError.SourcePathNotAvailable:
                  msg = _resourceManager.GetString("SourcePathNotAvailable") + ": " + e.SourcePath;
                  break;
               case BackupError.UnexpectedError:
                  msg = _resourceManager.GetString("UnexpectedErrorOpenStatus") ?? "";
                  break;
               case BackupError.RenameError:
                  msg = _resourceManager.GetString("RenameError") + ": " + 
                     e.DestinationPath +
                     ". Step: " + e.Step + ", HResult: 0x" + e.HResult.ToString("X8") +
                     " - " + e.Message;
                  break;
               case BackupError.AccountNotRegisteredAnymoreOnDestination:
                  msg = _resourceManager.GetString("AccountNotRegisteredAnymoreOnDestination") + ": " + e.DestinationPath +". " + e.Message;
                  break;
               case BackupError.AccountNotRegisteredAnymoreOnSource:
                  msg = _resourceManager.GetString("AccountNotRegisteredAnymoreOnSource") + ": " + e.SourcePath + ". " + e.Message;
                  break;
               case BackupError.UntrustedCertificate:
                  // When LocB triggered the error the destination path is reported, otherwise the
                  // source path; the four cases after this one pick the path the same way.
                  string path = (e.TriggeredBy == MirrorCopyJob.CopyErrorEventArgs.ErrorTrigger.LocB) ? e.DestinationPath : e.SourcePath;
                  msg = _resourceManager.GetString("UntrustedCertificate") + ": " + path;
                  break;
               case BackupError.UntrustedHostKey:
                  path = (e.TriggeredBy == MirrorCopyJob.CopyErrorEventArgs.ErrorTrigger.LocB) ? e.DestinationPath : e.SourcePath;
                  msg = _resourceManager.GetString("UntrustedHostKey") + ": " + path;
                  break;
               case BackupError.TLSNotSupported:
                  path = (e.TriggeredBy == MirrorCopyJob.CopyErrorEventArgs.ErrorTrigger.LocB) ? e.DestinationPath : e.SourcePath;
                  msg = _resourceManager.GetString("TLSNotSupported") + ": " + path;
                  break;
               case BackupError.CouldNotAuthenticate:
                  path = (e.TriggeredBy == MirrorCopyJob.CopyErrorEventArgs.ErrorTrigger.LocB) ? e.DestinationPath : e.SourcePath;
                  msg = path + " - " + _resourceManager.GetString("ServerAuthError");
                  break;
               case BackupError.DeviceNotAccessible:
                  path = (e.TriggeredBy == MirrorCopyJob.CopyErrorEventArgs.ErrorTrigger.LocB) ? e.DestinationPath : e.SourcePath;
                  msg = _resourceManager.GetString("StorageDeviceAccessError") + " (" + path + ") - " + e.Message;
                  break;
               case BackupError.FolderHasUnaccessibleItems:
                  msg = _resourceManager.GetString("UnAuthFolders") + ":\n" + e.Message;
                  break;
               case BackupError.DeviceHasFilesWithInvalidNames:
                  msg = _resourceManager.GetString("InvalidFiles") + ":\n" + e.Message;
                  break;
               case BackupError.DeviceHasFoldersWithInvalidNames:
                  msg = _resourceManager.GetString("InvalidFolders") + ":\n" + e.Message;
                  break;
               case BackupError.CacheFileError:
                  msg = _resourceManager.GetString("CacheFileError") ?? "";
                  break;
            }
            taskErrorLogger.Log(msg);
         };

         job.OnScanProgress += (s, e) =>
         {
            // The frame index wraps around: after frame 5 (the sixth frame) the next event shows
            // frame 0 again.
            _currentScanProgressIconNr++;
            if (_currentScanProgressIconNr >= _scanProgressIcons.Length)
            {
               _currentScanProgressIconNr = 0;
            }
            MainThreadDispatcher.Instance.Run(icon => systrayNotifyIcon.Icon = (Icon)icon, _scanProgressIcons[_currentScanProgressIconNr]);

            // ScanProgress holds a running count of files found, not a percentage; the state
            // handler resets it to 0.
            _result.ScanProgress = e.NrOfFilesLocated;

            ValueSet msg = new ValueSet();
            msg.Add("MsgType", "TaskScanProgressIndication");
            msg.Add("TaskId", taskReq.Task.ID);
            msg.Add("Status", (int)_result.Status);
            msg.Add("NrOfFilesLocated", e.NrOfFilesLocated);
            SendMessageToHost(msg, HostMessageType.ScanProgress);
         };

         // File-started messages are sent for foreground requests, and also for background ones
         // when the destination is OneDrive.
         if (!isBackgroundRequest || taskReq.Task.DestinationDriveType == MirrorCopyOptions.LocationDriveType.OneDrive)
         {
            job.OnFileCopyStarted += (s, e) =>
            {
               ValueSet msg = new ValueSet();
               msg.Add("MsgType", "TaskFileCopyStartedIndication");
               msg.Add("TaskId", taskReq.Task.ID);
               msg.Add("FilePathName", e.FilePathName);

               SendMessageToHost(msg, HostMessageType.CopyProgress);
            };

            // Per-file progress is wired only inside that branch, so a background request to
            // GoogleDrive gets no per-file messages.
            if (taskReq.Task.DestinationDriveType == MirrorCopyOptions.LocationDriveType.OneDrive ||
                taskReq.Task.DestinationDriveType == MirrorCopyOptions.LocationDriveType.GoogleDrive)
            {
               job.OnFileCopyProgress += (s, e) =>
               {
                  // While the host is still busy with a CopyProgress message, no new one is
                  // queued. Otherwise the send goes to the throttler with a value of 2000, and the
                  // state handler can kill it before it fires.
                  if (_context.ExecTasksRequestCurrentlyBeingSentHostMessage != HostMessageType.CopyProgress)
                  {
                     throttler.Throttle(2000, () =>
                     {
                        ValueSet msg = new ValueSet();
                        msg.Add("MsgType", "TaskFileCopyProgressIndication");
                        msg.Add("TaskId", taskReq.Task.ID);
                        msg.Add("FilePathName", e.FilePathName);
                        msg.Add("Progress", e.PercentageCompleted);

                        SendMessageToHost(msg, HostMessageType.CopyProgress);
                     });
                  }


               };
            }
         }

         job.OnProgress += (s, e) =>
         {
            // A skipped event does not move prevElapsedTicks, so the next interval that is sent
            // also covers the skipped time. Example: events at +2 s (skipped) and +5 s after the
            // last send report 50,000,000 ticks (5 s in 100 ns ticks).
            if (_context.ExecTasksRequestCurrentlyBeingSentHostMessage != HostMessageType.CopyProgress)
            {
               long prevTicks = prevElapsedTicks;
               prevElapsedTicks = DateTime.Now.Ticks;
               
               _result.ProgressIntervalTicks = prevElapsedTicks - prevTicks;
               _result.Progress = e.PercentageCompleted;
               
               ValueSet msg = new ValueSet();
               msg.Add("MsgType", "TaskCopyProgressIndication");
               msg.Add("TaskId", taskReq.Task.ID);
               msg.Add("Status", (int)_result.Status);
               msg.Add("Progress", e.PercentageCompleted);
               msg.Add("IntervalTicks", prevElapsedTicks - prevTicks);
               SendMessageToHost(msg, HostMessageType.CopyProgress);
            }

            // Example: 47% gives 4 and 100% gives 10. The icon is posted to the UI thread only
            // when the frame index changes, and this runs even when the progress message was
            // skipped.
            int iconNr = e.PercentageCompleted / 10;
            if (iconNr != _currentCopyProgressIconNr)
            {
               MainThreadDispatcher.Instance.Run(icon => systrayNotifyIcon.Icon = (Icon)icon, _copyProgressIcons[iconNr]);
               _currentCopyProgressIconNr = iconNr;
            }
         };

         TaskBackupResult backupResult;

         try
         {
            if (string.IsNullOrEmpty(taskReq.Task.DestinationFolderId))
            {
               ConditionalFileLogger.Log("Execute job - Task: " + taskReq.Task.Name + ", Source: " + taskReq.Task.SourcePath + ", Dest: " + taskReq.Task.DestinationPath);
            }
            else
            {
               ConditionalFileLogger.Log("Execute job - Task: " + taskReq.Task.Name + ", Source: " + taskReq.Task.SourcePath + ", Dest: " + taskReq.Task.DestinationDevice.Name + "\\" + taskReq.Task.DestinationPath);
            }
            // StartJob runs synchronously, so this method's task completes only after the backup
            // has finished. NotExecutedBefore is passed through from the stored result.
            backupResult = job.StartJob(taskReq, _result.NotExecutedBefore, Program.LocalFolderPath, _resourceManager, cancelToken);
         }
         catch (Exception x)
         {
            // Any exception from the job becomes an UnexpectedError result with empty counts, and
            // the full exception text goes to the task log.
            ConditionalFileLogger.Log("Exception in DoJob:\n" + x.ToString());
            string msg = _resourceManager.GetString("UnexpectedError") + ": " + x.ToString();
            taskErrorLogger.Log(msg);

            backupResult = new TaskBackupResult(taskReq.Task.ID);
            backupResult.Status = TaskBackupStatus.UnexpectedError;
         }

         // On the scheduler's first run, a status that needs a retry skips the whole toast
         // decision and leaves the failure counter unchanged, so only the retry can report it.
         if (!isFirstRunFromSchedular || !backupResult.Status.SchedularMustRetry())
         {
            bool doCountTaskFailure = false;
            bool suppressFailureToast = false;

            // Only failed background requests can have their toast suppressed; a success or a
            // foreground request resets the counter in the else branch.
            if (backupResult.Status != TaskBackupStatus.Success &&
               taskReq.IsBackgroundTaskRequest)
            {

               // With HideDeviceUnavailableError set, a USB source or destination that is missing
               // raises no toast, and the failure is not counted.
               if (taskReq.Task.HideDeviceUnavailableError)
               {
                  if ((backupResult.Status == TaskBackupStatus.SourceDriveNotAvailable &&
                            taskReq.Task.SourceDevice != null &&
                            taskReq.Task.SourceDevice.DeviceType == StorageDevice.StorageDeviceType.USB) ||
                           (backupResult.Status == TaskBackupStatus.DestinationDriveNotAvailable &&
                            taskReq.Task.DestinationDevice != null &&
                            taskReq.Task.DestinationDevice.DeviceType == StorageDevice.StorageDeviceType.USB))
                  {
                     suppressFailureToast = true;                  
                  }
               }

               // Counting needs the task to be scheduled, a nonzero configured count and a status
               // other than DeviceIsLocked; otherwise the failure toast is shown every time.
               if (!suppressFailureToast &&
                  backupResult.Status != TaskBackupStatus.DeviceIsLocked &&
                  taskReq.Task.IsEnabledForScheduling &&
               
                  taskReq.Task.NrOfUnreportedTaskFailures != 0)
               {
                  // Example with a configured count of 3 and the same status as LastStatus: the
                  // first and second repeats raise the counter to 1 and 2 and stay silent, and the
                  // third reaches 3, shows a reminder toast and resets the counter to 0. A status
                  // different from LastStatus resets the counter and shows a plain toast.
                  if (backupResult.Status == _result.LastStatus)
                  {
                     doCountTaskFailure = ++_result.NrOfUnreportedFailures >= taskReq.Task.NrOfUnreportedTaskFailures;
                     ConditionalFileLogger.Log(String.Format("Skip toast check - NrOfUnreportedFailures: {0}, Configured: {1}", 
                        _result.NrOfUnreportedFailures, taskReq.Task.NrOfUnreportedTaskFailures));

                     if (!doCountTaskFailure)
                     {
                        suppressFailureToast = true;
                     }
                     else
                     {
                        _result.NrOfUnreportedFailures = 0;
                     }
                  }
                  else
                  {
                     _result.NrOfUnreportedFailures = 0;
                  }
               }               
            }
            else
            {
               _result.NrOfUnreportedFailures = 0;
            }

            if (!(suppressFailureToast))
            {
               ShowFinishedToastNotification(taskReq, backupResult, 
                  doCountTaskFailure, taskReq.Task.NrOfUnreportedTaskFailures);
            }
         }

         // The final counts from the job overwrite the values the state handler stored during the
         // run.
         _result.Status = backupResult.Status;

         _result.NrOfFilesToCopy = backupResult.NrOfFilesToCopy;
         _result.NrOfFilesAtSource = backupResult.NrOfFilesAtSource;
         _result.NrOfFilesAtDestination = backupResult.NrOfFilesAtDestination;
         _result.NrOfFilesCopied = backupResult.NrOfFilesCopied;
         _result.NrOfFilesCopiedLocA = backupResult.NrOfFilesCopiedLocA;
         _result.NrOfFilesCopiedLocB = backupResult.NrOfFilesCopiedLocB;
         _result.NrOfFilesFailed = backupResult.NrOfFilesFailed;
         _result.NrOfFilesDeleted = backupResult.NrOfFilesDeleted;
         _result.NrOfFilesDeletedLocA = backupResult.NrOfFilesDeletedLocA;
         _result.NrOfFilesDeletedLocB = backupResult.NrOfFilesDeletedLocB;
         _result.NrOfFilesKept = backupResult.NrOfFilesKept;
         _result.NrOfConflictFiles = backupResult.NrOfConflictFiles;

         _result.NrOfFoldersToDelete = backupResult.NrOfFoldersToDelete;
         _result.NrOfFoldersToRename = backupResult.NrOfFoldersToRename;

         _result.NrOfUnAuthSrcFolders = backupResult.NrOfUnAuthSrcFolders;

         _result.FinishDateTime = DateTime.Now;
         if (!taskReq.Simulate)
         {
            // A simulated run leaves the flag as it was; a real run sets it only when the job
            // stopped to ask for a delete confirmation.
            _result.NotExecutedBefore = (backupResult.Status == TaskBackupStatus.DeleteItemsConfirmationRequired);
         }
         // The result is saved before the host is told the task finished, so a host that reads the
         // settings on that message sees the final values.
         AppSetting.Instance.UpdateTaskBackupResult(_result);
         ConditionalFileLogger.Log("Reported job finished in local settings - Status: " + _result.Status.ToString() + ", LastStatus: " + _result.LastStatus.ToString());
         
         ValueSet finishedMsg = new ValueSet();
         finishedMsg.Add("MsgType", "TaskFinishedIndication");
         finishedMsg.Add("TaskId", _result.TaskId);
         finishedMsg.Add("Status", (int)_result.Status);
         finishedMsg.Add("StartDateTime", _result.StartDateTime.Ticks);
         finishedMsg.Add("FinishDateTime", _result.FinishDateTime.Ticks);
         finishedMsg.Add("NrOfFilesAtSource", _result.NrOfFilesAtSource);
         finishedMsg.Add("NrOfFilesToCopy", _result.NrOfFilesToCopy);
         finishedMsg.Add("NrOfFilesCopied", _result.NrOfFilesCopied);
         finishedMsg.Add("NrOfFilesCopiedLocA", _result.NrOfFilesCopiedLocA);
         finishedMsg.Add("NrOfFilesCopiedLocB", _result.NrOfFilesCopiedLocB);
         finishedMsg.Add("NrOfFilesDeleted", _result.NrOfFilesDeleted);
         finishedMsg.Add("NrOfFilesDeletedLocA", _result.NrOfFilesDeletedLocA);
         finishedMsg.Add("NrOfFilesDeletedLocB", _result.NrOfFilesDeletedLocB);
         finishedMsg.Add("NrOfFilesFailed", _result.NrOfFilesFailed);
         finishedMsg.Add("NrOfUnAuthSrcFolders", _result.NrOfUnAuthSrcFolders);
         SendMessageToHost(finishedMsg, HostMessageType.TaskFinished);

         ConditionalFileLogger.Log(string.Format("Job finished. Status: {0}, FilesCopied: {1}, FilesFailed: {2}, LastStatus: {3}",
            backupResult.Status, backupResult.NrOfFilesCopied, backupResult.NrOfFilesFailed,
            _result.LastStatus.ToString())
            );
      }

      private void SendMessageToHost(ValueSet msg, HostMessageType msgType)
      {
         // The message type goes as the percentProgress argument and the ValueSet as userState,
         // which BackgroundWorker hands to its ProgressChanged handlers.
         _context.ExecTasksBackgroundWorker.ReportProgress((int)msgType, msg);
      }

      /// <summary>
      /// Picks at most one toast: an error toast for any failure, a success toast when the request
      /// asked to be notified, or a recovery toast when the previous status was not Success; a
      /// success with neither condition shows nothing. Every toast uses the tag "Finished:" plus
      /// the task ID.
      /// </summary>
      private void ShowFinishedToastNotification(TaskRequest taskRequest, TaskBackupResult result, 
         bool showReminder, int count)
      {
         if (result.Status != TaskBackupStatus.Success)
         {
            string taskError = _resourceManager.GetString("ToastTaskError1") + " '" + taskRequest.Task.Name + 
               "' " + _resourceManager.GetString("ToastTaskError2");
            string error = result.Status.StatusToString() + ".";
            string detail = null;
            
            // showReminder is true only when the repeat count was reached, and the reminder text
            // includes the configured count.
            if (showReminder)
            {
               detail = String.Format("{0} {1} {2}", 
                  _resourceManager.GetString("ToastReminder1"),
                  count,
                  _resourceManager.GetString("ToastReminder2"));
            }
            else if (result.Status == TaskBackupStatus.DestinationDriveNotAvailable)
            {
               // A foreground run gets the drive fault text, while a background run asks for the
               // named device to be inserted, or falls back to the retry text when no device is
               // stored.
               if (!taskRequest.IsBackgroundTaskRequest)
               {
                  detail = _resourceManager.GetString("ToastDestDriveFault");
               }
               else if (taskRequest.Task.DestinationDevice != null)
               {
                  detail = _resourceManager.GetString("ToastInsertPSD1") + " '" + 
                     StorageDevice.NameWithoutDriveLetter(taskRequest.Task.DestinationDevice) + "' " +
                     _resourceManager.GetString("ToastInsertPSD2");
               }
               else
               {
                  detail = _resourceManager.GetString("ToastRetryText");
               }
            }
            ToastNotificationHelper.ShowToastNotification(
               taskError,
               error,
               detail,
               null,
               "Finished:" + result.TaskId, false);
         }
         else if (taskRequest.NotifyWhenFinished)
         {
            string secondTitle = (taskRequest.Simulate) ? _resourceManager.GetString("ToastSimulateNotifyTitle2") : 
               _resourceManager.GetString("ToastSuccessNotifyTitle2");
            string title = _resourceManager.GetString("ToastSuccessNotifyTitle1") + "'" + taskRequest.Task.Name + "'" + secondTitle;
            // The wording changes when source folders could not be read, even though the run
            // counts as a success.
            string notify = (result.NrOfUnAuthSrcFolders == 0) ? _resourceManager.GetString("ToastSuccessNotifyText") : 
               _resourceManager.GetString("ToastUnauthText");
            
            string detail = null;
            // Eject is suggested after a cut-paste from a removable source, or after any run to a
            // removable destination.
            if ((taskRequest.SourceIsRemovable && taskRequest.Task.SynchronizationType == MirrorCopyOptions.SyncType.CutPaste) ||
               (taskRequest.DestinationIsRemovable))
            {
               detail = _resourceManager.GetString("ToastPromptEject");
            }

            ToastNotificationHelper.ShowToastNotification(
               title,
               notify,
               detail,
               null,
               "Finished:" + result.TaskId, false);
         }
         else if (taskRequest.PreviousBackupStatus != TaskBackupStatus.Success)
         {
            // Shown only when the request did not ask to be notified, so a recovered task still
            // tells the user once that it succeeded again.
            ConditionalFileLogger.Log("Give special toast since previous state was: " + taskRequest.PreviousBackupStatus.ToString());
            string title = _resourceManager.GetString("ToastSuccessPrevTitle1") + " '" + taskRequest.Task.Name + "' " +
               _resourceManager.GetString("ToastSuccessPrevTitle2");
            string notify = _resourceManager.GetString("ToastSuccessPrevText");
            ToastNotificationHelper.ShowToastNotification(
               title,
               notify,
               null,
               null,
               "Finished:" + result.TaskId, false);
         }
      }
   }
}
