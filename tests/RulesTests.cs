using System.Collections.Generic;
using PelviVan.Base;
using Xunit;

namespace PelviVan.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ServerUriGetsProtocolAndDefaultPort()
        {
            // The scheme is upper-cased, defaulting to LDAP; the port defaults to 389 for LDAP and
            // 636 for LDAPS; a base DN path is dropped.
            Assert.Equal("LDAP://dc.corp.test:389", AdAgent.ParseServerUri("dc.corp.test"));
            Assert.Equal("LDAPS://dc.corp.test:636", AdAgent.ParseServerUri("ldaps://dc.corp.test/DC=corp"));
            // An explicit port is kept.
            Assert.Equal("LDAP://dc.corp.test:3268", AdAgent.ParseServerUri("ldap://dc.corp.test:3268/DC=corp"));
            Assert.Equal("dc.corp.test", AdAgent.HostFromUri("ldaps://dc.corp.test:636/DC=corp"));
        }

        [Fact]
        public void CoreAddressesFollowTheToken()
        {
            // A Debug build talks plain http to a core named with a port, https otherwise.
            var agent = new CasAgent { Token = "ab-cd-ef", DaldatorUrl = "https://core.pelvivan.test:8000/api/" };
            // "agent" followed by the token with its hyphens removed.
            Assert.Equal("agentabcdef", agent.GetTableName());
            // The setter also drops the "/api/" path.
            Assert.Equal("http://core.pelvivan.test:8000", agent.DaldatorUrl);
            Assert.Equal("ws://auth.pelvivan.test:8888", agent.WebsocketHost());

            agent.DaldatorUrl = "core.pelvivan.test";
            Assert.Equal("https://core.pelvivan.test", agent.DaldatorUrl);
            Assert.Equal("wss://auth.pelvivan.test", agent.WebsocketHost());
        }

        [Fact]
        public void Md5ChangesWithEveryFieldItCovers()
        {
            var fields = new[] { "first_name", "email" };
            // Only first_name and email are mapped; the unmapped key below must not change the
            // hash.
            var user = new User { entry = { { "first_name", "Alice" }, { "email", "a@corp.test" } }, permission_group = { 1 } };
            var hashes = new HashSet<string>();
            var changes = new List<System.Action>
            {
                () => { },
                () => user.entry["email"] = "alice@corp.test",
                () => user.entry["unmapped"] = "ignored",
                () => user.permission_group.Add(2),
                () => user.department.Add(7),
                () => user.admin = true
            };
            // The first change does nothing, so the starting hash counts: six hashes, one repeated
            // by the unmapped field.
            foreach (var change in changes)
            {
                change();
                user.CalculateMd5(fields);
                hashes.Add(user.md5);
            }

            // Every change but the unmapped field gives a new hash.
            Assert.Equal(changes.Count - 1, hashes.Count);
            // 32 lower-case hex digits, the MD5 digest as text.
            Assert.Matches("^[0-9a-f]{32}$", user.md5);
        }
    }
}
