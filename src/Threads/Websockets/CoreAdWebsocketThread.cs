/*
 * Runs the websocket link for an AD agent. The constructor builds the connection URI from the
 * agent's websocket host and token, adding the current status as URL-encoded JSON. Each On*
 * handler takes a Message, sends a reply of the same name, and for force, update and binary then
 * acts on the agent or on Common.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using PelviVan.Base;
using PelviVan.Lib;
using Logger = PelviVan.Lib.Logger;

namespace PelviVan.Threads.Websockets
{
    public class CoreAdWebsocketThread : WebsocketThread
    {
        private readonly AdAgent _adAgent;

        public CoreAdWebsocketThread(AdAgent adAgent)
        {
            _adAgent = adAgent;

            Token = _adAgent.Token;

            // The status is serialized once here, so the URI carries a snapshot taken at
            // construction.
            var urlEncodedStatus = HttpUtility.UrlEncode(JsonConvert.SerializeObject(GetStatus()));
            Uri = $"{adAgent.WebsocketHost()}/ws/{Token}/?status={urlEncodedStatus}&ad={_adAgent.Token}";
        }

        private Dictionary<string, object> GetStatus()
        {
            // Collects sync time, last update, host name and assembly version; "environment" is
            // always "Production".
            return new Dictionary<string, object>
            {
                {"status", true},
                {"last_synced", _adAgent.LastSynced},
                {"last_updated", Common.LastUpdated},
                {"hostname", Environment.MachineName},
                {"environment", "Production"},
                {"version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString()}
            };
        }

        public void OnStatus(Message message)
        {
            Socket.Send(new Message("status", GetStatus()).Dump());
        }

        public void OnForce(Message message)
        {
            Common.Logger.Log("Force sync message received.",
                Logger.LogLevel.Info,
                new Dictionary<string, string>
                {
                    {"Token", Token}
                },
                null,
                true
            );
            // The acknowledgement goes out before ForceSync, so the server gets a reply even if
            // the sync is slow or throws.
            Socket.Send(new Message("force", new Dictionary<string, object>
            {
                {"status", true}
            }).Dump());
            _adAgent.ForceSync();
        }

        public void OnAuth(Message message)
        {
            // The reply echoes the username and the boolean result, never the password.
            bool result = _adAgent.Authenticate((string)message.Data["username"], (string)message.Data["password"]);
            Socket.Send(new Message("auth", new Dictionary<string, object>
            {
                {"status", result},
                {"username", message.Data["username"]}
            }).Dump());
        }

        public void OnUpdate(Message message)
        {
            Common.Logger.Log("Update message received.",
                Logger.LogLevel.Info,
                new Dictionary<string, string>
                {
                    {"Token", Token}
                },
                null,
                true
            );
            // Acknowledged before Common.Update runs, like the force handler.
            Socket.Send(new Message("update", new Dictionary<string, object>
            {
                {"status", true}
            }).Dump());
            Common.Update();
        }

        public void OnBinary(Message message)
        {
            Common.Logger.Log("Binary change message received.",
                Logger.LogLevel.Verbose,
                new Dictionary<string, string>
                {
                    {"Token", Token},
                    {"target", (string)message.Data["version"]}
                },
                null,
                true
            );
            Socket.Send(new Message("binary", new Dictionary<string, object>
            {
                {"status", true}
            }).Dump());
            // Any version other than "production" or "staging" has already been acknowledged with
            // status true but switches nothing.
            switch ((string)message.Data["version"])
            {
                case "production":
                    Common.SwitchBinaryToProduction();
                    break;
                case "staging":
                    Common.SwitchBinaryToStaging();
                    break;
                default:
                    return;
            }
        }
    }
}
