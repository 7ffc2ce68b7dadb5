// Stand-in for the OWIN self-host packages (Owin, Microsoft.Owin.Hosting and Web API's OWIN
// adapter), which are not served here. Only the members the pay service calls: WebApp.Start
// creates the Startup, calls its Configuration, and serves the configured Web API on the url
// with HttpListener until it is disposed.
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
        HttpConfiguration WebApiConfiguration { get; set; }
    }

    public static class WebApiAppBuilderExtensions
    {
        /// <summary>
        /// This stub only stores the configuration, so a later call replaces an earlier one and
        /// nothing else runs in a pipeline. The real UseWebApi adds Web API as middleware to the
        /// OWIN pipeline.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            app.WebApiConfiguration = configuration;
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    using global::Owin;

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var app = new AppBuilder();
            var startup = Activator.CreateInstance<TStartup>();
            typeof(TStartup).GetMethod("Configuration").Invoke(startup, new object[] { app });
            return new SelfHost(url, app.WebApiConfiguration);
        }

        private class AppBuilder : IAppBuilder
        {
            public HttpConfiguration WebApiConfiguration { get; set; }
        }

        private class SelfHost : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly HttpServer _server;
            private readonly HttpMessageInvoker _invoker;

            public SelfHost(string url, HttpConfiguration configuration)
            {
                _server = new HttpServer(configuration);
                _invoker = new HttpMessageInvoker(_server, false);
                _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                _listener.Start();
                Task.Run(listen);
            }

            private async Task listen()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    Task.Run(() => handle(context));
                }
            }

            private async Task handle(HttpListenerContext context)
            {
                try
                {
                    var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                    var body = new System.IO.MemoryStream();
                    await context.Request.InputStream.CopyToAsync(body);
                    // A byte-array body can be read again after model binding has read it.
                    request.Content = new ByteArrayContent(body.ToArray());
                    foreach (string name in context.Request.Headers)
                    {
                        var values = context.Request.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                    }
                    using (var response = await _invoker.SendAsync(request, CancellationToken.None))
                    {
                        context.Response.StatusCode = (int)response.StatusCode;
                        foreach (var header in response.Headers)
                            context.Response.Headers.Add(header.Key, string.Join(",", header.Value));
                        byte[] bytes = new byte[0];
                        if (response.Content != null)
                        {
                            bytes = await response.Content.ReadAsByteArrayAsync();
                            // Of the content headers, only Content-Type is copied here. The real
                            // Web API OWIN adapter copies all content headers, such as
                            // Content-Disposition.
                            if (response.Content.Headers.ContentType != null)
                                context.Response.ContentType = response.Content.Headers.ContentType.ToString();
                        }
                        context.Response.ContentLength64 = bytes.Length;
                        await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 500;
                }
                finally
                {
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                _listener.Close();
                _invoker.Dispose();
                _server.Dispose();
            }
        }
    }
}
