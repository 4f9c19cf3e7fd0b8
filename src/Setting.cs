using System;

namespace GalneVex
{
    public abstract class Setting
    {
        protected static readonly log4net.ILog Log = EapLog.GalneVexLog;

        protected Setting()
            : base()
        {
            // Every setting starts with a new credentials object, so DeviceCredentials is not null
            // unless a caller sets it to null.
            credentials = new NetLibDeviceCredentials();
        }

        private bool ignoreSetExceptions;
        protected NetLibDeviceCredentials credentials;
        protected string configItemId;
        protected string settingValue;
        protected bool alwaysSet;
        protected object cookie;
        protected int getDelay;
        protected int setDelay;
        protected bool obfuscatePasswords;
        /// <summary>
        /// Text put in place of each masked value.
        /// </summary>
        protected const string passwordConstant = "*****";
        /// <summary>
        /// Settings are verified by default; VerifySettings skips the read-back only for settings
        /// set to false.
        /// </summary>
        protected bool verify = true;
        /// <summary>
        /// Error recorded for this setting by a set or verify pass; null means no error so far.
        /// </summary>
        protected EapNetworkException status;

        public virtual NetLibDeviceCredentials DeviceCredentials
        {
            get { return credentials; }
            set { credentials = value; }
        }

        public string ConfigItemId
        {
            get { return configItemId; }
            set { configItemId = value; }
        }

        public object Cookie
        {
            get { return cookie; }
            set { cookie = value; }
        }
        
        public string Value
        {
            get { return settingValue; }
            set { settingValue = value; }
        }

        public bool AlwaysSet
        {
            get { return alwaysSet; }
            set { alwaysSet = value; }
        }
        
        /// <summary>
        /// Virtual, so a subclass may compute this value instead of using the stored flag.
        /// </summary>
        public virtual bool Verify
        {
            get { return verify; }
            set { verify = value; }
        }

        public int GetDelay
        {
            get { return getDelay; }
            set { getDelay = value; }
        }

        public int SetDelay
        {
            get { return setDelay; }
            set { setDelay = value; }
        }

        public bool IgnoreSetExceptions
        {
            get { return ignoreSetExceptions; }
            set { ignoreSetExceptions = value; }
        }

        public EapNetworkException Status
        {
            get { return status; }
            set { status = value; }
        }

        public bool ObfuscatePasswords
        {
            get { return obfuscatePasswords; }
            set { obfuscatePasswords = value; }
        }

        public object ObfuscateLogValue(object value)
        {
            var obfuscatedValue = value;

            if (ObfuscatePasswords)
            {
                obfuscatedValue = passwordConstant;
            }

            return obfuscatedValue;
        }

        /// <summary>
        /// Expects form text such as a=1&amp;fldPassword_PJL=pw&amp;fldVerify_PJL=pw. For each
        /// known field, the value runs from just after name= to the first &amp;name= of the
        /// following field anywhere in the text. string.Replace then masks every copy of that value
        /// in the whole string, which here gives
        /// a=1&amp;fldPassword_PJL=*****&amp;fldVerify_PJL=*****.
        /// </summary>
        public object ObfuscateFormData(object value)
        {
            var obfuscatedValue = string.Empty;

