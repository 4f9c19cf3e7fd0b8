namespace GalneVex
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Exception class for Xml REST specific setting verification exceptions
    /// </summary>
    [Serializable]
    public class XmlRestSettingVerifyException : EapSettingVerifyException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XmlRestSettingVerifyException"/>
        /// class with a specified error message and a list of settings.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="settings">List of settings <see cref="Setting"/></param>
        public XmlRestSettingVerifyException(string message, List<Setting> settings) : base(message, settings)
        {
        }
    }
}
