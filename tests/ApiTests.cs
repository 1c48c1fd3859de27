using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using PelviVan.Base;
using Xunit;
using static PelviVan.Tests.Hosts;

namespace PelviVan.Tests
{
    public class ApiTests
    {
        [Fact]
        public void AgentsAreAddedChangedKeptAcrossAStartAndRemoved()
        {
            Start();
            // The password given here must be kept encrypted and survive the token change below.
            Json("POST", $"{LocalApi}/ad", new { Name = "api", Token = "ad3", DaldatorUrl = "core.pelvivan.test:8000", LdapPassword = "Api-Secret-1" });
            Json("POST", $"{LocalApi}/cas", new { Name = "api-cas", Token = "cas2", DaldatorUrl = "core.pelvivan.test:8000" });
            // No password given: the agent keeps its own, and its table follows the new token.
            Json("PUT", $"{LocalApi}/ad/api", new { Token = "ad5", DaldatorUrl = "core.pelvivan.test:8000" });

            var status = Json("GET", $"{LocalApi}/status");
            Assert.Contains(status["ad"], agent => (string)agent["name"] == "api");
            // queued is compared as the string "0": a new CAS agent has nothing waiting.
            Assert.Contains(status["cas"], agent => (string)agent["name"] == "api-cas" && (string)agent["queued"] == "0");

            // A second start in its own folder reads the saved settings; "ad5 Api-Secret-1"
            // expects the new token and the first password.
            var restarted = NewStart.In(Path.Combine(Path.GetTempPath(), "pelvivan-restart"));
            Assert.Equal("ad5 Api-Secret-1", restarted.AdAgent("api"));
            Assert.True(restarted.HasCasAgent("api-cas"));
            // The database beside the executable must not hold the password in plain text.
            var database = Encoding.UTF8.GetString(File.ReadAllBytes(Common.GetAssemblyPath().Replace(".exe", ".db")));
            Assert.DoesNotContain("Api-Secret-1", database);

            Json("DELETE", $"{LocalApi}/ad/api");
            Json("DELETE", $"{LocalApi}/cas/api-cas");
            status = Json("GET", $"{LocalApi}/status");
            Assert.DoesNotContain(status["ad"], agent => (string)agent["name"] == "api");
            Assert.DoesNotContain(status["cas"], agent => (string)agent["name"] == "api-cas");
            // Once removed, every route of the name answers 404 instead of acting.
            foreach (var unknown in new[] { "DELETE ad/api", "DELETE cas/api-cas", "PUT ad/api", "POST ad/api/sync", "POST ad/api/force", "POST ad/api/test" })
            {
                var call = unknown.Split(' ');
                Assert.Equal(HttpStatusCode.NotFound, Send(call[0], $"{LocalApi}/{call[1]}", "{}").StatusCode);
            }
        }
    }
}
