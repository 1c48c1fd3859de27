// Replacement for the OWIN packages (Owin, Microsoft.Owin.Hosting, Microsoft.AspNet.WebApi.Owin),
// which NuGet here does not serve: only what PelviVan calls. WebApp.Start serves the URL with
// HttpListener and hands each request to ASP.NET Web API's own HttpServer.
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        HttpMessageHandler Handler { get; set; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            // Replaces any earlier handler; the real UseWebApi adds Web API to the OWIN pipeline.
            app.Handler = new HttpServer(configuration);
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        private class AppBuilder : global::Owin.IAppBuilder
        {
            public HttpMessageHandler Handler { get; set; }
        }

        /// <summary>
        /// Makes TStartup, calls its Configuration and serves url until disposed.
        /// </summary>
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });
            var listener = new HttpListener();
            listener.Prefixes.Add(url.TrimEnd('/') + "/");
            listener.Start();
            var invoker = new HttpMessageInvoker(app.Handler);
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Serve(invoker, context));
                }
            });
            return listener;
        }

        private static async Task Serve(HttpMessageInvoker invoker, HttpListenerContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
            if (context.Request.HasEntityBody)
            {
                request.Content = new StreamContent(context.Request.InputStream);
                if (context.Request.ContentType != null)
                {
                    request.Content.Headers.TryAddWithoutValidation("Content-Type", context.Request.ContentType);
                }
            }
            foreach (var name in context.Request.Headers.AllKeys)
            {
                request.Headers.TryAddWithoutValidation(name, context.Request.Headers.GetValues(name));
            }

            using (var response = await invoker.SendAsync(request, CancellationToken.None))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                if (response.Content != null)
                {
                    var body = await response.Content.ReadAsByteArrayAsync();
                    // Only status, Content-Type and body go back; the real host passes on all
                    // response headers.
                    context.Response.ContentType = response.Content.Headers.ContentType?.ToString();
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }
    }
}
