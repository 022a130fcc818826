/*
 * Runs a tray-resident Win32 companion process that serves requests from a packaged host app over
 * an app service connection. InitializeAsync creates the tray icon, opens the connection and
 * reports status, and it may handle a request carried in the host's reply. Later requests arrive
 * through OnAppServiceRequestReceived. HandleAppServiceRequestAsync dispatches on the "Request"
 * key and does file, device, network, certificate and account work, answering through
 * SendMessageToHostAsync either as a reply to the last received request or as a new message. Long
 * jobs run on BackgroundWorker threads whose progress events relay messages, and any non-null exit
 * reason ends in ExitAsync.
 */
using Windows.ApplicationModel.Resources;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel;
using System.Text;
using System.IO;
using SyncFolder.Model;
using System.Runtime.Serialization.Json;
using SyncFolder.Win32Task.Services;
using Microsoft.Win32;
using Windows.Foundation.Collections;
using PodcastUtilities.PortableDevices;
using SyncFolder.Win32Task.Extensions;
using System.Collections.Generic;
using SyncFolder.Win32Task.Helpers;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using SyncFolder.StorageDevices.OneDrive;
using Windows.ApplicationModel.Core;
using System.Threading.Tasks;
using System;


namespace SyncFolder.Win32Task
{
    /// <summary>
    /// Derives from the WinForms ApplicationContext so a message loop can run without a main form;
    /// ExitThread in ExitAsync ends that loop. Its fields are shared between that loop,
    /// BackgroundWorker threads and app service callbacks.
    /// </summary>
    public class Win32ApplicationContext : System.Windows.Forms.ApplicationContext
    {
        // Constants
        int cPreRunDelay = 200; // Pre-run timeout in milliseconds

        /// <summary>
        /// Created only when InitializeAsync passes the startup check, and left null if the process
        /// exits early, which is why ExitAsync tests it before use. The exec handler also receives
        /// this icon.
        /// </summary>
        private System.Windows.Forms.NotifyIcon _notifyIcon;
        /// <summary>
        /// Set by the first ExitAsync call. Later calls see it and return, so teardown and
        /// ExitThread run at most once even when the worker completion, a host Exit and a user Exit
        /// all race to end the process.
        /// </summary>
        private bool _isExitRequested;
        /// <summary>
        /// Loaded in InitializeAsync and read for the menu texts, the tooltip and the shutdown
        /// dialog strings; it stays null if the duplicate-startup check exits first.
        /// </summary>
        private ResourceLoader _resourceManager;

        // Backup request containers and handler objects
        private AppServiceConnection _connection;
        /// <summary>
        /// Holds the most recent request from RequestReceived. SendMessageToHostAsync with
        /// isResponse true replies to this request, so a reply goes to whichever request arrived
        /// last, which need not be the one currently being handled.
        /// </summary>
        private AppServiceRequest _lastReceivedRequest;
        /// <summary>
        /// Replaced wholesale on each accepted ExecJob by the deserialized task list; StopJob
        /// searches it by task ID to fill IsStopped.
        /// </summary>
        private List<Model.TaskRequest> _taskRequestsList = new List<Model.TaskRequest>();

        /// <summary>
        /// Non-null once an ExecJob has been accepted. ExecJob refuses further jobs while it is
        /// set, and StopJob and OnExitByUser use it to choose between cancelling a job and exiting.
        /// </summary>
        ExecTasksRequestHandler _execTasksHandler;
        /// <summary>
        /// Its token goes to the exec handler's RunAsync; cancelling it is how StopJob and a user
        /// exit ask a running job to stop.
        /// </summary>
        CancellationTokenSource _execTasksCancelTokenSource;
        /// <summary>
        /// Created per accepted ExecJob. Its ProgressChanged event carries the host message type in
        /// ProgressPercentage and the message ValueSet in UserState.
        /// </summary>
        public BackgroundWorker ExecTasksBackgroundWorker { get; set; }

        /// <summary>
        /// Replaced on every SyncConflictFiles request; RunWorkerCompleted reads its ExitReason to
        /// decide whether the process exits.
        /// </summary>
        SyncConflictFilesRequestHandler _syncConflictFilesHandler;
        /// <summary>
        /// Created per SyncConflictFiles request, and its token is handed to RunAsync.
        /// </summary>
        CancellationTokenSource _syncConflictFilesCancelTokenSource;
        /// <summary>
        /// Created per SyncConflictFiles request and wired the same way as the exec worker, with
        /// progress relayed to the host as new messages.
        /// </summary>
        public BackgroundWorker SyncConflictFilesBackgroundWorker { get; set; }

        // Remote storage device objects
        GoogleDriveStorageDevice _googleDriveDevice;
        /// <summary>
        /// Replaced on every SFTPConnectReq after the old device is closed. SFTPFoldersReq and
        /// SFTPDisconnectReq act on it only when the DeviceID sent equals its Name.
        /// </summary>
        SFTPStorageDevice _sftpDevice;
        /// <summary>
        /// Same lifecycle as the SFTP device: one live FTP device at a time, matched by DeviceID in
        /// the folder and disconnect handlers.
        /// </summary>
        FTPStorageDevice _ftpDevice;

        // General
        private List<Model.TaskRequest> _postExecTaskRequestsList = new List<Model.TaskRequest>();
        /// <summary>
        /// Set to the type of the exec message being relayed during a progress event and reset to
        /// None once the send completes, so it shows which host message is in flight at any moment.
        /// </summary>
        public ExecTasksRequestHandler.HostMessageType ExecTasksRequestCurrentlyBeingSentHostMessage { get; set; }
        /// <summary>
        /// Follows the same set-then-reset pattern for SyncConflictFiles progress messages.
        /// </summary>
        public SyncConflictFilesRequestHandler.HostMessageType SyncConflictFilesRequestCurrentlyBeingSentHostMessage { get; set; }

        /// <summary>
        /// Does no setup; the tray icon, resources and connection are all created by
        /// InitializeAsync, which must be called next.
        /// </summary>
        public Win32ApplicationContext(bool busyCheck)
        {
        }

