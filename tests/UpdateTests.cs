using System.IO;
using System.Net;
using PelviVan.Base;
using PelviVan.Threads.Websockets;
using Xunit;
using static PelviVan.Tests.Hosts;

namespace PelviVan.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void UpdateSwapsInTheChannelsExeOnlyWhenItsVersionDiffers()
        {
            var exe = Path.Combine(Path.GetTempPath(), "pelvivan-update", "PelviVan.exe");
            var program = NewStart.In(Path.GetDirectoryName(exe));
            var original = File.ReadAllBytes(exe);

            // Production carries the running version: nothing is swapped, but the check counts.
            program.Update("production");
            Assert.NotEqual(default, program.LastUpdated());
            Assert.Equal(original, File.ReadAllBytes(exe));
            Assert.False(File.Exists(exe + ".old"));

            program.Update("staging");
            Assert.Equal("staging", program.Channel());
            Assert.Equal(new WebClient().DownloadData($"{Core}/binary/staging/PelviVan.exe"), File.ReadAllBytes(exe));
            Assert.Equal(original, File.ReadAllBytes(exe + ".old"));
            Assert.False(File.Exists(exe + ".new"));
        }

        [Fact]
        public void UpdateAndBinaryCommandsAnswerFirstAndOnlyKnownChannelsSwitch()
        {
            // This test process has no UpdateUrl, so the update that follows each answer fails
            // and the exe under test stays as it is.
            Common.CommonStore.SaveSetting("binary", "production");
            new CoreAdWebsocketThread(new AdAgent { Token = "ad4", DaldatorUrl = Core }).Start();
            Eventually(() => (bool)Json("GET", $"{Core}/control/ad4/")["connected"]);

            Assert.True((bool)Json("POST", $"{Core}/control/ad4/", new { type = "update", data = new { } })["data"]["status"]);
            Assert.True((bool)Json("POST", $"{Core}/control/ad4/", new { type = "binary", data = new { version = "beta" } })["data"]["status"]);
            Assert.Equal("production", Common.CommonStore.GetSetting("binary", null));

            Json("POST", $"{Core}/control/ad4/", new { type = "binary", data = new { version = "staging" } });
            Eventually(() => Common.CommonStore.GetSetting("binary", null) == "staging");
        }
    }
}
