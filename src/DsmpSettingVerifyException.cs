/*
 * Carries the settings that failed verification after a DSMP write back, with the message.
 */
using System;
using System.Collections.Generic;

namespace GalneVex
{
  [Serializable]
  public class DsmpSettingVerifyException : EapSettingVerifyException
  {
    public DsmpSettingVerifyException(string message, List<Setting> settings)
        : base(message, settings) { }
  }
}
