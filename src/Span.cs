/*
 * Marks a time interval that holds a list of states. An End of TimeSpan.MaxValue means it never
 * ends, and the parameterless constructor uses this to cover all time from zero.
 */
using System;
using System.Collections.Generic;

namespace ShaderViewer
{
    public class Span
    {
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
        public bool IsForever { get { return End == TimeSpan.MaxValue; } }
        public List<IState> States { get; set; } = new List<IState>();

        public Span(TimeSpan start, TimeSpan end)
        {
            this.Start = start;
            this.End = end;
        }

        /// <summary>
        /// Seconds, e.g. Span(1.5, 3) runs from 1.5 s to 3 s.
        /// </summary>
        public Span(double start, double end)
        {
            this.Start = TimeSpan.FromSeconds(start);
            this.End = TimeSpan.FromSeconds(end);
        }

        public Span()
        {
            this.Start = TimeSpan.Zero;
            this.End = TimeSpan.MaxValue;
        }
    }
}
