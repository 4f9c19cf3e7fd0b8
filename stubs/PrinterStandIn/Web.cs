// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: its embedded web server's pages.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web;

namespace PrinterStandIn
{
    public partial class Device
    {
        private const string SignInPath = "/ixvevo/device/SignIn/Index";
        private readonly Dictionary<string, string> form = new Dictionary<string, string> { { "hostname", "standin" }, { "speed", "auto" }, { "ipv6", "on" } };
        private readonly HashSet<string> signInTokens = new HashSet<string>();
        private string chainSecret = "initial";

        /// <summary>The values of the settings page's form.</summary>
        public IReadOnlyDictionary<string, string> Form => form;

        /// <summary>The files posted as multipart/form-data, by form-data name: file name and content.</summary>
        public Dictionary<string, KeyValuePair<string, byte[]>> Uploads { get; } = new Dictionary<string, KeyValuePair<string, byte[]>>();

        private HttpResponse HandlePage(HttpRequest request)
        {
            switch (request.Path)
            {
                case "/settings.html":
                    if (request.Method == "POST")
                    {
                        var posted = Posted(request);
                        lock (form)
                        {
                            // The host name field keeps at most 15 characters, as a NetBIOS name does.
                            form["hostname"] = new string((posted["hostname"] ?? form["hostname"]).Take(15).ToArray());
                            form["speed"] = posted["speed"] ?? form["speed"];
                            form["ipv6"] = posted["ipv6"] == null ? "off" : "on";
                        }
                    }
                    return Page("Settings", "<h1>Network settings</h1>" + SettingsForm());
                case "/secure/admin.html":
                    return Authorized(request) ? Page("Administration", "<p id=\"owner\">" + Settings.AdminUser + "</p>") : Challenge();
                case "/usage.csv":
                    return HttpResponse.Text("job,pages\r\nprint,42\r\ncopy,7\r\n", "text/csv; charset=utf-8");
                case "/chain/start.html":
                    return Page("Chain", "<form name=\"unlock\" action=\"/chain/step2.html\" method=\"post\"><input type=\"password\" name=\"pin\" id=\"pin\" value=\"\"/><input type=\"submit\" name=\"next\" value=\"Next\"/></form>");
                case "/chain/step2.html":
                    var chain = Posted(request);
                    if (chain["pin"] != "1234") return Page("Chain", "<p id=\"error\">Wrong PIN</p>");
                    if (chain["secret"] != null) chainSecret = chain["secret"];
                    return Page("Chain", "<form name=\"keep\" action=\"/chain/step2.html\" method=\"post\"><input type=\"hidden\" name=\"pin\" value=\"1234\"/>"
                        + $"<input type=\"text\" name=\"secret\" id=\"secret\" value=\"{HttpUtility.HtmlAttributeEncode(chainSecret)}\"/><input type=\"submit\" name=\"save\" value=\"Save\"/></form>");
                case "/upload.html":
                    if (request.Method == "POST")
                    {
                        foreach (var part in MultipartParts(request)) lock (Uploads) Uploads[part.Key] = part.Value;
                    }
                    return Page("Certificate", "<form name=\"upload\" action=\"/upload.html\" method=\"post\" enctype=\"multipart/form-data\">"
                        + "<input type=\"hidden\" name=\"kind\" id=\"kind\" value=\"identity\"/><input type=\"file\" name=\"certificate\" id=\"certificate\"/>"
                        + "<input type=\"submit\" name=\"install\" value=\"Install\"/></form>");
                case SignInPath:
                    return SignIn(request);
                case "/ixvevo/device/DeviceStatus/Index":
                    string cookie = request.Header("Cookie") ?? string.Empty;
                    return cookie.Contains("sessionId=") ? Page("Device Status", "<p id=\"status\">Ready</p>") : Redirect(SignInPath, null);
                default:
                    return HttpResponse.Text("Not found", "text/plain", 404);
            }
        }