            try
            {
                if (ObfuscatePasswords)
                {
                    // A value that is not a string fails this cast. Like a null value, it ends in
                    // the catch below and returns only the mask.
                    obfuscatedValue = (string)value;
                    int startIndex;
                    int stopIndex;
                    int passwordLength;
                    if (obfuscatedValue.Contains("fldPassword_PJL="))
                    {
                        var tagStartIndex = obfuscatedValue.IndexOf("fldPassword_PJL=", StringComparison.Ordinal);
                        stopIndex = obfuscatedValue.IndexOf("&fldVerify_PJL=", StringComparison.Ordinal);
                        // For a=1&fldPassword_PJL=pw&fldVerify_PJL=pw the tag is at 4, so
                        // startIndex is 20 and stopIndex is 22, a length of 2.
                        startIndex = tagStartIndex + "fldPassword_PJL=".Length;
                        // If the end marker is missing, IndexOf gives -1 and the length is
                        // negative, so Substring throws. An empty value makes Replace throw. Both
                        // cases end in the catch.
                        passwordLength = stopIndex - startIndex;
                        obfuscatedValue = obfuscatedValue.Replace(obfuscatedValue.Substring(startIndex, passwordLength), passwordConstant);
                    }

                    // The username value is masked the same way, ending at
                    // &authPassphraseAlgorithm=.
                    if (obfuscatedValue.Contains("username="))
                    {
                        var tagStartIndex = obfuscatedValue.IndexOf("username=", StringComparison.Ordinal);
                        stopIndex = obfuscatedValue.IndexOf("&authPassphraseAlgorithm=", StringComparison.Ordinal);
                        startIndex = tagStartIndex + "username=".Length;
                        passwordLength = stopIndex - startIndex;
                        obfuscatedValue = obfuscatedValue.Replace(obfuscatedValue.Substring(startIndex, passwordLength), passwordConstant);
                    }

                    // authPassphrase= does not match inside authPassphraseAlgorithm=, because the
                    // character after Passphrase differs, so each field is found separately.
                    if (obfuscatedValue.Contains("authPassphraseAlgorithm="))
                    {
                        var tagStartIndex = obfuscatedValue.IndexOf("authPassphraseAlgorithm=", StringComparison.Ordinal);
                        stopIndex = obfuscatedValue.IndexOf("&authPassphrase=", StringComparison.Ordinal);
                        startIndex = tagStartIndex + "authPassphraseAlgorithm=".Length;
                        passwordLength = stopIndex - startIndex;
                        obfuscatedValue = obfuscatedValue.Replace(obfuscatedValue.Substring(startIndex, passwordLength), passwordConstant);
                    }

                    if (obfuscatedValue.Contains("authPassphrase="))
                    {
                        var tagStartIndex = obfuscatedValue.IndexOf("authPassphrase=", StringComparison.Ordinal);
                        stopIndex = obfuscatedValue.IndexOf("&privacyPassphraseAlgorithm=", StringComparison.Ordinal);
                        startIndex = tagStartIndex + "authPassphrase=".Length;
                        passwordLength = stopIndex - startIndex;
                        obfuscatedValue = obfuscatedValue.Replace(obfuscatedValue.Substring(startIndex, passwordLength), passwordConstant);
                    }

                    if (obfuscatedValue.Contains("privacyPassphraseAlgorithm="))
                    {
                        var tagStartIndex = obfuscatedValue.IndexOf("privacyPassphraseAlgorithm=", StringComparison.Ordinal);
                        stopIndex = obfuscatedValue.IndexOf("&privacyPassphrase=", StringComparison.Ordinal);
                        startIndex = tagStartIndex + "privacyPassphraseAlgorithm=".Length;
                        passwordLength = stopIndex - startIndex;
                        obfuscatedValue = obfuscatedValue.Replace(obfuscatedValue.Substring(startIndex, passwordLength), passwordConstant);
                    }

                    if (obfuscatedValue.Contains("privacyPassphrase="))
                    {
                        var tagStartIndex = obfuscatedValue.IndexOf("privacyPassphrase=", StringComparison.Ordinal);
                        // The privacy passphrase ends at &Applie=, so text without that marker
                        // ends in the catch and is fully masked.
                        stopIndex = obfuscatedValue.IndexOf("&Applie=", StringComparison.Ordinal);
                        startIndex = tagStartIndex + "privacyPassphrase=".Length;
                        passwordLength = stopIndex - startIndex;
                        obfuscatedValue = obfuscatedValue.Replace(obfuscatedValue.Substring(startIndex, passwordLength), passwordConstant);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Unexpected exception obfuscating passwords: " + e.Message);
                // Text that could not be masked is not returned, so no password reaches the log.
                obfuscatedValue = passwordConstant;
            }

            return obfuscatedValue;
        }

        /// <summary>
        /// Masks the contents of dd:Password, dd:PJLPassword and dd:OldPJLPassword elements in XML
        /// text. For example, &lt;dd:Password&gt;abc&lt;/dd:Password&gt; becomes
        /// &lt;dd:Password&gt;*****&lt;/dd:Password&gt;, and every other copy of abc in the text is
        /// masked too. Only the first element of each name is located.
        /// </summary>
        public object ObfuscateTicketValue(object value)
        {
            var obfuscatedValue = string.Empty;

            try
            {
                if (ObfuscatePasswords)
                {
                    obfuscatedValue = (string)value;
                    int startIndex;
                    int stopIndex;
                    int passwordLength;
                    // An empty element such as <dd:Password></dd:Password> gives a zero-length
                    // value, which string.Replace rejects, so the result is the mask alone.
                    if (obfuscatedValue.Contains("<dd:Password>"))
                    {
                        var tagStartIndex = obfuscatedValue.IndexOf("<dd:Password>", StringComparison.Ordinal);
                        stopIndex = obfuscatedValue.IndexOf("</dd:Password>", StringComparison.Ordinal);
                        // startIndex points just past the opening tag. For
                        // <dd:Password>abc</dd:Password> at index 0 it is 13, and the length is 16
                        // - 13 = 3.
                        startIndex = tagStartIndex + "<dd:Password>".Length;
                        passwordLength = stopIndex - startIndex;
                        obfuscatedValue = obfuscatedValue.Replace(obfuscatedValue.Substring(startIndex, passwordLength), passwordConstant);
                    }

                    // <dd:Password> does not occur inside <dd:PJLPassword>, so each element name
                    // is matched on its own.
                    if (obfuscatedValue.Contains("<dd:PJLPassword>"))
                    {
                        var tagStartIndex = obfuscatedValue.IndexOf("<dd:PJLPassword>", StringComparison.Ordinal);
                        stopIndex = obfuscatedValue.IndexOf("</dd:PJLPassword>", StringComparison.Ordinal);
                        startIndex = tagStartIndex + "<dd:PJLPassword>".Length;
                        passwordLength = stopIndex - startIndex;
                        obfuscatedValue = obfuscatedValue.Replace(obfuscatedValue.Substring(startIndex, passwordLength), passwordConstant);
                    }

                    if (obfuscatedValue.Contains("<dd:OldPJLPassword>"))
                    {
                        var tagStartIndex = obfuscatedValue.IndexOf("<dd:OldPJLPassword>", StringComparison.Ordinal);
                        stopIndex = obfuscatedValue.IndexOf("</dd:OldPJLPassword>", StringComparison.Ordinal);
                        startIndex = tagStartIndex + "<dd:OldPJLPassword>".Length;
                        passwordLength = stopIndex - startIndex;
                        obfuscatedValue = obfuscatedValue.Replace(obfuscatedValue.Substring(startIndex, passwordLength), passwordConstant);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Unexpected exception obfuscating passwords: " + e.Message);
                // Text that could not be masked is not returned, so no password reaches the log.
                obfuscatedValue = passwordConstant;
            }

            return obfuscatedValue;
        }
    }
}
