using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using PelviVan.Base;
using PelviVan.Store;
using Xunit;
using static PelviVan.Tests.Hosts;

namespace PelviVan.Tests
{
    public class AdJobsTests
    {
        private const string Erin = "CN=Erin Evans,CN=Users,DC=corp,DC=test";
        private const string Bob = "CN=Bob Brown,CN=Users,DC=corp,DC=test";
        /// <summary>
        /// Every samba-tool call uses the test domain's own config.
        /// </summary>
        private const string Samba = "--configfile=/tmp/pelvivan-ad/etc/smb.conf";

        /// <summary>
        /// Changes only Bob's givenName, so the next sync should carry exactly one update.
        /// </summary>
        private static void RenameBob(string givenName)
        {
            Directory("ldbmodify", "-H /tmp/pelvivan-ad/private/sam.ldb",
                $"dn: {Bob}\nchangetype: modify\nreplace: givenName\ngivenName: {givenName}\n");
        }

        private static AdAgent AddAgent(string name, string token)
        {
            // Resets the core's state for this token before the agent is added.
            Send("DELETE", $"{Core}/control/{token}/");
            Json("POST", $"{LocalApi}/ad", new { Name = name, Token = token, DaldatorUrl = "core.pelvivan.test:8000", LdapPassword = "Pelvi-Van-2026!" });
            // The API runs in this process, so this is the very object the POST stored.
            return Common.AdAgents[name];
        }

        private static List<JToken> Syncs(string token)
        {
            return Json("GET", $"{Core}/control/{token}/syncs/").ToList();
        }

        private static void SyncNow(AdAgent agent)
        {
            // The request only triggers the sync, so the test waits for LastSynced to move instead
            // of sleeping.
            var synced = agent.LastSynced;
            Json("POST", $"{LocalApi}/ad/{agent.Name}/sync", "{}");
            Eventually(() => agent.LastSynced != synced);
        }

        [Fact]
        public void SyncSendsEveryoneThenWhatChangedThenWhoLeft()
        {
            Start();
            // Deleted first so the create succeeds whether or not an earlier run left erin behind.
            Directory("samba-tool", $"user delete erin {Samba}");
            Directory("samba-tool", $"user create erin User-Pass-2026! --given-name=Erin --surname=Evans {Samba}");
            Directory("samba-tool", $"group addmembers Staff erin {Samba}");
            // Resets Bob in case an earlier run stopped after renaming him.
            RenameBob("Bob");
            // An agent whose config can't be fetched must not hold up the others.
            AddAgent("unknown", "no-such-token");
            var agent = AddAgent("sync", "ad1");
            var store = new AdAgentStore(Common.StoreManager, agent);

            Eventually(() => agent.LastSynced != default);
            var users = Json("GET", $"{Core}/api/v1/identities/ad1/users/");
            // Five users with erin; four once she is deleted below.
            Assert.Equal(5, users.Count());
            var alice = users["CN=Alice Adams,CN=Users,DC=corp,DC=test"];
            Assert.Equal("Alice Adams alice.adams@corp.test", $"{alice["entry"]["first_name"]} {alice["entry"]["last_name"]} {alice["entry"]["email"]}");
            Assert.Equal("[1] [7] False alice@corp.test", $"{alice["permission_group"].ToString(Newtonsoft.Json.Formatting.None)} {alice["department"].ToString(Newtonsoft.Json.Formatting.None)} {alice["admin"]} {alice["logon"]}");
            Assert.Equal("carol@corp.test", (string)users["CN=Carol Clark,CN=Users,DC=corp,DC=test"]["entry"]["email"]);
            var dave = users["CN=Dave Davis,OU=Nurses,DC=corp,DC=test"];
            Assert.Equal("[2] True", $"{dave["permission_group"].ToString(Newtonsoft.Json.Formatting.None)} {dave["admin"]}");
            Assert.Equal(5, store.GetUsers().Count);

            var before = Syncs("ad1").Count;
            RenameBob("Robert");
            SyncNow(agent);
            // Exactly one new sync, holding only Bob.
            var update = Assert.Single(Syncs("ad1").Skip(before));
            Assert.Equal(new[] { Bob }, update["update"].Cast<JProperty>().Select(user => user.Name));
            Assert.Equal("Robert", (string)update["update"][Bob]["entry"]["first_name"]);

            before = Syncs("ad1").Count;
            Directory("samba-tool", $"user delete erin {Samba}");
            SyncNow(agent);
            // A removal sends the four remaining DNs as a keep list, and the store drops erin too.
            var keep = Assert.Single(Syncs("ad1").Skip(before));
            Assert.Equal(4, keep["keep"].Count());
            Assert.DoesNotContain(Erin, keep["keep"].Values<string>());
            Assert.DoesNotContain(store.GetUsers(), user => user["name"] == Erin);
            Assert.Equal(4, Json("GET", $"{Core}/api/v1/identities/ad1/users/").Count());

            // Puts the directory back for later runs.
            RenameBob("Bob");
            Json("DELETE", $"{LocalApi}/ad/unknown");
            Json("DELETE", $"{LocalApi}/ad/sync");
        }

        [Fact]
        public void CoreCommandsAnswerOverTheWebsocket()
        {
            Start();
            var agent = AddAgent("websocket", "ad2");
            // Both the connection and a first sync are needed, since status is compared against
            // LastSynced.
            Eventually(() => (bool)Json("GET", $"{Core}/control/ad2/")["connected"] && agent.LastSynced != default);

            // An unknown type gets no answer, and the connection stays for the next command.
            Assert.Equal(System.Net.HttpStatusCode.GatewayTimeout, Send("POST", $"{Core}/control/ad2/", new { type = "unknown", data = new { } }).StatusCode);
            var status = Json("POST", $"{Core}/control/ad2/", new { type = "status", data = new { } });
            Assert.Equal("status", (string)status["type"]);
            Assert.True((bool)status["data"]["status"]);
            Assert.Equal(agent.LastSynced, (DateTime)status["data"]["last_synced"]);

            var before = Syncs("ad2").Count;
            var force = Json("POST", $"{Core}/control/ad2/", new { type = "force", data = new { } });
            Assert.Equal("{\"type\":\"force\",\"data\":{\"status\":true}}", force.ToString(Newtonsoft.Json.Formatting.None));
            // A forced sync sends the keep list and every user again, though none changed.
            Eventually(() => Syncs("ad2").Count >= before + 2);
            // The keep message comes first, then an update with as many users as were kept.
            Assert.Equal(Syncs("ad2")[before]["keep"].Count(), Syncs("ad2")[before + 1]["update"].Count());

            Json("DELETE", $"{LocalApi}/ad/websocket");
        }
    }
}
