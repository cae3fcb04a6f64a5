using System;
using System.Diagnostics;

namespace ShaderViewer
{
    /// <summary>
    /// The demo clock. It runs at Timescale times wall-clock speed and can be paused, stepped and
    /// set; each of these raises an event so that the audio can follow.
    /// </summary>
    public class Time
    {
        public event EventHandler OnStart;
        public event EventHandler OnStop;
        public event EventHandler OnStep;
        public event EventHandler OnTimescaleChanged;

        /// <summary>
        /// Position at the last start, step or speed change; the stopwatch counts from there.
        /// </summary>
        private TimeSpan offset = TimeSpan.Zero;
        private Stopwatch stopwatch = new Stopwatch();
        private double timescale = 1;

        public TimeSpan Elapsed { get { return offset + TimeSpan.FromTicks((long)(stopwatch.Elapsed.Ticks * timescale)); } }
        public double ElapsedMilliseconds { get { return Elapsed.TotalMilliseconds; } }

        /// <summary>
        /// A change keeps the current position; only the speed from here on differs.
        /// </summary>
        public double Timescale
        {
            get { return timescale; }
            set
            {
                MoveTo(Elapsed);
                timescale = value;
                OnTimescaleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Start()
        {
            stopwatch.Start();
            OnStart?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Pauses a running clock and resumes a paused one.
        /// </summary>
        public void Toggle()
        {
            if (!stopwatch.IsRunning)
            {
                Start();
                return;
            }

            stopwatch.Stop();
            MoveTo(Elapsed);
            OnStop?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Back to zero, running.
        /// </summary>
        public void Restart()
        {
            SetTime(TimeSpan.Zero);
            if (!stopwatch.IsRunning)
                Start();
        }

        /// <summary>
        /// Moves by the given seconds; a step back past the start stops at zero.
        /// </summary>
        public void Step(double seconds)
        {
            var position = Elapsed + TimeSpan.FromSeconds(seconds);
            SetTime(position < TimeSpan.Zero ? TimeSpan.Zero : position);
        }

        public void SetTime(TimeSpan position)
        {
            MoveTo(position);
            OnStep?.Invoke(this, EventArgs.Empty);
        }

        private void MoveTo(TimeSpan position)
        {
            offset = position;
            if (stopwatch.IsRunning)
                stopwatch.Restart();
            else
                stopwatch.Reset();
        }
    }
}
