/*
 * Wraps a Stopwatch so Elapsed reports measured time plus a settable offset, letting timing resume
 * from a given time.
 */
using System;
using System.Diagnostics;

namespace WelveRex
{
    public class THStopwatch
    {
	    private Stopwatch mStopwatch;
        private TimeSpan mOffset;

	    /// <summary>
	    /// The inner stopwatch is created stopped; Elapsed grows only after Start.
	    /// </summary>
	    public THStopwatch()
        {
            mOffset = new TimeSpan(0);
            mStopwatch = new Stopwatch();
            Stopwatch.StartNew();
	    }

	    internal void Start()
        {
		    mStopwatch.Start();
	    }
        internal void Reset()
        {
            mOffset = new TimeSpan(0);
            mStopwatch.Reset();
        }

        /// <summary>
        /// The offset is built in 100-nanosecond ticks: 1.5 seconds becomes 15,000,000 ticks.
        /// </summary>
        internal void Reset(double startSeconds)
        {
            long millis = (long)(startSeconds * 10000000.0);
            mOffset = new TimeSpan(millis);
            mStopwatch.Reset();
        }

	    internal void Stop()
        {
		    mStopwatch.Stop();
	    }

        public TimeSpan Elapsed
        {
            get { return mStopwatch.Elapsed + mOffset; }
            set { mOffset = value; }
        }
    }
}
