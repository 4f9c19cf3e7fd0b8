namespace GalneVex
{
    using System.Collections.Generic;

    /// <summary>
    /// Represent an Xml REST Response.
    /// </summary>
    public class XmlRestResponse
    {
        /// <summary>
        /// The result to use when REST destination responds.
        /// </summary>
        private string fullResult;

        /// <summary>
        /// <see cref="EapWebClient"/>
        /// </summary>
        private readonly EapWebClient client;

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlRestResponse"/> class.
        /// </summary>
        /// <param name="fullResultVal">Full result of REST response</param>
        /// <param name="clientVal">
        ///     The <see cref="EapWebClient"/> that has the web header responses.
        /// </param>
        public XmlRestResponse(string fullResultVal, EapWebClient clientVal)
        {
            fullResult = fullResultVal;
            client = clientVal;
        }

        /// <summary>
        /// Gets the response each of the next level headers indexed
        /// based on their key.
        /// </summary>
        public Dictionary<string, object> ResponseHeaders
        {
            get
            {
                // Null is returned rather than an empty dictionary when the response was built
                // without a client.
                if (client == null)
                {
                    return null;
                }

                // A fresh copy is built on every read, so changes to the returned dictionary do
                // not reach the client's headers.
                Dictionary<string, object> headers = new Dictionary<string, object>();

                foreach (string key in client.ResponseHeaders.AllKeys)
                {
                    // Get returns all values of a repeated header as one comma-separated string,
                    // so each key appears once and Add cannot hit a duplicate.
                    headers.Add(key, client.ResponseHeaders.Get(key));
                }

                return headers;
            }
        }

        /// <summary>
        /// Gets the result.
        /// </summary>
        /// <value>The result.</value>
        public string Result
        {
            get
            {
                return fullResult;
            }
        }

        /// <summary>
        /// Updates the result.
        /// </summary>
        /// <param name="updatedResult">The updated result.</param>
        public void UpdateResult(string updatedResult)
        {
            // Overwrites the stored result in place, so any later read of Result sees the updated
            // text instead of the raw response.
            fullResult = updatedResult;
        }
    }
}
