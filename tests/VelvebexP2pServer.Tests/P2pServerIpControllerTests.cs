/*
 * Calls the Web API in process through the route the host registers, with HttpServer as the
 * HttpClient's handler so no port is opened. The id is a MAC encrypted with WebUtils, and the
 * answer is a JSON string that decrypts to semicolon-separated fields; the tests read field 0 as
 * the MAC, 1 as a date and 3 as a server address. Going by the answers, P2pServerContext holds
 * server two's devices and P2pServerS0Context server one's.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Web.Http;
using Velvebex.Common;
using Velvebex.P2pServer.WebApp;
using Xunit;

namespace Velvebex.P2pServer.Tests
{
    /// <summary>GET api/P2pServerIp/{id} through the route the host registers, on two databases.</summary>
    public class P2pServerIpControllerTests
    {
        public P2pServerIpControllerTests()
        {
            TestDb.Create();
        }

        static string[] Ask(string id)
        {
            // A fresh configuration for each call, registered the way the host registers it.
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            using (var server = new HttpServer(config))
            using (var client = new HttpClient(server))
            {
                var answer = client.GetAsync("http://localhost/api/P2pServerIp/" + id).Result.Content.ReadAsAsync<string>().Result;
                // Decrypt throws if the answer is not text that Encrypt made.
                return WebUtils.Decrypt(answer).Split(';');
            }
        }

        [Fact]
        public void ADeviceFreshOnServerTwoIsAnsweredWithServerTwo()
        {
            TestDb.AddDevice("P2pServerContext", "0A0B0C0D0E0F", DateTime.Now);
            var answer = Ask(WebUtils.Encrypt("0A0B0C0D0E0F"));
            Assert.Equal("0A0B0C0D0E0F", answer[0]);
            // Field 1 parses as DateTime.MinValue for this device.
            Assert.Equal(DateTime.MinValue, DateTime.Parse(answer[1]));
            Assert.Equal("127.0.0.2", answer[3]);
        }

        [Fact]
        public void ServerOneIsAnsweredOnlyWhenServerTwoIsStaleAndServerOneStrictlyNewer()
        {
            TestDb.AddDevice("P2pServerContext", "00000000000B", DateTime.Now.AddMinutes(-10));
            TestDb.AddDevice("P2pServerS0Context", "00000000000B", DateTime.Now.AddMinutes(-5));
            // Server two's row is 10 minutes old and server one's 5 minutes, newer, so server one
            // is answered.
            Assert.Equal("127.0.0.1", Ask(WebUtils.Encrypt("00000000000B"))[3]);

            TestDb.AddDevice("P2pServerContext", "00000000000C", DateTime.Now.AddSeconds(-60));
            TestDb.AddDevice("P2pServerS0Context", "00000000000C", DateTime.Now);
            // Server two's row is 60 seconds old and still counts as fresh, even though server
            // one's is newer.
            Assert.Equal("127.0.0.2", Ask(WebUtils.Encrypt("00000000000C"))[3]);

            TestDb.AddDevice("P2pServerContext", "00000000000D", DateTime.Now.AddMinutes(-5));
            TestDb.AddDevice("P2pServerS0Context", "00000000000D", DateTime.Now.AddMinutes(-10));
            // Server two is stale, but server one's row is older still, so server two is answered.
            Assert.Equal("127.0.0.2", Ask(WebUtils.Encrypt("00000000000D"))[3]);
        }

        [Fact]
        public void AnIdThatDoesNotDecryptIsAnsweredWithServerTwoAndAnEmptyAddress()
        {
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "webapp.log");
            // Only log text written after this length is checked, so earlier tests' lines do not
            // count.
            var logged = File.Exists(log) ? File.ReadAllText(log).Length : 0;
            var answer = Ask("NOT-ENCRYPTED");
            Assert.Equal("", answer[0]);
            Assert.Equal("127.0.0.2", answer[3]);
            Assert.Contains("WebUtils.Decrypt", File.ReadAllText(log).Substring(logged));
        }
    }
}
