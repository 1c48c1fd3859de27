using System.Linq;
using PelviVan.Base;
using PelviVan.Store;
using Xunit;

namespace PelviVan.Tests
{
    public class StoreTests
    {
        [Fact]
        public void UserStoreKeepsOneRowPerUserAndRemovesByName()
        {
            var agent = new AdAgent { Token = "store-users" };
            var store = new AdAgentStore(Common.StoreManager, agent);
            store.Create();
            store.RemoveUsers(new[] { "a", "b", "c" });
            foreach (var name in new[] { "a", "b", "c", "a" })
            {
                store.CreateUpdateUser(name, new User { md5 = name + "1" });
            }
            store.UpdateUserLogon("b", "b@corp.test");
            // A changed hash keeps the logon that was recorded.
            store.CreateUpdateUser("b", new User { md5 = "b2" });
            Assert.Equal("b@corp.test", store.GetUserLogon("b"));

            store.RemoveUsers(new[] { "a", "c" });

            var user = Assert.Single(store.GetUsers());
            Assert.Equal("b", user["name"]);
            Assert.Equal("b2", user["md5"]);
            store.UpdateSchema();
        }

        [Fact]
        public void CasQueueCountsAndDeletesOnlyWhatWasSent()
        {
            var store = new CasAgentStore(Common.StoreManager, new CasAgent { Token = "store-queue" });
            store.Create();
            store.DeleteMessages(store.GetMessages().Keys);
            store.AddMessage("{\"event\": 1}");
            store.AddMessage("{\"event\": 1}");
            Assert.Equal("2", store.GetStatus());

            store.DeleteMessages(store.GetMessages().Keys.Take(1));

            Assert.Equal("1", store.GetStatus());
            Assert.Equal("{\"event\": 1}", store.GetMessages().Values.Single());
        }

        [Fact]
        public void SettingsKeepTheLastValueAndFallBackToTheDefault()
        {
            Assert.Equal("fallback", Common.CommonStore.GetSetting("store-missing", "fallback"));
            Common.CommonStore.SaveSetting("store-setting", "one");
            Common.CommonStore.SaveSetting("store-setting", "two");
            Assert.Equal("two", Common.CommonStore.GetSetting("store-setting", null));
        }
    }
}