        private string SettingsForm()
        {
            lock (form)
            {
                string options = string.Join(string.Empty, new[] { "auto", "100", "1000" }.Select(o => $"<option value=\"{o}\"{(form["speed"] == o ? " selected=\"selected\"" : string.Empty)}>{o}</option>"));
                return "<form name=\"network\" action=\"/settings.html\" method=\"post\">"
                    + $"<input type=\"text\" name=\"hostname\" id=\"hostname\" value=\"{HttpUtility.HtmlAttributeEncode(form["hostname"])}\"/>"
                    + "<input type=\"hidden\" name=\"formid\" id=\"formid\" value=\"network\"/>"
                    + $"<select name=\"speed\" id=\"speed\">{options}</select>"
                    + $"<input type=\"checkbox\" name=\"ipv6\" id=\"ipv6\" value=\"on\"{(form["ipv6"] == "on" ? " checked=\"checked\"" : string.Empty)}/>"
                    + "<input type=\"submit\" name=\"apply\" id=\"apply\" value=\"Apply\"/></form>";
            }
        }

        /// <summary>The sign-in page of the newer web server: the admin password, checked with a one-time CSRF token.</summary>
        private HttpResponse SignIn(HttpRequest request)
        {
            if (request.Method == "POST")
            {
                var posted = Posted(request);
                bool tokenValid;
                lock (signInTokens) tokenValid = signInTokens.Remove(posted["CSRFToken"] ?? string.Empty);
                if (tokenValid && posted["PinDropDown"] == Settings.SignInAccount && posted["PasswordTextBox"] == Settings.AdminPassword)
                {
                    return Redirect("/ixvevo/device/DeviceStatus/Index", "sessionId=" + Guid.NewGuid().ToString("N") + "; Path=/");
                }
            }
            string token = Guid.NewGuid().ToString("N");
            lock (signInTokens) signInTokens.Add(token);
            return Page("Sign In", $"<form id=\"signInForm\" action=\"{SignInPath}\" method=\"post\"><input type=\"hidden\" id=\"CSRFToken\" name=\"CSRFToken\" value=\"{token}\"/>"
                + "<select id=\"agentIdSelect\" name=\"agentIdSelect\"><option value=\"hp_EmbeddedPin_v1\">Administrator access code</option></select>"
                + $"<select id=\"PinDropDown\" name=\"PinDropDown\"><option value=\"{Settings.SignInAccount}\">Administrator</option></select>"
                + "<input type=\"password\" id=\"PasswordTextBox\" name=\"PasswordTextBox\"/><input type=\"submit\" name=\"signInOk\" value=\"Sign In\"/></form>");
        }

        private bool Authorized(HttpRequest request)
        {
            string header = request.Header("Authorization");
            if (header == null || !header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
            string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
            return credentials == Settings.AdminUser + ":" + Settings.AdminPassword;
        }

        private static HttpResponse Challenge()
        {
            var response = HttpResponse.Text("Unauthorized", "text/plain", 401);
            response.Headers["WWW-Authenticate"] = "Basic realm=\"printer\"";
            return response;
        }

        private static HttpResponse Redirect(string location, string cookie)
        {
            var response = HttpResponse.Text(string.Empty, "text/plain", 302);
            response.Headers["Location"] = location;
            if (cookie != null) response.Headers["Set-Cookie"] = cookie;
            return response;
        }

        private static HttpResponse Page(string title, string body)
        {
            return HttpResponse.Text($"<html><head><title>{title}</title></head><body>{body}</body></html>");
        }

        private static NameValueCollection Posted(HttpRequest request)
        {
            return HttpUtility.ParseQueryString(request.Text);
        }

        /// <summary>The parts of a multipart/form-data body by name: file name (or null) and content; lines may end in CRLF or a bare LF.</summary>
        private static Dictionary<string, KeyValuePair<string, byte[]>> MultipartParts(HttpRequest request)
        {
            var parts = new Dictionary<string, KeyValuePair<string, byte[]>>();
            string contentType = request.Header("Content-Type") ?? string.Empty;
            int at = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return parts;
            Encoding latin1 = Encoding.GetEncoding(28591);
            string body = latin1.GetString(request.Body), delimiter = "--" + contentType.Substring(at + 9).Trim('"');
            string newline = body.Contains(delimiter + "\r\n") ? "\r\n" : "\n";
            foreach (string section in body.Split(new[] { delimiter }, StringSplitOptions.None).Skip(1))
            {
                if (section.StartsWith("--")) break;
                string part = section.Substring(Math.Min(newline.Length, section.Length));
                int headerEnd = part.IndexOf(newline + newline);
                if (headerEnd < 0 || !part.EndsWith(newline)) continue;
                string headers = part.Substring(0, headerEnd);
                string content = part.Substring(headerEnd + 2 * newline.Length, part.Length - headerEnd - 3 * newline.Length);
                string name = Attribute(headers, "name"), fileName = Attribute(headers, "filename");
                if (name != null) parts[name] = new KeyValuePair<string, byte[]>(fileName, latin1.GetBytes(content));
            }
            return parts;
        }

        private static string Attribute(string headers, string name)
        {
            // Only a quoted value after "; " is found. An unquoted value, or other spacing, gives
            // null here, though Content-Disposition allows both.
            int at = headers.IndexOf("; " + name + "=\"", StringComparison.OrdinalIgnoreCase);
            if (at < 0) return null;
            int start = at + name.Length + 4;
            return headers.Substring(start, headers.IndexOf('"', start) - start);
        }
    }
}
