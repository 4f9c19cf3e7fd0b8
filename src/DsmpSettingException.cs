/*
 * Signals a failed DSMP read, write or document update, optionally wrapping its cause.
 */
using System;

namespace GalneVex
{
  [Serializable]
  public class DsmpSettingException : EapNetworkException
  {
    public DsmpSettingException(string message) : base(message) { }

    public DsmpSettingException(string message, Exception innerException) : base(message, innerException) { }
  }
}
