/*
 * Keeps an agent's token and server base URL, sends HTTP requests to that server, and caches the
 * agent's JSON configuration. The DaldatorUrl setter cuts any URL down to scheme and host, and
 * DaldatorRequest appends a path to it. GetConfig fetches ConfigEndpoint, formatted with Token,
 * through DaldatorRequest and parses it with JsonObject.Deserialize. GetTableName and
 * WebsocketHost derive a table name and a websocket address from Token and the stored URL.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using PelviVan.Base;


namespace PelviVan.Lib
{
    public class Agent
    {
        [JsonIgnore]
        protected readonly object InternalLock;
        [JsonIgnore]
        protected static readonly TimeSpan ConfigTimeout = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Format string for GetConfig, with Token as argument {0}; it must be set before GetConfig
        /// runs.
        /// </summary>
        [JsonIgnore]
        protected string ConfigEndpoint;
        [JsonIgnore]
        protected DateTime ConfigUpdated;
        [JsonIgnore]
        private string _daldatorUrl;
        public Dictionary<string, dynamic> Config;
        public string Token { get; set; }
        public string Name { get; set; }

        public Agent()
        {
            InternalLock = new object();
        }

        public string DaldatorUrl
        {
            get { return _daldatorUrl; }
            set
            {
                string[] sp = value.Split(new[] { "://" }, StringSplitOptions.None);
                sp = sp.Last().Split(new[] { "/" }, StringSplitOptions.None);
                // Plain http is used only when Common.Debug is set and the host part carries a
                // port; every other case gets https, whatever scheme was given.
                string scheme = Common.Debug && sp.First().Contains(":") ? "http" : "https";
                _daldatorUrl = $"{scheme}://{sp.First()}";
            }
        }

        /// <summary>
        /// The path is appended as is, so it needs a leading "/". Null data sends a GET and reads
        /// the body; any other data is uploaded with the given method.
        /// </summary>
        public string DaldatorRequest(string path, string data = null, string method = null, Dictionary<string, string> headers = null)
        {
            try
            {
                var url = DaldatorUrl + path;
                var client = new TimeoutWebClient();
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        client.Headers.Add(header.Key, header.Value);
                    }
                }
                if (data == null)
                {
                    Stream responseStream = client.OpenRead(url);
                    if (responseStream == null)
                    {
                        throw new ApplicationException("Empty response from DaldaTor server!");
                    }
                    using (var responseReader = new StreamReader(responseStream))
                    return responseReader.ReadToEnd();
                }
                return client.UploadString(url, method, data);
            }
            catch (Exception exception)
            {
                Common.Logger.FromException(exception,
                    Logger.LogLevel.Error,
                    new Dictionary<string, string>
                    {
                        {"path", path},
                        {"method", method}
                    },
                    null, true
                );
                // After logging path and method, the original exception still reaches the caller.
                throw;
            }
        }

        public string GetTableName()
        {
            return $"agent{Token.Replace("-", "")}";
        }

        public string WebsocketHost()
        {
            string socketUrl = DaldatorUrl.Substring(4).Replace(":8000", ":8888");
            string[] socketUrlParts = socketUrl.Split(new[] { "://" }, StringSplitOptions.None);
            string[] subparts = socketUrlParts[1].Split('.');
            string host = string.Join(".", subparts.SkipWhile(v => v == subparts[0]));
            return $"ws{socketUrlParts[0]}://auth.{host}";
        }

        public Dictionary<string, dynamic> GetConfig()
        {
            // A fetch happens only when Config is null or older than one minute.
            if (Config != null && DateTime.Now - ConfigUpdated <= ConfigTimeout)
            {
                return Config;
            }

            string response = DaldatorRequest(string.Format(ConfigEndpoint, Token));
            lock (InternalLock)
            {
                // Throws InvalidCastException unless the top-level JSON is an object.
                Config = (Dictionary<string, object>)JsonObject.Deserialize(response);
                ConfigUpdated = DateTime.Now;
            }

            return Config;
        }
    }
}