        /// <summary>
        /// Sets up the tray and connection, then reports status to the host, and returns after the
        /// first exchange, leaving later requests to the events. It exits only on the duplicate
        /// autostart check, on a failed connection or status message, or when an immediate request
        /// yields an exit reason.
        /// </summary>
        public async Task InitializeAsync(bool isTriggeredFromStartup)
        {
            // Store synchronization context
            MainThreadDispatcher.Instance.Initialize(SynchronizationContext.Current);

            // Returns every running process with this name, which normally includes this one; a
            // count of 1 is read below as only this process. Example: a second instance started at
            // sign-in sees 2 and exits.
            Process[] processes = Process.GetProcessesByName("SyncFolder.Win32Task");

            // Only startup launches are dropped when the count is not 1. A manual launch that
            // finds 2 processes carries on and reports IsTaskRunning true to the host.
            if (isTriggeredFromStartup && processes.Length != 1)
            {
                // Is auto-start but another process is already executing - Ignore request
                ConditionalFileLogger.Log("Is auto-start but another process is already executing");
                await ExitAsync("IgnoreAutoStartup");
            }
            else
            {
                // GetForViewIndependentUse loads strings without a UI view, which this tray
                // process lacks.
                _resourceManager = ResourceLoader.GetForViewIndependentUse();

                // Initialize context menu
                System.Windows.Forms.MenuItem openMenuItem = new System.Windows.Forms.MenuItem(_resourceManager.GetString("MenuOpen"), new EventHandler(OnOpenApp));
                // Both menu items and the icon's double-click share their handlers with OnOpenApp
                // and OnExitByUser, so Open and double-click launch the app the same way.
                System.Windows.Forms.MenuItem exitMenuItem = new System.Windows.Forms.MenuItem(_resourceManager.GetString("MenuExit"), new EventHandler(OnExitByUser));
                // Marks Open as the default entry, which the menu shows in bold.
                openMenuItem.DefaultItem = true;

                // Initialize Tray Icon   
                _notifyIcon = new System.Windows.Forms.NotifyIcon();
                _notifyIcon.DoubleClick += new EventHandler(OnOpenApp);
                _notifyIcon.Icon = Properties.Resources.SyncFolderSysTrayIcon16x16;
                _notifyIcon.ContextMenu = new System.Windows.Forms.ContextMenu(new System.Windows.Forms.MenuItem[] { openMenuItem, exitMenuItem });
                _notifyIcon.Text = _resourceManager.GetString("MenuToolTip1");
                // The icon becomes visible before the connection opens, so it appears even if the
                // connection then fails and ExitAsync removes it again.
                _notifyIcon.Visible = true;

                // Minor delay (workaround to avoid crash in uwp.dll, reason unknown)
                await Task.Delay(cPreRunDelay);

                // Initialize AppService contract
                _connection = new AppServiceConnection();
                // Targets the app service in this same package, found by its family name and the
                // service name below; both must match the host's declaration for OpenAsync to
                // succeed.
                _connection.PackageFamilyName = Package.Current.Id.FamilyName;
                _connection.AppServiceName = "SyncFolderWin32AppService";
                // Handlers are attached before OpenAsync so that no request from the host is
                // missed; OnAppServiceClosed detaches them again.
                _connection.RequestReceived += OnAppServiceRequestReceived;
                _connection.ServiceClosed += OnAppServiceClosed;
                ConditionalFileLogger.Log("Create AppService connection");

                // Stays null on a clean start; each failure branch below sets a reason, and a
                // non-null reason makes the method call ExitAsync at the end.
                string exitReason = null;

                // Create connection to service in UWP App
                try
                {
                    // Open connection
                    AppServiceConnectionStatus status = await _connection.OpenAsync();
                    // Any status other than Success ends the process with
                    // CantCreateAppServiceConnection.
                    if (status == AppServiceConnectionStatus.Success)
                    {
                        ConditionalFileLogger.Log("AppService connection created");

                        // Inform host that we've started
                        string processStatStr = processes.Length == 0 ? "None found" : processes.Length == 1 ? "Idle" : "Other task running";
                        ConditionalFileLogger.Log("Send StatusIndication with process status: " + processStatStr);
                        ValueSet request = new ValueSet();
                        request.Add("MsgType", "StatusIndication");
                        request.Add("IsTaskRunning", processes.Length != 1);  // No or more than one process is already running
                        request.Add("IsTriggeredFromStartup", isTriggeredFromStartup);  // This might either be system triggered or user triggered (manual)
                        // The host may answer the status message with a request packed into its
                        // reply instead of a separate call.
                        var response = await _connection.SendMessageAsync(request);

                        // Process response from host (and if needed launch StorageService request)
                        if (response.Status == AppServiceResponseStatus.Success)
                        {
                            ConditionalFileLogger.Log("Message successfully sent");

                            // Read response
                            var value = response.Message;
                            // An empty reply means there is nothing to do yet; the process then
                            // idles until a request arrives through RequestReceived.
                            if (value.Count > 0)
                            {
                                ConditionalFileLogger.Log("Received immediate response - " + (string)value["Request"]);
                                // Passes a null request, so the handlers that pick the reply path
                                // from request != null send their answers as new messages, since
                                // there is no received request to answer.
                                exitReason = await HandleAppServiceRequestAsync(value, null);
                            }
                        }
                        else
                        {
                            ConditionalFileLogger.Log("Unexpected response on StatusIndication message: " + response.Status);
                            // A failed status send leaves no working link to the host, so the
                            // process exits with HostFailsToRespond.
                            exitReason = "HostFailsToRespond";
                        }
                    }
                    else
                    {
                        ConditionalFileLogger.Log("Error creating AppService connection - " + status.ToString());
                        exitReason = "CantCreateAppServiceConnection";
                    }
                }
                catch (Exception)
                {
                    // This catch also covers exceptions thrown while handling the immediate
                    // request, and those are reported as a connection failure too.
                    ConditionalFileLogger.Log("Exception occurred when creating AppService connection");
                    exitReason = "CantCreateAppServiceConnection";
                }

                // Abort it connection to host could't be created
                if (exitReason != null)
                {
                    // ExitAsync ignores the call when an exit is already under way.
                    await ExitAsync(exitReason);
                }
            }
        }

        /// <summary>
        /// Teardown order matters: first the pause, then the connection is disposed and nulled so
        /// later SendMessageToHostAsync calls do nothing, then the icon is removed, and finally
        /// ExitThread stops the loop.
        /// </summary>
        private async Task ExitAsync(string reason)
        {
            if (!_isExitRequested)
            {
                _isExitRequested = true;

                // Waits cPreRunDelay (200 ms) while the connection is still open, so sends already
                // started can finish before it is disposed.
                await Task.Delay(cPreRunDelay);

                if (_connection != null)
                {
                    _connection.Dispose();
                    // Nulling the field also makes OnAppServiceClosed's null check return early if
                    // the close event arrives afterwards.
                    _connection = null;
                }

                if (_notifyIcon != null)
                {
                    _notifyIcon.Visible = false;
                    _notifyIcon.Icon = null;   // Workaround for issue in Win2012 (doesn't remove icon from system tray upon Exit)
                    _notifyIcon.Dispose();
                }

                ConditionalFileLogger.Log("Exit context thread  - Reason: " + reason);
                // Stops the message loop this context runs, which ends the process's main work.
                ExitThread();
            }
        }

        /// <summary>
        /// Opens the host by launching the first entry in this package's app list; First throws if
        /// the list is empty.
        /// </summary>
        private async void OnOpenApp(object sender, EventArgs e)
        {
            // Handle double-click on tray icon
            ConditionalFileLogger.Log("Handle app launch by user");

            await (await Windows.ApplicationModel.Package.Current.GetAppListEntriesAsync()).First().LaunchAsync();
        }

        /// <summary>
        /// Asks a running exec job to stop before exiting. The 5-second pause is fixed and not tied
        /// to the job ending, so exit follows after 5 s whether or not the job has stopped by then.
        /// </summary>
        private async void OnExitByUser(object sender, EventArgs e)
        {
            ConditionalFileLogger.Log("Handle exit by user");

            // If ExecJobs request is currently being processed, ask app to cancel it
            if (_execTasksHandler != null)
            {
                // _execTasksHandler being set means an ExecJob was accepted, so the token source
                // was created with it and is non-null here.
                _execTasksCancelTokenSource.Cancel();
                await Task.Delay(5000);
            }

            await ExitAsync("ExitByUser");
        }

        /// <summary>
        /// Signature for work run on a BackgroundWorker; the worker itself is passed in so the
        /// method can report progress and check for cancellation.
        /// </summary>
        public delegate void BackgroundMethod(BackgroundWorker backgroundWorker);

        /// <summary>
        /// Runs method on a thread-pool worker and forwards each ValueSet it reports as progress as
        /// a reply to the last received request. The completion handler is empty, so finishing
        /// never triggers an exit.
        /// </summary>
        private void ExecuteAppServiceRequestInBackground(BackgroundMethod method)
        {
            BackgroundWorker bgWorker = new BackgroundWorker();

            // Set up background job that triggers on Host launch
            bgWorker.DoWork += new DoWorkEventHandler((object sender, DoWorkEventArgs e) =>
            {
                // Runs synchronously on the worker thread; the log line is written only after
                // method returns.
                method(bgWorker);
                ConditionalFileLogger.Log("AppService request thread stopped");
            });

            // ProgressChanged is raised through the synchronization context that was current when
            // RunWorkerAsync was called, so the send happens there rather than on the worker
            // thread.
            bgWorker.ProgressChanged += new ProgressChangedEventHandler(async (object sender, ProgressChangedEventArgs e) =>
            {
                // A UserState that is not a ValueSet becomes null, and SendMessageToHostAsync then
                // logs the failure through its exception handler instead of sending.
                ValueSet value = e.UserState as ValueSet;
                await SendMessageToHostAsync(value, true);
            });

            bgWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(async (object sender, RunWorkerCompletedEventArgs e) =>
            {
            });

            // Start actual job
            bgWorker.WorkerReportsProgress = true;
            // Both flags must be set before RunWorkerAsync; ReportProgress throws
            // InvalidOperationException when WorkerReportsProgress is false.
            bgWorker.WorkerSupportsCancellation = true;
            bgWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Entry point for host requests after startup. The deferral keeps the request open across
        /// the awaits so replies can still be sent; it is completed once the handler finishes, and
        /// any exit reason then triggers ExitAsync.
        /// </summary>
        private async void OnAppServiceRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            // Retrieve the request received from UWP App service client
            AppServiceDeferral messageDeferral = args.GetDeferral();
            ValueSet requestDetails = args.Request.Message;
            // Request is read here only for the log; HandleAppServiceRequestAsync reads the same
            // key again to dispatch.
            ConditionalFileLogger.Log("Received message - " + (string)requestDetails["Request"]);

            // Stored before handling so SendMessageToHostAsync can reply to it; a newer request
            // arriving during an await replaces it.
            _lastReceivedRequest = args.Request;

            string exitReason = await HandleAppServiceRequestAsync(requestDetails, args.Request);
            // Completing the deferral only after the handler means every reply sent inside the
            // handler goes out while the request is still open.
            messageDeferral.Complete();

            // Only exit if we're not expecting any other response from the service
            if (exitReason != null)
            {
                await ExitAsync(exitReason);
            }
        }

