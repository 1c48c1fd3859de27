using Microsoft.Owin.Hosting;
using PelviVan.Api;
using PelviVan.Base;
using PelviVan.Lib;

namespace PelviVan.Threads
{
    public class UiThread : BaseServiceThread
    {
        public override void Run() {
            // The web app stays hosted until Stop is signalled; disposing it shuts it down.
            using (WebApp.Start<UiWebApi>(StartUri())) {
                Stop.WaitOne();
            }
        }

        private static string StartUri() {
            // ExposeAll listens on all interfaces, otherwise only localhost.
            if (!Common.ExposeAll) return "http://localhost:8080";
            else return "http://*:8080";
        }
    }
}
