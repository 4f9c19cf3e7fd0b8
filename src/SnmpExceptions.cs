/*
 * Defines the SNMP-specific exceptions, each derived from a broader exception type defined
 * elsewhere. Transport and protocol failures derive from EapNetworkException, and a verification
 * failure carries the list of settings involved. A family of SNMPv3 credential failures derives
 * from EapInvalidSnmpV3CredentialsException. Most of that family also exposes a fixed OID string
 * as a public constant, so the OID can be read from the type without creating an instance.
 */
using System;
using System.Collections.Generic;

namespace GalneVex
{
    [Serializable]
    public class SnmpSettingException : EapNetworkException
    {
        public SnmpSettingException(string message) : base(message) {}
        public SnmpSettingException(string message, Exception innerException) : base(message, innerException) {}
    }


    [Serializable]
    public class SnmpSettingTooBigException : SnmpSettingException
    {
        /// <summary>
        /// Stays 0 unless the constructor taking a count is used, so a value of 0 can mean either
        /// that no count was supplied or that the count really was zero.
        /// </summary>
        private readonly int attemptedOidCount = 0;

        public int AttemptedOidCount
        {
            get { return attemptedOidCount; }
        }

        public SnmpSettingTooBigException(string message) : base(message) {}

        public SnmpSettingTooBigException(string message, Exception innerException)
            : base(message, innerException) {}

        /// <summary>
        /// Only this overload records the count. For example, passing 40 makes AttemptedOidCount
        /// return 40, while the other two overloads leave it at 0.
        /// </summary>
        public SnmpSettingTooBigException(string message, int attemptedGetOidCount)
            : base(message)
        {
            attemptedOidCount = attemptedGetOidCount;
        }
    }


    [Serializable]
    public class SnmpSettingVerifyException : EapSettingVerifyException
    {
        /// <summary>
        /// The settings list goes to the base class unchanged, and no null or empty check is made
        /// here.
        /// </summary>
        public SnmpSettingVerifyException(string message,
                                          List<Setting> settings)
            : base(message, settings) {}
    }


    [Serializable]
    public class SnmpReadAuthenticationException : EapNetworkException
    {
        public SnmpReadAuthenticationException(string message) : base(message) {}
        public SnmpReadAuthenticationException(string message, Exception innerException) : base(message, innerException) {}
    }


    [Serializable]
    public class SnmpUsmStatsUnsupportedSecLevelsException : EapInvalidSnmpV3CredentialsException
    {
        /// <summary>
        /// Each USM exception below holds its OID as a const string, which the compiler embeds at
        /// every use site.
        /// </summary>
        public const string Oid = "1.3.6.1.6.3.15.1.1.1.0";

        public SnmpUsmStatsUnsupportedSecLevelsException(string message) : base(message) {}
    }


    [Serializable]
    public class SnmpUsmStatsNotInTimeWindowsException : EapInvalidSnmpV3CredentialsException
    {
        public const string Oid = "1.3.6.1.6.3.15.1.1.2.0";

        public SnmpUsmStatsNotInTimeWindowsException(string message) : base(message) {}
    }


    [Serializable]
    public class SnmpUsmStatsUnknownUserNamesException : EapInvalidSnmpV3CredentialsException
    {
        public const string Oid = "1.3.6.1.6.3.15.1.1.3.0";

        public SnmpUsmStatsUnknownUserNamesException(string message) : base(message) {}
    }


    [Serializable]
    public class SnmpUsmStatsUnknownEngineIDsException : EapInvalidSnmpV3CredentialsException
    {
        public const string Oid = "1.3.6.1.6.3.15.1.1.4.0";

        public SnmpUsmStatsUnknownEngineIDsException(string message) : base(message) {}
    }


    [Serializable]
    public class SnmpUsmStatsWrongDigestsException : EapInvalidSnmpV3CredentialsException
    {
        public const string Oid = "1.3.6.1.6.3.15.1.1.5.0";

        public SnmpUsmStatsWrongDigestsException(string message) : base(message) {}
    }


    [Serializable]
    public class SnmpUsmStatsDecryptionErrorsException : EapInvalidSnmpV3CredentialsException
    {
        public const string Oid = "1.3.6.1.6.3.15.1.1.6.0";

        public SnmpUsmStatsDecryptionErrorsException(string message) : base(message) {}
    }


    [Serializable]
    public class SnmpUsmUnknownContextException : EapInvalidSnmpV3CredentialsException
    {
        public const string Oid = "1.3.6.1.6.3.12.1.5.0";

        public SnmpUsmUnknownContextException(string message) : base(message) {}
    }


    [Serializable]
    public class SnmpUsmUnknownPduException : EapInvalidSnmpV3CredentialsException
    {
        public const string Oid = "1.3.6.1.6.3.11.2.1.3.0";

        public SnmpUsmUnknownPduException(string message) : base(message) {}
    }


    /// <summary>
    /// Unlike its siblings in this family, this exception defines no Oid constant.
    /// </summary>
    [Serializable]
    public class SnmpDiscoverAuthoritativeEngineIDException : EapInvalidSnmpV3CredentialsException
    {
        public SnmpDiscoverAuthoritativeEngineIDException(string message) : base(message) {}
    }


    /// <summary>
    /// The only constructor takes an inner exception, so the underlying socket error is always
    /// passed along with the message.
    /// </summary>
    [Serializable]
    public class SnmpSocketException : EapNetworkException
    {
        public SnmpSocketException(string message, Exception innerException) : base(message, innerException) {}
    }
}
