using System;
using System.IO;
using System.Linq;
using Xunit;

namespace GalneVex.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void GalneVexLogWritesUnderTheLogDirectory()
        {
            // Logging is set up once per application domain, so a fresh one starts it here.
            string logDirectory = Path.Combine(Path.GetTempPath(), "galnevex-log-" + Guid.NewGuid().ToString("N"));
            // The new domain gets the current setup, so it finds the same assemblies and base
            // directory.
            AppDomain domain = AppDomain.CreateDomain("logging", null, AppDomain.CurrentDomain.SetupInformation);
            domain.SetData("logDirectory", logDirectory);
            domain.DoCallBack(WriteLogLine);
            AppDomain.Unload(domain);
            // The domain is unloaded first so the log is flushed. Exactly one .log file must exist
            // under EAP.
            string file = Directory.GetFiles(Path.Combine(logDirectory, "EAP"), "*.log").Single();
            Assert.Contains("logged through GalneVexLog", File.ReadAllText(file));
        }

        [Fact]
        public void PasswordsStayMaskedWhenTheTextIsNotAsExpected()
        {
            // The password fields are empty and the secret sits in another field. It must be
            // masked all the same.
            var setting = new WebSetting("/settings.html", "fldPassword_PJL") { ObfuscatePasswords = true };
            Assert.DoesNotContain("secret", (string)setting.ObfuscateFormData("fldPassword_PJL=&fldVerify_PJL=&authPassphrase=secret&privacyPassphraseAlgorithm=DES"));
            Assert.DoesNotContain("secret", (string)setting.ObfuscateTicketValue("<dd:Password></dd:Password><dd:PJLPassword>secret</dd:PJLPassword>"));
        }

        private static void WriteLogLine()
        {
            // The callback is a static method with nothing captured, so the directory is passed
            // through domain data.
            string logDirectory = (string)AppDomain.CurrentDomain.GetData("logDirectory");
            // A setup that fails, here for want of the config file, does not keep a later one from running.
            Assert.Throws<FileNotFoundException>(() => EapLog.InitializeLogging(logDirectory, logDirectory));
            EapLog.InitializeLogging(AppDomain.CurrentDomain.BaseDirectory, logDirectory);
            EapLog.GalneVexLog.Info("logged through GalneVexLog");
        }
    }
}
