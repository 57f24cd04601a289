/*
 * Raises Tick at a fixed interval using a System.Timers.Timer; the seconds are converted to
 * milliseconds, so the default of 60 gives 60000. The timer does not run until Start. Stop pauses
 * it, and Dispose unhooks and frees it and drops all Tick subscribers.
 */
using System;
using System.Timers;
using NetConnectors.Interfaces;

namespace NetConnectors
{
    internal class ServiceTimer : ITimer
    {
        #region Public events

        public event EventHandler Tick;

        #endregion

        #region Private properties

        private Timer _timer;

        #endregion

        #region Constructors

        public ServiceTimer(int seconds = 60)
        {
            _timer = new Timer(TimeSpan.FromSeconds(seconds).TotalMilliseconds);
            _timer.Elapsed += Timer_Elapsed;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Elapsed fires on a thread-pool thread and repeats every interval, because AutoReset
        /// stays at its default of true, so Tick handlers run off the caller's thread.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            RaiseTick();
        }

        #endregion

        #region Protected methods

        protected void RaiseTick()
        {
            Tick?.Invoke(this, new EventArgs());
        }

        #endregion

        #region Implement IDisposable

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Elapsed -= Timer_Elapsed;
                _timer.Dispose();
                _timer = null;
            }

            if (Tick != null)
            {
                foreach (var @delegate in Tick.GetInvocationList())
                {
                    Tick -= @delegate as EventHandler;
                }

                Tick = null;
            }
        }

        #endregion

        #region Implement ITimer

        /// <summary>
        /// Start and Stop use _timer, which Dispose sets to null, so both must be called before
        /// Dispose.
        /// </summary>
        public void Start()
        {
            _timer.Start();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        #endregion
    }
}
