namespace Zalbevan
{
    using System;
    using System.Diagnostics;

    /// <summary>
    /// Measures the time elapsed since it was made.
    /// </summary>
    public class TimeElapsed
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        /// <summary>
        /// Milliseconds elapsed since it was made.
        /// </summary>
        public Double TotalMilliseconds => this._stopwatch.Elapsed.TotalMilliseconds;
    }
}
