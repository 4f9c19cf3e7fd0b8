/*
 * Reports the elapsed local time since construction or the last Reset.
 */
using System;

namespace GalneVex
{
    public class TimeTracker
    {
        private DateTime start;

        public TimeTracker()
        {
            this.start = DateTime.Now;
        }

        public TimeTracker(DateTime time)
        {
            this.start = time;
        }

        public void Reset()
        {
            start = DateTime.Now;
        }

        public override string ToString()
        {
            TimeSpan t = DateTime.Now - start;
            // Shows hours, minutes, seconds and milliseconds, without days: 65.25 seconds prints
            // 0:01:05.250, and 25 hours prints 1:00:00.000.
            return string.Format("{0:h\\:mm\\:ss\\.fff} (h:mm:ss.fff) elapsed", t);
        }
    }
}