        /// <summary>
        /// Dispatches on input["Request"] and returns an exit reason, or null to keep running. Each
        /// case builds a ValueSet whose MsgType names the answer. The second SendMessageToHostAsync
        /// argument picks a reply to the received request or a new message; most cases pass request
        /// != null, so on the startup path they send new messages.
        /// </summary>
        private async Task<string> HandleAppServiceRequestAsync(ValueSet input, AppServiceRequest request)
        {
            string exitReason = null;

            string requestType = (string)input["Request"];
            switch (requestType)
            {
                // Exit from the host only sets the reason; the caller performs ExitAsync.
                case "Exit":  // Expect Exit request via app service
                    {
                        ConditionalFileLogger.Log("Do exit");
                        exitReason = "HostRequestsExit";
                    }
                    break;
                case "ExecJob":
                    {
                        ConditionalFileLogger.Log("Handle ExecJob message");

                        // One exec job per process: once _execTasksHandler has been set, later
                        // ExecJob requests get Success false and nothing else runs.
                        bool allow = _execTasksHandler == null;

                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "ExecJobResponse");
                        response.Add("Success", allow);
                        // The accept or reject answer goes out before any parsing, so the host
                        // learns the outcome even if deserialization below then throws.
                        await SendMessageToHostAsync(response, request != null);
                        if (allow)
                        {
                            // Read JSON string (requiring deserilization) into TaskRequest object
                            string jsonContents = (string)input["Tasks"];
                            bool isBackgroundTaskRequest = (bool)input["IsBGTaskRequest"];
                            bool isFirstRunFromSchedular = (bool)input["IsFirstSchedularRun"];
                            bool shutDown = (bool)input["ShutDown"];
                            // Encoding.Unicode yields UTF-16 bytes, and DataContractJsonSerializer
                            // detects that encoding when it reads the stream.
                            using (var str = new MemoryStream(Encoding.Unicode.GetBytes(jsonContents)))
                            {
                                DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(List<Model.TaskRequest>));
                                // Replaces the whole list, so a later StopJob sees only the tasks
                                // of this job.
                                _taskRequestsList = (List<Model.TaskRequest>)s.ReadObject(str);
                            }
                            ConditionalFileLogger.Log(string.Format("Process backup request for {0} task(s), isBackground: {1}",
                                                                    _taskRequestsList.Count, isBackgroundTaskRequest));

                            // Set up handler object that processes ExecJob request

                            ExecTasksBackgroundWorker = new BackgroundWorker();
                            // Assigning this field is what makes later ExecJob requests get
                            // Success false.
                            this._execTasksHandler = new ExecTasksRequestHandler(this);
                            _execTasksCancelTokenSource = new CancellationTokenSource();
                            // Starts unsignalled; the progress handler sets it once the
                            // JobFinished message has been sent, and the completion handler waits
                            // on it.
                            AsyncAutoResetEvent jobFinishedMessageEvent = new AsyncAutoResetEvent(false);

                            // Set up background job that triggers on Host launch
                            // DoWork waits for the whole job, so the worker completes only when it ends.
                            ExecTasksBackgroundWorker.DoWork += new DoWorkEventHandler((object sender, DoWorkEventArgs e) =>
                            {
                                // GetAwaiter().GetResult() rethrows any exception from the run
                                // directly, and BackgroundWorker then hands it to
                                // RunWorkerCompleted in e.Error. The post-exec list passed here is
                                // the same instance that QueueJob adds to under its lock.
                                _execTasksHandler.RunAsync(_taskRequestsList, _postExecTaskRequestsList, isBackgroundTaskRequest, isFirstRunFromSchedular,
                                                                 _execTasksCancelTokenSource.Token,  _notifyIcon).GetAwaiter().GetResult();

                                ConditionalFileLogger.Log("SyncCopy thread stopped");
                            });

                            // The handler packs the host message type into ProgressPercentage as
                            // an int and the message into UserState; both are unpacked here.
                            ExecTasksBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(async (object sender, ProgressChangedEventArgs e) =>
                            {
                                ExecTasksRequestCurrentlyBeingSentHostMessage = (ExecTasksRequestHandler.HostMessageType)e.ProgressPercentage;
                                ValueSet value = e.UserState as ValueSet;
                                // Sent as a new message, not a reply, because progress is not tied
                                // to any received request.
                                await SendMessageToHostAsync(value, false);
                                ExecTasksRequestCurrentlyBeingSentHostMessage = ExecTasksRequestHandler.HostMessageType.None;

                                // Check if message is JobFinished message from background worker
                                if (e.ProgressPercentage == (int)ExecTasksRequestHandler.HostMessageType.JobFinished)
                                {
                                    jobFinishedMessageEvent.Set(); // Tell background job that message has been sent
                                }
                            });

                            // Exits only when the handler left an ExitReason; with none, the
                            // process stays up and keeps serving requests.
                            ExecTasksBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(async (object sender, RunWorkerCompletedEventArgs e) =>
                            {
                                if (_execTasksHandler.ExitReason != null)
                                {
                                    ConditionalFileLogger.Log("Wait max. 3000ms to close app service connection and exit");
                                    // Waits at most 3 s for the JobFinished message to be sent and
                                    // then goes on regardless, so a message that never arrives
                                    // cannot block exit.
                                    await jobFinishedMessageEvent.WaitAsync(new TimeSpan(0, 0, 3));

                                    // shutDown was read from the request before the job started
                                    // and is captured by this handler.
                                    if (shutDown)
                                    {
                                        // Shutdown request from user in UWP app
                                        Win32MessageBox dlg = new Win32MessageBox(_resourceManager.GetString("ShutdownBoxTitle"),
                                                                              _resourceManager.GetString("ShutdownBoxText"),
                                                                              _resourceManager.GetString("Bttn-Cancel"),
                                                                              null);

                                        // Scheduled on the current synchronization context so
                                        // Close runs on the thread that owns the dialog; after 60
                                        // s the dialog closes itself.
                                        Task.Delay(TimeSpan.FromSeconds(60)).ContinueWith(
                                            t => dlg.Close(),
                                            TaskScheduler.FromCurrentSynchronizationContext());

                                        // Blocks this handler until the dialog closes, either
                                        // through its button or through the 60-second timer.
                                        var btn = dlg.ShowMessageBox();

                                        // Only Cancel stops the shutdown. When the dialog closes
                                        // itself, the shutdown starts.
                                        if (btn != Win32MessageBox.Win32MessageBoxResult.PrimaryBttn)
                                        {
                                            // Initiate shutdown with delay of 20 seconds
                                            Process.Start("shutdown", "/s /t 20");
                                        }
                                    }
                                    // Runs after the shutdown command is issued, so the process
                                    // exits during the shutdown's countdown.
                                    await ExitAsync(_execTasksHandler.ExitReason);
                                }
                            });

                            // Start actual job
                            ExecTasksBackgroundWorker.WorkerReportsProgress = true;
                            ExecTasksBackgroundWorker.WorkerSupportsCancellation = true;
                            // Starts the worker only after all three handlers are attached, so no
                            // event is missed.
                            ExecTasksBackgroundWorker.RunWorkerAsync();
                        }
                    }
                    break;
                case "QueueJob":
                    {
                        // Note: Can be processed immediately without need for further setup
                        ConditionalFileLogger.Log("Handle QueueJob request");

                        // Parse input request to retrieve data
                        string jsonContents = (string)input["Task"];

                        // Read JSON string (requiring deserilization) into TaskRequest object
                        using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonContents)))
                        {
                            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(Model.TaskRequest));
                            Model.TaskRequest taskRequest = (Model.TaskRequest)s.ReadObject(stream);
                            // The same list object is handed to the exec handler on its worker
                            // thread; the lock makes this add wait for any other code holding the
                            // list's lock. This case only queues the task and runs nothing itself.
                            lock (_postExecTaskRequestsList)
                                _postExecTaskRequestsList.Add(taskRequest);  // Add to backup request list
                        }

                        ValueSet response = new ValueSet();
                        // Unlike most cases, the reply below always takes the reply path,
                        // answering _lastReceivedRequest.
                        response.Add("MsgType", "QueueJobResponse");

                        // Send response message
                        await SendMessageToHostAsync(response, true);
                    }
                    break;
                case "StopJob":
                    {
                        ConditionalFileLogger.Log("Handle StopJob request");
                        string taskId = (string)input["TaskId"];

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "StopJobResponse");
                        response.Add("TaskId", taskId);
                        // True when the ID belongs to a task of the last accepted job; it is
                        // computed from the list alone, whether or not that job is still running.
                        response.Add("IsStopped", _taskRequestsList.Any(t => t.Task.ID == taskId));
                        await SendMessageToHostAsync(response, request != null);

                        // Cancel the ongoing backup process, if any
                        if (_execTasksHandler != null)
                        {
                            // Only requests cancellation: the exec job decides when to stop, and
                            // its completion handler decides about exit.
                            _execTasksCancelTokenSource.Cancel();
                        }
                        else
                        {
                            // No backup is currently ongoing - just exit process
                            exitReason = "JobFinished";
                        }
                    }
                    break;
                case "GetUNCPath":
                    {
                        string drivePath = (string)input["DrivePath"];
                        ConditionalFileLogger.Log("Handle GetUNCPath request for " + drivePath);
                        // Example: "Z:\Docs" looks up the mapping for Z and returns its remote
                        // path, or an empty string when Z is not a mapped network drive.
                        string uncPath = GetNetworkRemotePathFromDrivePath(drivePath);

                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "UNCPathResponse");
                        response.Add("UNCPath", uncPath);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "TestNetwShareAccess":
                    {
                        string networkShare = (string)input["NetwShare"];
                        string account = (string)input["Account"];
                        string password = (string)input["Password"];
                        ConditionalFileLogger.Log("Handle TestNetwShareAccess request for " + networkShare);

                        bool success = true;
                        int errorCode = 0;
                        // Three outcomes decide success. A failure to obtain the share reports
                        // false with the error code; a temporary login reports true and is logged
                        // out again at once; any other usage, such as an already mounted share,
                        // reports false because the credentials were not really tried.
                        NetworkShareAccesser.LoginNetworkShareResult result = 
                            NetworkShareAccesser.LoginToNetworkShare(networkShare, account, password);
                        errorCode = result.ErrorCode;

                        if (result.ResourceUsage == NetworkShareAccesser.LoginNetworkShareResult.NetworkResourceUsage.ErrorObtainingResource)
                        {
                            success = false;
                            ConditionalFileLogger.Log(string.Format("  Connection failed, error code: {0}", errorCode));
                        }
                        else if (result.ResourceUsage == NetworkShareAccesser.LoginNetworkShareResult.NetworkResourceUsage.UseTemporaryResource)
                        {
                            // Login to network share succeeded, logout
                            ConditionalFileLogger.Log("  Connection succeeded");
                            ConditionalFileLogger.Log("  Logout from network share.");
                            // Logging out undoes the temporary login, so the test leaves no
                            // connection behind.
                            NetworkShareAccesser.LogoutFromNetworkSharePath(networkShare);
                        }
                        else
                        {
                            ConditionalFileLogger.Log("  Connection could not be tested, network share is mounted");
                            success = false;
                        }

                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "TestNetwShareAccessResponse");
                        response.Add("Success", success);
                        response.Add("ErrorCode", errorCode);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "CheckMSCFolderExistsAndEmpty":
                    {
                        ConditionalFileLogger.Log("Handle CheckMSCFolderExistsAndEmpty request");
                        string folderPath = (string)input["FolderPath"];

                        // Check if folder exists and, if so, if it's empty or not
                        var exists = Directory.Exists(folderPath);
                        // isEmpty starts true, so a missing folder is reported with Exists false
                        // and IsEmpty true; callers must check Exists first.
                        var isEmpty = true;
                        if (exists)
                        {
                            // Entries are trimmed of NUL characters before comparison with "." and
                            // "..", so those two names never count as content. Example: a folder
                            // holding only "a.txt" gives IsEmpty false.
                            isEmpty = !(Directory.EnumerateFileSystemEntries(folderPath).Where(
                                            i => i.Trim('\0') != "." && i.Trim('\0') != "..")
                                       .Any());
                        }

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "CheckMSCFolderExistsAndEmptyResponse");
                        // Success is always true and ErrorCode always 0 in this reply; only Exists
                        // and IsEmpty vary.
                        response.Add("Success", true);
                        response.Add("Exists", exists);
                        response.Add("IsEmpty", isEmpty);
                        response.Add("FolderPath", folderPath);
                        response.Add("ErrorCode", 0);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "GetMSCFolders":
                    {
                        ConditionalFileLogger.Log("Handle GetMSCFolders request");
                        string folderPath = (string)input["FolderPath"];

                        List<Model.FolderInfo> folders = new List<Model.FolderInfo>();
                        bool success = false;
                        // Starts as ItemNotFound and becomes None only after the listing succeeds;
                        // on failure it takes the code mapped from the numeric error.
                        StorageDeviceErrorCode error = StorageDeviceErrorCode.ItemNotFound;
                        try
                        {
                            string deviceError;
                            int errorCode;
                            // Returns names only, plus a numeric error code in which zero means
                            // the listing worked.
                            List<string> folderNames = FileExt.DirectoryGetFolderNames(folderPath, out errorCode, out deviceError);
                            success = errorCode == 0;
                            if (success)
                            {
                                // Names containing characters from GetInvalidPathChars are
                                // skipped, since Path.Combine and DirectoryInfo would reject them.
                                char[] invalidPathChars = Path.GetInvalidPathChars();
                                foreach (string fName in folderNames)
                                {
                                    if (fName.IndexOfAny(invalidPathChars) == -1)
                                    {
                                        // Each entry is read again as a DirectoryInfo to fill the
                                        // dates and the Hidden and System attribute bits.
                                        DirectoryInfo d = new DirectoryInfo(Path.Combine(folderPath, fName));
                                        folders.Add(new Model.FolderInfo
                                        {
                                            Name = d.Name,
                                            CreationDate = d.CreationTime,
                                            ModificationDate = d.LastWriteTime,
                                            ParentPathName = Path.GetDirectoryName(d.FullName),
                                            IsHidden = (d.Attributes & FileAttributes.Hidden) != 0,
                                            IsSystem = (d.Attributes & FileAttributes.System) != 0
                                        });
                                    }
                                }
                                error = StorageDeviceErrorCode.None;
                            }
                            else
                            {
                                // Maps the numeric code onto the shared StorageDeviceErrorCode
                                // values sent to the host.
                                error = MassStorageDevice.HResultErrorCode(errorCode);
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions map the same way through their HResult, and folders
                            // collected before the exception are still sent.
                            error = MassStorageDevice.HResultErrorCode(e.HResult);
                        }

                        // Serialize FolderInfo list
                        DataContractJsonSerializer foldersSer = new DataContractJsonSerializer(typeof(List<Model.FolderInfo>));
                        // The list travels as a JSON string because a ValueSet holds only simple
                        // values such as strings, numbers and booleans.
                        var foldersStream = new MemoryStream();
                        foldersSer.WriteObject(foldersStream, folders);
                        // Rewinds before reading; otherwise ReadToEnd would start at the end of
                        // the stream and return an empty string.
                        foldersStream.Position = 0;
                        var foldersJsonString = new StreamReader(foldersStream).ReadToEnd();

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "GetMSCFoldersResponse");
                        response.Add("Success", success);
                        response.Add("FolderPath", folderPath);
                        response.Add("Folders", foldersJsonString);
                        response.Add("ErrorCode", (int)error);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "GetWPDDevices":
                    {
                        ConditionalFileLogger.Log("Handle GetWPDDevices request");

                        // Get all WPD devices (incl. Phones + PortableDevices flagged with FunctionalObjectCategory PrimaryStorage)
                        List<Model.WPDDevice> wpdDevices = new List<Model.WPDDevice>();
                        DeviceManager deviceManager = new DeviceManager();
                        // Lists every device the manager reports; each one is cast to the concrete
                        // Device type to read its details.
                        foreach (IDevice device in deviceManager.GetAllDevices())
                        {
                            Device idevice = (Device)device;
                            // The device type is cast straight into the model's WPDType, so both
                            // enums must keep matching numeric values.
                            wpdDevices.Add(new Model.WPDDevice
                            {
                                DeviceID = idevice.Id,
                                DeviceType = (Model.WPDDevice.WPDType)idevice.GetDeviceType(),
                                FriendlyName = idevice.Name,
                                ModelName = idevice.ModelName
                            });
                        }

                        // Serialize WPDDevice list
                        DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(List<Model.WPDDevice>));
                        var stream = new MemoryStream();
                        s.WriteObject(stream, wpdDevices);
                        stream.Position = 0;
                        var jsonString = new StreamReader(stream).ReadToEnd();
                                 
                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "GetWPDDevicesResponse");
                        // Success and ErrorCode are constant in this reply; only the device list
                        // varies.
                        response.Add("Success", true);
                        response.Add("Devices", jsonString);
                        response.Add("ErrorCode", 0);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "GetWPDFolders":
                    {
                        ConditionalFileLogger.Log("Handle GetWPDFolders request");
                        // ParentFolderID is only echoed back in the reply; the lookup itself uses
                        // ParentFolderPath.
                        string deviceId = (string)input["DeviceID"];
                        string parentFolderId = (string)input["ParentFolderID"];
                        string parentFolderPath = (string)input["ParentFolderPath"];

                        List<Model.WPDFolder> wpdFolders = new List<Model.WPDFolder>();
                        var success = false;
                        var error = StorageDeviceErrorCode.None;
                        DeviceManager deviceManager = new DeviceManager();
                        try
                        {
                            IDevice idevice = deviceManager.CreateDevice(deviceId);
                            // An empty path lists the device's root storage objects. Otherwise the
                            // path is resolved to an object whose folders are listed; if that
                            // object is not found, the ?. operator yields null and errorCode keeps
                            // the value from the path lookup.
                            var idevices = string.IsNullOrEmpty(parentFolderPath) ?
                                idevice.GetDeviceRootStorageObjects(out int errorCode) :
                                idevice.GetDeviceObjectFromPath(parentFolderPath, out errorCode)?.GetFolders("*", out errorCode);
                            // Either a nonzero code or a null result fails the request, and error
                            // is then set from the code.
                            if (errorCode == 0 && idevices != null)
                            {
                                success = true;
                                // Only include storages, objects and drive based items
                                foreach (var item in idevices)
                                {
                                    if (item.Id.StartsWith("s") || item.Id.StartsWith("o") || StartsWithDrive(item.Id))
                                    {
                                        // Items whose HasFiles call reports an error are dropped
                                        // without notice; the remaining ones are reported.
                                        bool hasFiles = item.HasFiles(false, out errorCode);
                                        if (errorCode == 0)
                                        {
                                            int subFoldersCount = item.GetFoldersCount(out errorCode);
                                            // CreationDate and ModificationDate are filled with
                                            // the current time, not with values read from the
                                            // device.
                                            var wpdFolder = new Model.WPDFolder
                                            {
                                                FolderID = item.Id,
                                                Name = item.Name,
                                                IsHidden = item.IsHidden,
                                                IsSystem = item.IsSystem,
                                                SubFoldersCount = subFoldersCount,
                                                CreationDate = DateTime.Now,
                                                ModificationDate = DateTime.Now,
                                                HasFiles = hasFiles
                                            };
                                            wpdFolders.Add(wpdFolder);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                error = PortableStorageDevice.HResultErrorCode(errorCode);
                            }
                        }
                        catch (Exception)
                        {
                            // Any exception is reported as ItemNotFound with Success false, and an
                            // empty folder list is still sent.
                            error = StorageDeviceErrorCode.ItemNotFound;
                        }
                        // Drops the reference before serializing; nothing further uses the
                        // manager.
                        deviceManager = null;

                        // Serialize WPDFolder list
                        DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(List<Model.WPDFolder>));
                        var stream = new MemoryStream();
                        s.WriteObject(stream, wpdFolders);
                        stream.Position = 0;
                        var jsonString = new StreamReader(stream).ReadToEnd();

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "GetWPDFoldersResponse");
                        response.Add("Success", success);
                        response.Add("ParentFolderID", parentFolderId);
                        response.Add("Folders", jsonString);
                        response.Add("ErrorCode", (int)error);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "OneDriveAuthenticateReq":
                    {
                        ConditionalFileLogger.Log("Handle OneDriveAuthenticateReq request");
                        string accountName = (string)input["AccountName"];
                        bool allowSilent = (bool)input["AllowSilent"];
                        bool allowInteractive = (bool)input["AllowInteractive"];

                        // First try silently authenticate if allow silent, if this succeeds return
                        // else fire background task to exec async interactive authentication
                        AuthenticateRequestResult result = null;
                        if (allowSilent)
                        {
                            // The silent attempt runs first whenever it is allowed; its result
                            // stands unless interactive sign-in is also allowed and the silent
                            // attempt asked for authentication.
                            result = await OneDriveAuthenticationService.Instance.AuthenticateSilentAsync(accountName);
                            ConditionalFileLogger.Log("AuthResult: " + result.AuthState.ToString());
                        }
                        // Example: silent allowed and returning AuthenticationRequired with
                        // interactive allowed starts interactive sign-in; a silent Success skips
                        // it; with neither flag set, result stays null and the error branch below
                        // applies.
                        if (allowInteractive && (result == null || result.AuthState == AuthenticateRequestResult.SignInState.AuthenticationRequired))
                        {
                            // The immediate reply says AuthenticationOngoing; the real result
                            // follows later as a separate OneDriveAuthenticateResp message.
                            result = new AuthenticateRequestResult { AuthState = AuthenticateRequestResult.SignInState.AuthenticationOngoing };
                            // Starts interactive sign-in without awaiting it, so this request is
                            // answered at once. StartNew with an async lambda returns as soon as
                            // the lambda first awaits, and the discarded task is never observed.
                            _ = Task.Factory.StartNew(async () =>
                            {
                                AuthenticateRequestResult finalResult =
                                    await OneDriveAuthenticationService.Instance.AuthenticateInteractiveAsync();
                                ConditionalFileLogger.Log("AuthResult: " + finalResult.AuthState.ToString());

                                // Send response message
                                ValueSet finalResponse = new ValueSet();
                                finalResponse.Add("MsgType", "OneDriveAuthenticateResp");
                                finalResponse.Add("AuthState", (int)finalResult.AuthState);
                                finalResponse.Add("AccountName", finalResult.AccountName);
                                finalResponse.Add("AccessToken", finalResult.AccessToken);
                                finalResponse.Add("ErrorCode", finalResult.ErrorCode);
                                finalResponse.Add("ErrorMessage", finalResult.ErrorMessage);
                                // Sent as a new message because the original request has been
                                // answered by the time sign-in ends.
                                await SendMessageToHostAsync(finalResponse, false);
                            });
                        }
                        else if (result == null)
                        {
                            result = new AuthenticateRequestResult { AuthState = AuthenticateRequestResult.SignInState.Error, ErrorMessage = "Request not correctly formatted" };
                        }

                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "OneDriveAuthenticateResp");
                        response.Add("AuthState", (int)result.AuthState);
                        response.Add("AccountName", result.AccountName);
                        response.Add("AccessToken", result.AccessToken);
                        response.Add("ErrorCode", result.ErrorCode);
                        response.Add("ErrorMessage", result.ErrorMessage);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "OneDriveRemoveAccountReq":
                    {
                        ConditionalFileLogger.Log("Handle OneDriveRemoveAccountReq request");
                        string accountName = (string)input["AccountName"];
                        bool success = await OneDriveAuthenticationService.Instance.RemoveAccountAsync(accountName);

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "OneDriveRemoveAccountResp");
                        response.Add("Success", success);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "GoogleDriveConnectReq":
                    {
                        // Closes any previous Google Drive device before a new one replaces it, so
                        // only one stays open.
                        if (_googleDriveDevice != null)
                        {
                            _googleDriveDevice.Close();
                        }

                        string authenticatedUser = (string)input["AuthenticatedUser"];
                        var connectionState = StorageDeviceConnectState.Disconnected;
                        ConditionalFileLogger.Log("Handle GoogleDriveConnectReq - AuthUser: " + authenticatedUser);

                        _googleDriveDevice = new GoogleDriveStorageDevice("Google Drive", authenticatedUser);
                        // Open runs synchronously and returns the sign-in result; only an
                        // AuthState of Success counts as connected.
                        AuthenticateRequestResult result = _googleDriveDevice.Open();
                        bool success = result.AuthState == AuthenticateRequestResult.SignInState.Success;

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "GoogleDriveConnectResponse");
                        response.Add("Success", success);
                        // The device's name, which HandleGetFoldersRequestAsync matches against the
                        // DeviceID the host sends back.
                        response.Add("DeviceID", "Google Drive");
                        // The email address and root directory are read from the device even when
                        // Open failed.
                        response.Add("AccountEmailAddress", _googleDriveDevice.AccountEmailAddress);
                        response.Add("ErrorCode", result.ErrorCode);
                        response.Add("ErrorMessage", result.ErrorMessage);
                        response.Add("RootDirectory", _googleDriveDevice.GoogleDriveRootDirectory);
                        if (!success)
                        {
                            // CouldNotAuthenticate maps to AuthenticationError; every other
                            // failure state maps to DeviceNotAvailable.
                            if (result.AuthState == AuthenticateRequestResult.SignInState.CouldNotAuthenticate)
                            {
                                connectionState = StorageDeviceConnectState.AuthenticationError;
                            }
                            else
                            {
                                connectionState = StorageDeviceConnectState.DeviceNotAvailable;
                            }
                        }
                        else
                        {
                            connectionState = StorageDeviceConnectState.Connected;
                        }
                        response.Add("ConnectionState", (int)connectionState);
                        // Sent as a new message, not a reply, even when a received request is
                        // being handled.
                        await SendMessageToHostAsync(response, false);
                    }
                    break;
                case "GoogleDriveFoldersReq":
                    {
                        ConditionalFileLogger.Log("Handle GoogleDriveFoldersReq");
                        // The stored device may be null or replaced; the helper checks it against
                        // the DeviceID sent before using it.
                        await HandleGetFoldersRequestAsync(input, _googleDriveDevice, request != null);
                    }
                    break;
                case "GoogleDriveDisconnectReq":
                    {
                        ConditionalFileLogger.Log("Handle GoogleDriveDisconnectReq");

                        if (_googleDriveDevice != null)
                        {
                            // Disconnect / cleanup Google Drive device
                            _googleDriveDevice.Close();
                            // Nulling the field makes later Google Drive folder requests report
                            // the device as closed.
                            _googleDriveDevice = null;
                        }

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "GoogleDriveDisconnectResponse");
                        response.Add("Success", true);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "GetConflictFiles":
                    {
                        // Read JSON string (requiring deserilization) into ConflictFilesRequest object
                        ConditionalFileLogger.Log("Handle GetConflictFiles request");
                        string jsonContents = (string)input["ConflictFilesRequest"];
                        ConflictFilesRequest cfRequest;
                        using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonContents)))
                        {
                            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(ConflictFilesRequest));
                            cfRequest = (ConflictFilesRequest)s.ReadObject(stream);
                        }

                        // Retrieve conflict information
                        ConflictInfoFactory factory = new ConflictInfoFactory();
                        // A fresh token source is created for this call alone and passed to the
                        // factory.
                        CancellationTokenSource cancelTokenSource = new CancellationTokenSource();
                        var success = false;
                        string jsonString = null;
                        ConflictInfoFactory.ConflictInfoError error;
                        // Runs synchronously on this thread; a null result means failure, and the
                        // factory fills error in either case.
                        Model.ConflictInfo conflictInfo = factory.GetConflictInfo(cfRequest, out error, cancelTokenSource.Token);
                        if (conflictInfo != null)
                        {
                            success = true;
                            // convert 'conflictInfo' to json string that can be sent via pipes
                            using (var stream = new MemoryStream())
                            {
                                var s = new DataContractJsonSerializer(typeof(Model.ConflictInfo));
                                s.WriteObject(stream, conflictInfo);
                                stream.Position = 0;
                                jsonString = new StreamReader(stream).ReadToEnd();
                            }
                        }

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "GetConflictFilesResponse");
                        response.Add("Success", success);
                        // ConflictInfo is added only on success, while ErrorCode is always
                        // present.
                        if (conflictInfo != null)
                            response.Add("ConflictInfo", jsonString);
                        response.Add("ErrorCode", (int)error);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "SyncConflictFiles":
                    {
                        ConditionalFileLogger.Log("Handle SyncConflictFiles request");
                        string jsonContents = (string)input["SyncConflictsRequest"];

                        // Read JSON string (requiring deserilization) into SyncConflictsRequest object
                        Model.SyncConflictsRequest scRequest;
                        using (var stream = new MemoryStream(Encoding.Unicode.GetBytes(jsonContents)))
                        {
                            DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(Model.SyncConflictsRequest));
                            scRequest = (Model.SyncConflictsRequest)s.ReadObject(stream);
                        }

                        // Set up handler object that processes SyncConflictFiles request
                        SyncConflictFilesBackgroundWorker = new BackgroundWorker();
                        // Each request builds a new worker, handler and token source and
                        // overwrites the fields; unlike ExecJob there is no one-job gate.
                        this._syncConflictFilesHandler = new SyncConflictFilesRequestHandler(this);
                        _syncConflictFilesCancelTokenSource = new CancellationTokenSource();
                        AsyncAutoResetEvent jobFinishedMessageEvent = new AsyncAutoResetEvent(false);

                        // Set up background job that triggers on Host launch
                        SyncConflictFilesBackgroundWorker.DoWork += new DoWorkEventHandler((object sender, DoWorkEventArgs e) =>
                        {
                            // The worker blocks on the async run. This case sends no direct reply;
                            // the host hears from the run only through the progress messages
                            // relayed below.
                            _syncConflictFilesHandler.RunAsync(scRequest, _syncConflictFilesCancelTokenSource.Token).GetAwaiter().GetResult();
                            ConditionalFileLogger.Log("SyncConflictFiles thread stopped");
                        });

                        SyncConflictFilesBackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(async (object sender, ProgressChangedEventArgs e) =>
                        {
                            SyncConflictFilesRequestCurrentlyBeingSentHostMessage = (SyncConflictFilesRequestHandler.HostMessageType)e.ProgressPercentage;
                            ValueSet value = e.UserState as ValueSet;
                            // Relayed as a new message, since progress belongs to no received
                            // request.
                            await SendMessageToHostAsync(value, false);
                            SyncConflictFilesRequestCurrentlyBeingSentHostMessage = SyncConflictFilesRequestHandler.HostMessageType.None;

                            // Check if message is JobFinished message from background worker
                            if (e.ProgressPercentage == (int)SyncConflictFilesRequestHandler.HostMessageType.JobFinished)
                            {
                                jobFinishedMessageEvent.Set(); // Tell background job that message has been sent
                            }
                        });

                        SyncConflictFilesBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(async (object sender, RunWorkerCompletedEventArgs e) =>
                        {
                            if (_syncConflictFilesHandler.ExitReason != null)
                            {
                                ConditionalFileLogger.Log("Wait max. 3000ms to close app service connection and exit");
                                // The same bounded 3-second wait for JobFinished as the exec
                                // worker, before exiting.
                                await jobFinishedMessageEvent.WaitAsync(new TimeSpan(0, 0, 3));
                                await ExitAsync(_syncConflictFilesHandler.ExitReason);
                            }
                        });

                        // Start actual job
                        SyncConflictFilesBackgroundWorker.WorkerReportsProgress = true;
                        SyncConflictFilesBackgroundWorker.WorkerSupportsCancellation = true;
                        SyncConflictFilesBackgroundWorker.RunWorkerAsync();
                    }
                    break;
                case "Ack":
                    // not used
                    break;
                case "RunReq":
                    {
                        // Replies with a RunResp that carries only its MsgType.
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "RunResp");
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "StoreCertificate":
                    {
                        var success = false;
                        var errMessage = "";
                        string strData = (string)input["Data"];
                        // The bytes must form a certificate that X509Certificate2 can parse;
                        // otherwise the constructor throws and the catch reports its message.
                        byte[] data = strData.ToByteArray();
                        // X509Store(StoreLocation) opens the current user's personal (My) store,
                        // and the using block disposes it even when adding fails.
                        using (X509Store store = new X509Store(StoreLocation.CurrentUser))
                        {
                            try
                            {
                                X509Certificate2 cert = new X509Certificate2(data);
                                // ReadWrite as well: Mono opens a MaxAllowed store read-only.
                                store.Open(OpenFlags.MaxAllowed | OpenFlags.ReadWrite);
                                store.Add(cert);
                                store.Close();
                                // success is set only after Close, so any throw before it leaves
                                // success false and errMessage holding the exception text.
                                success = true;
                                ConditionalFileLogger.Log("StoreCertificate success");
                            }
                            catch(Exception e)
                            {
                                errMessage = e.Message;
                                ConditionalFileLogger.Log("StoreCertificate error: " + errMessage);
                            }
                        }

                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "StoreCertificateResponse");
                        response.Add("Success", success);
                        response.Add("ErrMessage", errMessage);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "SFTPConnectReq":
                    {
                        ConditionalFileLogger.Log("Handle SFTPConnectReq");
                        string host = (string)input["Host"];
                        // Port must arrive as a boxed int; any other numeric type fails this
                        // unboxing cast with InvalidCastException.
                        int port = (int)input["Port"];
                        string userName = (string)input["UserName"];
                        string password = (string)input["Password"];
                        string privKeyFilePathName = (string)input["PrivKeyFilePathName"];
                        string privKeyPassphrase = (string)input["PrivKeyPassphrase"];

                        var connectionState = StorageDeviceConnectState.Disconnected;
                        // Each connect closes and replaces the previous SFTP device.
                        _sftpDevice?.Close();
                        _sftpDevice = new SFTPStorageDevice("SFTP");
                        // Initialize connects synchronously, and its AuthState selects the
                        // ConnectionState below.
                        AuthenticateRequestResult result = _sftpDevice.Initialize(host, port, userName, password, privKeyFilePathName, privKeyPassphrase);
                        bool success = result.AuthState == AuthenticateRequestResult.SignInState.Success;
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "SFTPConnectResponse");
                        response.Add("Success", success);
                        response.Add("DeviceID", _sftpDevice.Name);
                        response.Add("ErrorCode", result.ErrorCode);
                        response.Add("ErrorMessage", result.ErrorMessage);
                        response.Add("RootDirectory", _sftpDevice.SftpRootDirectory);
                        if (!success)
                        {
                            switch (result.AuthState)
                            {
                                case AuthenticateRequestResult.SignInState.AccountNotRegistered:
                                    connectionState = StorageDeviceConnectState.AccountNotRegistered;
                                    break;
                                case AuthenticateRequestResult.SignInState.AuthenticationRequired:
                                    connectionState = StorageDeviceConnectState.AuthenticationRequired;
                                    break;
                                // For an untrusted host key the reply also carries the key, its
                                // algorithm and the fingerprints.
                                case AuthenticateRequestResult.SignInState.HostKeyError:
                                    {
                                        connectionState = StorageDeviceConnectState.UntrustedHostKey;
                                        response.Add("HostKey", _sftpDevice.HostKey);
                                        response.Add("HostKeyAlgorithm", _sftpDevice.HostKeyAlgorithm);
                                        var fingerprintsText = new StringBuilder();
                                        var fingerprints = _sftpDevice.HostFingerprints;
                                        // Fingerprints are joined with commas and no spaces: two
                                        // entries "A" and "B" give "A,B", and an empty array gives
                                        // an empty string.
                                        for (var i = 0; i < fingerprints.Length; i++)
                                        {
                                            if (fingerprintsText.Length > 0)
                                                fingerprintsText.Append(',');
                                            fingerprintsText.Append(fingerprints[i]);
                                        }
                                        response.Add("HostFingerprints", fingerprintsText.ToString());
                                    }
                                    break;
                                default:
                                    connectionState = StorageDeviceConnectState.DeviceNotAvailable;
                                    break;
                            }
                        }
                        else
                        {
                            connectionState = StorageDeviceConnectState.Connected;
                        }
                        response.Add("ConnectionState", (int)connectionState);
                        await SendMessageToHostAsync(response, false);
                    }
                    break;
                case "SFTPDisconnectReq":
                    {
                        ConditionalFileLogger.Log("Handle SFTPDisconnectReq");

                        string deviceId = (string)input["DeviceID"];
                        // Closes the device only when the DeviceID names the open one; the reply
                        // reports Success true either way.
                        if (_sftpDevice != null && _sftpDevice.Name.Equals(deviceId))
                        {
                            // Disconnect / cleanup SFTP device
                            _sftpDevice.Close();
                            _sftpDevice = null;
                        }

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "SFTPDisconnectResponse");
                        response.Add("Success", true);
                        response.Add("DeviceID", deviceId);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "SFTPFoldersReq":
                    {
                        ConditionalFileLogger.Log("Handle SFTPFoldersReq");
                        await HandleGetFoldersRequestAsync(input, _sftpDevice, request != null);
                    }
                    break;
                case "FTPConnectReq":
                    {
                        ConditionalFileLogger.Log("Handle FTPConnectReq");
                        string host = (string)input["Host"];
                        int port = (int)input["Port"];
                        string userName = (string)input["UserName"];
                        string password = (string)input["Password"];
                        int connectionMode = (int)input["ConnectionMode"];
                        // The TLS setting arrives as a boxed value that is unboxed straight into
                        // the model enum.
                        Model.StorageDevice.TlsProtocol tlsProtocol = (Model.StorageDevice.TlsProtocol)input["TLSProtocol"];

                        var connectionState = StorageDeviceConnectState.Disconnected;
                        // The device is always named "host", so FTP requests must send that
                        // DeviceID to match in the folder and disconnect handlers. The previous
                        // device is closed first.
                        _ftpDevice?.Close();
                        _ftpDevice = new FTPStorageDevice("host");
                        // ConnectionMode is passed through as the raw int the host sent.
                        AuthenticateRequestResult result = _ftpDevice.Initialize(host, port, userName, password, connectionMode, tlsProtocol);
                        bool success = result.AuthState == AuthenticateRequestResult.SignInState.Success;
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "FTPConnectResponse");
                        response.Add("Success", success);
                        response.Add("DeviceID", _ftpDevice.Name);
                        response.Add("RootDirectory", _ftpDevice.FtpRootDirectory);
                        response.Add("ErrorCode", result.ErrorCode);
                        response.Add("ErrorMessage", result.ErrorMessage);
                        if (!success)
                        {
                            switch (result.AuthState)
                            {
                                case AuthenticateRequestResult.SignInState.AccountNotRegistered:
                                    connectionState = StorageDeviceConnectState.AccountNotRegistered;
                                    break;
                                case AuthenticateRequestResult.SignInState.AuthenticationRequired:
                                    connectionState = StorageDeviceConnectState.AuthenticationRequired;
                                    break;
                                // A certificate error adds the device's CertDetails, serialized as
                                // a JSON string, under the CertDetails key.
                                case AuthenticateRequestResult.SignInState.CertificateError:
                                    {
                                        connectionState = StorageDeviceConnectState.UntrustedCertificate;
                                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(CertificateDetails));
                                        var certDetailsStream = new MemoryStream();
                                        ser.WriteObject(certDetailsStream, _ftpDevice.CertDetails);
                                        certDetailsStream.Position = 0;
                                        var certDetailsJsonString = new StreamReader(certDetailsStream).ReadToEnd();
                                        response.Add("CertDetails", certDetailsJsonString);
                                    }
                                    break;
                                // Unlike the SFTP mapping, FTP also turns CouldNotAuthenticate
                                // into AuthenticationError.
                                case AuthenticateRequestResult.SignInState.CouldNotAuthenticate:
                                    connectionState = StorageDeviceConnectState.AuthenticationError;
                                    break;
                                default:
                                    connectionState = StorageDeviceConnectState.DeviceNotAvailable;
                                    break;
                            }
                        }
                        else
                        {
                            connectionState = StorageDeviceConnectState.Connected;
                        }
                        response.Add("ConnectionState", (int)connectionState);
                        await SendMessageToHostAsync(response, false);
                    }
                    break;
                case "FTPDisconnectReq":
                    {
                        ConditionalFileLogger.Log("Handle FTPDisconnectReq");

                        string deviceId = (string)input["DeviceID"];
                        // Same matching rule as SFTP: only a matching DeviceID closes the device,
                        // and Success is always true.
                        if (_ftpDevice != null && _ftpDevice.Name.Equals(deviceId))
                        {
                            // Disconnect / cleanup FTP device
                            _ftpDevice.Close();
                            _ftpDevice = null;
                        }

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "FTPDisconnectResponse");
                        response.Add("Success", true);
                        response.Add("DeviceID", deviceId);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "FTPFoldersReq":
                    {
                        ConditionalFileLogger.Log("Handle FTPFoldersReq");
                        await HandleGetFoldersRequestAsync(input, _ftpDevice, request != null);
                    }
                    break;
                case "GetTLSVersionsReq":
                    {
                        ConditionalFileLogger.Log("Handle SupportedSSLTLSVersionsReq");
                        string host = (string)input["Host"];
                        int port = (int)input["Port"];
                        int connectionMode = (int)input["ConnectionMode"];

                        // A separate device named Test is built just for this probe and is not
                        // stored in _ftpDevice, so an open FTP connection is left untouched.
                        FTPStorageDevice device = new FTPStorageDevice("Test");
                        var versions = device.GetTLSVersions(host, port, connectionMode);
                        var sbVersions = new StringBuilder();
                        // Versions are joined with commas like the SFTP fingerprints; an empty
                        // result gives an empty string.
                        foreach (var version in versions)
                        {
                            if (sbVersions.Length > 0)
                                sbVersions.Append(',');
                            sbVersions.Append(version);
                        }

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "GetTLSVersionsResponse");
                        response.Add("Versions", sbVersions.ToString());
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                case "VolumeProtectionStatusReq":
                    {
                        ConditionalFileLogger.Log("Handle VolumeProtectionStatusReq");

                        string volume = (string)input["Volume"];
                        bool isEncrypted = false;
                        int protectionStatus = 0;

                        // The helper returns whether the volume is encrypted and outputs a
                        // protection status number; both are sent unchanged.
                        isEncrypted = BitLockerHelper.IsDeviceEncrypted(volume, out protectionStatus);

                        // Send response message
                        ValueSet response = new ValueSet();
                        response.Add("MsgType", "VolumeProtectionStatusResp");
                        response.Add("Volume", volume);
                        response.Add("IsEncrypted", isEncrypted);
                        response.Add("ProtectionStatus", protectionStatus);
                        await SendMessageToHostAsync(response, request != null);
                    }
                    break;
                // Any unknown request type ends the process with UnexpectedRequest, while Ack
                // above returns null and keeps it running.
                default:
                    ConditionalFileLogger.Log("Handle unexpected request " + 
                                              (string)input["Request"] + ". Exit process");
                    exitReason = "UnexpectedRequest";
                    break;
            }

            return exitReason;
        }

        /// <summary>
        /// Reads the current user's registry key Network\&lt;letter&gt; for a mapped drive and
        /// returns its RemotePath value. Only the first character of drivePath is used, so it must
        /// be non-empty; "Z:" and "Z:\Docs" both look up Network\Z. The result is an empty string,
        /// never null, when the key or value is missing.
        /// </summary>
        public string GetNetworkRemotePathFromDrivePath(string drivePath)
        {
            String remoteImage = null;
            using (RegistryKey networkRoot = Registry.CurrentUser.OpenSubKey("Network\\" + drivePath[0]))
            {
                if (networkRoot != null)
                    remoteImage = (String)networkRoot.GetValue("RemotePath");
            }
            return (remoteImage != null) ? remoteImage : "";
        }

        /// <summary>
        /// Two send paths: a new message over the connection, with its status logged, or a reply to
        /// _lastReceivedRequest. Nothing is sent once ExitAsync or OnAppServiceClosed has nulled
        /// the connection, and exceptions, such as a null msg, are logged and swallowed, so callers
        /// never see a send failure.
        /// </summary>
        private async Task SendMessageToHostAsync(ValueSet msg, bool isResponse)
        {
            // Send the data as a message to the app service client
            if (_connection != null)
            {
                try
                {
                    string msgType = (string)msg["MsgType"];
                    if (!isResponse)
                    {
                        ConditionalFileLogger.Log("Send message '" + msgType + "' to host");
                        AppServiceResponse response = await _connection.SendMessageAsync(msg);
                        if (response.Status == AppServiceResponseStatus.Success)
                        {
                            ConditionalFileLogger.Log("Message successfully sent");
                        }
                        else
                        {
                            ConditionalFileLogger.Log("Message not sent, error: " + response.Status.ToString());
                        }
                    }
                    else // Send response message
                    {
                        ConditionalFileLogger.Log("Send response message '" + msgType + "' to host");
                        // The reply status is only logged, not returned to the caller.
                        AppServiceResponseStatus responseStatus = await _lastReceivedRequest.SendResponseAsync(msg);
                        if (responseStatus == AppServiceResponseStatus.Success)
                        {
                            ConditionalFileLogger.Log("Message successfully sent");
                        }
                        else
                        {
                            ConditionalFileLogger.Log("Message not sent, error: " + responseStatus.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    ConditionalFileLogger.Log("Exception sending message, error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Tests for a drive-style prefix made of an uppercase letter, a colon and a backslash.
        /// Example: "D:\Music" is true; "d:\Music" is false because only A to Z count; "D:" is
        /// false because it has only two characters.
        /// </summary>
        bool StartsWithDrive(string id)
        {
            // The length check keeps Substring(0, 3) from throwing on shorter IDs.
            if (id.Length > 2)
            {
                string drive = id.Substring(0, 3);
                if (drive[0] >= 'A' && drive[0] <= 'Z' &&
                    drive[1] == ':' &&
                    drive[2] == '\\')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Lists the folders under FolderPath on a remote storage device and replies with them as
        /// JSON. The device must be non-null and its Name must equal the DeviceID sent; otherwise
        /// the reply says the device has been closed. With CheckFoldersHaveSubFolders set, each
        /// folder is probed one level deeper to fill HasFolders.
        /// </summary>
        private async Task HandleGetFoldersRequestAsync(ValueSet input, IStorageDevice device, bool isResponse)
        {
            // Incoming request parameters
            string folderPath = (string) input["FolderPath"];
            bool checkFoldersHaveSubFolders = (bool) input["CheckFoldersHaveSubFolders"];
            string deviceId = (string) input["DeviceID"];

            // If the requested folder does not exist, nothing overwrites this value, so the reply
            // reports ItemNotFound with Success false.
            StorageDeviceErrorCode error = StorageDeviceErrorCode.ItemNotFound;
            bool success = false;
            string deviceError = null;
            List<Model.FolderInfo> folders = new List<Model.FolderInfo>();
            // Collects format-validation entries from the directory calls; its contents are not
            // part of the reply.
            List<string> formatValidation = new List<string>();

            if (device != null && device.Name.Equals(deviceId))
            {
                IEnumerable<IStorageDeviceFolderInfo> dirs = null;
                // An empty path and a single backslash both mean the device root.
                if (string.IsNullOrEmpty(folderPath) || folderPath.Equals("\\"))
                {
                    dirs = device.GetRootDirectories(out error);
                    deviceError = device.LastError;
                }
                else
                {
                    IStorageDeviceFolderInfo dir = device.GetDirectory(folderPath);
                    if (dir.Exists)
                    {
                        dirs = dir.GetDirectories("*", SearchOption.TopDirectoryOnly, formatValidation, out error);
                    }

                    // The directory's error message is taken whether or not the directory exists.
                    deviceError = dir.ErrorMessage;
                }

                // Folders are built only when the listing reported None.
                if (error == StorageDeviceErrorCode.None)
                {
                    foreach (IStorageDeviceFolderInfo fld in dirs)
                    {
                        // ParentPathName is the requested path as given, which is empty or a
                        // backslash for the root.
                        var folder = new Model.FolderInfo
                        {
                            Name = fld.Name,
                            CreationDate = fld.CreationTime,
                            ModificationDate = fld.LastWriteTime,
                            ParentPathName = folderPath,
                            IsHidden = fld.Hidden,
                            IsSystem = fld.System
                        };

                        if (checkFoldersHaveSubFolders)
                        {
                            var subDirs = fld.GetDirectories("*", SearchOption.TopDirectoryOnly, formatValidation, out error);
                            // ItemUnavailable on a sub-folder listing is tolerated: the folder is
                            // still reported, with HasFolders true only when a non-null, non-empty
                            // listing came back.
                            if (error == StorageDeviceErrorCode.None || error == StorageDeviceErrorCode.ItemUnavailable)
                            {
                                folder.HasFolders = subDirs != null && subDirs.Count() > 0;
                            }
                            else
                            {
                                // Any other error ends the loop. The folders gathered so far are
                                // still sent with Success true, and error keeps the sub-folder
                                // code.
                                deviceError = fld.ErrorMessage;
                                break;
                            }
                        }

                        folders.Add(folder);
                    }

                    success = true;
                }
            }
            else
            {
                // Covers both a null device and a DeviceID naming a device other than the current
                // one.
                deviceError = "Device has been closed";
            }

            // Serialize FolderInfo list
            DataContractJsonSerializer foldersSer = new DataContractJsonSerializer(typeof(List<Model.FolderInfo>));
            var foldersStream = new MemoryStream();
            foldersSer.WriteObject(foldersStream, folders);
            foldersStream.Position = 0;
            var foldersJsonString = new StreamReader(foldersStream).ReadToEnd();

            // Send response message
            ValueSet response = new ValueSet();
            response.Add("MsgType", "FoldersResponse");
            response.Add("Success", success);
            response.Add("FolderPath", folderPath);
            response.Add("Folders", foldersJsonString);
            response.Add("ErrorCode", (int)error);
            response.Add("ErrorMessage", deviceError);
            // Connect replies always take the new-message path, while folder replies follow the
            // caller's isResponse.
            await SendMessageToHostAsync(response, isResponse);
        }

        /// <summary>
        /// Runs when the host closes the connection. It releases the connection after a short wait
        /// but does not call ExitAsync, so the process stays until another exit path runs.
        /// </summary>
        private async void OnAppServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            ConditionalFileLogger.Log("AppService connection closed");

            // Dispose AppServiceConnection (with small delay to be able to send final messages)
            await Task.Delay(100);
            // ExitAsync may have disposed and nulled _connection meanwhile.
            if (_connection == null)
                return;
            // Detaching both handlers before Dispose stops any further events from this connection
            // reaching the context.
            _connection.RequestReceived -= OnAppServiceRequestReceived;
            _connection.ServiceClosed -= OnAppServiceClosed;
            _connection.Dispose();
            // Once nulled, SendMessageToHostAsync does nothing from here on.
            _connection = null;
        }
    }
}
