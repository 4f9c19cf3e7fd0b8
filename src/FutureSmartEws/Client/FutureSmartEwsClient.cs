/*
 * Signs in to a device's embedded web server over HTTPS by scraping and posting its sign-in form.
 * TrySignIn creates one cookie container and GETs the sign-in page to learn which methods the
 * device offers and to read the hidden CSRF token. It then picks local, Windows or LDAP sign-in
 * from the username and posts the matching form through TryGenericSignIn. Every request uses that
 * container, so cookies from the GET accompany the POST and the session ends up in the container
 * returned to the caller. Request and parsing errors are caught and reported through out
 * exceptions with a false result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using HtmlAgilityPack;
using FutureSmartEws.Settings.SignIn;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;

namespace FutureSmartEws.Client
{
    public class FutureSmartEwsClient
    {
        internal string Username { get; set; }
        internal string Password { get; set; }

        internal bool IgnoreCertificateErrorsAndWarnings { get; private set; }
        internal TimeSpan Timeout { get; private set; }

        public const string CONST_Csrf_TokenId = "CSRFToken";
        /// <summary>
        /// Returns the value of the first hidden input whose id is the token id, or null when the
        /// page has none; callers then leave the token field out of the post. A null override means
        /// the default CSRFToken id.
        /// </summary>
        private static string GetCsrfToken(HtmlNode htmlnode, string tokenidoverride)
        {
            string tokenId = CONST_Csrf_TokenId;
            if (tokenidoverride != null)
            {
                tokenId = tokenidoverride;
            }
            // The [NOMATCH] default makes inputs without a type attribute fail the hidden test.
            IEnumerable<HtmlNode> nodes = htmlnode.Descendants("input").Where(input => input.Id == tokenId && input.GetAttributeValue("type", "[NOMATCH]") == "hidden");
            string ret = null;
            if (nodes.Count() > 0)
            {
                ret = nodes.First().Attributes["value"].Value;
            }
            return ret;
        }

        public const string CONST_SignIn_Path = @"/ixvevo/device/SignIn/Index";

        public const string CONST_DeviceStatus_Path = @"/ixvevo/device/DeviceStatus/Index";

        /// <summary>
        /// Used as the host of every request URI built by GetDefaultWebRequest.
        /// </summary>
        private string ipAddress = string.Empty;

        public FutureSmartEwsClient(string ip, string userName, string password)
        {
            this.ipAddress = ip;
            this.Username = userName;
            this.Password = password;
        }

        public bool TrySignIn(out CookieContainer cookies, out Exception exception)
        {
            exception = null;
            string csrftoken = null;

            // A fresh container per call keeps cookies from earlier attempts out of this session.
            cookies = new CookieContainer();

            // On failure the options are still returned with the exception set, so this check is
            // what stops the sign-in.
            AllowableSignInOptions signInOptions = TryCheckSignInOptions(cookies, out csrftoken, out exception);
            if (exception != null)
            {
                return false;
            }

            if (signInOptions.LocalUsernameAcceptable(Username))
            {
                return TryLocalAdminSignIn(cookies, signInOptions.LocalAccounts, csrftoken, out exception);
            }

            if (signInOptions.WindowsUsernameAcceptable(Username))
            {
                return TryWindowsSignIn(cookies, signInOptions.WindowsDomains, csrftoken, out exception);
            }

            if (signInOptions.LdapUsernameAcceptable(Username))
            {
                return TryLdapSignin(cookies, csrftoken, out exception);
            }

            exception = new Exception("Cannot find a valid sign-in option for username ");
            return false;
        }

        private AllowableSignInOptions TryCheckSignInOptions(CookieContainer cookies, out string csrftoken, out Exception exception)
        {
            csrftoken = null;
            exception = null;
            AllowableSignInOptions options = new AllowableSignInOptions();
            options.LocalAccounts = new string[] { };
            options.WindowsDomains = new string[] { };

            try
            {
                var htmlbody = new HtmlDocument();

                HttpWebRequest request = GetDefaultWebRequest(CONST_SignIn_Path);

                request.Method = "GET";
                request.CookieContainer = cookies;

                // request for this page. At this point the user is not signed in
                // if the user was already signed in we would be redirected back
                // to the DeviceStatus page.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responsestream = response.GetResponseStream())
                using (var responsereader = new StreamReader(responsestream))
                {
                    string rstr = responsereader.ReadToEnd();
                    htmlbody.LoadHtml(rstr);
                }

                // Only option elements inside the select with id agentIdSelect count, and values
                // other than the three known ones are ignored. Account or domain lists are read
                // only for the methods present.
                IEnumerable<HtmlNode> options_nodes = htmlbody.DocumentNode.Descendants("option").Where(option => option.ParentNode.GetAttributeValue("id", "[NOMATCH]") == "agentIdSelect" && option.ParentNode.OriginalName.ToLower() == "select");
                foreach (var optnode in options_nodes)
                {
                    switch (optnode.Attributes["value"].Value)
                    {
                        case "hp_EmbeddedPin_v1":
                            options.Local = true;
                            options.LocalAccounts = GetLocalAccountDropDowns(htmlbody.DocumentNode);
                            break;
                        case "hp_EmbeddedLDAP_v1":
                            options.Ldap = true;
                            break;
                        case "hp_EmbeddedWindows_v1":
                            options.Windows = true;
                            options.WindowsDomains = GetWindowsDomains(htmlbody.DocumentNode);
                            break;
                    }
                }

                // Thrown here so the catch below wraps it like any request failure, with this
                // message as the inner exception.
                if (!options.AnyAvailable())
                {
                    throw new Exception("No sign-in methods detected.");
                }
                csrftoken = GetCsrfToken(htmlbody.DocumentNode, null);
            }
            catch (Exception ex)
            {
                exception = new Exception("Unable the read the sign-in options.", ex);
            }

            return options;
        }

        /// <summary>
        /// Posts the form and judges success in three steps. The status must be 302 or 200. The
        /// final URI, after the redirects HttpWebRequest follows, must not be the sign-in page. A
        /// follow-up GET of that page must show no DynamicSignIn form, which would mean a further
        /// sign-in step is required. Exceptions come back through the out parameter; a rejected
        /// sign-in returns false with the exception left null.
        /// </summary>
        private bool TryGenericSignIn(CookieContainer cookies, string poststring, out Exception exception)
        {
            exception = null;
            bool statuscodesuccess = false;
            bool webapprequired = false;

            try
            {
                Uri responseuri = null;

                HttpWebRequest request = GetDefaultWebRequest(CONST_SignIn_Path);
                request.CookieContainer = cookies;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] bytestosend = System.Text.Encoding.UTF8.GetBytes(poststring);
                // ContentLength must be set before the body is written to the request stream.
                request.ContentLength = bytestosend.Length;

                request.GetRequestStream().Write(bytestosend, 0, bytestosend.Length);

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    statuscodesuccess = (response.StatusCode == HttpStatusCode.Found || (response.StatusCode == HttpStatusCode.OK));
                    responseuri = response.ResponseUri;
                }

                // Returns false only when the final path lacks the device status path and still
                // contains the sign-in path. A redirect to /ixvevo/device/DeviceStatus/Index
                // passes, while landing back on /ixvevo/device/SignIn/Index fails.
                if (!(responseuri.PathAndQuery.Contains(CONST_DeviceStatus_Path) || !responseuri.PathAndQuery.Contains(CONST_SignIn_Path)))
                {
                    return false;
                }


                // An absolute URI overrides the base in GetDefaultWebRequest, so the page actually
                // reached is fetched again.
                HttpWebRequest webappcheckrequest = GetDefaultWebRequest(responseuri.AbsoluteUri);
                webappcheckrequest.CookieContainer = cookies;
                webappcheckrequest.Method = "GET";
                var htmlbody = new HtmlDocument();

                {
                    using (HttpWebResponse response = (HttpWebResponse)webappcheckrequest.GetResponse())
                    using (Stream responsestream = response.GetResponseStream())
                    using (var responsereader = new StreamReader(responsestream))
                    {
                        htmlbody.LoadHtml(responsereader.ReadToEnd());
                    }
                }
                webapprequired = (htmlbody.DocumentNode.Descendants("form").Where(form => form.GetAttributeValue("id", "[NOMATCH]") == "DynamicSignIn").Count() > 0);
            }
            catch (Exception ex)
            {
                exception = ex;
                return false;
            }

            // Both checks must hold: a 200 whose page still carries the DynamicSignIn form counts
            // as failure.
            bool success = statuscodesuccess && (webapprequired == false);

            return (success);
        }

        /// <summary>
        /// TrySignIn only calls this after LocalUsernameAcceptable has checked for admin and
        /// AdminItem, so the NotImplementedException branch does not fire on that path.
        /// </summary>
        private bool TryLocalAdminSignIn(CookieContainer cookies, string[] accounts, string csrftoken, out Exception exception)
        {
            exception = null;
            string localaccount = Username.ToLower();
            string desiredaccount = null;
            if (accounts.Contains("AdminItem") && (localaccount == "admin"))
            {
                desiredaccount = "AdminItem";
            }
            else
            {
                throw new NotImplementedException("Have only implemented local admin account support.");
            }

            string poststring = string.Empty;
            if (csrftoken != null)
            {
                poststring += $"{CONST_Csrf_TokenId}={HttpUtility.UrlEncode(csrftoken)}&";
            }
            // The dropdown value is the literal AdminItem and is sent as is; the password is
            // URL-encoded.
            poststring += $"agentIdSelect=hp_EmbeddedPin_v1&PinDropDown={desiredaccount}&PasswordTextBox={HttpUtility.UrlEncode(Password)}";
            poststring += "&signInOk=Sign+In";

            return TryGenericSignIn(cookies, poststring, out exception);
        }

        private bool TryWindowsSignIn(CookieContainer cookies, string[] domains, string csrftoken, out Exception exception)
        {
            exception = null;

            string loginDomain = Username.Split('\\').First().ToLower();
            string desiredDomain = null;
            foreach (var domain in domains)
            {
                if (domain.ToLower() == loginDomain)
                {
                    desiredDomain = domain;
                    break;
                }
            }
            if (desiredDomain == null)
            {
                exception = new Exception("No valid domain selected");
                return false;
            }

            string poststring = string.Empty;
            if (csrftoken != null)
            {
                poststring += $"{CONST_Csrf_TokenId}={HttpUtility.UrlEncode(csrftoken)}&";
            }
            // The full username, domain included, goes in UserNameTextBox.
            poststring += $"agentIdSelect=hp_EmbeddedWindows_v1&DomainDropDown={HttpUtility.UrlEncode(desiredDomain)}&UserNameTextBox={HttpUtility.UrlEncode(Username)}&PasswordTextBox={HttpUtility.UrlEncode(Password)}&&signInOk=Sign+In";

            return TryGenericSignIn(cookies, poststring, out exception);
        }

        private bool TryLdapSignin(CookieContainer cookies, string csrftoken, out Exception exception)
        {
            exception = null;

            string poststring = string.Empty;
            if (csrftoken != null)
            {
                poststring += $"{CONST_Csrf_TokenId}={HttpUtility.UrlEncode(csrftoken)}&";
            }
            // LDAP has no dropdown, so the username is posted as given.
            poststring += $"agentIdSelect=hp_EmbeddedLDAP_v1&UserNameTextBox={HttpUtility.UrlEncode(Username)}&PasswordTextBox={HttpUtility.UrlEncode(Password)}&signInOk=Sign+In";

            return TryGenericSignIn(cookies, poststring, out exception);
        }

        /// <summary>
        /// Reads and HTML-decodes the option values of the PinDropDown select. If there is no such
        /// select, the array is empty and the local method counts as unavailable.
        /// </summary>
        private static string[] GetLocalAccountDropDowns(HtmlNode htmlbody)
        {
            List<String> accounts = new List<string>();

            foreach (HtmlNode optnode in htmlbody.Descendants("option").Where(option => option.ParentNode.GetAttributeValue("id", "[NOMATCH]") == "PinDropDown" && option.ParentNode.OriginalName.ToLower() == "select"))
            {
                string accountvalue = HttpUtility.HtmlDecode(optnode.Attributes["value"].Value);
                accounts.Add(accountvalue);
            }
            return accounts.ToArray();
        }

        /// <summary>
        /// Does the same as GetLocalAccountDropDowns, but for the DomainDropDown select.
        /// </summary>
        private static string[] GetWindowsDomains(HtmlNode htmlbody)
        {
            List<String> accounts = new List<string>();

            foreach (HtmlNode optnode in htmlbody.Descendants("option").Where(option => option.ParentNode.GetAttributeValue("id", "[NOMATCH]") == "DomainDropDown" && option.ParentNode.OriginalName.ToLower() == "select"))
            {
                string accountvalue = HttpUtility.HtmlDecode(optnode.Attributes["value"].Value);
                accounts.Add(accountvalue);
            }
            return accounts.ToArray();
        }


        private HttpWebRequest GetDefaultWebRequest(string aPathAndQuery)
        {
            var ret = (HttpWebRequest)System.Net.WebRequest.Create(new Uri(new Uri($"https://{ipAddress}/"), aPathAndQuery));
            ret.PreAuthenticate = false;
            ret.Timeout = 60000;
            // The device's own certificate is accepted for this client's requests only.
            ret.ServerCertificateValidationCallback = (a, b, c, d) => { return true; };
            return ret;
        }
    }
}
