namespace GalneVex
{
    using System;

    /// <summary>
    /// Exception class to bind network communication exceptions
    /// with Xml REST based settings.
    /// </summary>
    [Serializable]
    public class XmlRestSettingException : EapNetworkException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="XmlRestSettingException"/>
        /// class with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public XmlRestSettingException(string message) : base(message)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlRestSettingException"/>
        /// class with a specified error message and a reference to the
        /// inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The inner exception.</param>
        public XmlRestSettingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
