/*
 * Serves one HTTP request of the mobile API. The constructor captures the ASP.NET Core context,
 * the partition prefix taken from the URL and the rest of the path, and ProcessRequest does all
 * the work. It first makes sure the shared prefix-to-partition-id map has been loaded from the
 * partitions table, then resolves the prefix. Next it passes the Basic credentials and device
 * headers to an ApiMobileClient bound to that partition, and matches method and path against a
 * fixed route list. GET list routes receive the revision query value, and POST routes deserialize
 * a JSON body and save it. Every outcome, errors included, is written as a JSON body with an
 * explicit length.
 */
using NLog;
using System;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.Json;
using Dapper;

namespace GarroVia
{
    /// <summary>
    /// One instance per request: the instance fields hold only that request's data, while the
    /// partition map and its flags are static and shared by every request.
    /// </summary>
    internal class ApiRequestHandler
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Shared by reading and writing. Case-insensitive matching lets request bodies use any
        /// casing for property names; it has no effect on serialized output.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private readonly Microsoft.AspNetCore.Http.HttpContext context;
        /// <summary>
        /// First path segment that selects the partition, e.g. api1 in /api1/api/clients. Null
        /// becomes empty, which never resolves because blank prefixes are never put in the map.
        /// </summary>
        private readonly string partitionPrefix;
        private readonly string requestPath;
        private readonly AppSettings appSettings;

        /// <summary>
        /// Set to true only after a successful load. It is volatile so the unlocked check in
        /// ReloadPartitions sees the value written inside the lock by another thread.
        /// </summary>
        private static volatile bool partitionsLoaded = false;
        private static readonly object partitionSync = new object();
        /// <summary>
        /// Replaced as a whole on reload rather than edited in place, so a reader holding the lock
        /// sees either the complete old map or the complete new one. Keys ignore case, so API1 and
        /// api1 resolve to the same partition.
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, long> partitionMap =
            new System.Collections.Generic.Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        public ApiRequestHandler(Microsoft.AspNetCore.Http.HttpContext context, string partitionPrefix, string requestPath, AppSettings appSettings)
        {
            this.context = context;
            this.partitionPrefix = partitionPrefix ?? string.Empty;
            this.requestPath = requestPath;
            this.appSettings = appSettings;
        }

        /// <summary>
        /// Loads active partitions into the shared map once per process, unless forceReload is set.
        /// Repeating the check inside the lock means concurrent first requests query the database
        /// only once; the others wait and then return at the second check.
        /// </summary>
        public static void ReloadPartitions(AppSettings appSettings, bool forceReload = false)
        {
            if (!forceReload && partitionsLoaded)
            {
                return;
            }

            lock (partitionSync)
            {
                if (!forceReload && partitionsLoaded)
                {
                    return;
                }

                // Cleared before the query, so if a forced reload throws, the flag stays false and
                // the next request retries. The previous map stays in use meanwhile.
                partitionsLoaded = false;

                var map = new System.Collections.Generic.Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

                using (DbConnection connection = ConnectionUtils.GetConnection(appSettings))
                {
                    connection.Open();

                    var partitions = connection.Query<Partitions>("select * from partitions where active = @activeTrue",
                        new { activeTrue = true }).ToList();
                    
                    foreach (Partitions partition in partitions)
                    {
                        // Rows with a blank prefix cannot be routed and are dropped.
                        if (string.IsNullOrWhiteSpace(partition.prefix_url))
                        {
                            continue;
                        }

                        string key = partition.prefix_url.Trim();
                        // Uses indexer assignment rather than Add, so duplicate prefixes (after
                        // trimming and ignoring case) do not throw; the last row read wins.
                        map[key] = partition.id;
                    }

                    partitionMap = map;
                    partitionsLoaded = true;

                    logger.Info("HTTP API partition list reloaded. Count: {0}", map.Count);
                    // Second pass, used only for logging: one line per routable prefix. Duplicates
                    // are logged each time even though the map keeps one entry.
                    foreach (Partitions partition in partitions)
                    {
                        if (string.IsNullOrWhiteSpace(partition.prefix_url))
                        {
                            continue;
                        }

                        logger.Info("HTTP endpoint '/{0}/api/...'", partition.prefix_url.Trim());
                    }
                }
            }
        }

        /// <summary>
        /// Takes the same lock as ReloadPartitions. For an unknown prefix it returns false with
        /// partitionId 0.
        /// </summary>
        private static bool TryResolvePartitionId(string partitionPrefix, out long partitionId)
        {
            lock (partitionSync)
            {
                return partitionMap.TryGetValue(partitionPrefix ?? string.Empty, out partitionId);
            }
        }

