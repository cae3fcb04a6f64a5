/*
 * Checks how Timeline chooses active spans, folds time into its length and raises OnRepeat. xUnit
 * runs the constructor again for each test, so each test gets a fresh fixture: spans from 0 to 10
 * s and 10 to 20 s, plus one default span that stays active at every time. Each span holds a
 * LoggingState that adds its name to a shared log. The asserts read that log to see which states
 * ran, and in what order.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ShaderViewer.Tests
{
    public class TimelineTests
    {
        /// <summary>
        /// Writes its name into the log when executed.
        /// </summary>
        class LoggingState : IState
        {
            private string name;
            private List<string> log;

            public LoggingState(string name, List<string> log)
            {
                this.name = name;
                this.log = log;
            }

            public void Execute()
            {
                // Sharing one list across all states shows the order in which the spans ran.
                log.Add(name);
            }

            public void SetUniforms()
            {
            }

            public void Draw()
            {
            }
        }

        private List<string> log = new List<string>();
        private Timeline timeline = new Timeline();

        public TimelineTests()
        {
            timeline.Spans.Add(Span(new Span(0, 10), "first"));
            timeline.Spans.Add(Span(new Span(10, 20), "second"));
            timeline.Spans.Add(Span(new Span(), "forever"));
        }

        /// <summary>
        /// Attaches a named logging state and returns the same span, so that each span fits in one
        /// Add call.
        /// </summary>
        private Span Span(Span span, string name)
        {
            span.States.Add(new LoggingState(name, log));
            return span;
        }

        [Fact]
        public void TimeFoldsIntoTheLatestEndLeavingForeverSpansOut()
        {
            // The latest end is 20 s, so 45 s folds to 45 mod 20 = 5 s, and the default span adds
            // no end.
            Assert.Equal(TimeSpan.FromSeconds(5), timeline.TimeModDuration(TimeSpan.FromSeconds(45)));
            Assert.Equal(TimeSpan.Zero, timeline.TimeModDuration(TimeSpan.FromSeconds(20)));
        }

        [Fact]
        public void SpansRunFromTheirStartUpToTheirEnd()
        {
            // A span's start is inclusive and its end exclusive, so at 10 s only second and
            // forever run.
            timeline.Execute(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { "second", "forever" }, log);

            log.Clear();
            // One tick before 10 s still lies inside first.
            timeline.Execute(TimeSpan.FromSeconds(10) - TimeSpan.FromTicks(1));
            Assert.Equal(new[] { "first", "forever" }, log);

            // Two states at 25 s matches folding 25 s into 5 s, where first and forever are
            // active.
            Assert.Equal(2, timeline.GetActiveStates(TimeSpan.FromSeconds(25)).Count);
        }

        [Fact]
        public void RepeatIsRaisedOnceWhenTimePassesTheEnd()
        {
            int repeats = 0;
            timeline.OnRepeat += (s, a) => repeats++;

            timeline.Execute(TimeSpan.FromSeconds(19.9));
            Assert.Equal(0, repeats);
            // Crossing 20 s raises OnRepeat, and staying past the end at 21 s raises nothing more.
            timeline.Execute(TimeSpan.FromSeconds(20.1));
            timeline.Execute(TimeSpan.FromSeconds(21));
            Assert.Equal(1, repeats);

            // Back before the end, then past it again.
            timeline.Execute(TimeSpan.FromSeconds(1));
            // Because time dropped back below 20 s, crossing the end again counts a second repeat.
            timeline.Execute(TimeSpan.FromSeconds(20.5));
            Assert.Equal(2, repeats);
        }
    }
}
