/*
 * Describes values to set through a web form: the base setting names a URL, a form field, an
 * optional submit control and value, plus connection options such as scheme, port, keep-alive and
 * redirects. Subclasses add a raw byte payload for multipart posts, a file upload, or an ordered
 * chain of settings. The chain copies its device credentials into each member when it is added and
 * again whenever the chain's credentials are reassigned. It keeps members that share a URL next to
 * each other and exposes them grouped by URL.
 */
namespace GalneVex
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;

    public class WebSetting : Setting
    {
        /// <summary>
        /// Matches the HTTPS scheme that the base constructor sets as the default.
        /// </summary>
        private const int DefaultPort = 443;

        private string url;

        private string field;

        private string submit;

        private string scheme;

        private bool keepAlive;

        private bool ignoreMissingFields;

        private int port = WebSetting.DefaultPort;

        /// <summary>
        /// Every other constructor chains into this one, so all instances start with HTTPS,
        /// IsTagFormField on, the select options list off and auto redirect on; the cookie may be
        /// null.
        /// </summary>
        public WebSetting(Cookie cookieValue = null)
        {
            this.scheme = Uri.UriSchemeHttps;
            this.IsTagFormField = true;
            this.ReturnSelectOptionsList = false;
            this.Cookie = cookieValue;
            this.AllowAutoRedirect = true;
        }

        public WebSetting(string url, string field, Cookie cookieValue = null)
            : this(cookieValue)
        {
            this.Url = url;
            this.Field = field;
        }

        public WebSetting(string url, string field, string value, Cookie cookieValue = null)
            : this(url, field, cookieValue)
        {
            this.Value = value;
        }

        public WebSetting(string url, string field, string submit, string value, Cookie cookieValue = null)
            : this(url, field, value, cookieValue)
        {
            this.Submit = submit;
        }

        public bool AllowAutoRedirect { get; set; }

        public bool IsMultiPart { get; set; }

        /// <summary>
        /// Joins Url and Field with a dot, e.g. "a.cgi" and "user" give "a.cgi.user"; a null part
        /// interpolates as empty, giving ".user".
        /// </summary>
        public string Id
        {
            get
            {
                return $"{this.url}.{this.field}";
            }
        }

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

        public bool IgnoreMissingFields
        {
            get
            {
                return this.ignoreMissingFields;
            }

            set
            {
                this.ignoreMissingFields = value;
            }
        }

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

        public string Url
        {
            get
            {
                return this.url;
            }

            set
            {
                this.url = value;
            }
        }

        public string Field
        {
            get
            {
                return this.field;
            }

            set
            {
                this.field = value;
            }
        }

        public bool IsTagFormField { get; set; }

        public bool ReturnSelectOptionsList { get; set; }

        public string Submit
        {
            get
            {
                return this.submit;
            }

            set
            {
                this.submit = value;
            }
        }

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
    }

    public class WebSettingStream : WebSetting
    {
        private byte[] content;

        private string contentType;

        /// <summary>
        /// Chains to the base constructor that takes no value, so Value stays unset and the byte
        /// content is the payload; IsMultiPart is forced on.
        /// </summary>
        public WebSettingStream(string url, string field, byte[] content, string contentType, string submit, Cookie cookieValue = null)
            : base(url, field, cookieValue)
        {
            this.ContentType = contentType;
            this.Content = content;
            this.Submit = submit;
            this.IsMultiPart = true;
        }

        public byte[] Content
        {
            get
            {
                return this.content;
            }

            set
            {
                this.content = value;
            }
        }

        public string ContentType
        {
            get
            {
                return this.contentType;
            }

            set
            {
                this.contentType = value;
            }
        }
    }

    /// <summary>
    /// A file posted as multipart/form-data to its absolute Url. It is always posted, as an
    /// upload cannot be read back through a page.
    /// </summary>
    public class WebSettingMultiPartFileUpload : WebSetting
    {
        public WebSettingMultiPartFileUpload(string url, string field, string value, Cookie cookieValue = null)
            : base(url, field, value, cookieValue)
        {
            this.AlwaysSet = true;
        }

        /// <summary>The form-data name of the file part.</summary>
        public string Name { get; set; }

        public string FileName { get; set; }

        public string ContentType { get; set; }

        /// <summary>The file's text; it is sent UTF-8 encoded.</summary>
        public string Content { get; set; }
    }

    public class WebSettingChain : WebSetting
    {
        private List<WebSetting> settings;

        /// <summary>
        /// The chain starts with no members; they are added through Add.
        /// </summary>
        public WebSettingChain(string url, string field, Cookie cookieValue = null) : base(url, field, cookieValue)
        {
            this.settings = new List<WebSetting>();
        }

        /// <summary>
        /// Passes submit before value, which matches the parameter order of the four-argument base
        /// constructor; no cookie is kept.
        /// </summary>
        public WebSettingChain(string url, string field, string submit, string value) : base(url, field, submit, value, null)
        {
            this.settings = new List<WebSetting>();
        }

        /// <summary>
        /// The setter pushes the new credentials into every member already in the chain; members
        /// added later receive them in Add.
        /// </summary>
        public override NetLibDeviceCredentials DeviceCredentials
        {
            get
            {
                return this.credentials;
            }

            set
            {
                this.credentials = value;
                foreach (WebSetting setting in this.settings)
                {
                    setting.DeviceCredentials = value;
                }
            }
        }

        public override bool Verify
        {
            get
            {
                throw new NotImplementedException();
            }

            set
            {
                throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Overwrites the incoming setting's credentials with the chain's, then inserts it before
        /// the first member with the same Url, using a case-sensitive comparison under which two
        /// null URLs also match. For example, adding A(url1), B(url2) and then C(url1) gives [C, A,
        /// B], so the newest setting for a URL comes first in its group.
        /// </summary>
        public void Add(WebSetting setting)
        {
            setting.DeviceCredentials = this.DeviceCredentials;

            WebSetting entry = this.settings.Find(item => string.Equals(item.Url, setting.Url));
            if (entry != null)
            {
                this.settings.Insert(this.settings.IndexOf(entry), setting);
            }
            else
            {
                this.settings.Add(setting);
            }
        }

        /// <summary>
        /// GroupBy is deferred, so each enumeration reflects the list at that moment; groups appear
        /// in order of each URL's first occurrence, with members in list order.
        /// </summary>
        public IEnumerable<IGrouping<string, WebSetting>> SettingsChain
        {
            get
            {
                return this.settings.GroupBy(setting => setting.Url);
            }
        }

        /// <summary>
        /// Removes only the members; the chain's own Url, Field and credentials are kept.
        /// </summary>
        public void Clear()
        {
            this.settings.Clear();
        }

        /// <summary>
        /// Writes a header line with the chain's own values, then one "Url,Field" line per member
        /// in list order.
        /// </summary>
        public void Write(TextWriter writer)
        {
            writer.WriteLine("  WebSettingChain: ({0},{1},{2},{3})", this.Url, this.Field, this.Submit, this.Value);
            foreach (WebSetting setting in settings)
            {
                writer.WriteLine("  {0},{1}", setting.Url, setting.Field);
            }
        }

        /// <summary>
        /// Reuses Write so that the string form and the written form stay identical.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            using (StringWriter writer = new StringWriter(sb))
            {
                this.Write(writer);
            }
            return sb.ToString();
        }
    }
}
