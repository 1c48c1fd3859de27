using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;
using PelviVan.Lib;
using PelviVan.Lib.Logger;
using PelviVan.Store;
using PelviVan.Store.Interface;

namespace PelviVan.Base
{
    public static class Common
    {
#if DEBUG
        public static bool Debug = true;
#else
        public static bool Debug = false;
#endif
        public static int SyncPeriod = 300;
        public static int SyncLoopPeriod = 10;
        public static int UpdatePeriod = 3600;
        public static int AdPageSize = 1000;
        public static bool ExposeAll = false;
        public static DateTime LastUpdated;

        public static readonly Lib.Logger.Logger Logger = new Lib.Logger.Logger();
        public static readonly IStoreManager StoreManager = new SQLiteStoreManager();
        // Made before anything opens the connection, so a new database gets its settings table.
        public static readonly CommonStore CommonStore = new CommonStore(StoreManager);
        public static readonly ConcurrentDictionary<string, AdAgent> AdAgents = LoadAgents<AdAgent>("ad_agents");
        public static readonly ConcurrentDictionary<string, CasAgent> CasAgents = LoadAgents<CasAgent>("cas_agents");

        private static readonly object UpdateLock = new object();

        static Common()
        {
            foreach (var adAgent in AdAgents.Values)
            {
                adAgent.InitializeStore();
                adAgent.UpdateStore();
            }
            foreach (var casAgent in CasAgents.Values)
            {
                casAgent.InitializeStore();
            }
        }

        public static string GetAssemblyPath()
        {
            return Assembly.GetExecutingAssembly().Location;
        }

        private static ConcurrentDictionary<string, T> LoadAgents<T>(string setting)
        {
            return JsonConvert.DeserializeObject<ConcurrentDictionary<string, T>>(CommonStore.GetSetting(setting, "{}"));
        }

        private static void SaveAgents(string setting, object agents)
        {
            // The LDAP password is kept out, so only its encrypted bytes are written, and
            // FullLogging would fetch the config.
            var resolver = new IgnorableSerializerContractResolver();
            resolver.Ignore(typeof(AdAgent), "LdapPassword", "FullLogging");
            CommonStore.SaveSetting(setting, JsonConvert.SerializeObject(agents, new JsonSerializerSettings { ContractResolver = resolver }));
        }

        public static void SaveAdAgents()
        {
            SaveAgents("ad_agents", AdAgents);
        }

        public static void SaveCasAgents()
        {
            SaveAgents("cas_agents", CasAgents);
        }

        /// <summary>
        /// Asks the update server for the newest version of the chosen channel and, when it differs
        /// from the running one, puts it in place of the executable for the next start. The
        /// running executable is kept as .old.
        /// </summary>
        public static void Update()
        {
            // One update at a time; a second caller returns at once.
            if (!Monitor.TryEnter(UpdateLock))
            {
                return;
            }
            try
            {
                var channel = CommonStore.GetSetting("binary", "production");
                var client = new TimeoutWebClient();
                var latest = (Dictionary<string, object>)JsonObject.Deserialize(
                    client.DownloadString($"{ConfigurationManager.AppSettings["UpdateUrl"]}/{channel}/"));
                var version = (string)latest["version"];
                if (version != Assembly.GetExecutingAssembly().GetName().Version.ToString())
                {
                    var exe = GetAssemblyPath();
                    client.DownloadFile((string)latest["url"], exe + ".new");
                    File.Delete(exe + ".old");
                    File.Move(exe, exe + ".old");
                    File.Move(exe + ".new", exe);
                    Logger.Log("Binary updated; it runs from the next start.", LogLevel.Info, new Dictionary<string, string>
                    {
                        {"channel", channel},
                        {"version", version}
                    });
                }
                LastUpdated = DateTime.Now;
            }
            catch (Exception exception)
            {
                Logger.FromException(exception, LogLevel.Error);
            }
            finally
            {
                Monitor.Exit(UpdateLock);
            }
        }

        public static void SwitchBinaryToProduction()
        {
            CommonStore.SaveSetting("binary", "production");
            Update();
        }

        public static void SwitchBinaryToStaging()
        {
            CommonStore.SaveSetting("binary", "staging");
            Update();
        }
    }
}
