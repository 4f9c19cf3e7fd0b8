namespace GalneVex
{
    using System;
    using NetToolWorks.Snmp;

    /// <summary>
    /// Represtents the EAP SNMPv3 engine information
    /// </summary>
    public class EapSnmpEngineInfo
    {
        /// <summary>
        /// NTW engine information
        /// </summary>
        private readonly SnmpAuthoritiveEngineInformation snmpEngineInfo;

        /// <summary>
        /// the time when the engine was discovered
        /// </summary>
        private long discoverTime;

        /// <summary>
        /// Initializes a new instance of the <see cref="EapSnmpEngineInfo"/> class.
        /// </summary>
        /// <param name="engineInfo">the NTW engine information</param>
        public EapSnmpEngineInfo(SnmpAuthoritiveEngineInformation engineInfo)
        {
            snmpEngineInfo = engineInfo;
            // Ticks are 100 ns units; the getter below turns the elapsed ticks into whole seconds.
            discoverTime = DateTime.Now.Ticks;
        }

        /// <summary>
        /// Gets the updated SNMP V3 engine information
        /// </summary>
        public SnmpAuthoritiveEngineInformation EngineInfo
        {
            get
            {
                // Advances the engine time by the whole seconds elapsed since the last read, so
                // the caller's v3 time stays near the device's, for example 2.9 s adds 2.
                int seconds = (int)(new TimeSpan(DateTime.Now.Ticks - discoverTime)).TotalSeconds;
                snmpEngineInfo.Time += seconds;
                // The reference point moves by the seconds added, so the fraction left over
                // counts towards the next read.
                discoverTime += seconds * TimeSpan.TicksPerSecond;
                return snmpEngineInfo;
            }
        }
    }   
}
