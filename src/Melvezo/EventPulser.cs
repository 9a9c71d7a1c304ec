/*
 * Periodically sets a wait handle on a fixed interval, so threads waiting on it wake at a steady
 * rate. The constructor wires a repeating timer to the handle. Start and Stop resume or pause
 * signaling, and Cleanup stops the timer and releases it.
 */
using System.Timers;
using System.Threading;
using Timer = System.Timers.Timer;

namespace Melvezo
{
    /// <summary>
    /// 각 이벤트 객체에 주기적인 신호를 제공합니다.
    /// </summary>
    public class EventPulser
    {
        public EventPulser(EventWaitHandle targetEvent, float period)
        {
            this.TargetEvent = targetEvent;

            this.timer = new System.Timers.Timer();
            // The period is in milliseconds, so 100 sets the handle ten times a second.
            this.timer.Interval = period;
            this.timer.AutoReset = true;
            this.timer.Elapsed += Timer_Elapsed;
        }

        public EventWaitHandle TargetEvent { get; private set; }

        public void Start()
        {
            this.timer.Start();
        }

        public void Stop()
        {
            this.timer.Stop();
        }

        public void Cleanup()
        {
            this.timer.Stop();
            this.timer.Close();
        }

        /// <summary>
        /// Runs on a thread-pool thread. If the handle is still set from the previous tick, the two
        /// signals merge into one.
        /// </summary>
        private void Timer_Elapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            this.TargetEvent.Set();
        }


        private System.Timers.Timer timer;
    }
}
