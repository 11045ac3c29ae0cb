using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using NorlaTec;
using Xunit;

namespace X4Addon.Tests
{
    /// <summary>
    /// The policy check, pointed by the code's own override at a loopback listener that this test
    /// starts. The listener never serves a validly signed policy, so nothing here lets a run pass.
    /// </summary>
    public class PolicyCheckTests : IDisposable
    {
        private const string BuiltInUrl = "https://updates.example/x4-addon/version.json";
        private static readonly string OverridePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorlaTec", "policy-endpoint.txt");

        public PolicyCheckTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OverridePath));
            Environment.SetEnvironmentVariable("ZALBEBEX_X4_POLICY_URL", BuiltInUrl);
        }

        public void Dispose()
        {
            // Both settings are cleared so that neither outlives this test.
            Environment.SetEnvironmentVariable("ZALBEBEX_X4_POLICY_URL", null);
            File.Delete(OverridePath);
        }

        [Fact]
        public async Task ClosedPortAllowsRunWithNoNetworkStatus()
        {
            // The probed port is released before the check, so the connection is refused. The
            // check must then allow the run with the no-network status, not the signature failure.
            File.WriteAllText(OverridePath, "http://127.0.0.1:" + FreePort() + "/version.json");
            UpdateDecision decision = await UpdatePolicyService.CheckAsync();
            Assert.True(decision.CanRun);
            Assert.Equal("无法联网检查版本策略", decision.StatusText);
        }

        /// <summary>
        /// The rows are a four-character signature under two key ids, and a bare policy with no
        /// signature at all. Each must block the run with the same status.
        /// </summary>
        [Theory]
        [InlineData("{\"KeyId\":\"zalbebex-x4-policy-server-2026-01\",\"Payload\":\"eyJNb2RlIjoibm9ybWFsIn0=\",\"Signature\":\"AAAA\"}")]
        [InlineData("{\"KeyId\":\"someone-else\",\"Payload\":\"eyJNb2RlIjoibm9ybWFsIn0=\",\"Signature\":\"AAAA\"}")]
        [InlineData("{\"Mode\":\"normal\",\"Enabled\":true,\"LatestVersion\":\"9.9.9\"}")]
        public async Task UnverifiedPolicyBlocksRun(string body)
        {
            int port = FreePort();
            File.WriteAllText(OverridePath, "http://127.0.0.1:" + port + "/version.json");
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // The listener answers one request only, the one the check makes.
                Task serve = listener.GetContextAsync().ContinueWith(t =>
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    t.Result.Response.ContentType = "application/json";
                    t.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    t.Result.Response.Close();
                });
                UpdateDecision decision = await UpdatePolicyService.CheckAsync();
                // This is awaited after the check so that a failure while answering surfaces in
                // the test.
                await serve;
                Assert.False(decision.CanRun);
                Assert.Equal("版本策略签名验证失败", decision.StatusText);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. Another process could take it between Stop
            // and its use.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
