using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using MoreLinq;
using Newtonsoft.Json;
using PelviVan.Lib;
using PelviVan.Store;

namespace PelviVan.Base
{
    /// <summary>
    /// Joins one CAS messaging server to the core: its events go to the core, and what the core
    /// cannot take is queued until it can.
    /// </summary>
    public class CasAgent : Agent
    {
        [JsonIgnore]
        private readonly object _processLock = new object();
        [JsonIgnore]
        private string _casToken;
        readonly CasAgentStore _agentStore;

        public CasAgent()
        {
            ConfigEndpoint = "/api/v1/cas/{0}/";
            _agentStore = new CasAgentStore(Common.StoreManager, this);
        }

        public void InitializeStore()
        {
            _agentStore.Create();
        }

        public void DropStore()
        {
            _agentStore.Drop();
        }

        public Dictionary<string, string> GetStatus()
        {
            return new Dictionary<string, string>
            {
                {"name", Name},
                {"queued", _agentStore.GetStatus()}
            };
        }

        /// <summary>
        /// Signs in to the CAS server, unless already signed in and not forced.
        /// </summary>
        public void Bind(bool force)
        {
            GetConfig();
            if (_casToken != null && !force)
            {
                return;
            }

            var response = CasRequest("/api/auth/bind", JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                {"username", (string)Config["username"]},
                {"password", (string)Config["password"]}
            }));
            _casToken = (string)((Dictionary<string, object>)JsonObject.Deserialize(response))["Token"];
        }

        /// <summary>
        /// Like DaldatorRequest, against the CAS server: GET without data, else method (POST when
        /// null). Throws on failure.
        /// </summary>
        public string CasRequest(string path, string data = null, string method = null)
        {
            var client = new TimeoutWebClient();
            client.Headers.Add(HttpRequestHeader.Authorization, $"Bearer {_casToken}");
            var url = (string)GetConfig()["server_url"] + path;
            if (data == null)
            {
                return client.DownloadString(url);
            }
            client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
            return client.UploadString(url, method ?? "POST", data);
        }

        public Dictionary<string, dynamic> SubscribeDomains()
        {
            var response = CasRequest("/api/Messaging/Domains/Subscribe", JsonConvert.SerializeObject(new[] { (string)Config["domain"] }));
            return (Dictionary<string, dynamic>)JsonObject.Deserialize(response);
        }

        /// <summary>
        /// Posts one CAS event to the core; false when the core did not take it.
        /// </summary>
        public bool ProcessMessage(string data)
        {
            try
            {
                DaldatorRequest($"/api/v1/cas/{Token}/messages/", data, null, new Dictionary<string, string>
                {
                    {"Content-Type", "application/json"}
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void AddMessage(string data)
        {
            _agentStore.AddMessage(data);
        }

        /// <summary>
        /// Sends the queued events again and removes those the core took. A run that finds another
        /// one running returns at once.
        /// </summary>
        public void ProcessMessages()
        {
            if (!Monitor.TryEnter(_processLock))
            {
                return;
            }
            try
            {
                var sent = _agentStore.GetMessages().Where(message => ProcessMessage(message.Value)).Select(message => message.Key);
                // Batches keep each DELETE under SQLite's limit on bound parameters.
                foreach (var chunk in sent.Batch(500))
                {
                    _agentStore.DeleteMessages(chunk);
                }
            }
            catch (Exception exception)
            {
                // This runs on a thread of its own, where an exception would end the service.
                Common.Logger.FromException(exception, Lib.Logger.LogLevel.Error, new Dictionary<string, string>
                {
                    {"Token", Token}
                });
            }
            finally
            {
                Monitor.Exit(_processLock);
            }
        }
    }
}
