using System.Linq;
using PelviVan.Base;
using PelviVan.Lib;
using WebSocketSharp;

namespace PelviVan.Threads.Websockets
{
    public class CasWebsocketThread : WebsocketThread
    {
        private readonly CasAgent _casAgent;

        public static string Host(string url) {
            return url.Split(new[] { "://" }, System.StringSplitOptions.None).Last().Split('?').First().Split('/').First().Split('@').Last().Split(':').First();
        }

        public CasWebsocketThread (CasAgent casAgent) {
            _casAgent = casAgent;
            _casAgent.Bind(false);
            Token = casAgent.Token;
            var rawUri = _casAgent.SubscribeDomains()["Url"];
            var proxyHost = Host(_casAgent.Config["server_url"]);
            var wssHost = Host(rawUri);
            // Points the subscribe URL at the server_url host; Replace swaps every occurrence of
            // that host text.
            Uri = ((string)rawUri).Replace(wssHost, proxyHost);
        }

        protected override void OnMessage(object sender, MessageEventArgs eventArgs) {
            // Messages ProcessMessage does not handle are queued with AddMessage.
            if (!_casAgent.ProcessMessage(eventArgs.Data)) {
                _casAgent.AddMessage(eventArgs.Data);
            }
        }
    }
}
