using System;
using System.Threading;

namespace SyncFolder.Win32Task
{
    /// <summary>
    /// This class allows to run a piece of code on the main thread.
    /// </summary>
    internal class MainThreadDispatcher
    {
        /// <summary>
        /// Lazy singleton without locking, so the first access should come from a single thread.
        /// </summary>
        private static MainThreadDispatcher sInstance;

        SynchronizationContext _mainThreadSyncContext;

        public static MainThreadDispatcher Instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = new MainThreadDispatcher();
                }
                return sInstance;
            }
        }

        /// <summary>
        /// Must be called with the UI thread's context before Run or RunWaitTillCompletion;
        /// otherwise both throw.
        /// </summary>
        public void Initialize(SynchronizationContext mainThreadSyncContext)
        {
            _mainThreadSyncContext = mainThreadSyncContext;
        }

        /// Run the given method on the UI-thread.
        public void Run(SendOrPostCallback method, object callerState)
        {
            if (_mainThreadSyncContext == null)
            {
                throw new NotImplementedException("Must call Initialize on MainThreadDispatcher first");
            }
            // Post queues the callback and returns right away, so the callback may run after this
            // method returns.
            _mainThreadSyncContext.Post(method, callerState);
        }

        /// Run the given method on the UI-thread and wait until the method has completed.
        public void RunWaitTillCompletion(SendOrPostCallback method, object callerState)
        {
            if (_mainThreadSyncContext == null)
            {
                throw new NotImplementedException("Must call Initialize on MainThreadDispatcher first");
            }
            // Send blocks until the callback has run on the UI thread. Calling this from a thread
            // the UI thread is waiting on would deadlock.
            _mainThreadSyncContext.Send(method, callerState);
        }
    }
}
