/*
 * Connects a CAS agent to a websocket server and answers its status and cas messages. The
 * constructor takes the agent's token, binds the agent and builds the socket URI, which carries
 * the token and a URL-encoded JSON status. OnCas turns a message's action into the name of a
 * public OnCas handler and calls it by reflection. The handlers build JSON bodies and send them
 * through the agent's HTTP requests. The handler's true or false result goes back over the socket
 * with the request's uuid.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web;
using PelviVan.Base;
using static PelviVan.Base.Common;
using PelviVan.Lib;

namespace PelviVan.Threads.Websockets
{
    public class CoreCasWebsocketThread : WebsocketThread
    {
        /// <summary>
        /// Supplies the token, config, websocket host and HTTP requests that every handler relies
        /// on; it is set once, in the constructor.
        /// </summary>
        private readonly CasAgent _casAgent;

        public CoreCasWebsocketThread(CasAgent casAgent)
        {
            _casAgent = casAgent;
            Token = _casAgent.Token;
            _casAgent.Bind(false);

            // The status dictionary is serialized to JSON and then URL-encoded, so its braces,
            // quotes and colons can sit in the query string.
            string status = HttpUtility.UrlEncode(JsonConvert.SerializeObject(GetStatus()));
            Uri = string.Format("{0}/ws/?cas={1}&status={2}",
                casAgent.WebsocketHost(),
                _casAgent.Token,
                status);
        }
        
        /// <summary>
        /// When deployed over the network, this reports the last update-check time and the deployed
        /// version. Otherwise it reports the current time and "debug". The constructor and OnStatus
        /// both use it.
        /// </summary>
        private Dictionary<string, object> GetStatus()
        {
            return new Dictionary<string, object>()
            {
                { "status", true },
                { "last_updated", System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed
                    ? System.Deployment.Application.ApplicationDeployment.CurrentDeployment.TimeOfLastUpdateCheck
                    : DateTime.Now },
                { "version", System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed
                    ? System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString()
                    : "debug" }
            };
        }

        /// <summary>
        /// Ignores the incoming message's contents and replies with a freshly built status.
        /// </summary>
        public void OnStatus(Message message)
        {
            Socket.Send(new Message("status", GetStatus()).Dump());
        }

        public void OnCas(Message message)
        {
            // For example, an action that FirstCharToUpper turns into "Delivered" selects
            // OnCasDelivered.
            string methodName = $"OnCas{FirstCharToUpper((string)message.Data["action"])}";
            // GetMethod finds only public methods, so handlers must stay public and return bool.
            // For an unknown action it returns null, Invoke then throws, and the catch reports
            // false.
            MethodInfo methodInfo = this.GetType().GetMethod(methodName);
            
            bool status;
            try
            {
                status = (bool)methodInfo.Invoke(this, new object[] { message });
            }
            catch(Exception e)
            {
                status = false;
                Base.Common.Logger.FromException(e, Lib.Logger.LogLevel.Error);
            }
            
            // A missing uuid in the request throws here, outside the try.
            Message cas = new Message("cas", new Dictionary<string, object>
            {
                { "uuid", message.Data["uuid"] },
                { "status", status }
            });

            Socket.Send(cas.Dump());
        }

        /// <summary>
        /// Null becomes an empty string, and reserved characters are percent-escaped so they cannot
        /// change the URL path. For example, "A/B 1" becomes "A%2FB%201".
        /// </summary>
        private static string PathSegment(object value)
        {
            return System.Uri.EscapeDataString(Convert.ToString(value) ?? string.Empty);
        }

        /// <summary>
        /// Keeps only the last space-separated word of the device's Address, so "a b c" yields "c".
        /// The domain from config is inserted without escaping.
        /// </summary>
        private string GetMailboxAddress(string deviceSymbol)
        {
            string response = _casAgent.CasRequest(
                $"/api/core/staff/device/{PathSegment(deviceSymbol)}/{_casAgent.Config["domain"]}");
            
            return ((string)JsonConvert
                .DeserializeObject<Dictionary<string, object>>(response)["Address"]).Split(' ').Last();
        }

        /// <summary>
        /// Repeats the same staff-device request as GetMailboxAddress; each lookup makes its own
        /// call.
        /// </summary>
        private string GetEmployeeId(string deviceSymbol)
        {
            string response = _casAgent.CasRequest(
                $"/api/core/staff/device/{PathSegment(deviceSymbol)}/{_casAgent.Config["domain"]}");
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(response)["EmployeeID"].ToString();
        }

        /// <summary>
        /// Any exception is logged with the token and turned into false, and the response body is
        /// discarded.
        /// </summary>
        public bool CasRequest(string url, string data, string method)
        {
            try
            {
                _casAgent.CasRequest(url, data, method);
                return true;
            }
            catch(Exception e)
            {
                Base.Common.Logger.FromException(e, Lib.Logger.LogLevel.Error, new Dictionary<string, string>
                {
                    { "Token", Token }
                });
                return false;
            }
        }

        /// <summary>
        /// Sends a PATCH marking the message Sent, with the local time formatted as month/day/year
        /// and 24-hour time.
        /// </summary>
        public bool OnCasDelivered(Message message)
        {
            Dictionary<string, object> update = new Dictionary<string, object>();
            update.Add("MessageID", message.Data["message_id"]);
            update.Add("DeliveryStatus", "Sent");
            update.Add("DeliveredTimestamp", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            update.Add("DeliveredStatusMessage", "Message delivered to device.");
            update.Add("isDelivered", true);

            string data = JsonConvert.SerializeObject(update);
            return CasRequest($"/api/Messaging/Domains/{_casAgent.Config["domain"]}/Devices/{PathSegment(message.Data["device_symbol"])}/Messages/{PathSegment(message.Data["message_id"])}", data, "PATCH");
        }

        /// <summary>
        /// The mailbox lookup runs outside CasRequest's try, so a failure there reaches OnCas and
        /// is reported as false. DeletedTimestamp is serialized as JSON null.
        /// </summary>
        public bool OnCasRead(Message message)
        {
            string mailbox = GetMailboxAddress((string)message.Data["device_symbol"]);
            Dictionary<string, object> update = new Dictionary<string, object>();
            update.Add("MessageID", message.Data["message_id"]);
            update.Add("MailboxAddress", mailbox);
            update.Add("Folder", "Inbox");
            update.Add("IsRead", true);
            update.Add("ReadTimestamp", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
            update.Add("IsDeleted", false);
            update.Add("DeletedTimestamp", null);
            update.Add("StatusMessage", "Message read.");

            string data = JsonConvert.SerializeObject(update);
            return CasRequest($"/api/Messaging/Folders/inbox/Messages/{PathSegment(message.Data["message_id"])}?mailbox={PathSegment(mailbox)}", data, "PATCH");
        }

        /// <summary>
        /// Posts an Accept selection, with the employee ID as StafferKey, to the workflow
        /// instance's $Respond endpoint.
        /// </summary>
        public bool OnCasAccepted(Message message)
        {
            Dictionary<string, string> postData = new Dictionary<string, string>();
            postData.Add("Selection", "Accept");
            postData["StafferKey"] = GetEmployeeId((string)message.Data["device_symbol"]);
            string data = JsonConvert.SerializeObject(postData);
            return CasRequest($"/API/Workflows/Instances/{PathSegment(message.Data["instance_id"])}/$Respond", data, "post");
        }

        /// <summary>
        /// Works like OnCasAccepted, but posts a Reject selection.
        /// </summary>
        public bool OnCasRejected(Message message)
        {
            Dictionary<string, string> postData = new Dictionary<string, string>();
            postData.Add("Selection", "Reject");
            postData["StafferKey"] = GetEmployeeId((string)message.Data["device_symbol"]);
            string data = JsonConvert.SerializeObject(postData);
            return CasRequest($"/API/Workflows/Instances/{PathSegment(message.Data["instance_id"])}/$Respond", data, "post");
        }
    }
}
