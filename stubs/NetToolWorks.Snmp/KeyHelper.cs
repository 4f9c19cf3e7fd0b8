// Our own small replacement of the NetToolWorks SNMP library, written from the calls that
// GalneVex makes (see README). This file: USM keys, digests and privacy (RFC 3414, RFC 3826).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NetToolWorks.Snmp
{
    public static class KeyHelper
    {
        private static readonly ConcurrentDictionary<string, byte[]> passwordKeys = new ConcurrentDictionary<string, byte[]>();

        /// <summary>
        /// The localized key Kul = H(Ku | engineID | Ku), Ku = H(1 MB of the password repeated)
        /// (RFC 3414 A.2): 16 bytes for MD5, 20 for SHA; null without a password or an engine ID.
        /// </summary>
        public static byte[] CreateAuthenticationKey(string password, byte[] engineId, SnmpAuthenticationAlgorithm authenticationAlgorithm)
        {
            if (string.IsNullOrEmpty(password) || engineId == null || engineId.Length == 0) return null;
            using (HashAlgorithm hash = CreateHash(authenticationAlgorithm))
            {
                byte[] ku = passwordKeys.GetOrAdd(authenticationAlgorithm + ":" + password, _ => PasswordToKey(password, authenticationAlgorithm));
                return hash.ComputeHash(ku.Concat(engineId).Concat(ku).ToArray());
            }
        }

        /// <summary>
        /// The privacy key: the same localization with the authentication hash, cut to the 16
        /// bytes both DES (key and pre-IV) and AES-128 use; null without a password or an engine ID.
        /// </summary>
        public static byte[] CreatePrivacyKey(string password, byte[] engineId, SnmpAuthenticationAlgorithm authenticationAlgorithm, SnmpPrivacyAlgorithm privacyAlgorithm)
        {
            return CreateAuthenticationKey(password, engineId, authenticationAlgorithm)?.Take(16).ToArray();
        }

        private static HashAlgorithm CreateHash(SnmpAuthenticationAlgorithm algorithm)
        {
            return algorithm == SnmpAuthenticationAlgorithm.SHA ? (HashAlgorithm)SHA1.Create() : MD5.Create();
        }

        private static byte[] PasswordToKey(string password, SnmpAuthenticationAlgorithm algorithm)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(password);
            var block = new byte[64];
            using (HashAlgorithm hash = CreateHash(algorithm))
            {
                for (int count = 0; count < 1048576; count += 64)
                {
                    for (int i = 0; i < 64; i++) block[i] = bytes[(count + i) % bytes.Length];
                    hash.TransformBlock(block, 0, 64, null, 0);
                }
                hash.TransformFinalBlock(block, 0, 0);
                return hash.Hash;
            }
        }
    }

    internal static class Privacy
    {
        /// <summary>HMAC-MD5 or HMAC-SHA1 of the whole message; its first 12 bytes are the digest.</summary>
        public static byte[] Digest(SnmpAuthenticationAlgorithm algorithm, byte[] key, byte[] message)
        {
            using (HMAC hmac = algorithm == SnmpAuthenticationAlgorithm.SHA ? (HMAC)new HMACSHA1(key) : new HMACMD5(key))
            {
                return hmac.ComputeHash(message);
            }
        }

        /// <summary>DES-CBC (RFC 3414 8.1.1) or AES-128-CFB (RFC 3826 3.1) of a scopedPDU.</summary>
        public static byte[] Crypt(bool encrypt, SnmpPrivacyAlgorithm algorithm, byte[] key, int boots, int time, byte[] salt, byte[] data)
        {
            if (salt.Length != 8) throw new SnmpException("Bad privacy parameters");
            if (algorithm == SnmpPrivacyAlgorithm.Des)
            {
                if (!encrypt && data.Length % 8 != 0) throw new SnmpException("Decryption failed: DES data is not a multiple of 8 bytes");
                using (DES des = DES.Create())
                {
                    des.Mode = CipherMode.CBC;
                    des.Padding = PaddingMode.None;
                    byte[] input = encrypt ? data.Concat(new byte[(8 - data.Length % 8) % 8]).ToArray() : data;
                    byte[] iv = key.Skip(8).Select((b, i) => (byte)(b ^ salt[i])).ToArray();
                    using (ICryptoTransform transform = encrypt ? des.CreateEncryptor(key.Take(8).ToArray(), iv) : des.CreateDecryptor(key.Take(8).ToArray(), iv))
                    {
                        return transform.TransformFinalBlock(input, 0, input.Length);
                    }
                }
            }

            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                byte[] feedback = BitConverter.GetBytes(boots).Reverse().Concat(BitConverter.GetBytes(time).Reverse()).Concat(salt).ToArray();
                var output = new byte[data.Length];
                using (ICryptoTransform cipher = aes.CreateEncryptor(key.Take(16).ToArray(), new byte[16]))
                {
                    for (int offset = 0; offset < data.Length; offset += 16)
                    {
                        byte[] stream = cipher.TransformFinalBlock(feedback, 0, 16);
                        int length = Math.Min(16, data.Length - offset);
                        for (int i = 0; i < length; i++) output[offset + i] = (byte)(data[offset + i] ^ stream[i]);
                        feedback = (encrypt ? output : data).Skip(offset).Take(16).ToArray();
                    }
                }
                return output;
            }
        }
    }
}
