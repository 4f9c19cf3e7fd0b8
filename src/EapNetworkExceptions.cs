/*
 * Declares the exception types for device communication failures. EapNetworkException carries a
 * list of Setting objects, and each subclass marks one kind of failure so callers can catch it by
 * type. EapDeviceTimeoutException derives directly from Exception, so a catch for
 * EapNetworkException does not catch it.
 */
using System;
using System.Collections.Generic;
using GalneVex;
using log4net;
using NetToolWorks.Snmp;
using NetToolWorks.Snmp.Management;

namespace GalneVex
{
    #region SnmpExceptions

    /// <summary>
    /// Includes the protected serialization constructor so the type can be rebuilt during
    /// deserialization.
    /// </summary>
    [Serializable()]
    public class EapDeviceTimeoutException : Exception
    {
        public EapDeviceTimeoutException() : base() { }

        public EapDeviceTimeoutException(string message) : base(message) { }

        public EapDeviceTimeoutException(string message, Exception innerException) : base(message, innerException) { }

        protected EapDeviceTimeoutException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }

    [Serializable]
    public class EapNetworkException : Exception
    {
        /// <summary>
        /// Starts as an empty list, so SettingsErrorList is non-null unless a constructor is handed
        /// null.
        /// </summary>
        protected List<Setting> settings = new List<Setting>();

        public List<Setting> SettingsErrorList
        {
            get { return settings; }
        }

        public EapNetworkException() : base() { }

        public EapNetworkException(string message) : base(message) { }

        public EapNetworkException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// Stores the caller's list reference itself, so later changes to that list show through
        /// SettingsErrorList.
        /// </summary>
        public EapNetworkException(string message, List<Setting> errorList) : this(message)
        {
            settings = errorList;
        }

        protected virtual void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
        }

    }

    /// <summary>
    /// This is the only subclass with a constructor taking both an inner exception and a settings
    /// list.
    /// </summary>
    [Serializable]
    public class EapNetworkTimeoutException : EapNetworkException
    {
        public EapNetworkTimeoutException(string message) : base(message) { }

        public EapNetworkTimeoutException(string message, Exception innerException) : base(message, innerException) { }

        public EapNetworkTimeoutException(string message, List<Setting> errorList) : base(message, errorList) { }

        /// <summary>
        /// No base constructor takes both an inner exception and a list, so the list is assigned
        /// after chaining to the message-and-inner constructor.
        /// </summary>
        public EapNetworkTimeoutException(string message, Exception innerException, List<Setting> errorList) : base(message, innerException)
        {
            this.settings = errorList;
        }
    }

    /// <summary>
    /// Like the other subclasses that follow, it only forwards a message and an optional inner
    /// exception to the base, so its type is the whole distinction.
    /// </summary>
    [Serializable]
    public class EapUnauthorizedAccessException : EapNetworkException
    {
        public EapUnauthorizedAccessException(string message) : base(message) { }

        public EapUnauthorizedAccessException(string message, Exception innerException) : base(message, innerException) { }

    }

    [Serializable]
    public class EapInternalServerErrorException : EapNetworkException
    {
        public EapInternalServerErrorException(string message) : base(message) { }

        public EapInternalServerErrorException(string message, Exception innerException) : base(message, innerException) { }

    }

    /// <summary>
    /// Among the subclasses, only this one and EapNetworkTimeoutException accept a settings list;
    /// the others' constructors leave it empty.
    /// </summary>
    [Serializable]
    public class EapSettingVerifyException : EapNetworkException
    {
        public EapSettingVerifyException(string message) : base(message) { }

        public EapSettingVerifyException(string message, List<Setting> errorList) : base(message, errorList) { }

    }

    [Serializable]
    public class EapDeviceNotFoundException : EapNetworkException
    {
        public EapDeviceNotFoundException(string message) : base(message) { }

        public EapDeviceNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable]
    public class EapResourceNotFoundException : EapNetworkException
    {
        public EapResourceNotFoundException(string message) : base(message) { }

        public EapResourceNotFoundException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable]
    public class EapItemBadRequestException : EapNetworkException
    {
        public EapItemBadRequestException(string message) : base(message) { }

        public EapItemBadRequestException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable]
    public class EapSnmpV3FipsComplianceException : EapNetworkException
    {
        public EapSnmpV3FipsComplianceException(string message) : base(message) { }

        public EapSnmpV3FipsComplianceException(string message, Exception innerException) : base(message, innerException) { }
    }

    #endregion
}
