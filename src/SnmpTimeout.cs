/*
 * Holds an SNMP timeout in milliseconds that is range-checked on every assignment. Instances come
 * only from CreateWithMilliseconds, because the constructor is private, and Equals and GetHashCode
 * both compare the millisecond value.
 */
using System;

namespace GalneVex
{
    /// <summary>
    /// Helper class to set the SNMP timout.
    ///
    /// Supports ranges in [MinimumMillis, MaximumMillis] and provides
    /// values for default (DefaultMillis) timeout.
    /// </summary>
    public class SnmpTimeout
    {
        /// <summary>
        /// Has to be in range [MinimumMillis, MaximumMillis]
        /// </summary>
        public Int32 TimeoutMillis
        {
            get { return timeoutMillis; }
            set
            {
                // Both bounds are inclusive, so 100 and 60000 pass while 99 or 60001 throw.
                if (value < MinimumMillis || value > MaximumMillis)
                    throw new ArgumentOutOfRangeException("TimeoutMillis", "TimeoutMillis must be in range [" + MinimumMillis + ".." + MaximumMillis + "].");
                timeoutMillis = value;
            }
        }
        private Int32 timeoutMillis = DefaultMillis;

        private SnmpTimeout()
        {
        }

        public static SnmpTimeout CreateWithMilliseconds(Int32 milliseconds = DefaultMillis)
        {
            SnmpTimeout snmpTimeout = new SnmpTimeout();
            // Setting the value through the property setter applies its check, so
            // CreateWithMilliseconds(50) throws instead of storing 50, and a call with no argument
            // yields 30000.
            snmpTimeout.TimeoutMillis = milliseconds;
            return snmpTimeout;
        }

        public const int MinimumMillis = 100;
        public const int MaximumMillis = 60000;
        public const int DefaultMillis = 30000;

        public override bool Equals(Object obj)
        {
            SnmpTimeout other = obj as SnmpTimeout;
            return other != null && TimeoutMillis == other.TimeoutMillis;
        }

        /// <summary>
        /// Returns the stored value, which keeps it consistent with Equals: two timeouts of 5000
        /// are equal and hash alike.
        /// </summary>
        public override Int32 GetHashCode()
        {
            return timeoutMillis;
        }

        public override string ToString()
        {
            return timeoutMillis.ToString();
        }
    }
}
