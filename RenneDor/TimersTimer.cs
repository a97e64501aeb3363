/*
 * Adapts System.Timers.Timer to the ITimer interface: each Elapsed event is forwarded to the
 * parameterless ElapsedHandler, and SystemTimeProvider supplies the local time as an
 * ITimeProvider.
 */
using System;
using System.Timers;

namespace RenneDor
{
    public class SystemTimeProvider : ITimeProvider
    {
        public DateTime GetCurrentTime()
        {
            return DateTime.Now;
        }
    }

    public class TimersTimer : ITimer, IDisposable
    {
        private Timer timer = new Timer();

        public TimersTimer()
        {
            timer.Elapsed += Timer_Elapsed;
        }

        public event Action ElapsedHandler;

        public double Interval
        {
            get
            {
                return timer.Interval;
            }
            set
            {
                timer.Interval = value;
            }
        }

        public bool AutoReset
        {
            get
            {
                return timer.AutoReset;
            }
            set
            {
                timer.AutoReset = value;
            }
        }

        public void Start()
        {
            timer.Start();
        }

        public void Stop()
        {
            timer.Stop();
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so ElapsedHandler runs off
        /// the caller's thread.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            DoAction();
        }
        /// <summary>
        /// Can also be called directly to fire ElapsedHandler without waiting for the timer; the
        /// local copy avoids invoking a handler removed after the null check.
        /// </summary>
        public void DoAction()
        {
            Action handler = this.ElapsedHandler;

            // Raise the event by using the () operator.
            if (handler != null)
                handler();
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
