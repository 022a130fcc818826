/*
 * Runs only the latest of a burst of actions: the first Throttle call starts a timer of
 * milliSeconds, later calls only replace the pending action, and when it fires the timer is
 * disposed and that action runs on a pool thread; Kill stops it without running it.
 */
using System;
using System.Threading;

namespace SyncFolder.Win32Task.Helpers
{
    public class ActionThrottler
    {
        private Timer _timer;
        private Action _lastAction;

        public void Throttle(int milliSeconds, Action action)
        {
            if (_timer == null)
            {
                _timer = new Timer(stateInfo =>
                {
                    if (_timer != null)
                    {
                        _timer.Dispose();
                        _timer = null;
                        _lastAction?.Invoke();
                    }
                },
                null,
                milliSeconds,
                milliSeconds);
            }
            _lastAction = action;
        }

        public void Kill()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
