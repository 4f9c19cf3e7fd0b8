/*
 * Derives the SNMPv3 authentication and privacy keys once, at construction, from the credential
 * passwords and a given engine ID, using the NetToolWorks key helper. The keys are exposed as
 * read-only hex strings.
 */
using System;
using System.Linq;
using static GalneVex.NetLibDeviceCredentials;
using NetToolWorks.Snmp;

namespace GalneVex
{
    public class SnmpKeyHelper
    {
        private string authenticationKey = null;
        public string AuthenticationKey { get { return authenticationKey; } }
        private string privacyKey = null;
        public string PrivacyKey { get { return privacyKey; } }

        public SnmpKeyHelper(byte[] engineId, NetLibDeviceCredentials credentials)
        {
            GenerateKeys(engineId, credentials);
        }

        private void GenerateKeys(byte[] engineId, NetLibDeviceCredentials credentials)
        {
            // Create the keying material from the credentials and engine ID obtained
            var authKey = NetToolWorks.Snmp.KeyHelper.CreateAuthenticationKey(credentials.SnmpV3AuthenticationPassword,
                engineId,
                credentials.SnmpV3AuthenticationProtocol.ToNtw());
            // The privacy key is derived from the authentication protocol as well as the privacy
            // protocol.
            var privKey = NetToolWorks.Snmp.KeyHelper.CreatePrivacyKey(credentials.SnmpV3PrivacyPassword,
                engineId,
                credentials.SnmpV3AuthenticationProtocol.ToNtw(),
                credentials.SnmpV3PrivacyProtocol.ToNtw());

            // If either derivation returns null, both keys become empty strings. Callers therefore
            // never see one key without the other, and neither property is null after
            // construction.
            if (privKey != null && authKey != null)
            {
                authenticationKey = authKey.ToHexString();
                privacyKey = privKey.ToHexString();
            }
            else
            {
                authenticationKey = String.Empty;
                privacyKey = String.Empty;
            }
        }
    }
}
