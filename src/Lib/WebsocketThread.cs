using System;
using System.Collections.Generic;
using System.Security.Authentication;
using System.Threading;
using PelviVan.Base;
using WebSocketSharp;

namespace PelviVan.Lib
{
    /// <summary>
    /// One websocket connection. Run returns when the socket closes or Stop is set, and the
    /// monitor thread then opens a new one.
    /// </summary>
    public abstract class WebsocketThread : BaseServiceThread
    {
        public string Token;
        public string Uri;
        public WebSocket Socket;

        public override void Run()
        {
            var closed = new ManualResetEvent(false);
            using (Socket = new WebSocket(Uri))
            {
                // websocket-sharp offers only TLS 1.0 unless told otherwise.
                if (Socket.IsSecure)
                {
                    Socket.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
                }
                Socket.OnMessage += OnMessage;
                Socket.OnClose += (sender, eventArgs) => closed.Set();
                Socket.Connect();
                if (Socket.ReadyState == WebSocketState.Open)
                {
                    WaitHandle.WaitAny(new WaitHandle[] { closed, Stop });
                }
            }
        }

        /// <summary>
        /// Calls the public handler named after the message type, "status" → OnStatus. An
        /// unknown type or a failing handler is logged and the connection stays.
        /// </summary>
        protected virtual void OnMessage(object sender, MessageEventArgs eventArgs)
        {
            try
            {
                var message = Message.Parse(eventArgs.Data);
                var handler = GetType().GetMethod($"On{FirstCharToUpper(message.Type)}", new[] { typeof(Message) });
                if (handler == null)
                {
                    throw new ArgumentException($"Unknown message type \"{message.Type}\".");
                }
                handler.Invoke(this, new object[] { message });
            }
            catch (Exception exception)
            {
                Common.Logger.FromException(exception.InnerException ?? exception, Logger.LogLevel.Error, new Dictionary<string, string>
                {
                    {"Token", Token}
                });
            }
        }

        public static string FirstCharToUpper(string value)
        {
            return string.IsNullOrEmpty(value) ? value : char.ToUpper(value[0]) + value.Substring(1);
        }
    }
}
