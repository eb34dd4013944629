/*
 * Runs onTimedout on a background thread once per period, where each period is a wait on an event
 * that PollNow or Dispose can cut short. Failed and Succeeded change the length of the next wait,
 * so the callback can slow polling after errors and go back to the start period afterwards. Each
 * call of Start makes a new thread.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A timer thread that calls onTimedout once every period. Failed doubles the period up to
    /// backoffMaximum seconds, Succeeded restores it.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action<string>? onConsole;
        public Action<string, Exception>? onException;
        public Action? onTimedout;
        /// <summary>Longest period after failures, seconds.</summary>
        public int backoffMaximum;
        public bool lowPriority = true;

        readonly AutoResetEvent wake_ = new AutoResetEvent(false);
        volatile bool disposed_;
        int period_;
        volatile int current_;

        public void Start(int seconds)
        {
            onConsole?.Invoke($"SOLNOTECPolling.Start({seconds})");
            // Periods under one second become one second.
            period_ = current_ = Math.Max(1, seconds);
            Thread thread = new Thread(Run) { IsBackground = true, Name = "SOLNOTECPolling" };
            if (lowPriority)
                thread.Priority = ThreadPriority.BelowNormal;
            thread.Start();
        }

        void Run()
        {
            while (!disposed_)
            {
                // current_ is read at each wait, so Failed or Succeeded changes the next wait, not
                // the one under way.
                wake_.WaitOne(TimeSpan.FromSeconds(current_));
                if (disposed_)
                    return;
                // An exception from the callback is reported and the loop goes on.
                try { onTimedout?.Invoke(); }
                catch (Exception ex) { onException?.Invoke("SOLNOTECPolling.onTimedout", ex); }
            }
        }

        public void Failed()
        {
            // E.g. period 10 and backoffMaximum 60 give 20, 40, 60, 60; with backoffMaximum 0 the
            // cap is the period, so it stays 10.
            current_ = Math.Min(current_ * 2, Math.Max(period_, backoffMaximum));
            onConsole?.Invoke($"SOLNOTECPolling.Failed() period:{current_}");
        }

        public void Succeeded()
        {
            current_ = period_;
        }

        public void PollNow()
        {
            wake_.Set();
        }

        public void Dispose()
        {
            // The flag is set before the wake, so the woken thread sees it and returns without
            // calling onTimedout.
            disposed_ = true;
            wake_.Set();
        }
    }
}
