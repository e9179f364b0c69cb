using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Timer _timer;

        /* Calls back after the seconds (at once when immediate), then every seconds when repeating. */
        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool immediate)
        {
            var period = TimeSpan.FromSeconds(seconds);
            _timer = new Timer(_ => callback(), null, immediate ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
