/*
 * Thrown when a NetLibDeviceCredentials setter receives null; the second constructor can also wrap
 * an inner exception.
 */
using System;

namespace GalneVex
{
  [Serializable]
  public class EapInvalidSnmpV3CredentialsException : EapNetworkException
  {
    public EapInvalidSnmpV3CredentialsException(string message) : base(message) { }

    public EapInvalidSnmpV3CredentialsException(string message, Exception innerException) : base(message, innerException) { }
  }
}
