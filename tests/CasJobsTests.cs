using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static PelviVan.Tests.Hosts;

namespace PelviVan.Tests
{
    public class CasJobsTests
    {
        /// <summary>
        /// Adds the "cas" agent only if an earlier test has not, then waits until the core sees it
        /// connected.
        /// </summary>
        private static void AddAgent()
        {
            Start();
            if (!Json("GET", $"{LocalApi}/status")["cas"].Any(agent => (string)agent["name"] == "cas"))
            {
                Json("POST", $"{LocalApi}/cas", new { Name = "cas", Token = "cas1", DaldatorUrl = "core.pelvivan.test:8000" });
            }
            Eventually(() => (bool)Json("GET", $"{Core}/control/cas1/")["connected"]);
        }

        private static bool CoreHolds(string id)
        {
            return Json("GET", $"{Core}/api/v1/cas/cas1/messages/").Any(message => (string)message["id"] == id);
        }

        private static string Queued()
        {
            return (string)Json("GET", $"{LocalApi}/status")["cas"].Single(agent => (string)agent["name"] == "cas")["queued"];
        }

        [Fact]
        public void EventsReachTheCoreOrWaitInTheQueueUntilItTakesThem()
        {
            AddAgent();
            // Clears the core's messages so CoreHolds sees only this test's events.
            Json("DELETE", $"{Core}/control/cas1/");
            // Sent again until the agent's CAS subscription is open and relays it.
            Eventually(() => Json("POST", $"{Cas}/control/events", new { id = "first" }) != null && CoreHolds("first"));

            // While the core refuses, the event waits in the agent's queue: queued goes to "1" and
            // the core lacks it.
            Json("POST", $"{Core}/control/cas1/refuse/", new { refuse = true });
            Json("POST", $"{Cas}/control/events", new { id = "queued" });
            Eventually(() => Queued() == "1");
            Assert.False(CoreHolds("queued"));

            Json("POST", $"{Core}/control/cas1/refuse/", new { refuse = false });
            // Once the core accepts again the queue drains to "0" and the event arrives.
            Eventually(() => Queued() == "0");
            Assert.True(CoreHolds("queued"));
        }

        [Fact]
        public void CoreCasCommandsBecomeCasCalls()
        {
            AddAgent();
            // Clears the recorded CAS requests so the final count covers only this test.
            Json("DELETE", $"{Cas}/control/requests");
            // Each row gives a core command, the status the reply should carry and the CAS call it
            // should make; a null call means no request, as for "archived" or an unknown device.
            var calls = new[]
            {
                new { action = "delivered", device = "D100", status = true, call = "PATCH /api/Messaging/Domains/corp/Devices/D100/Messages/m1", field = "DeliveryStatus", value = "Sent" },
                new { action = "read", device = "D100", status = true, call = "PATCH /api/Messaging/Folders/inbox/Messages/m1", field = "MailboxAddress", value = "nurse1@corp.test" },
                new { action = "accepted", device = "D200", status = true, call = "POST /API/Workflows/Instances/i1/$Respond", field = "Selection", value = "Accept" },
                new { action = "rejected", device = "D200", status = true, call = "POST /API/Workflows/Instances/i1/$Respond", field = "StafferKey", value = "1002" },
                new { action = "archived", device = "D100", status = false, call = (string)null, field = "", value = "" },
                new { action = "delivered", device = "D999", status = false, call = (string)null, field = "", value = "" }
            };
            foreach (var expected in calls)
            {
                var reply = Json("POST", $"{Core}/control/cas1/", new
                {
                    type = "cas",
                    data = new { action = expected.action, uuid = "u-" + expected.action, device_symbol = expected.device, message_id = "m1", instance_id = "i1" }
                });
                Assert.Equal("cas u-" + expected.action, $"{reply["type"]} {reply["data"]["uuid"]}");
                Assert.Equal(expected.status, (bool)reply["data"]["status"]);
                if (expected.call == null)
                {
                    continue;
                }
                // The newest recorded request is the one this command made.
                var request = Json("GET", $"{Cas}/control/requests").Last();
                Assert.Equal(expected.call, $"{request["method"]} {request["path"]}");
                Assert.Equal(expected.value, (string)request["body"][expected.field]);
            }
            // Four rows name a call, so four requests; the failing commands add none.
            Assert.Equal(4, Json("GET", $"{Cas}/control/requests").Count());
        }
    }
}
