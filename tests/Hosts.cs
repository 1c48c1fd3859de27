using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using PelviVan.Base;
using Xunit;

namespace PelviVan.Tests
{
    /// <summary>
    /// The service as mono-service starts it, and the stand-ins that stubs/start.sh runs.
    /// </summary>
    public class Hosts : DaldatorService
    {
        public const string Core = "http://core.pelvivan.test:8000";
        public const string Cas = "http://localhost:9000";
        public const string LocalApi = "http://localhost:8080/api";
        private static readonly HttpClient Client = new HttpClient();
        private static readonly Lazy<Hosts> Service = new Lazy<Hosts>(() =>
        {
            // Passes of the sync loop every second, so a sync is seen soon.
            Common.SyncLoopPeriod = 1;
            var service = new Hosts();
            service.OnStart(null);
            Eventually(() => Send("GET", $"{LocalApi}/status").IsSuccessStatusCode);
            return service;
        });

        private Hosts() : base(null)
        {
        }

        public static void Start()
        {
            _ = Service.Value;
        }

        public static HttpResponseMessage Send(string method, string url, object body = null)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null)
            {
                request.Content = new StringContent(body as string ?? JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }
            try
            {
                return Client.SendAsync(request).Result;
            }
            catch (AggregateException)
            {
                return new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable);
            }
        }

        public static JToken Json(string method, string url, object body = null)
        {
            var response = Send(method, url, body);
            Assert.True(response.IsSuccessStatusCode, $"{method} {url}: {response.StatusCode}");
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        public static void Eventually(Func<bool> condition, int seconds = 60)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timed out");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Changes the Samba directory the way an administrator would.
        /// </summary>
        public static void Directory(string tool, string arguments, string input = null)
        {
            var process = Process.Start(new ProcessStartInfo(tool, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            process.StandardInput.Write(input ?? "");
            process.StandardInput.Close();
            process.WaitForExit();
        }
    }

    /// <summary>
    /// The program started anew in an app domain of its own, over a copy of its folder: it
    /// reads the saved agents afresh, and an update swaps the copy, never the exe under test.
    /// </summary>
    public class NewStart : MarshalByRefObject
    {
        public static NewStart In(string folder)
        {
            if (System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.Delete(folder, true);
            }
            System.IO.Directory.CreateDirectory(folder);
            // Mono shadow-copies each assembly to a folder of its own, and the database lies beside
            // the program's copy.
            var database = Common.GetAssemblyPath().Replace(".exe", ".db");
            foreach (var file in System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Append(database))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            }
            // The stand-in core serves plain http to a Debug build.
            var config = Path.Combine(folder, "PelviVan.exe.config");
            File.WriteAllText(config, File.ReadAllText(config).Replace("https://", "http://"));
            var domain = AppDomain.CreateDomain(folder, null, new AppDomainSetup { ApplicationBase = folder, ConfigurationFile = config });
            return (NewStart)domain.CreateInstanceFromAndUnwrap(Path.Combine(folder, "PelviVan.Tests.dll"), typeof(NewStart).FullName);
        }

        public string AdAgent(string name)
        {
            return Common.AdAgents.TryGetValue(name, out var adAgent) ? $"{adAgent.Token} {adAgent.LdapPassword}" : null;
        }

        public bool HasCasAgent(string name)
        {
            return Common.CasAgents.ContainsKey(name);
        }

        public void Update(string channel)
        {
            // On this domain's own thread: Mono may run websocket-sharp's callbacks in another one.
            if (channel == "staging")
            {
                Common.SwitchBinaryToStaging();
            }
            else
            {
                Common.SwitchBinaryToProduction();
            }
        }

        public string Channel()
        {
            return Common.CommonStore.GetSetting("binary", "production");
        }

        public DateTime LastUpdated()
        {
            return Common.LastUpdated;
        }
    }
}
