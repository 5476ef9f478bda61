/*
 * Checks what the agent's first start leaves behind and that later starts reuse it: one
 * certificate in Mono's per-user store under the agent's home, a binding file entry and a registry
 * command. The test then stops and restarts the agent and compares that state, then replaces the
 * certificate with a foreign localhost one to see that the agent makes its own again.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, which the Stop and Start calls below
    /// depend on.
    /// </summary>
    [Collection("agent")]
    public class StartTests
    {
        private readonly AgentFixture agent;

        public StartTests(AgentFixture agent)
        {
            this.agent = agent;
        }

        [Fact]
        public void FirstStartMakesTheCertificateAndItsBindingALaterStartKeepsThem()
        {
            var store = Path.Combine(agent.Home, ".config/.mono/certs/My");
            var bindings = Path.Combine(agent.Home, ".netsh/sslcert");
            // Single fails unless the store holds exactly one file.
            var certificate = new X509Certificate2(Directory.GetFiles(store).Single());
            Assert.Equal("CN=localhost", certificate.Subject);
            Assert.Equal("CN=Agilent RedCargo", certificate.Issuer);
            Assert.Equal("sha512RSA", certificate.SignatureAlgorithm.FriendlyName);
            Assert.Equal(2048, certificate.PublicKey.Key.KeySize);
            Assert.Contains("1.3.6.1.5.5.7.3.1", ((X509EnhancedKeyUsageExtension)certificate.Extensions["2.5.29.37"]).EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Select(o => o.Value));
            var binding = File.ReadAllText(bindings);
            // The prefix match ties the binding to this exact thumbprint.
            Assert.StartsWith("0.0.0.0:9443 " + certificate.Thumbprint + " ", binding);
            using (var command = Registry.ClassesRoot.OpenSubKey(@"redcargo\shell\open\command"))
            {
                Assert.EndsWith("ConnectivityAgent.exe %1", (string)command.GetValue(""));
            }

            agent.Stop();
            agent.Start();

            Assert.Single(Directory.GetFiles(store));
            // The whole text must match, so the restart neither rewrote nor added a binding.
            Assert.Equal(binding, File.ReadAllText(bindings));
            using (var client = new Client())
            {
                Assert.Equal(new uint[] { 10, 20, 50, 100, 125, 250, 500, 800, 1000 }, client.Invoke<uint[]>("GetCanBaudRates"));
            }

            // Another localhost certificate, such as a developer's, does not stand for the agent's own.
            agent.Stop();
            File.Delete(Directory.GetFiles(store).Single());
            // WaitForExit makes sure the file exists before the agent starts; the private key is
            // discarded.
            Process.Start("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -subj /CN=localhost -days 30 -outform DER -out " + Path.Combine(store, "developer.cer")).WaitForExit();
            agent.Start();
            // Picking by issuer fails if the agent made none or several.
            var made = Directory.GetFiles(store).Select(f => new X509Certificate2(f)).Single(c => c.Issuer == "CN=Agilent RedCargo");
            Assert.StartsWith("0.0.0.0:9443 " + made.Thumbprint + " ", File.ReadAllText(bindings));
        }
    }
}
