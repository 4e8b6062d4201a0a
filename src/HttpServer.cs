/*
 * Hosts the program's Kestrel web server on one port, plain HTTP/1.1 or HTTPS, and routes requests
 * to the admin and API handlers. StartListener loads partitions, builds the host, installs request
 * logging, static files, admin and API routes and a 404 fallback, then blocks in app.Run.
 * RequestStop, called from another thread, sets Stopped before stopping the host, so the error
 * caused by shutdown is not logged. Admin requests can trigger ReloadPartitions through a static
 * delegate.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Logging;
using NLog;

namespace GarroVia
{
    internal class HttpServer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Read while Kestrel is configured, so port, HTTPS and certificate settings take effect
        /// only on the next StartListener call.
        /// </summary>
        private readonly AppSettings appSettings;
        private WebApplication app;
        public bool isStarted;
        public bool Stopped;

        public HttpServer(AppSettings appSettings)
        {
            this.appSettings = appSettings;
            // This static delegate holds the most recently constructed server, so a second
            // instance replaces the first one's reload target.
            AdminRequestHandler.ReloadPartitionsAction = () => ReloadPartitions();
        }

        public void StartListener()
        {
            try
            {
                Stopped = false;
                isStarted = true;

                // Failures here are logged inside ReloadPartitions and not rethrown, so the server
                // still starts.
                ReloadPartitions();

                var builder = WebApplication.CreateBuilder(new WebApplicationOptions
                {
                    ContentRootPath = AppContext.BaseDirectory,
                    WebRootPath = "wwwroot"
                });

                builder.Logging.ClearProviders();
                builder.WebHost.ConfigureKestrel(options =>
                {
                    options.ListenAnyIP(appSettings.portHttp, listenOptions =>
                    {
                        listenOptions.Protocols = HttpProtocols.Http1;

                        if (appSettings.useHttps)
                        {
                            var certPath = appSettings.certPath;
                            var certPassword = appSettings.certPassword;

                            // With no certificate path set, a default file name relative to the
                            // base directory is used together with its own password.
                            if (string.IsNullOrWhiteSpace(certPath))
                            {
                                certPath = "cert-default.pfx";
                                certPassword = "CERT_PASSWORD_PLACEHOLDER";
                            }

                            var fullPath = Path.IsPathRooted(certPath)
                                ? certPath
                                : Path.Combine(AppContext.BaseDirectory, certPath);

                            listenOptions.UseHttps(fullPath, certPassword);
                        }
                    });

                    // The admin and API handlers run synchronously, and Kestrel otherwise throws
                    // on blocking reads or writes of request and response streams.
                    options.AllowSynchronousIO = true;
                });

                app = builder.Build();

                // Request logging goes first so that it wraps static files, endpoints and the
                // fallback and can catch their exceptions.
                UseRequestLogging(app);
                UseStaticFiles(app);
                MapAdmin(app);
                MapApi(app);
                MapFallback(app);

                logger.Info("Starting {0} server on port {1}",
                    appSettings.useHttps ? "HTTPS" : "HTTP",
                    appSettings.portHttp);

                // Blocks the calling thread until the host shuts down, for example through
                // RequestStop.
                app.Run();
            }
            catch (Exception ex)
            {
                if (!Stopped)
                {
                    logger.Error(ex, "HTTP/S server error on port {0}", appSettings.portHttp);
                }
            }
            finally
            {
                // Runs on normal shutdown and on failure alike, so isStarted reflects that the
                // listener has returned.
                isStarted = false;
                logger.Info("HTTP/S server on port {0} stopped", appSettings.portHttp);
            }
        }

        public void RequestStop()
        {
            Stopped = true;
            try
            {
                // Errors during shutdown are swallowed, and a null app, meaning the host was never
                // built, is skipped.
                app?.StopAsync().GetAwaiter().GetResult();
            }
            catch
            {
            }
        }

        public void ReloadPartitions()
        {
            try
            {
                ApiRequestHandler.ReloadPartitions(appSettings, true);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "ReloadPartitions");
            }
        }

        private static void UseRequestLogging(WebApplication app)
        {
            app.Use(async (context, next) =>
            {
                try
                {
                    var rawUrl = GetRawUrl(context);
                    var remoteIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                    logger.Trace("HTTP request {0} {1} from {2}", context.Request.Method, rawUrl, remoteIp);
                    await next();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "HTTP request error {0} {1}", context.Request.Method, GetRawUrl(context));
                    // Once headers are sent the status can no longer change, so the 500 text is
                    // written only before that.
                    if (!context.Response.HasStarted)
                    {
                        await WriteText(context, StatusCodes.Status500InternalServerError, "Internal Server Error");
                    }
                }
            });
        }

        private void MapAdmin(WebApplication app)
        {
            RequestDelegate adminDelegate = context =>
            {
                AdminRequestHandler.Handle(context);
                return Task.CompletedTask;
            };

            // Both routes cover the bare /admin prefix and any deeper path with the same handler.
            app.Map("/admin", adminDelegate);
            app.Map("/admin/{**path}", adminDelegate);
        }

        private static void UseStaticFiles(WebApplication app)
        {
            app.UseStaticFiles();
        }

        private void MapApi(WebApplication app)
        {
            RequestDelegate apiDelegate = context =>
            {
                // For "/shop/api/orders/5", part is "shop" and path is "orders/5", which gives
                // apiPath "/api/orders/5".
                var part = Convert.ToString(context.Request.RouteValues["partition"]) ?? string.Empty;
                var path = Convert.ToString(context.Request.RouteValues["path"]) ?? string.Empty;
                // An empty tail becomes "/api"; otherwise leading slashes are trimmed, so "x/y"
                // gives "/api/x/y".
                var apiPath = string.IsNullOrWhiteSpace(path) ? "/api" : "/api/" + path.TrimStart('/');

                var handler = new ApiRequestHandler(context, part, apiPath, appSettings);
                handler.ProcessRequest();
                return Task.CompletedTask;
            };

            // The first segment is taken as the partition name, so any "/{name}/api" path reaches
            // the API handler, whatever its partition name.
            app.Map("/{partition}/api", apiDelegate);
            app.Map("/{partition}/api/{**path}", apiDelegate);
        }

        private static void MapFallback(WebApplication app)
        {
            // Only requests that no static file, admin or API route has handled reach this.
            app.MapFallback(context => WriteText(context, StatusCodes.Status404NotFound, "Not Found"));
        }

        private static string GetRawUrl(HttpContext context)
        {
            // A missing path is treated as "/", and the query string keeps its leading "?", e.g.
            // "/a/api/x?q=1".
            return (context.Request.Path.Value ?? "/") + context.Request.QueryString.Value;
        }

        private static Task WriteText(HttpContext context, int statusCode, string body)
        {
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "text/plain; charset=utf-8";
            // A null body is written as an empty response.
            return context.Response.WriteAsync(body ?? string.Empty, Encoding.UTF8);
        }
    }
}
