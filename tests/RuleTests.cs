/*
 * Unit tests for two standalone rules: how the manifest reader takes string fields, and
 * certificate pinning rejecting a freshly made self-signed certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace LingDa.Installer.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ManifestParseReadsStringFields()
        {
            // Shows the escape handling: \" yields a quote, but \n yields a plain "n", not a
            // newline.
            var manifest = Manifest.Parse(
                "{\"version\": \"1.2\", \"url\":\"a\\\"b.zip\", \"sha256\": 5, \"notes\": \"修复\\n问题\", \"deps\": \"d1\"}");
            Assert.Equal("1.2", manifest.Version);
            Assert.Equal("a\"b.zip", manifest.Url);
            Assert.Equal("修复n问题", manifest.Notes);
            Assert.Equal("d1", manifest.Deps);
            // A non-string value is not read: the next string literal after the colon is taken.
            Assert.Equal("notes", manifest.Sha256);

            // A missing field reads as an empty string, and an unterminated string runs to the end
            // of the text.
            Assert.Equal("", Manifest.Parse("{\"url\":\"x\"}").Version);
            Assert.Equal("open", Manifest.Parse("{\"version\":\"open").Version);
        }

        [Fact]
        public void PinningRefusesAnotherCertificate()
        {
            var folder = Path.Combine(Path.GetTempPath(), "lingda-cert-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var cert = Path.Combine(folder, "cert.der");
            // openssl makes a one-day self-signed DER certificate; reading stderr to the end keeps
            // it from blocking on a full pipe.
            using (var openssl = Process.Start(new ProcessStartInfo("openssl",
                "req -x509 -newkey rsa:2048 -nodes -subj /CN=127.0.0.1 -days 1 -outform DER -keyout \"" +
                Path.Combine(folder, "key.pem") + "\" -out \"" + cert + "\"") { UseShellExecute = false, RedirectStandardError = true }))
            {
                openssl.StandardError.ReadToEnd();
                openssl.WaitForExit();
            }

            Pinning.Enable();
            try
            {
                // The callback is called directly with no policy errors, so a false result can
                // only come from the pinning check.
                Assert.False(ServicePointManager.ServerCertificateValidationCallback(
                    null, new X509Certificate2(cert), null, SslPolicyErrors.None));
            }
            finally
            {
                // The callback is process-wide, so it is reset to keep other tests unaffected.
                ServicePointManager.ServerCertificateValidationCallback = null;
                Directory.Delete(folder, true);
            }
        }
    }
}
