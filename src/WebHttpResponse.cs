/*
 * Wraps an HTTP response body and its content type, and at construction parses the body into an
 * HTML document through the supplied builder unless the content type names text/csv.
 */
namespace GalneVex
{
    using System;

    using Html;

    public class WebHttpResponse
    {
        public WebHttpResponse(string stringResult, string contentType, IHtmlDocumentBuilder htmlDocumentBuilder)
        {


            this.StringResult = stringResult;
            this.ContentType = contentType;
            // This is a substring match, so a value such as "text/csv; charset=utf-8" also skips
            // parsing, while a null content type falls through to the builder.
            if (this.ContentType != null && this.ContentType.Contains("text/csv"))
            {
                this.HtmlDocument = null; // do not treat these as HTML as could possibly impact outcome

            }
            else
            {
                this.HtmlDocument = htmlDocumentBuilder.GetHtmlDocument(stringResult);
            }

            EapLog.GalneVexLog.Verbose("Entering WebHttpResponse constructor ");

            if (!string.IsNullOrEmpty(contentType))
            {
                EapLog.GalneVexLog.Debug(" Content-Type=" + contentType);
            }
            if (!string.IsNullOrEmpty(stringResult))
            {
                EapLog.GalneVexLog.Debug(" and a string response value=" + stringResult);
            }
            EapLog.GalneVexLog.Verbose("Exiting WebHttpResponse constructor ");

        }

        public string StringResult { get; private set; }

        public string ContentType { get; private set; }

        public IHtmlDocument HtmlDocument { get; private set; }
    }
}
