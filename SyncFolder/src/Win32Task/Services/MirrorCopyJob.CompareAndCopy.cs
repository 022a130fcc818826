using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SyncFolder.Model;
using SyncFolder.Win32Task.Extensions;
using SyncFolder.Win32Task.Helpers;
using IOPath = System.IO.Path;

namespace SyncFolder.Win32Task.Services
{
  public partial class MirrorCopyJob
  {
    /// <summary>
    /// Gets all files that are in the first files collection and not in the second.
    /// The dontHandleHistFiles parameter causes post-fix set history files (.sfhist) to be skipped
    /// </summary>
    private void GetFilesFromFirstNotMatchingSecond(
      Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> firstFilesDict,
      Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> secondFilesDict, 
      bool dontHandleHistFiles, 
      bool dontHandleExcludedFolders, 
      List<string> excludedFolders,
      IList<string> nonMatchingFiles)
    {
      // Except with a name comparer keeps entries whose key is missing from the second dictionary;
      // duplicate names in the first collection come out only once.
      foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> fPair in
        firstFilesDict.Except(secondFilesDict, new FilesDictionaryNameComparer()))
      {
        if (dontHandleExcludedFolders || excludedFolders == null || !excludedFolders.Exists(f => IsInFolder(fPair.Key, f)))
        {
          string ext = IOPath.GetExtension(fPair.Key);
          // The extension compare is ordinal and case-sensitive, so a history file whose extension
          // differs only in case is still listed.
          if (!dontHandleHistFiles || !ext.Equals(cSyncFolderHistType))
          {
            nonMatchingFiles.Add(fPair.Key);
          }
        }
      }
    }

