/*
 * Turns a failed web request's WebException into one of the Eap exception types and hands it to
 * the manager's logging throw methods, so callers get a classified error rather than the raw
 * WebException. Checks run in a fixed order (trust failure, timeout, message text, then HTTP
 * status for protocol errors) and the first match decides the type. Each exception built carries
 * the original WebException as its inner exception.
 */
namespace GalneVex
{
    using System;
    using System.Net;

    /// <summary>
    /// Translates web exceptions into network exceptions for
    /// <see cref="XmlRestManager"/>
    /// </summary>
    internal static class WebExceptionHandler
    {
        /// <summary>
        /// Handles the specified web exception based on method.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="manager">The manager.</param>
        /// <param name="signature">The signature.</param>
        /// <param name="startTime">The start time.</param>
        /// <param name="webException">The web exception.</param>
        public static void Handle(DeviceAddress device, Manager manager, string signature, DateTime startTime, WebException webException)
        {
            // Base message, e.g. "GetConfig failed."; only the timeout and protocol-error branches
            // change it.
            string error = string.Format("{0} failed.", signature);
            if (webException.Status == WebExceptionStatus.TrustFailure)
            {
                manager.ThrowExceptionMessageWithLogging(new EapTlsCertificateInvalidException(error, webException));
            }
            else if (webException.Status == WebExceptionStatus.Timeout)
            {
                TimeSpan totalTime = DateTime.Now - startTime;
                // Uses components, not totals: 125.5 seconds elapsed gives "02 mins, 05 secs, 500
                // ms", and hours are dropped. DateTime.Now is compared with startTime, so
                // startTime must be local time.
                error = string.Format("{0} timed out after {1:00} mins, {2:00} secs, {3:00} ms", signature, totalTime.Minutes, totalTime.Seconds, totalTime.Milliseconds);
                manager.ThrowExceptionMessageWithLogging(new EapNetworkTimeoutException(error, webException));
            }
            else if (webException.Message.Contains("The request was aborted") || webException.Message.Contains("Unable to connect"))
            {
                // Message text is checked before the protocol status, so a matching message wins
                // over any HTTP status code.
                manager.ThrowExceptionMessageWithLogging(new EapInternalServerErrorException(error, webException));
            }
            else if (webException.Message.Contains("closed"))
            {
                // Matches any message containing "closed" as a substring, in any position.
                manager.ThrowExceptionMessageWithLogging(new EapConnectionRefusedException(error, webException));
            }
            else if (webException.Status == WebExceptionStatus.ProtocolError)
            {
                // The using block disposes the response once its status code has been read.
                using (HttpWebResponse response = (HttpWebResponse)webException.Response)
                {
                    // With a null response no exception is thrown and Handle simply returns.
                    if (response != null)
                    {
                        // Appends the enum name, e.g. "GetConfig failed. HTTP status code:
                        // NotFound".
                        error += " HTTP status code: " + response.StatusCode;

                        if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            manager.ThrowExceptionMessageWithLogging(new EapUnauthorizedAccessException(error, webException));
                        }
                        else if (response.StatusCode == HttpStatusCode.ServiceUnavailable)
                        {
                            // 503 and 500 both map to the same internal-server-error type.
                            manager.ThrowExceptionMessageWithLogging(new EapInternalServerErrorException(error, webException));
                        }
                        else if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            manager.ThrowExceptionMessageWithLogging(new EapResourceNotFoundException(error, webException));
                        }
                        else if (response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            manager.ThrowExceptionMessageWithLogging(new EapInternalServerErrorException(error, webException));
                        }
                        else
                        {
                            manager.ThrowExceptionWithLogging(new EapNetworkException(error, webException));
                        }
                    }
                }
            }
            else
            {
                manager.ThrowExceptionWithLogging(new EapNetworkException(error, webException));
            }
        }
    }
}