        public void ProcessRequest()
        {
            try
            {
                // e.g. "/API/Clients/" becomes "/api/clients", so routes match regardless of case
                // and of one trailing slash.
                string requestPathNormalized = NormalizePath(requestPath);
                // Upper-cased so that "get" and "GET" hit the same routes.
                string method = context.Request.Method == null
                    ? string.Empty
                    : context.Request.Method.ToUpperInvariant();

                // Держим список разделов актуальным для роутинга `/api1/`, `/api2/` и т.д.
                ReloadPartitions(appSettings);

                // An unknown prefix gives 404 before any credentials are read.
                if (!TryResolvePartitionId(partitionPrefix, out long partitionId))
                {
                    throw new HttpApiException(404, "Partition route not found");
                }

                // The client is disposed when this block ends, including when a route throws or no
                // route matches before the 404 below.
                using (ApiMobileClient apiClient = new ApiMobileClient(partitionId, appSettings))
                {
                    // ReadUserName must run before ReadPassword, because it is the one that turns
                    // a missing or malformed header into 401. Authorization also comes before
                    // route matching, so bad credentials on an unknown path yield 401, not 404.
                    var username = ReadUserName();
                    var password = ReadPassword();
                    var clientMeta = ReadClientMeta();
                    apiClient.CheckAuthorization(username, password, clientMeta);

                    // Routes are checked in order and each returns after writing. Revision and
                    // settings are serialized from objects, while the list routes below pass
                    // through JSON text that the client object already built.
                    if (method == "GET" && requestPathNormalized == "/api/revision")
                    {
                        WriteJson(200, apiClient.GetRevision());
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/settings")
                    {
                        WriteJson(200, apiClient.GetSettings());
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/clients")
                    {
                        WriteRawJson(200, apiClient.GetClients(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/client-categories")
                    {
                        WriteRawJson(200, apiClient.GetClientCategories(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/payment-types")
                    {
                        WriteRawJson(200, apiClient.GetPaymentTypes(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/price-types")
                    {
                        WriteRawJson(200, apiClient.GetPriceTypes(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/products")
                    {
                        WriteRawJson(200, apiClient.GetProducts(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/product-units")
                    {
                        WriteRawJson(200, apiClient.GetProductUnits(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/product-prices")
                    {
                        WriteRawJson(200, apiClient.GetProductPrices(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/product-categories")
                    {
                        WriteRawJson(200, apiClient.GetProductCategories(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/stocks")
                    {
                        WriteRawJson(200, apiClient.GetStocks(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/routes")
                    {
                        WriteRawJson(200, apiClient.GetRoutes(ReadRevision()));
                        return;
                    }

                    if (method == "GET" && requestPathNormalized == "/api/debts")
                    {
                        WriteRawJson(200, apiClient.GetDebts(ReadRevision()));
                        return;
                    }

                    // The body is parsed before anything is saved. An empty or unparsable body
                    // becomes 400 inside ReadJson, and SaveOrder is never called.
                    if (method == "POST" && requestPathNormalized == "/api/orders")
                    {
                        OrderRequest request = ReadJson<OrderRequest>();
                        apiClient.SaveOrder(request);
                        WriteJson(200, new ApiOkResponse { ok = true });
                        return;
                    }

                    if (method == "POST" && requestPathNormalized == "/api/visits")
                    {
                        VisitRequest request = ReadJson<VisitRequest>();
                        apiClient.SaveVisit(request);
                        WriteJson(200, new ApiOkResponse { ok = true });
                        return;
                    }
                }

                // Reached when no method and path pair matched, e.g. POST /api/clients or DELETE
                // /api/orders.
                throw new HttpApiException(404, "Route not found");
            }
            catch (HttpApiException apiEx)
            {
                // Expected failures keep their own status code and message in the response body.
                logger.Error(apiEx, "HTTP API error {0} {1}", context.Request.Method, GetRawUrl(context));
                WriteJson(apiEx.StatusCode, new ApiErrorResponse { ok = false, error = apiEx.Message });
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full, but the client sees only a generic 500
                // message.
                logger.Error(ex, "HTTP request processing error {0} {1}", context.Request.Method, GetRawUrl(context));
                WriteJson(500, new ApiErrorResponse { ok = false, error = "Internal server error" });
            }
        }


        /// <summary>
        /// Missing headers become empty strings. ClientIp is empty when the connection has no
        /// remote address.
        /// </summary>
        private HttpClientMeta ReadClientMeta()
        {
            return new HttpClientMeta
            {
                ProtocolVersion = ReadHeader("X-Protocol-Version"),
                AppVersion = ReadHeader("X-App-Version"),
                OsVersion = ReadHeader("X-Os-Version"),
                DeviceModel = ReadHeader("X-Device-Model"),
                ClientIp = context.Connection.RemoteIpAddress?.ToString() ?? string.Empty
            };
        }

        /// <summary>
        /// Path plus raw query string, used only in error log lines; a missing path is logged as
        /// "/".
        /// </summary>
        private static string GetRawUrl(Microsoft.AspNetCore.Http.HttpContext context)
        {
            var q = context.Request.QueryString.Value ?? "";
            return (context.Request.Path.Value ?? "/") + q;
        }

        /// <summary>
        /// Only one trailing slash is removed, so "/api/clients//" ends as "/api/clients/" and
        /// matches no route. A lone "/" is kept as is.
        /// </summary>
        private string NormalizePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return "/";
            }

            path = path.Trim();
            if (path.Length > 1 && path.EndsWith("/"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            return path.ToLowerInvariant();
        }

        /// <summary>
        /// StringValues.ToString joins repeated header values with commas. An absent or blank
        /// header gives an empty string, and other values are trimmed.
        /// </summary>
        private string ReadHeader(string name)
        {
            string value = context.Request.Headers[name].ToString();
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Accepts the scheme word in any case. After Base64 and UTF-8 decoding, the text is split
        /// at the first colon, so "user:pa:ss" gives "user". Bad Base64, no colon at all, or a
        /// colon at position 0 (empty user name) are all rejected with 401.
        /// </summary>
        private string ReadUserName()
        {
            string auth = ReadHeader("Authorization");
            if (string.IsNullOrWhiteSpace(auth) || !auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpApiException(401, "Authorization header is required");
            }

            string encoded = auth.Substring("Basic ".Length).Trim();
            string decoded;
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            }
            catch
            {
                throw new HttpApiException(401, "Invalid Authorization header");
            }

            int index = decoded.IndexOf(':');
            if (index <= 0)
            {
                throw new HttpApiException(401, "Invalid Authorization header");
            }

            return decoded.Substring(0, index);
        }

        /// <summary>
        /// Does no checks of its own and depends on ReadUserName having accepted the same header.
        /// Everything after the first colon is the password, so "user:pa:ss" gives "pa:ss" and
        /// "user:" gives an empty string.
        /// </summary>
        private string ReadPassword()
        {
            string auth = ReadHeader("Authorization");
            string encoded = auth.Substring("Basic ".Length).Trim();
            string decoded = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            int index = decoded.IndexOf(':');
            return decoded.Substring(index + 1);
        }

        /// <summary>
        /// e.g. ?revision=42 gives 42, while a missing, empty or non-numeric value such as
        /// ?revision=abc gives 0.
        /// </summary>
        private long ReadRevision()
        {
            long revision;
            if (!long.TryParse(context.Request.Query["revision"].ToString(), out revision))
            {
                revision = 0L;
            }

            return revision;
        }

        /// <summary>
        /// Reads the whole body as UTF-8 text, and disposing the reader also disposes the body
        /// stream. A blank body is rejected with 400 before any parsing.
        /// </summary>
        private T ReadJson<T>()
        {
            string body;
            using (var reader = new System.IO.StreamReader(context.Request.Body, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }

            if (string.IsNullOrWhiteSpace(body))
            {
                throw new HttpApiException(400, "Request body is empty");
            }

            try
            {
                T value = JsonSerializer.Deserialize<T>(body, JsonOptions);
                if (value == null)
                {
                    throw new HttpApiException(400, "Invalid JSON body: deserialized null");
                }
                return value;
            }
            catch (Exception ex)
            {
                // Any deserialization failure, including a type mismatch in a field, becomes 400
                // with the serializer's message appended.
                throw new HttpApiException(400, "Invalid JSON body: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets status and content type before the body. ContentLength is the UTF-8 byte count, not
        /// the character count, so a Cyrillic letter counts as two. Write failures are swallowed,
        /// so the caller never learns that the response was lost.
        /// </summary>
        private void WriteJson(int statusCode, object body)
        {
            try
            {
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "application/json; charset=utf-8";
                string json = JsonSerializer.Serialize(body, JsonOptions);
                byte[] response = Encoding.UTF8.GetBytes(json);
                context.Response.ContentLength = response.Length;
                context.Response.Body.Write(response, 0, response.Length);
            }
            catch
            {
                // Ignore write errors for closed sockets.
            }
        }

        /// <summary>
        /// Writes already-serialized JSON unchanged, with no second serialization. A null result is
        /// sent as an empty array, "[]".
        /// </summary>
        private void WriteRawJson(int statusCode, string json)
        {
            try
            {
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "application/json; charset=utf-8";

                string value = json ?? "[]";
                byte[] response = Encoding.UTF8.GetBytes(value);
                context.Response.ContentLength = response.Length;
                context.Response.Body.Write(response, 0, response.Length);
            }
            catch
            {
                // Ignore write errors for closed sockets.
            }
        }
    }
}
