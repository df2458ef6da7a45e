/*
 * A thread-pool timer ticks every 33 ms; each tick divides the stopwatch's elapsed time by
 * Duration, raises Ticked with that progress, and disposes the timer once progress reaches 1.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace IXRANEX
{
    /// <summary>
    /// Runs for a given time and reports its progress (0 to 1) about 30 times a second through
    /// Ticked, ending with 1.
    /// </summary>
    public class VMEditorTimer
    {
        private const int TickMilliseconds = 33;

        private Timer Timer;
        private Stopwatch Stopwatch;
        private float Duration;

        public event Action<float> Ticked;

        public void Start(float duration)
        {
            // Stops any earlier run, so a restart does not leave the old timer ticking.
            Stop();
            Duration = duration;
            Stopwatch = Stopwatch.StartNew();
            Timer = new Timer(OnTimer, null, 0, TickMilliseconds);
        }

        public void Stop()
        {
            Timer?.Dispose();
            Timer = null;
        }

        private void OnTimer(object state)
        {
            // A zero or negative duration reports 1 at once; 0.5 s elapsed of 2 s gives 0.25.
            float progress = Duration <= 0f ? 1f : Math.Min(1f, (float)Stopwatch.Elapsed.TotalSeconds / Duration);
            Ticked?.Invoke(progress);
            if (progress >= 1f)
            {
                Stop();
            }
        }
    }
}
