using System;
using System.Collections.Generic;
using System.Linq;

namespace ShaderViewer
{
    /// <summary>
    /// The spans of the demo. Time is folded into the timeline's length, which is the latest end
    /// of its spans; open-ended spans do not count towards it.
    /// </summary>
    public class Timeline
    {
        public List<Span> Spans { get; } = new List<Span>();

        /// <summary>
        /// Raised by Execute when the time has passed the end of the timeline.
        /// </summary>
        public event EventHandler OnRepeat;

        /// <summary>
        /// How many times the timeline had been run through at the last Execute.
        /// </summary>
        private long repeats = 0;

        private TimeSpan Duration { get { return Spans.Where(s => !s.IsForever).Max(s => s.End); } }

        public TimeSpan TimeModDuration(TimeSpan t)
        {
            return TimeSpan.FromTicks(t.Ticks % Duration.Ticks);
        }

        public List<IState> GetActiveStates(TimeSpan t)
        {
            var folded = TimeModDuration(t);

            return Spans.Where(s => s.Start <= folded && folded < s.End).SelectMany(s => s.States).ToList();
        }

        public void Execute(TimeSpan t)
        {
            var count = t.Ticks / Duration.Ticks;
            if (count > repeats)
                OnRepeat?.Invoke(this, EventArgs.Empty);
            repeats = count;

            GetActiveStates(t).ForEach(s => s.Execute());
        }
    }
}
