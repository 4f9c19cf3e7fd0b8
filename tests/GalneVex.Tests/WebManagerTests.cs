using System;
using System.Linq;
using System.Net;
using System.Text;
using FutureSmartEws.Client;
using Xunit;

namespace GalneVex.Tests
{
    public class WebManagerTests
    {
        private static NetLibDeviceCredentials Admin(string password = null) => new NetLibDeviceCredentials { AdminPassword = password ?? StandIn.Device.Settings.AdminPassword };

        private static T Http<T>(T setting, string password = null) where T : WebSetting
        {
            setting.Scheme = "http";
            setting.Port = StandIn.Device.Settings.HttpPort;
            setting.DeviceCredentials = Admin(password);
            return setting;
        }

        private static WebSetting Page(string url, string field) => Http(new WebSetting(url, field));

        [Fact]
        public void ReadsFieldsOfTheSettingsPage()
        {
            var manager = new WebManager();
            string Read(string field, bool formField = true, bool options = false)
            {
                var setting = Page("/settings.html", field);
                setting.IsTagFormField = formField;
                setting.ReturnSelectOptionsList = options;
                return manager.GetSettingValue(StandIn.Address, setting);
            }

            Assert.Equal(StandIn.Device.Form["hostname"], Read("hostname"));
            Assert.Equal(StandIn.Device.Form["speed"], Read("speed"));
            Assert.Equal(StandIn.Device.Form["ipv6"] == "on" ? "True" : "False", Read("ipv6"));
            Assert.Equal("Network settings", Read("h1", formField: false));
            Assert.Equal("auto|100|1000", Read("speed", options: true));
        }

        [Fact]
        public void ReadsOverHttpsWithBasicCredentialsAndCsvPages()
        {
            var manager = new WebManager();
            Assert.Equal("admin", manager.GetSettingValue(StandIn.Address, new WebSetting("/secure/admin.html", "p") { DeviceCredentials = Admin(), IsTagFormField = false, Port = StandIn.Device.Settings.HttpsPort }));
            Assert.Contains("print,42", manager.GetSettingValue(StandIn.Address, Page("/usage.csv", "pages")));
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
        }

        [Fact]
        public void WrongPasswordAndMissingPageAreTypedErrors()
        {
            Assert.Throws<EapUnauthorizedAccessException>(() => new WebManager().GetSettingValue(StandIn.Address, Http(new WebSetting("/secure/admin.html", "p") { IsTagFormField = false }, "wrong")));
            Assert.Throws<EapResourceNotFoundException>(() => new WebManager().GetSettingValue(StandIn.Address, Page("/missing.html", "x")));
        }

        [Fact]
        public void WritesSeveralFieldsOfOneFormAndVerifiesThem()
        {
            var manager = new WebManager();
            manager.SetSettingValue(StandIn.Address, Http(new WebSetting("/settings.html", "hostname", "printer7")));
            manager.SetSettingValue(StandIn.Address, Http(new WebSetting("/settings.html", "speed", "1000")));
            manager.SetSettingValue(StandIn.Address, Http(new WebSetting("/settings.html", "ipv6", "False")));
            manager.WriteBackCache(StandIn.Address);
            var fresh = new WebManager();
            Assert.Equal("printer7", fresh.GetSettingValue(StandIn.Address, Page("/settings.html", "hostname")));
            Assert.Equal("1000", fresh.GetSettingValue(StandIn.Address, Page("/settings.html", "speed")));
            Assert.Equal("False", fresh.GetSettingValue(StandIn.Address, Page("/settings.html", "ipv6")));
        }

        [Fact]
        public void ValueTheDeviceChangesOrRefusesFailsTheWrite()
        {
            var manager = new WebManager();
            Assert.Contains("field speed", Assert.Throws<WebSettingIllegalOptionValueException>(() => manager.SetSettingValue(StandIn.Address, Http(new WebSetting("/settings.html", "speed", "10")))).Message);
            manager.SetSettingValue(StandIn.Address, Http(new WebSetting("/settings.html", "hostname", "a-name-longer-than-fifteen")));
            Assert.Throws<WebSettingVerifyException>(() => manager.WriteBackCache(StandIn.Address));
        }

