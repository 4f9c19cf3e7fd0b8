/*
 * Declares serializable exception types for web-setting, certificate, connection and
 * setting-verification failures. All except WebSettingVerifyException derive from
 * EapNetworkException, either directly or through WebSettingException, so a catch of
 * EapNetworkException also catches them. The constructors pass their arguments to the base
 * unchanged.
 */
using System;

namespace GalneVex
{
    [Serializable]
    public class WebSettingException : EapNetworkException
    {
        public WebSettingException(string message)
            : base(message)
        {
        }

        public WebSettingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// A subtype of WebSettingException, so handlers for web-setting failures also catch it.
    /// </summary>
    [Serializable]
    public class WebSettingIllegalOptionValueException : WebSettingException
    {
        public WebSettingIllegalOptionValueException(string message)
            : base(message)
        {
        }

        public WebSettingIllegalOptionValueException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Offers only a message constructor, so it cannot wrap an inner exception.
    /// </summary>
    [Serializable]
    public class WebSettingFieldNotFoundException : WebSettingException
    {
        public WebSettingFieldNotFoundException(string message)
            : base(message)
        {
        }
    }

    [Serializable]
    public class WebSettingNotFoundException : WebSettingException
    {
        public WebSettingNotFoundException(string message)
            : base(message)
        {
        }

        public WebSettingNotFoundException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Derives from EapNetworkException directly rather than from WebSettingException, so
    /// web-setting handlers do not catch it.
    /// </summary>
    [Serializable]
    public class EapTlsCertificateInvalidException : EapNetworkException
    {
        public EapTlsCertificateInvalidException(string message)
            : base(message)
        {
        }

        public EapTlsCertificateInvalidException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
    
    [Serializable]
    public class EapConnectionRefusedException : EapNetworkException
    {
        public EapConnectionRefusedException(string message)
            : base(message)
        {
        }

        public EapConnectionRefusedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Sits outside the network hierarchy and hands the list of Setting objects to
    /// EapSettingVerifyException along with the message.
    /// </summary>
    [Serializable]
    public class WebSettingVerifyException : EapSettingVerifyException
    {
        public WebSettingVerifyException(string message, System.Collections.Generic.List<Setting> settings)
            : base(message, settings)
        {
        }
    }
}
