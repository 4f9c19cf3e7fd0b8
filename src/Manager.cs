/*
 * Abstract base for device managers. Subclasses read and write one setting at a time; this class
 * supplies delay helpers, exception logging and a verify pass. VerifySettings reads back each
 * setting marked for verification and compares it with the requested value. It returns the failed
 * settings, each with its error in Status. The logging helpers log an exception, plus each listed
 * setting when it is an EapSettingVerifyException, and then throw it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace GalneVex
{
    public abstract class Manager
    {
        protected const string Indent1 = "  ";
        public const int DefaultDeviceDelay = 2;
        public const int MillisecondsInSecond = 1000;

        protected static readonly log4net.ILog Log = EapLog.GalneVexLog;

        protected int deviceDelay = DefaultDeviceDelay;

        protected Manager()
            : base()
        {}

        public abstract string GetSettingValue(DeviceAddress device, Setting setting);
        public abstract void SetSettingValue(DeviceAddress device, Setting setting);

        /// <summary>
        /// 60 gives 60000. Inputs above 2147483 seconds exceed the int range.
        /// </summary>
        public static int GetMilliseconds(int seconds)
        {
            return (seconds * MillisecondsInSecond);
        }

        /// <summary>
        /// Sleeps for half the given seconds: 5 gives 2500 ms and 1 gives 500 ms. Zero or negative
        /// input does not sleep.
        /// </summary>
        public static void SleepHalftime(int seconds)
        {
            int timeout = GetMilliseconds(seconds) / 2;
            if (timeout > 0)
            {
                Log.DebugFormat("Base.SleepHalfTime: Sleeping {0} milliseconds", timeout);
                Thread.Sleep(timeout);
            }
        }
   
        /// <summary>
        /// Logs at Error level and then throws the same object, so callers catch the original
        /// exception type.
        /// </summary>
        public void ThrowExceptionWithLogging(Exception exception)
        {
            Log.Error(exception.Message);
            var myEapSettingVerifyException = exception as EapSettingVerifyException;
            if (myEapSettingVerifyException != null)
            {
                // A setting with no Status is still logged, by its position in the list.
                foreach (var setting in myEapSettingVerifyException.SettingsErrorList)
                {
                    if (setting.Status != null)
                    {
                        Log.Error(setting.Status.ToString());
                    }
                    else
                    {
                        Log.ErrorFormat(
                            "Setting {0} of {1} is on the error list without an exception",
                            myEapSettingVerifyException.SettingsErrorList.IndexOf(setting),
                            myEapSettingVerifyException.SettingsErrorList.Count);
                    }
                }
            }
            throw exception;
        }

        /// <summary>
        /// Works like ThrowExceptionWithLogging but logs at Warn level, and adds the inner
        /// exception's message when there is one.
        /// </summary>
        public void ThrowExceptionMessageWithLogging(Exception exception)
        {
            Log.WarnFormat("Exception message=" + exception.Message + (exception.InnerException != null ? ", inner exception message=" + exception.InnerException.Message : string.Empty));
            var myEapSettingVerifyException = exception as EapSettingVerifyException;
            if (myEapSettingVerifyException != null)
            {
                foreach (var setting in myEapSettingVerifyException.SettingsErrorList)
                {
                    if (setting.Status != null)
                    {
                        Log.Warn(setting.Status.ToString());
                    }
                    else
                    {
                        Log.WarnFormat(
                            "Setting {0} of {1} is on the error list without an exception",
                            myEapSettingVerifyException.SettingsErrorList.IndexOf(setting),
                            myEapSettingVerifyException.SettingsErrorList.Count);
                    }
                }
            }
            throw exception;
        }

        /// <summary>
        /// Fills only settings whose Status is null, so an error recorded earlier for a setting is
        /// kept. A null list does nothing.
        /// </summary>
        public void SetExceptionInSettings(List<Setting> settings, EapNetworkException exception)
        {
            if (settings == null)
            {
                return;
            }

            foreach (var setting in settings)
            {
                if (setting.Status == null)
                {
                    setting.Status = exception;
                }
            }
        }

        /// <summary>
        /// Throws, with a warning logged, only when setting is null. It uses the supplied
        /// exception, or a generic one when that is null too.
        /// </summary>
        protected void Validate(object setting, EapNetworkException exception)
        {
            if (setting == null)
            {
                if (exception == null)
                {
                    ThrowExceptionMessageWithLogging(new EapNetworkException("Exception not specified"));
                }
                else
                {
                    ThrowExceptionMessageWithLogging(exception);
                }
            }
        }

        /// <summary>
        /// A timeout stamps the settings, adds them to the exception's SettingsErrorList and
        /// throws, so the code after that block runs only for other exceptions. Those are wrapped
        /// in EapNetworkException if needed and stored in the settings without throwing.
        /// </summary>
        protected void HandleException(ref List<Setting> settings, Exception e)
        {
            EapNetworkException myException = e as EapNetworkTimeoutException;
            if (myException != null)
            {
                SetExceptionInSettings(settings, myException);
                myException.SettingsErrorList.AddRange(settings);
                ThrowExceptionMessageWithLogging(myException);
            }

            myException = e as EapNetworkException;
            if (myException == null)
            {
                myException = new EapNetworkException(e.Message, e);
            }

            SetExceptionInSettings(settings, myException);
        }

        protected List<Setting> VerifySettings(DeviceAddress device, List<Setting> settings)
        {
            // Both checks throw on null, so the code below can rely on device and settings being
            // present.
            Validate(device, new EapSettingVerifyException("Host was not specified."));
            Validate(settings, new EapSettingVerifyException("Settings list must be specified."));

            Log.DebugFormat("Base.VerifySettings: verify {0} settings on {1}", settings.Count, device.HostAddress);
            var settingsErrorList = new List<Setting>();

            foreach (var setting in settings)
            {
                // A setting marked not to verify is not read back. It is reported only if it
                // already carries an error and IgnoreSetExceptions is false.
                if (setting.Verify == false)
                {
                    if ((setting.Status != null) && setting.IgnoreSetExceptions == false)
                    {
                        settingsErrorList.Add(setting);
                    }
                    Log.DebugFormat("{0}Base.VerifySettings: skipping verification for setting {1}", Indent1, setting.Cookie?.GetHashCode());
                    continue;
                }

                string currentValue;
                try
                {
                    currentValue = GetSettingValue(device, setting);
                }
                catch (EapInternalServerErrorException exception)
                {
                    // A server error or refused access marks only this setting, and the loop moves
                    // on to the next one.
                    setting.Status = exception;
                    settingsErrorList.Add(setting);
                    continue;
                }
                catch (EapUnauthorizedAccessException exception)
                {
                    setting.Status = exception;
                    settingsErrorList.Add(setting);
                    continue;
                }
                catch (EapNetworkTimeoutException exception)
                {
                    // A timeout ends the pass. Every setting without a Status gets this exception,
                    // and all settings not yet listed, read or not, are added to the result.
                    SetExceptionInSettings(settings, exception);
                    settingsErrorList.AddRange(settings.Except(settingsErrorList).ToList());
                    break;
                }
                catch (Exception exception)
                {
                    // Any other failure is wrapped, unless it is already an EapNetworkException,
                    // and recorded on this setting.
                    var myException = exception as EapNetworkException;
                    if (myException == null)
                    {
                        myException = new EapNetworkException(exception.Message, exception);
                    }
                    setting.Status = myException;
                    settingsErrorList.Add(setting);
                    continue;
                }

                // A null read counts as an empty string, so a requested empty value matches it.
                if (currentValue == null)
                {
                    currentValue = string.Empty;
                }

                // The comparison is ordinal and case-sensitive: a requested On against a current
                // on fails, and a null requested Value never matches.
                if (!currentValue.Equals(setting.Value))
                {
                    var message = string.Format(
                        "{0}Base.VerifySettings: Error: requested value ({1}) does not match current value ({2})",
                        Indent1, setting.Value, currentValue);
                    Log.Error(message);
                    // An error already on the setting is kept; the mismatch message is stored only
                    // when Status is empty.
                    if (setting.Status == null)
                    {
                        setting.Status = new EapSettingVerifyException(message);
                    }

                    settingsErrorList.Add(setting);
                }
            }

            Log.DebugFormat("Base.VerifySettings: verified {0} settings on {1}", settings.Count, device.HostAddress);
            // Empty when every setting that was read back matched and no setting carried a
            // reported error.
            return settingsErrorList;
        }
    }
}
