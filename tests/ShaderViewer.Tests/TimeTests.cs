/*
 * Checks the playback clock Time only through its public members. The tests cover pausing and
 * resuming with Toggle, moving the position with Step and SetTime, Restart and Timescale. Each
 * test builds its own Time and hooks handlers that record events in a string or a counter. Short
 * sleeps are paired with wide ranges so that timing jitter does not fail the asserts.
 */
using System;
using System.Threading;
using Xunit;

namespace ShaderViewer.Tests
{
    public class TimeTests
    {
        [Fact]
        public void PauseHoldsThePositionAndResumeGoesOnFromIt()
        {
            var time = new Time();
            var events = "";
            time.OnStart += (s, a) => events += "start ";
            time.OnStop += (s, a) => events += "stop ";
            time.Start();
            Thread.Sleep(50);

            time.Toggle();
            var paused = time.Elapsed;
            Thread.Sleep(50);
            // While paused, the position must stay the same across a 50 ms sleep.
            Assert.Equal(paused, time.Elapsed);

            time.Toggle();
            Thread.Sleep(50);
            // The 40 ms lower bound leaves 10 ms of slack under the 50 ms sleep, and the 1 s upper
            // bound absorbs scheduler delays.
            Assert.InRange(time.Elapsed, paused + TimeSpan.FromMilliseconds(40), paused + TimeSpan.FromSeconds(1));
            // Start raised the first entry, and the two Toggle calls then raised stop and start in
            // turn.
            Assert.Equal("start stop start ", events);
        }

        [Fact]
        public void StepsMoveThePositionAndStopAtZero()
        {
            var time = new Time();
            int steps = 0;
            time.OnStep += (s, a) => steps++;

            time.Step(2.5);
            Assert.Equal(TimeSpan.FromSeconds(2.5), time.Elapsed);
            // From 2.5 s, a step of -10 s would give -7.5 s, so the position is clamped at zero.
            time.Step(-10);
            Assert.Equal(TimeSpan.Zero, time.Elapsed);
            time.SetTime(TimeSpan.FromSeconds(7));
            Assert.Equal(TimeSpan.FromSeconds(7), time.Elapsed);
            // Three handler calls: both Step calls and SetTime raise OnStep.
            Assert.Equal(3, steps);
        }

        [Fact]
        public void RestartGoesBackToZeroAndRuns()
        {
            var time = new Time();
            var events = "";
            time.OnStart += (s, a) => events += "start ";
            time.OnStep += (s, a) => events += "step ";
            time.SetTime(TimeSpan.FromSeconds(30));

            time.Restart();
            Thread.Sleep(50);

            Assert.InRange(time.Elapsed, TimeSpan.FromMilliseconds(40), TimeSpan.FromSeconds(1));
            // SetTime raises one step, and Restart raises another step followed by start.
            Assert.Equal("step step start ", events);
        }

        [Fact]
        public void TimescaleKeepsThePositionAndChangesTheSpeed()
        {
            var time = new Time();
            object sender = null;
            time.OnTimescaleChanged += (s, a) => sender = s;
            time.SetTime(TimeSpan.FromSeconds(10));

            time.Timescale = 4;
            Assert.Same(time, sender);
            Assert.Equal(TimeSpan.FromSeconds(10), time.Elapsed);

            time.Start();
            Thread.Sleep(100);
            time.Toggle();
            // At a timescale of 4, 100 ms of sleep adds about 0.4 s, so 10.35 s allows 50 ms of
            // slack under 10.4 s.
            Assert.InRange(time.Elapsed, TimeSpan.FromSeconds(10.35), TimeSpan.FromSeconds(12));
        }
    }
}
