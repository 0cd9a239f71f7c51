/*
 * Tests the AddCert and DeleteCert custom actions against stub commands that record their effects
 * as files in a temporary directory named by STUBS_STATE. The static constructor puts the stub
 * directory first on PATH and sets it as PSModulePath. Each test's constructor gets a fresh state
 * directory, marks the service Running, writes a self-signed PFX and passes its path in
 * CustomActionData. Helpers read back the SSL binding and URL reservations, so the facts can check
 * import, rebinding on repair, removal, and that another application's binding is kept.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace SigWeb_Cert_Updater
{
    // One class, as the tests share PATH, PSModulePath and STUBS_STATE and so must not run side by side.
    public class CustomActionsTests
    {
        /// <summary>
        /// Found four levels above the test output directory, so a change in the build output depth
        /// points PATH at a folder that does not exist.
        /// </summary>
        private static String stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        private static String certHash = "5871bc84d08de430c94fc7069bad02298abf5191";
        private static String appId = "{ea241d14-6f14-4d74-96c6-21e8e7a0f871}";

        /// <summary>
        /// xUnit creates a new instance for each fact, so every test gets its own state directory.
        /// </summary>
        private String state = Directory.CreateTempSubdirectory().FullName;
        private String service;
        private String thumbprint;
        private Session session = new Session();

        static CustomActionsTests()
        {
            // Joined with ':', the Unix path separator, so the stubs shadow real commands of the
            // same name.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("PSModulePath", stubs);
        }

        public CustomActionsTests()
        {
            Environment.SetEnvironmentVariable("STUBS_STATE", state);
            service = Path.Combine(state, "services", "Topaz SigWeb Tablet Service");
            Directory.CreateDirectory(Path.GetDirectoryName(service));
            File.WriteAllText(service, "Running");

            String pfx = Path.Combine(state, "new cert.pfx");
            using (RSA rsa = RSA.Create(2048))
            using (X509Certificate2 certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
            {
                File.WriteAllBytes(pfx, certificate.Export(X509ContentType.Pfx, "PFX_PASSWORD_PLACEHOLDER"));
                // Lowercased so it matches the file name that the import check looks for in the My
                // folder.
                thumbprint = certificate.Thumbprint.ToLowerInvariant();
            }
            session["CustomActionData"] = pfx;
        }

        private String Binding()
        {
            String binding = Path.Combine(state, "sslcert", "0.0.0.0:47290");
            // Returns null when no binding file exists, which the DeleteCert test relies on to see
            // the binding removed.
            return File.Exists(binding) ? File.ReadAllText(binding) : null;
        }

        private Boolean Reserved(String url)
        {
            return File.Exists(Path.Combine(state, "urlacl", url.Replace("/", "%2F")));
        }

        private void AssertBound()
        {
            String binding = Binding();
            Assert.Contains(certHash, binding);
            Assert.Contains(appId, binding);
            Assert.True(Reserved("http://+:47289/SigWeb/"));
            Assert.True(Reserved("https://+:47290/SigWeb/"));
        }

        [Fact]
        public void AddCertImportsThePfxAndBindsItAgainOnRepair()
        {
            Assert.Equal(ActionResult.Success, CustomActions.AddCert(session));
            Assert.True(File.Exists(Path.Combine(state, "My", thumbprint)));
            AssertBound();

            // A second call acts as a repair and must still succeed, leave the binding in place
            // and end with the service running.
            Assert.Equal(ActionResult.Success, CustomActions.AddCert(session));
            AssertBound();
            Assert.Equal("Running", File.ReadAllText(service).Trim());
        }

        [Fact]
        public void DeleteCertRemovesTheBindingAndReservationsThatAddCertMade()
        {
            CustomActions.AddCert(session);

            Assert.Equal(ActionResult.Success, CustomActions.DeleteCert(session));
            Assert.Null(Binding());
            Assert.False(Reserved("http://+:47289/SigWeb/"));
            Assert.False(Reserved("https://+:47290/SigWeb/"));
            Assert.Equal("Stopped", File.ReadAllText(service).Trim());
        }

        [Fact]
        public void DeleteCertKeepsABindingOfAnotherApplication()
        {
            String otherAppId = "{00000000-0000-0000-0000-000000000001}";
            // Binds the same port for a different appid through the netsh stub, so DeleteCert must
            // leave that binding alone and keep the service running.
            Process.Start(Path.Combine(stubs, "netsh"), "http add sslcert ipport=0.0.0.0:47290 certhash=" + certHash + " appid=" + otherAppId + " certstorename=My").WaitForExit();

            CustomActions.DeleteCert(session);
            Assert.Contains(otherAppId, Binding());
            Assert.Equal("Running", File.ReadAllText(service).Trim());
        }
    }
}
