namespace GalneVex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Describes a Unique Ticket ID.
    /// </summary>
    public class TicketId
    {
        /// <summary>
        /// Default Document Identifier.
        /// </summary>
        private const string DefaultDocumentIdentifier = "DefaultDocument";

        /// <summary>
        /// Package ID string.
        /// </summary>
        private string packageId;

        /// <summary>
        /// Document ID string.
        /// </summary>
        private string documentId = string.Empty;

        /// <summary>
        /// Hint ID string.
        /// </summary>
        private string hintId = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="TicketId"/>
        /// class from a serialized ticket.
        /// </summary>
        /// <param name="ticketId">The ticket string.</param>
        public TicketId(string ticketId)
        {
            // Expects at least "package.document"; a string without a dot makes ticketLevels[1]
            // throw IndexOutOfRangeException, and a null ticketId throws NullReferenceException.
            string[] ticketLevels = ticketId.Split('.');

            packageId = ticketLevels[0];
            // The literal "DefaultDocument" is stored as an empty document id, so HasDocument is
            // false for it; e.g. "P.DefaultDocument" gives Package "P", Document "".
            if (!ticketLevels[1].Equals(DefaultDocumentIdentifier))
            {
                documentId = ticketLevels[1];
            }

            // Levels beyond the third are ignored; "P.D.H.X" gives hint "H".
            if (ticketLevels.Count() > 2)
            {
                hintId = ticketLevels[2];
            }
        }

        /// <summary>
        /// Gets or sets the package id.
        /// </summary>
        /// <value>The package id.</value>
        public string Package
        {
            get
            {
                return this.packageId;
            }

            set
            {
                this.packageId = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has document id.
        /// </summary>
        /// <value><c>true</c>, if this instance has document; otherwise, <c>false</c>.</value>
        public bool HasDocument
        {
            get
            {
                // Setting Document to null makes this throw, since only the constructor guarantees
                // a non-null value.
                if (this.documentId.Length > 0)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets or sets the document id.
        /// </summary>
        /// <value>The document id.</value>
        public string Document
        {
            get
            {
                return this.documentId;
            }

            set
            {
                this.documentId = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance has hint id.
        /// </summary>
        /// <value><c>true</c>, if hint is present, <c>false</c> otherwise.</value>
        public bool HasHint
        {
            get
            {
                // Setting Hint to null makes this throw, since only the constructor guarantees a
                // non-null value.
                if (this.hintId.Length > 0)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Gets or sets the hint id.
        /// </summary>
        /// <value>The hint id.</value>
        public string Hint
        {
            get
            {
                return this.hintId;
            }

            set
            {
                this.hintId = value;
            }
        }
    }

    /// <summary>
    /// Represent an Xml REST <see cref="Setting"/>.
    /// </summary>
    public class XmlRestSetting : Setting
    {
        /// <summary>
        /// Default HTTPS port.
        /// </summary>
        private const int DefaultPort = 443;

        /// <summary>
        /// URI Path string <see cref="Setting"/>
        /// </summary>
        private string upath;

        /// <summary>
        /// XPath string <see cref="Setting"/>
        /// </summary>
        private string xpath;

        /// <summary>
        /// Get ticket ID <see cref="Setting"/>
        /// </summary>
        private string getTicket;

        /// <summary>
        /// Set ticket ID <see cref="Setting"/>
        /// </summary>
        private string setTicket;

        /// <summary>
        /// Port to use with REST communication for this setting
        /// </summary>
        private int port;

        /// <summary>
        /// HTTPS/HTTP flag
        /// </summary>
        private string scheme;

        /// <summary>
        /// Determines whether a connection should be left
        /// open after communication or it should be closed.
        /// </summary>
        private bool keepAlive;

        /// <summary>
        /// Http operation to be used by get method.
        /// </summary>
        private XmlRestOperationType getOperation;

        /// <summary>
        /// Http operation to be used by set method.
        /// </summary>
        private XmlRestOperationType setOperation;

        /// <summary>
        /// Dictionary of header key-value pairs, if any.
        /// </summary>
        private Dictionary<string, string> headers;

        /// <summary>
        /// Dictionary of message selectors, if any.
        /// </summary>
        private Dictionary<string, string> selectors;

        /// <summary>
        /// Any additional hint values not accounted for in <see cref="Setting"/>
        /// </summary>
        private Dictionary<string, string> additionalHintValues;

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlRestSetting"/> class.
        /// </summary>
        /// <param name="upath">URI Path string<see cref="XmlRestSetting"/></param>
        /// <param name="xpath">XPath string<see cref="XmlRestSetting"/></param>
        public XmlRestSetting(string upath, string xpath)
        {
            // The two-argument constructor is the base for the others; every default below is set
            // here before the chained constructors fill in tickets and value.
            this.UriPath = upath;
            this.Xpath = xpath;
            this.headers = new Dictionary<string, string>();
            this.selectors = new Dictionary<string, string>();
            // Defaults to HTTPS on port 443; a caller switching Scheme to http has to change Port
            // separately.
            this.scheme = Uri.UriSchemeHttps;
            this.port = DefaultPort;
            this.getOperation = XmlRestOperationType.HttpGet;
            this.setOperation = XmlRestOperationType.HttpPost;
            this.additionalHintValues = new Dictionary<string, string>();
            // Empty, not null, means no response XPath was given.
            this.SetResponseXPath = string.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlRestSetting"/> class.
        /// </summary>
        /// <param name="upath">URI Path string<see cref="XmlRestSetting"/></param>
        /// <param name="xpath">XPath string<see cref="XmlRestSetting"/></param>
        /// <param name="getTicket">Get ticket <see cref="XmlRestSetting"/></param>
        /// <param name="value">Setting value <see cref="XmlRestSetting"/></param>
        public XmlRestSetting(string upath, string xpath, string getTicket, string value) :
            this(upath, xpath)
        {
            this.GetTicketId = getTicket;
            this.Value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="XmlRestSetting"/> class.
        /// </summary>
        /// <param name="upath">URI Path string<see cref="XmlRestSetting"/></param>
        /// <param name="xpath">XPath string<see cref="XmlRestSetting"/></param>
        /// <param name="getTicket">Get ticket <see cref="XmlRestSetting"/></param>
        /// <param name="setTicket">Set ticket <see cref="XmlRestSetting"/></param>
        /// <param name="value">Setting value <see cref="XmlRestSetting"/></param>
        public XmlRestSetting(string upath, string xpath, string getTicket, string setTicket, string value) : 
            this(upath, xpath)
        {
            this.GetTicketId = getTicket;
            this.SetTicketId = setTicket;
            this.Value = value;
        }

        /// <summary>
        /// Gets Setting ID of this <see cref="XmlRestSetting"/>
        /// </summary>
        /// <value>
        /// Setting ID based on URI path, Xpath, GetTicket, SetTicket, and
        /// optional selectors.
        /// </value>
        public string Id
        {
            get
            {
                // Example: path "a/b", xpath "//x", get ticket "G", set ticket "S", one selector
                // "k" gives "a/b.(//x):G:S.k".
                string xmlRestId = string.Format("{0}.({1})", this.UriPath, this.Xpath);

                // Null tickets are left out, but an empty ticket still adds a trailing colon, so
                // "" and null give different ids.
                if (this.GetTicketId != null)
                {
                    xmlRestId = string.Format("{0}:{1}", xmlRestId, this.GetTicketId);
                }

                // With only a set ticket the id looks the same as one with only a get ticket,
                // since both use ":".
                if (this.SetTicketId != null)
                {
                    xmlRestId = string.Format("{0}:{1}", xmlRestId, this.SetTicketId);
                }

                // Selector values are joined in dictionary enumeration order and their keys are
                // not included, so two settings with the same values under different keys get the
                // same id.
                if (this.Selectors.Count > 0)
                {
                    xmlRestId = string.Format("{0}.{1}", xmlRestId, string.Join(".", this.Selectors.Values.ToArray()));
                }

                return xmlRestId;
            }
        }

        /// <summary>
        /// Gets or sets the URI Path componant of REST Addressing
        /// </summary>
        public string UriPath
        {
            get
            {
                return this.upath;
            }

            set
            {
                this.upath = value;
            }
        }

        /// <summary>
        /// Gets or sets the XPath componant of REST Addressing
        /// </summary>
        public string Xpath
        {
            get
            {
                return this.xpath;
            }

            set
            {
                this.xpath = value;
            }
        }

        /// <summary>
        /// Gets or sets the XmlRest Get Ticket ID
        /// </summary>
        public string GetTicketId
        {
            get
            {
                return this.getTicket;
            }

            set
            {
                this.getTicket = value;
            }
        }

        /// <summary>
        /// Gets or sets the XmlRest Set Tciket ID
        /// </summary>
        public string SetTicketId
        {
            get
            {
                return this.setTicket;
            }

            set
            {
                setTicket = value;
            }
        }

        /// <summary>
        /// Gets or sets port
        /// </summary>
        /// <value>The port.</value>
        public int Port
        {
            get
            {
                return this.port;
            }

            set
            {
                this.port = value;
            }
        }

        /// <summary>
        /// Gets or sets scheme - http or https
        /// </summary>
        /// <value>http or https</value>
        public string Scheme
        {
            get
            {
                return this.scheme;
            }

            set
            {
                this.scheme = value;
            }
        }

        /// <summary>
        /// Gets the header.
        /// </summary>
        /// <value>The header.</value>
        public Dictionary<string, string> Headers
        {
            get
            {
                return this.headers;
            }
        }

        /// <summary>
        /// Gets the selector.
        /// </summary>
        /// <value>The selector.</value>
        public Dictionary<string, string> Selectors
        {
            get
            {
                return this.selectors;
            }
        }

        /// <summary>
        /// Gets or sets the Http operation to be used by get method.
        /// </summary>
        /// <value>The get operation.</value>
        public XmlRestOperationType GetOperation
        {
            get
            {
                return this.getOperation;
            }

            set
            {
                this.getOperation = value;
            }
        }

        /// <summary>
        /// Gets or sets the Http operation to be used by set method.
        /// </summary>
        /// <value>The set operation.</value>
        public XmlRestOperationType SetOperation
        {
            get
            {
                return this.setOperation;
            }

            set
            {
                this.setOperation = value;
            }
        }

        /// <summary>
        /// Gets or sets a value determining
        /// if the connection should be kept
        /// alive after communication. Default
        /// value is <c>false</c>.
        /// </summary>
        /// <value>
        ///   <c>true</c> if [keep alive]; otherwise, <c>false</c>.
        /// </value>
        public bool KeepAlive
        {
            get
            {
                return this.keepAlive;
            }

            set
            {
                this.keepAlive = value;
            }
        }

        /// <summary>
        /// Gets or sets the additional hint values.
        /// </summary>
        /// <value>
        /// The additional hint values.
        /// </value>
        public Dictionary<string, string> AdditionalHintValues
        {
            get
            {
                return this.additionalHintValues;
            }

            set
            {
                // Assigning null here replaces the empty dictionary made by the constructor, so
                // readers must handle null afterwards.
                this.additionalHintValues = value;
            }
        }

        /// <summary>
        /// Gets or sets an xpath to select the value to be written after a Set operation.
        /// </summary>
        public string SetResponseXPath { get; set; }
    }
}