        [Fact]
        public void ChainReadsAndWritesThroughAFollowingPage()
        {
            var read = Http(new WebSettingChain("/chain/start.html", "secret"));
            read.Add(Http(new WebSetting("/chain/start.html", "pin", "1234")));
            var manager = new WebManager();
            Assert.Equal("initial", manager.GetSettingValue(StandIn.Address, read));

            // A step's delay is in seconds.
            var slow = Http(new WebSettingChain("/chain/start.html", "secret"));
            slow.Add(Http(new WebSetting("/chain/start.html", "pin", "1234") { GetDelay = 1 }));
            var elapsed = System.Diagnostics.Stopwatch.StartNew();
            new WebManager().GetSettingValue(StandIn.Address, slow);
            Assert.InRange(elapsed.ElapsedMilliseconds, 1000, 60000);

            var write = Http(new WebSettingChain("/chain/start.html", "secret") { Value = "changed", AlwaysSet = true });
            write.Add(Http(new WebSetting("/chain/start.html", "pin", "1234")));
            write.Add(Http(new WebSetting("/chain/step2.html", "secret", "changed")));
            manager.SetSettingValue(StandIn.Address, write);
            manager.WriteBackCache(StandIn.Address);
            Assert.Equal("changed", new WebManager().GetSettingValue(StandIn.Address, read));

            // A group whose fields are all missing and ignored is skipped.
            write.Add(Http(new WebSetting("/chain/step3.html", "missing", "x") { IgnoreMissingFields = true }));
            manager.SetSettingValue(StandIn.Address, write);
            manager.WriteBackCache(StandIn.Address);

            // A target field with no value attribute does not stop the set.
            new WebManager().SetSettingValue(StandIn.Address, Http(new WebSettingChain("/upload.html", "certificate") { Value = "x" }));
        }

        [Fact]
        public void UploadsAFileThroughTheFormAndToTheUploadUrl()
        {
            var manager = new WebManager();
            byte[] content = { 0x30, 0x82, 0x00, 0xFF, 0x0A, 0x0D };
            var stream = Http(new WebSettingStream("/upload.html", "certificate", content, "application/x-pkcs12", "install") { Value = "file.pfx", Verify = false });
            manager.SetSettingValue(StandIn.Address, stream);
            manager.WriteBackCache(StandIn.Address);
            Assert.Equal(content, StandIn.Device.Uploads["certificate"].Value);

            var upload = Http(new WebSettingMultiPartFileUpload($"http://{StandIn.Address.HostAddress}:{StandIn.Device.Settings.HttpPort}/upload.html", "kind", "identity")
            {
                Name = "bundle", FileName = "ca.pem", ContentType = "text/plain", Content = "-----BEGIN CERTIFICATE-----\nMIIB\n-----END CERTIFICATE-----"
            });
            manager.SetSettingValue(StandIn.Address, upload);
            manager.WriteBackCache(StandIn.Address);
            Assert.Equal("ca.pem", StandIn.Device.Uploads["bundle"].Key);
            Assert.Equal(upload.Content, Encoding.UTF8.GetString(StandIn.Device.Uploads["bundle"].Value));

            // A file field with no setting goes out empty.
            manager.SetSettingValue(StandIn.Address, Http(new WebSetting("/upload.html", "kind", "ca") { IsMultiPart = true, Verify = false }));
            manager.WriteBackCache(StandIn.Address);
            Assert.Equal("ca", Encoding.UTF8.GetString(StandIn.Device.Uploads["kind"].Value));
            Assert.Empty(StandIn.Device.Uploads["certificate"].Value);
        }

        [Fact]
        public void FutureSmartSignInNeedsTheAdminPassword()
        {
            var processWide = ServicePointManager.ServerCertificateValidationCallback;
            Assert.True(new FutureSmartEwsClient(StandIn.Address.HostAddress, "admin", StandIn.Device.Settings.AdminPassword).TrySignIn(out CookieContainer cookies, out Exception error), error?.ToString());
            Assert.NotNull(cookies.GetCookies(new Uri($"https://{StandIn.Address.HostAddress}/"))["sessionId"]);
            Assert.False(new FutureSmartEwsClient(StandIn.Address.HostAddress, "admin", "wrong").TrySignIn(out cookies, out error));
            Assert.Same(processWide, ServicePointManager.ServerCertificateValidationCallback);

            // A name that no offered sign-in method takes is a failure with its reason.
            Assert.False(new FutureSmartEwsClient(StandIn.Address.HostAddress, "guest", "x").TrySignIn(out cookies, out error));
            Assert.NotNull(error);
            StandIn.Device.Settings.SignInAccount = "UserItem";
            try
            {
                Assert.False(new FutureSmartEwsClient(StandIn.Address.HostAddress, "admin", StandIn.Device.Settings.AdminPassword).TrySignIn(out cookies, out error));
            }
            finally
            {
                StandIn.Device.Settings.SignInAccount = "AdminItem";
            }
        }
    }
}