    /// <summary>
    /// Gets all folders that are in the first folder collection and not in the second collection.
    /// If the onlyRootFolder parameter is set, only return the root folder names; otherwise return complete folder names
    /// </summary>
    private void GetFoldersFromFirstNotMatchingSecond(
      Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> firstFoldersDict,
      Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> secondFoldersDict,
      bool dontHandleExcludedFolders, 
      List<string> excludedFolders, 
      bool onlyRootFolder, 
      List<string> nonMatchingFolders)
    {
      foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> fPair in
        firstFoldersDict.Except(secondFoldersDict, new FoldersDictionaryNameComparer()))
      {
        if (dontHandleExcludedFolders || excludedFolders == null || !excludedFolders.Exists(f => IsInFolder(fPair.Key, f)))
        {
          // With onlyRootFolder, a folder is dropped when it lies below an earlier entry. This
          // relies on parents being enumerated before their children; a child met first is kept
          // alongside its parent.
          if (!onlyRootFolder || !nonMatchingFolders.Exists(f => IsInFolder(fPair.Key, f)))
          {
            nonMatchingFolders.Add(fPair.Key);
          }
        }
      }
    }

    /// <summary>
    /// Returns destination-only folders, keeping only the top-most of each tree, so
    /// deleting the returned folders also removes their descendants.
    /// </summary>
    private List<string> GetRootFoldersFromDestinationNotExistingInSource(bool skipExcludedFolders)
    {
      List<string> rootFoldersNonMatching = new List<string>();
      foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> fPair in
        _foldersAtDestination.Except(_foldersAtSource, new FoldersDictionaryNameComparer()))
      {
        if (!skipExcludedFolders || _excludedFoldersAtLocA == null || 
            !_excludedFoldersAtLocA.Exists(f => IsInFolder(fPair.Key, f)))
        {
          if (!rootFoldersNonMatching.Exists(f => IsInFolder(fPair.Key, f)))
          {
            rootFoldersNonMatching.Add(fPair.Key);
          }
        }
      }

      return rootFoldersNonMatching;
    }

    /// <summary>
    /// Return list of folders (names passed as full path names) that can be deleted.
    /// The root folder must exist at destination and not at source. Folders in the list that are descendant from this folder
    /// name are not included in the return list as they will be deleted using the root folder parameter.
    /// In case the given task should not delete unselected folders, the list only contains those folders that are new at destination.
    /// If the task, in addition, is defined to leave sub-folders by specification untouched (ExcludedSubFolderNames property contains
    /// 1 or more sub folder names), folders that match the sub folder specification are not included
    /// </summary>
    private List<string> GetRootFoldersFromDestinationNotExistingInSourceAndNotExcluded()
    {
      List<string> rootFoldersNonMatching = new List<string>();
      // The comparer also takes DontCopyEmptyFolders into account, so folders can differ on more
      // than the name.
      foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> fPair in
        _foldersAtDestination.Except(_foldersAtSource, new FoldersDictionaryNameAndHasChildrenComparer(_taskReq.Task.DontCopyEmptyFolders)))
      {
        // If unselected folders must be removed OR the destination folder is not contained in the list with excluded source folders,
        // the root folder must still be checked if it maybe must be added to the list with folders that can be deleted
        if (_taskReq.Task.DeleteUnselectedFolders || _excludedFoldersAtLocA == null || 
            !_excludedFoldersAtLocA.Exists(f => IsInFolder(fPair.Key, f)))
        {
          bool addEntry = true;
          if (!_taskReq.Task.DeleteUnselectedFolders && _taskReq.Task.ExcludedSubFolderNames != null && _taskReq.Task.ExcludedSubFolderNames.Count > 0)
          {
            // Check whether the folder matches a sub folder specification. If so, don't add the folder to the list and remove
            // an entry in the list that starts with this folder name, if any
            foreach (string spec in _taskReq.Task.ExcludedSubFolderNames)
            {
              // Every matching spec removes at most one entry starting with this folder's name,
              // and only entries added earlier; the folder is still marked not to be added.
              if (MatchesFolderSpec(fPair.Key, spec))
              {
                addEntry = false;
                // Only the first entry with this prefix is removed; any further descendant entries
                // stay in the list.
                var entryToRemove = rootFoldersNonMatching.FirstOrDefault(f => IsInFolder(f, fPair.Key));
                if (entryToRemove != null)
                {
                  rootFoldersNonMatching.Remove(entryToRemove);
                }
              }
            }
          }
          if (addEntry && !rootFoldersNonMatching.Exists(f => IsInFolder(fPair.Key, f)))
          {
            rootFoldersNonMatching.Add(fPair.Key);
          }
        }
      }

      return rootFoldersNonMatching;
    }

    /// <summary>
    /// Lists destination folders whose HasChildren flag is false; nested empty folders each appear
    /// separately.
    /// </summary>
    private List<string> GetEmptyFoldersAtDestination()
    {
      List<string> foldersEmptyNames = new List<string>();
      foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> fPairEmpty in
        _foldersAtDestination.Where(f => !f.Value.HasChildren))
      {
        foldersEmptyNames.Add(fPairEmpty.Key);
      }

      return foldersEmptyNames;
    }

    private CopyResult CopyFiles(IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties>> filesToProcessDict, IList<string> historyFileTypes, IList<string> filesNotToCopyBecauseDeletedAtOtherLocation, bool forceCopyAll = false)
    {
      // Stays Success unless an error or cancellation is met; a later non-device error replaces a
      // device result, because the default branch sets OneOrMoreErrors.
      CopyResult result = CopyResult.Success;
      if (!_runSimulated)
      {
        DateTime dtStart = DateTime.Now;
        int progressLastReport = -1;
        string lastDestinationFolder = null;
        bool deviceFailed = false;

        Stopwatch copyStopwatch = new Stopwatch();
        copyStopwatch.Start();
        long lastCopyStatusReport = 0;

        foreach (var filePair in filesToProcessDict)
        {
          // step marks the last stage reached and goes into the log and error event, so the number
          // a failure reports depends on these assignments.
          int step = 0;
          // Cancellation is checked only between files; a copy already running relies on the token
          // passed to CopyFile.
          if (_cancelToken.IsCancellationRequested)
          {
            result = CopyResult.CancelledByUser;
            break;
          }

          if (!deviceFailed)
          {
            var file = filePair.Value;
            //
            // If the file is in the list of files to NOT copy on a 'mirrored' basis, it means that the file was 
            // already copied from the other location, if not renamed or deleted on this location
            // In that case do nothing!
            //
            if (filesNotToCopyBecauseDeletedAtOtherLocation == null ||
              !filesNotToCopyBecauseDeletedAtOtherLocation.Any(f => f.Equals(filePair.Key, StringComparison.OrdinalIgnoreCase)))
            {
              // IsLocA picks the direction: files from location A go from source to destination
              // and the others the other way, so all seven values below must be swapped together.
              string sourceFilePathName = IOPath.Combine(file.IsLocA ? _sourceDOSDevicePath : _destinationDOSDevicePath, filePair.Key);
              string sourceAccountName = file.IsLocA ? _sourceAccountName : _destinationAccountName;
              var sourceStorageDevice = file.IsLocA ? _sourceStorageDevice : _destinationStorageDevice;
              var sourceDriveType = file.IsLocA ? _taskReq.Task.SourceDriveType : _taskReq.Task.DestinationDriveType;

              string destinationFilePathName = IOPath.Combine(file.IsLocA ? _destinationDOSDevicePath : _sourceDOSDevicePath, filePair.Key);
              string destinationAccountName = file.IsLocA ? _destinationAccountName : _sourceAccountName;
              var destinationStorageDevice = file.IsLocA ? _destinationStorageDevice : _sourceStorageDevice;
              var destinationDriveType = file.IsLocA ? _taskReq.Task.DestinationDriveType : _taskReq.Task.SourceDriveType;

              StorageDeviceErrorCode intOpError = StorageDeviceErrorCode.None;
              int lastHResult = 0;
              string oldFilePathName = null;
              string errMessage = "";

              try
              {
                //
                // Check to see if the file is due to be renamed before copying from source to destination
                // only continue if the rename operation succeeds
                //
                if (file.MustBeRenamed)
                {
                  step = 1;
                  oldFilePathName = IOPath.Combine(IOPath.GetDirectoryName(destinationFilePathName), file.OldName);
                  IStorageDeviceFileInfo destinationFileInfo = destinationStorageDevice.GetFile(oldFilePathName);
                  // If the old-named file can't be found or read, no rename is tried and
                  // intOpError stays None, so the normal copy step below still runs if
                  // MustBeCopied is set.
                  if (destinationFileInfo != null && !destinationFileInfo.Error)
                  {
                    //
                    // The file must be made read-write (if it isn't already) in order to be allowed to be renamed
                    //
                    if (destinationFileInfo.IsReadOnly)
                    {
                      destinationFileInfo.IsReadOnly = false;
                    }
                    // Clearing the read-only flag can itself set Error; the rename is then skipped
                    // without setting intOpError.
                    if (!destinationFileInfo.Error)
                    {
                      string destinationFilePathNameNewName = IOPath.GetFileName(destinationFilePathName);
                      intOpError = destinationFileInfo.Rename(destinationFilePathNameNewName, true, out errMessage);
                      if (intOpError == StorageDeviceErrorCode.None)
                      {
                        //
                        // Set possible read-only attribute again after rename
                        //
                        destinationFileInfo.IsReadOnly = file.IsReadOnly;
                      }
                      else
                      {
                        //
                        // The rename failed, so delete the old destination file and copy the source file instead
                        //
                        step = 2;
                        intOpError = destinationFileInfo.Delete(out errMessage);

                        if (intOpError == StorageDeviceErrorCode.None)
                        {
                          step = 3;
                          intOpError = destinationStorageDevice.CopyFile(sourceStorageDevice, sourceFilePathName,
                            destinationFilePathName, file.Length,
                            (progress) =>
                            {
                              OnFileCopyProgress?.Invoke(this,
                                new FileCopyProgressEventArgs()
                                {
                                  FilePathName = sourceFilePathName,
                                  PercentageCompleted =
                                  (int) ((double) progress.BytesCopied / (double) file.Length * 100)
                                });
                            }, _cancelToken, out errMessage, out lastHResult, true,
                            file.CreatedDateTimeUtc.ToLocalTime(), file.ModifiedDateTimeUtc.ToLocalTime());
                        }
                      }

                      // The renamed counts cover both a plain rename and a delete-then-copy
                      // fallback.
                      if (intOpError == StorageDeviceErrorCode.None)
                      {
                        if (file.IsLocA)
                        {
                          _nrOfFilesRenamedLocA++;
                        }
                        else
                        {
                          _nrOfFilesRenamedLocB++;
                        }
                      }
                    }
                  }
                }

                //
                // Check to see if the file is due to be copied to destination
                //
                if (intOpError == StorageDeviceErrorCode.None)
                {
                  if (forceCopyAll || file.MustBeCopied)
                  {
                    //
                    // Only create the destination folder when:
                    // - The destination folder is not the same as the last
                    // - The new destination file folder does not already exist (typically the case when creating a new file in an empty destination folder)
                    //
                    string destinationFileDir = IOPath.GetDirectoryName(destinationFilePathName);
                    // Only consecutive files in the same folder skip the directory lookup, so the
                    // input order decides how often the folder is queried. lastDestinationFolder
                    // is set even when the lookup or creation failed, so the next file in that
                    // folder skips the check.
                    if (lastDestinationFolder == null || !lastDestinationFolder.Equals(destinationFileDir))
                    {
                      IStorageDeviceFolderInfo destinationFolderInfo = destinationStorageDevice.GetDirectory(destinationFileDir);
                      if (destinationFolderInfo.Error)
                      {
                        step = 4;
                        ConditionalFileLogger.Log(string.Format("Can't get directory {0}, errorCode: {1}", destinationFileDir, destinationFolderInfo.ErrorCode));
                        intOpError = destinationFolderInfo.ErrorCode;
                        errMessage = destinationFolderInfo.ErrorMessage;
                      }
                      else if (!destinationFolderInfo.Exists) 
                      {
                        //
                        // Create the destination folder with the times of the source folder
                        //
                        string sourceFolderName = IOPath.GetDirectoryName(sourceFilePathName);
                        IStorageDeviceFolderInfo sourceFolderInfo = sourceStorageDevice.GetDirectory(sourceFolderName);
                        if (sourceFolderInfo.Error)
                        {
                          step = 5;
                          ConditionalFileLogger.Log(string.Format("Can't get directory {0}, errorCode: {1}", sourceFolderName, sourceFolderInfo.ErrorCode));
                          intOpError = sourceFolderInfo.ErrorCode;
                          errMessage = sourceFolderInfo.ErrorMessage;
                        }
                        else
                        {                      
                          step = 6;
                          destinationFolderInfo = destinationStorageDevice.DirectoryCreate(
                            destinationFileDir,
                            sourceFolderInfo.CreationTime, sourceFolderInfo.LastWriteTime);

                          if (!destinationFolderInfo.Exists || destinationFolderInfo.Error)
                          {
                            step = 7;
                            ConditionalFileLogger.Log(string.Format("Can't create directory {0}, errorCode: {1}", 
                              destinationFileDir, destinationFolderInfo.ErrorCode));
                            intOpError = destinationFolderInfo.ErrorCode;
                            errMessage = destinationFolderInfo.ErrorMessage;
                          }
                        }
                      }
                      lastDestinationFolder = destinationFileDir;
                    }

                    if (historyFileTypes != null && historyFileTypes.Count > 0 && intOpError == StorageDeviceErrorCode.None)
                    {
                      // Removing the device root prefix gives a root-relative path for the
                      // backslash patterns. For example root "C:\Data" and file
                      // "C:\Data\Docs\a.txt" give "\Docs\a.txt".
                      int driveLetterPartLength = file.IsLocA ? _destinationDOSDevicePath.Length : _sourceDOSDevicePath.Length;
                      string historyCandidate =
                        destinationFilePathName.Substring(driveLetterPartLength); // Include a leading slash!
                      // A history type is matched three ways: a pattern starting with "." is
                      // tested against the extension, one containing a backslash against the path
                      // below the root (with its leading slash), and anything else against the
                      // bare file name. All tests ignore case.
                      if (historyFileTypes.Any(t => t.StartsWith(".")
                        ? IOPath.GetExtension(destinationFilePathName).Like(t, true)
                        : t.Contains("\\") ? historyCandidate.Like(t, true) : IOPath.GetFileName(destinationFilePathName).Like(t, true)))
                      {
                        //
                        // History retention required, so check to see how many history files currently exist in destination folder
                        //
                        step = 8;
                        IStorageDeviceFolderInfo destinationFolderInfo =
                          destinationStorageDevice.GetDirectory(destinationFileDir);
                        if (destinationFolderInfo.Error)
                        {
                          step = 9;
                          ConditionalFileLogger.Log(string.Format("Can't get directory {0}, errorCode: {1}", destinationFileDir, destinationFolderInfo.ErrorCode));
                          intOpError = destinationFolderInfo.ErrorCode;
                          errMessage = destinationFolderInfo.ErrorMessage;
                        }
                        else
                        {
                          //
                          // Get all matches in this destination folder; check whether the maximum is reached, which means
                          // that the eldest of the sfhist files needs to be deleted first
                          //
                          step = 10;
                          IEnumerable<IStorageDeviceFileInfo> histFiles = null;
                          string sfhistFilter = IOPath.GetFileName(destinationFilePathName) + ".*" + cSyncFolderHistType;
                          List<InvalidFileProperties> invalidItems = new List<InvalidFileProperties>();

                          histFiles = destinationFolderInfo.GetFiles(sfhistFilter, SearchOption.TopDirectoryOnly, 
                            invalidItems, out intOpError);
                          if (intOpError == StorageDeviceErrorCode.None)
                          {
                            // Only one history file is deleted per copy, so if the folder already
                            // holds more than cMaxSyncFolderHist versions the count stays above
                            // the limit. Ordering by name works as ordering by age because the
                            // stamp is yyyyMMdd-HHmmss after a shared prefix; for example
                            // "a.txt.20240101-090000" sorts before "a.txt.20240102-080000".
                            if (histFiles.Count() >= cMaxSyncFolderHist)
                            {
                              step = 11;
                              IStorageDeviceFileInfo fileToBeDeleted = histFiles
                                .OrderBy(f => f.Name).ElementAt(0);
                              intOpError = fileToBeDeleted.Delete(out errMessage);
                              if (intOpError != StorageDeviceErrorCode.None)
                              {
                                ConditionalFileLogger.Log(String.Format("Can't delete eldest history file {0}, errorCode: 0x{1:X8}", 
                                  fileToBeDeleted.PathName, intOpError));
                              }
                            }
                          }
                          else
                          {
                            //
                            // The ItemNotFound error is not considered an error. It means that the source file doesn't have any
                            // sfhist file versions yet
                            //
                            if (intOpError == StorageDeviceErrorCode.ItemNotFound)
                            {
                              intOpError = StorageDeviceErrorCode.None;
                            }
                            else
                            {
                              errMessage = "Can't retrieve .hist files";
                            }
                          }

                          if (intOpError == StorageDeviceErrorCode.None)
                          {
                            //
                            // Rename an existing destination file to a historical version before the copy
                            //
                            step = 12;
                            IStorageDeviceFileInfo destinationFileInfo = destinationStorageDevice.GetFile(destinationFilePathName);
                            // A missing or unreadable destination file is only logged here;
                            // intOpError stays None, so the copy still runs, with no history
                            // version made.
                            if (destinationFileInfo == null || destinationFileInfo.Error)
                            {
                              StorageDeviceErrorCode internalErrorCode = destinationFileInfo == null
                                ? StorageDeviceErrorCode.ItemNotFound
                                : destinationFileInfo.ErrorCode;
                              ConditionalFileLogger.Log("Can't get file " + destinationFilePathName + ", errorCode: " + internalErrorCode);
                            }
                            else if (destinationFileInfo.Exists)
                            {
                              step = 13;
                              // The stamp has one-second resolution; two history renames of the
                              // same file within one second give the same name, and the rename is
                              // called with overwrite false.
                              string now = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                              string destinationFilePathNameSyncFolderHist = IOPath.GetFileName(filePair.Key) + "." + now + cSyncFolderHistType;
                              intOpError = destinationFileInfo.Rename(destinationFilePathNameSyncFolderHist, false, out errMessage);
                            }
                          }
                        }
                      }
                    }

                    if (intOpError == StorageDeviceErrorCode.None)
                    {
                      // File-start events are throttled to at most one per 500 ms, apart from the
                      // first file; the copy itself is never delayed by this.
                      if (lastCopyStatusReport == 0 ||
                        (copyStopwatch.ElapsedMilliseconds - lastCopyStatusReport > 500))
                      {
                        lastCopyStatusReport = copyStopwatch.ElapsedMilliseconds;

                        OnFileCopyStarted?.Invoke(this, new FileCopyStartedEventArgs()
                        {
                          FilePathName = sourceFilePathName
                        });
                      }

                      step = 14;
                      intOpError = destinationStorageDevice.CopyFile(sourceStorageDevice, sourceFilePathName, destinationFilePathName, file.Length,
                        (progress) =>
                        {
                          OnFileCopyProgress?.Invoke(this,
                            new FileCopyProgressEventArgs()
                            {
                              FilePathName = sourceFilePathName,
                              PercentageCompleted = (int) ((double) progress.BytesCopied / (double) file.Length * 100)
                            });
                        }, _cancelToken, out errMessage, out lastHResult, true, 
                        file.CreatedDateTimeUtc.ToLocalTime(), file.ModifiedDateTimeUtc.ToLocalTime());
                      // AccessDenied is retried once, only when the destination exists and is
                      // read-only and clearing the flag succeeds; any other outcome keeps the
                      // AccessDenied code.
                      if (intOpError == StorageDeviceErrorCode.AccessDenied)
                      {
                        step = 15;
                        IStorageDeviceFileInfo destinationFileInfo = destinationStorageDevice.GetFile(destinationFilePathName);
                        if (!destinationFileInfo.Error)
                        {
                          if (destinationFileInfo.Exists)
                          {
                            if (destinationFileInfo.IsReadOnly)
                            {
                              destinationFileInfo.IsReadOnly = false;
                              if (!destinationFileInfo.Error)
                              {
                                step = 16;
                                intOpError = destinationStorageDevice.CopyFile(sourceStorageDevice, sourceFilePathName, destinationFilePathName, file.Length,
                                  (progress) =>
                                  {
                                    OnFileCopyProgress?.Invoke(this,
                                      new FileCopyProgressEventArgs()
                                      {
                                        FilePathName = sourceFilePathName,
                                        PercentageCompleted =
                                (int) ((double) progress.BytesCopied / (double) file.Length * 100)
                                      });
                                  }, _cancelToken, out errMessage, out lastHResult, true, 
                                  file.CreatedDateTimeUtc.ToLocalTime(), file.ModifiedDateTimeUtc.ToLocalTime());
                              }
                            }
                          }
                        }
                      }
                      if (intOpError == StorageDeviceErrorCode.None)
                      {
                        _nrOfFilesCopied++;
                        if (file.IsLocA)
                        {
                          _nrOfFilesCopiedLocA++;
                        }
                        else
                        {
                          _nrOfFilesCopiedLocB++;
                        }

                      }
                    }
                  }
                }
              }
              catch (Exception e)
              {
                // Exceptions are turned into a device error code from their HResult, so a
                // device-full or disconnect exception also stops the remaining files through the
                // switch below.
                intOpError = Win32Helper.HResultToErrorCode(e.HResult);
                errMessage = e.Message;

                ConditionalFileLogger.Log(
                  String.Format("Exception 0x{0:X8} when copying file ", e.HResult) +
                  String.Format("'{0}' to file '{1}'. Step: {2} - Exception: {3}", 
                    sourceFilePathName, destinationFilePathName, step, errMessage));
              }

              if (intOpError == StorageDeviceErrorCode.None)
              {
                file.Status = Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.Success;
              }
              else
              {
                //
                // The copy status of the file must be changed
                //
                file.Status = Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.CopyRenameFailed;

                string sourceFilePathNamePrint = FriendlyDosDevicePathNameWithIStorageDevice(
                  sourceFilePathName, sourceAccountName, sourceStorageDevice, sourceDriveType);
                string destinationFilePathNamePrint = FriendlyDosDevicePathNameWithIStorageDevice(
                  destinationFilePathName, destinationAccountName, destinationStorageDevice, destinationDriveType);

                if (file.MustBeRenamed)
                {
                  ConditionalFileLogger.Log("Error " + intOpError.ToString() + " when renaming file '" +
                                            oldFilePathName + "' to '" + destinationFilePathNamePrint +
                                            "', message: " +
                                            errMessage);
                }
                else
                {
                  ConditionalFileLogger.Log("Error " + intOpError.ToString() + " when copying file '" +
                                            sourceFilePathNamePrint + "' to file '" +
                                            destinationFilePathNamePrint + "', message: " +
                                            errMessage);
                }

                OnCopyError?.Invoke(this, new CopyErrorEventArgs()
                {
                  Error = file.MustBeRenamed ? BackupError.RenameError : BackupError.CopyError,
                  SourcePath = sourceFilePathNamePrint,
                  DestinationPath = destinationFilePathNamePrint,
                  Message = !String.IsNullOrEmpty(errMessage) ? errMessage.Split('\n')[0].TrimEnd() : "",
                  HResult = lastHResult,
                  Step = step
                });

                _nrOfFilesFailed++;

                // Device-level failures set deviceFailed, so every remaining file in
                // the loop is marked CopyRenameFailed and counted as failed without being tried.
                // Other errors only set OneOrMoreErrors and the loop goes on.
                switch (intOpError)
                {
                  case StorageDeviceErrorCode.DeviceIsFull:
                  case StorageDeviceErrorCode.DeviceHasDisconnected:
                  case StorageDeviceErrorCode.DeviceNotConnected:
                    //
                    // Mark all files that are still to be processed as failed
                    //
                    deviceFailed = true;
                    result = intOpError == StorageDeviceErrorCode.DeviceIsFull 
                      ? CopyResult.NotEnoughSpaceOnTarget 
                      : CopyResult.DeviceHasDisconnected;
                    break;

                  default:
                    result = CopyResult.OneOrMoreErrors;
                    break;
                }
              }

              //
              // Only report progress for processed files
              //
              double progressPercentage = (double) (_nrOfFilesCopied + _nrOfFilesFailed) / (double) _nrOfFilesToBeCopied *
                                          100;
              if ((int) progressPercentage > progressLastReport)
              {
                progressLastReport = (int) progressPercentage;

                OnProgress?.Invoke(this, new ProgressEventArgs()
                {
                  PercentageCompleted = progressLastReport
                });
              }
            }
          }
          else
          {
            // After a device failure the remaining files are counted as failed, so the progress
            // percentage is not updated for them.
            filePair.Value.Status = Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.CopyRenameFailed;
            _nrOfFilesFailed++;
          }
        }

        copyStopwatch.Stop();

        // Elapsed time comes from DateTime.Now, not the stopwatch, so a clock change during the
        // run skews it; the log shows only hours, minutes and seconds, so days are dropped.
        var ts = new TimeSpan(DateTime.Now.Ticks - dtStart.Ticks);
        ConditionalFileLogger.Log(String.Format("File copy finished, took {0}:{1}:{2} to finish", ts.Hours, ts.Minutes, ts.Seconds));
        ConditionalFileLogger.Log(String.Format("Global files copied: {0}({1}|{2}), files renamed: {3}({4}|{5}), files failed: {6}",
          _nrOfFilesCopiedLocA + _nrOfFilesCopiedLocB, _nrOfFilesCopiedLocA, _nrOfFilesCopiedLocB, 
          _nrOfFilesRenamedLocA + _nrOfFilesRenamedLocB, _nrOfFilesRenamedLocA, _nrOfFilesRenamedLocB, 
          _nrOfFilesFailed));
      }
      else
      {
        //
        // Simulated run, add the number of files to be processed for statistical reasons
        //
        _nrOfFilesCopied += filesToProcessDict.Count();
      }
      return result;
    }
  }
}
