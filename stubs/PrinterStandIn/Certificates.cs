// A plain stand-in for a network printer (see README): it listens on this machine's loopback
// only. This file: self-signed certificates, made with openssl when first needed.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace PrinterStandIn
{
    public static class Certificates
    {
        /// <summary>
        /// A self-signed certificate with its private key for the subject CN, kept as a PFX (with
        /// the legacy PBE-SHA1-3DES encryption that Mono reads, and an empty password) in the
        /// temporary directory.
        /// </summary>
        public static string CreatePfx(string commonName)
        {
            string directory = Path.Combine(Path.GetTempPath(), "galnevex-standin");
            string pfx = Path.Combine(directory, commonName + ".pfx");
            if (!File.Exists(pfx))
            {
                Directory.CreateDirectory(directory);
                string key = Path.Combine(directory, commonName + ".key"), certificate = Path.Combine(directory, commonName + ".crt");
                OpenSsl($"req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN={commonName} -keyout \"{key}\" -out \"{certificate}\"");
                OpenSsl($"pkcs12 -export -in \"{certificate}\" -inkey \"{key}\" -out \"{pfx}.tmp\" -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
                File.Move(pfx + ".tmp", pfx);
            }
            return pfx;
        }

        public static X509Certificate2 Create(string commonName)
        {
            return new X509Certificate2(CreatePfx(commonName), string.Empty, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
        }

        private static void OpenSsl(string arguments)
        {
            var start = new ProcessStartInfo("openssl", arguments) { UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(start))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException("openssl " + arguments + " failed: " + error);
            }
        }
    }
}
