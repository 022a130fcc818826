using System;
using System.Diagnostics;
using System.Timers;

namespace SyncFolder.Win32Task.Helpers
{
    /// <summary>
    /// Calls the callback once Trigger has not been called for one interval. Under continuous
    /// triggering, Trigger also calls it itself once more than maxCallbackMilliSecs have passed
    /// since the start or the last forced call.
    /// </summary>
    public class RetriggerableTimer
    {
        private System.Timers.Timer _timer;
        private double _milliSecs;
        private double _maxCallbackMilliSecs;
        private Action<object> _callback;
        private Stopwatch _stopWatch;

        public RetriggerableTimer(double milliSecs, double maxCallbackMilliSecs, Action<object> callback)
        {
            _milliSecs = milliSecs;
            _maxCallbackMilliSecs = maxCallbackMilliSecs;
            _callback = callback;
        }

        public void Trigger()
        {
            if (_timer == null)
            {
                _stopWatch = new Stopwatch();
                _timer = new System.Timers.Timer(_milliSecs);
                _timer.Elapsed += OnTimerElapsed;
                _timer.Start();
                _stopWatch.Start();
            }
            else
            {
                // Stop then Start restarts the interval countdown.
                _timer.Stop();
                _timer.Start();
                if (_stopWatch.ElapsedMilliseconds > _maxCallbackMilliSecs)
                {
                    // Runs on the thread calling Trigger, while the elapsed callback runs on a
                    // thread-pool thread.
                    _callback(this);
                    _stopWatch.Restart();
                }
            }
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Elapsed -= OnTimerElapsed;
                _stopWatch.Stop();
                _timer.Dispose();
                _timer = null;
            }
        }

        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped first so the callback fires once per quiet period; only Stop releases the
            // timer. The sender is used because Stop may have cleared _timer meanwhile. The
            // callback counts as the last one for the maximum interval.
            ((System.Timers.Timer)sender).Stop();
            _stopWatch.Restart();
            _callback(this);
        }
    }
}
