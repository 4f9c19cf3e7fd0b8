/*
 * Records which sign-in methods a device's sign-in page offers, along with the local account and
 * Windows domain values read from it. It answers whether a given username fits each method.
 */
using System.Linq;

namespace FutureSmartEws.Settings.SignIn
{
    class AllowableSignInOptions
    {
        internal bool Local { get; set; }
        internal string[] LocalAccounts { get; set; }
        internal bool Windows { get; set; }
        internal string[] WindowsDomains { get; set; }
        internal bool Ldap { get; set; }

        internal AllowableSignInOptions()
        {
            this.Local = false;
            this.LocalAccounts = new string[] { };
            this.Windows = false;
            this.WindowsDomains = new string[] { };
            this.Ldap = false;
        }

        /// <summary>
        /// Local and Windows count only when their lists are non-empty; LDAP counts on its flag
        /// alone.
        /// </summary>
        internal bool AnyAvailable()
        {
            bool local = this.Local && this.LocalAccounts.Length > 0;
            bool windows = this.Windows && this.WindowsDomains.Length > 0;
            bool ldap = this.Ldap;
            return local || windows || ldap;
        }

        internal bool LocalUsernameAcceptable(string username)
        {
            if (this.Local == false)
                return false;

            // Only the administrator account is supported, and only when the device offers it.
            return (username.ToLower() == "admin") && this.LocalAccounts.Contains("AdminItem");
        }

        internal bool WindowsUsernameAcceptable(string username)
        {
            if (this.Windows == false)
                return false;

            if (!username.Contains('\\'))
                return false;

            string desiredDomain = username.Split('\\').First().ToLower();

            foreach (var domain in this.WindowsDomains)
            {
                if (domain.ToLower() == desiredDomain)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ignores the username, so whenever LDAP is offered every name fits; TrySignIn checks it
        /// last.
        /// </summary>
        internal bool LdapUsernameAcceptable(string username)
        {
            return this.Ldap;
        }


    }
}
