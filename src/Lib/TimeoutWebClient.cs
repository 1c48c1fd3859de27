/*
 * Extends WebClient so each request it creates carries Timeout, in milliseconds and 30000 unless
 * changed.
 */
using System;
using System.Net;

namespace PelviVan.Lib
{
    public class TimeoutWebClient : WebClient
    {
        public int Timeout { get; set; }

        public TimeoutWebClient()
        {
            Timeout = 30000;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var request = base.GetWebRequest(address);
            request.Timeout = Timeout;
            return request;
        }
    }
}
