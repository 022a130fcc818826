using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SyncFolder.Win32Task.Helpers
{
    /// <summary>
    /// An auto-reset event that is awaited instead of blocking: Set releases one waiter, or stays
    /// signalled until the next wait when nobody waits.
    /// </summary>
    public class AsyncAutoResetEvent
    {
        private readonly Queue<TaskCompletionSource<bool>> _waiters = new Queue<TaskCompletionSource<bool>>();
        private bool _signaled;

        public AsyncAutoResetEvent(bool initialState)
        {
            _signaled = initialState;
        }

        public void Set()
        {
            TaskCompletionSource<bool> waiter = null;
            lock (_waiters)
            {
                if (_waiters.Count > 0)
                    waiter = _waiters.Dequeue();
                else
                    _signaled = true;
            }
            waiter?.TrySetResult(true);
        }

        /// <summary>
        /// True when the event was set, false when the timeout passed first.
        /// </summary>
        public async Task<bool> WaitAsync(TimeSpan timeout)
        {
            TaskCompletionSource<bool> waiter;
            lock (_waiters)
            {
                if (_signaled)
                {
                    _signaled = false;
                    return true;
                }
                waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _waiters.Enqueue(waiter);
            }
            if (await Task.WhenAny(waiter.Task, Task.Delay(timeout)) == waiter.Task)
                return true;
            lock (_waiters)
            {
                // Gone from the queue means Set released it just now.
                if (!_waiters.Contains(waiter))
                    return true;
                var rest = new Queue<TaskCompletionSource<bool>>(_waiters);
                _waiters.Clear();
                foreach (var w in rest)
                    if (w != waiter)
                        _waiters.Enqueue(w);
            }
            return false;
        }
    }
}
