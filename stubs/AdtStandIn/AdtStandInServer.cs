// Stand-in for the Azure Digital Twins service and its sign-in service, which cannot be had here.
// A small HTTPS server on 127.0.0.1 with an in-memory store of models and twins, answering the
// calls that ClientLibrary makes through the Azure SDK, a client-credentials token endpoint, and,
// as an HTTP proxy, only the sign-in library's instance discovery request.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Streaming.Stubs.AdtStandIn
{
    /// <summary>
    /// The local Azure Digital Twins stand-in server.
    /// </summary>
    public sealed class AdtStandInServer : IDisposable
    {
        /// <summary>
        /// The public host of the sign-in library's instance discovery; the only host the proxy tunnels to (itself).
        /// </summary>
        public const string DiscoveryHost = "login.microsoftonline.com";

        private readonly TcpListener _listener;
        private readonly X509Certificate2 _localhostCertificate;
        private readonly X509Certificate2 _discoveryCertificate;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly ConcurrentDictionary<string, JsonObject> _models = new ConcurrentDictionary<string, JsonObject>();
        private readonly ConcurrentDictionary<string, JsonObject> _twins = new ConcurrentDictionary<string, JsonObject>();
        private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();
        private readonly object _twinLock = new object();

        /// <summary>
        /// Creates the server on 127.0.0.1.
        /// </summary>
        /// <param name="port">The port; 0 picks a free one.</param>
        /// <param name="localhostCertificate">The certificate for localhost, with its private key.</param>
        /// <param name="discoveryCertificate">The certificate for <see cref="DiscoveryHost"/>, with its private key.</param>
        public AdtStandInServer(int port, X509Certificate2 localhostCertificate, X509Certificate2 discoveryCertificate)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _localhostCertificate = localhostCertificate;
            _discoveryCertificate = discoveryCertificate;
        }

        /// <summary>
        /// The port the server listens on.
        /// </summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// The base address of the service: https://localhost:port/.
        /// </summary>
        public Uri Endpoint => new Uri($"https://localhost:{Port}/");

        /// <summary>
        /// Starts accepting connections.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoopAsync);
        }

        /// <summary>
        /// Stops the server.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
        }

        private async Task AcceptLoopAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => HandleConnectionAsync(client));
            }
        }

        private async Task HandleConnectionAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream network = client.GetStream();
                    byte[] first = new byte[1];
                    if (await client.Client.ReceiveAsync(first, SocketFlags.Peek).ConfigureAwait(false) == 0)
                    {
                        return;
                    }

                    // 0x16 starts a TLS handshake: a direct call to the service. Anything else is a
                    // plain-text proxy request.
                    if (first[0] == 0x16)
                    {
                        using (var tls = new SslStream(network))
                        {
                            await tls.AuthenticateAsServerAsync(_localhostCertificate).ConfigureAwait(false);
                            await ServeAsync(tls, false).ConfigureAwait(false);
                        }
                        return;
                    }

                    HttpRequest connect = await HttpRequest.ReadAsync(network).ConfigureAwait(false);
                    if (connect == null || connect.Method != "CONNECT" || !string.Equals(connect.Target.Split(':')[0], DiscoveryHost, StringComparison.OrdinalIgnoreCase))
                    {
                        await WriteResponseAsync(network, 403, null, null).ConfigureAwait(false);
                        return;
                    }

                    byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                    await network.WriteAsync(established, 0, established.Length).ConfigureAwait(false);
                    using (var tls = new SslStream(network))
                    {
                        await tls.AuthenticateAsServerAsync(_discoveryCertificate).ConfigureAwait(false);
                        await ServeAsync(tls, true).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                    // A connection that breaks off only ends itself.
                }
            }
        }

        private async Task ServeAsync(Stream stream, bool discovery)
        {
            HttpRequest request;
            while ((request = await HttpRequest.ReadAsync(stream).ConfigureAwait(false)) != null)
            {
                (int status, JsonNode body, Dictionary<string, string> headers) = discovery ? HandleDiscovery(request) : Handle(request);
                await WriteResponseAsync(stream, status, body, headers).ConfigureAwait(false);
            }
        }

        private (int, JsonNode, Dictionary<string, string>) HandleDiscovery(HttpRequest request)
        {
            if (request.Method != "GET" || request.Path != "/common/discovery/instance")
            {
                return Error(404, "NotFound", "Only instance discovery is served.");
            }

            var metadata = new JsonObject
            {
                ["preferred_network"] = "localhost",
                ["preferred_cache"] = "localhost",
                ["aliases"] = new JsonArray("localhost")
            };
            var answer = new JsonObject
            {
                ["tenant_discovery_endpoint"] = $"https://localhost:{Port}/common/v2.0/.well-known/openid-configuration",
                ["api-version"] = "1.1",
                ["metadata"] = new JsonArray(metadata)
            };
            return (200, answer, null);
        }

        private (int, JsonNode, Dictionary<string, string>) Handle(HttpRequest request)
        {
            string[] segments = request.Path.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

            // Sign-in: the client-credentials token.
            if (segments.Length == 4 && segments[1] == "oauth2" && segments[2] == "v2.0" && segments[3] == "token" && request.Method == "POST")
            {
                Dictionary<string, string> form = request.BodyText.Split('&', StringSplitOptions.RemoveEmptyEntries)
                    .Select(pair => pair.Split('=', 2))
                    .ToDictionary(pair => WebUtility.UrlDecode(pair[0]), pair => pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : string.Empty);
                // Only grant_type and the presence of client_id are checked here. The Microsoft
                // identity platform also verifies the client's secret or certificate and rejects
                // unknown clients.
                if (!form.TryGetValue("grant_type", out string grantType) || grantType != "client_credentials" || !form.ContainsKey("client_id"))
                {
                    return (400, new JsonObject { ["error"] = "unsupported_grant_type" }, null);
                }
                string token = Guid.NewGuid().ToString("N");
                // Tokens issued here stay valid as long as the server runs, even though expires_in
                // says 3600 seconds. Tokens from the identity platform do expire.
                _tokens[token] = true;
                return (200, new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["ext_expires_in"] = 3600, ["access_token"] = token }, null);
            }

            // Service calls: each carries an api-version and a bearer token issued above.
            if (!request.Query.ContainsKey("api-version"))
            {
                return Error(400, "MissingApiVersionParameter", "The api-version query parameter is required.");
            }
            if (!request.Headers.TryGetValue("authorization", out string authorization) || !authorization.StartsWith("Bearer ", StringComparison.Ordinal) || !_tokens.ContainsKey(authorization.Substring(7)))
            {
                return Error(401, "Unauthorized", "A valid bearer token is required.");
            }

            switch (segments[0])
            {
                case "models":
                    return HandleModels(request, segments);
                case "digitaltwins" when segments.Length == 2:
                    return HandleTwin(request, segments[1]);
                case "query" when request.Method == "POST":
                    return HandleQuery(request);
                // Relationship and component routes under digitaltwins get 404 in this stub. Azure
                // Digital Twins serves them.
                default:
                    return Error(404, "NotFound", $"No resource at {request.Path}.");
            }
        }

        private (int, JsonNode, Dictionary<string, string>) HandleModels(HttpRequest request, string[] segments)
        {
            bool includeDefinition = request.Query.TryGetValue("includeModelDefinition", out string include) && include == "true";
            if (segments.Length == 1 && request.Method == "POST")
            {
                JsonArray created = new JsonArray();
                foreach (JsonNode model in JsonNode.Parse(request.BodyText).AsArray())
                {
                    // Only the @id is checked before a model is stored. Azure Digital Twins also
                    // validates each model's DTDL and the models it references.
                    string id = model["@id"]?.GetValue<string>();
                    if (id == null || _models.ContainsKey(id))
                    {
                        return Error(id == null ? 400 : 409, id == null ? "InvalidArgument" : "ModelAlreadyExists", $"The model '{id}' can't be created.");
                    }
                    _models[id] = new JsonObject { ["id"] = id, ["uploadTime"] = DateTimeOffset.UtcNow.ToString("o"), ["decommissioned"] = false, ["model"] = model.DeepClone() };
                    created.Add(ModelData(_models[id], true));
                }
                return (201, created, null);
            }
            if (segments.Length == 1 && request.Method == "GET")
            {
                return (200, new JsonObject { ["value"] = new JsonArray(_models.Values.Select(m => (JsonNode)ModelData(m, includeDefinition)).ToArray()), ["nextLink"] = null }, null);
            }
            if (segments.Length == 2 && request.Method == "GET")
            {
                return _models.TryGetValue(segments[1], out JsonObject stored)
                    ? (200, ModelData(stored, includeDefinition), null)
                    : Error(404, "ModelNotFound", $"There is no model with the id '{segments[1]}'.");
            }
            // Deleting or decommissioning a model gets 405 in this stub. Azure Digital Twins
            // serves both.
            return Error(405, "MethodNotAllowed", $"{request.Method} is not served on {request.Path}.");
        }

        private static JsonObject ModelData(JsonObject stored, bool includeDefinition)
        {
            JsonObject data = (JsonObject)stored.DeepClone();
            if (!includeDefinition)
            {
                data.Remove("model");
            }
            return data;
        }

        private (int, JsonNode, Dictionary<string, string>) HandleTwin(HttpRequest request, string twinId)
        {
            lock (_twinLock)
            {
                _twins.TryGetValue(twinId, out JsonObject twin);
                switch (request.Method)
                {
                    case "PUT":
                        JsonObject newTwin = JsonNode.Parse(request.BodyText).AsObject();
                        string modelId = newTwin["$metadata"]?["$model"]?.GetValue<string>();
                        // Only the existence of the twin's model is checked. Azure Digital Twins
                        // also validates the twin's properties against that model.
                        if (modelId == null || !_models.ContainsKey(modelId))
                        {
                            return Error(400, "ValidationFailed", $"The twin's model '{modelId}' does not exist.");
                        }
                        newTwin["$dtId"] = twinId;
                        newTwin["$etag"] = NewETag();
                        _twins[twinId] = newTwin;
                        return (200, newTwin.DeepClone(), ETagHeader(newTwin));

                    case "GET":
                        return twin != null ? (200, twin.DeepClone(), ETagHeader(twin)) : TwinNotFound(twinId);

                    // An If-Match header is ignored here, so a stale ETag still updates the twin.
                    // Azure Digital Twins answers 412 when the ETag does not match.
                    case "PATCH":
                        if (twin == null)
                        {
                            return TwinNotFound(twinId);
                        }
                        JsonObject patched = (JsonObject)twin.DeepClone();
                        foreach (JsonNode operation in JsonNode.Parse(request.BodyText).AsArray())
                        {
                            string error = ApplyPatchOperation(patched, operation["op"]?.GetValue<string>(), operation["path"]?.GetValue<string>(), operation["value"]);
                            if (error != null)
                            {
                                return Error(400, "JsonPatchInvalid", error);
                            }
                        }
                        patched["$etag"] = NewETag();
                        _twins[twinId] = patched;
                        return (204, null, ETagHeader(patched));

                    // A DELETE of a twin gets 405 in this stub. Azure Digital Twins deletes the
                    // twin.
                    default:
                        return Error(405, "MethodNotAllowed", $"{request.Method} is not served on twins.");
                }
            }
        }

        /// <summary>
        /// Applies one JSON patch operation (add or replace) at a JSON pointer path.
        /// </summary>
        /// <returns>null on success, else the reason it failed.</returns>
        private static string ApplyPatchOperation(JsonObject document, string op, string path, JsonNode value)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '/')
            {
                return $"The path '{path}' is not a JSON pointer.";
            }

            string[] names = path.Substring(1).Split('/').Select(n => n.Replace("~1", "/").Replace("~0", "~")).ToArray();
            JsonObject parent = document;
            for (int i = 0; i < names.Length - 1; i++)
            {
                if (!(parent[names[i]] is JsonObject child))
                {
                    return $"The path '{path}' does not exist.";
                }
                parent = child;
            }

            string last = names[names.Length - 1];
            // Only add and replace are applied here. A remove operation, which Azure Digital Twins
            // accepts, gets 400 in this stub.
            switch (op)
            {
                case "add":
                    parent[last] = value?.DeepClone();
                    return null;
                case "replace" when parent.ContainsKey(last):
                    parent[last] = value?.DeepClone();
                    return null;
                default:
                    return $"The operation '{op}' can't be applied at '{path}'.";
            }
        }

        private (int, JsonNode, Dictionary<string, string>) HandleQuery(HttpRequest request)
        {
            string query = JsonNode.Parse(request.BodyText)?["query"]?.GetValue<string>() ?? string.Empty;
            // This stub accepts only this one query shape and answers any other query with 400.
            // The Azure Digital Twins query language accepts far more.
            Match match = Regex.Match(query, @"^\s*SELECT\s+\$dtId\s+FROM\s+DIGITALTWINS\s+WHERE\s+IS_OF_MODEL\('(?<model>[^']*)'\)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                return Error(400, "QueryInvalid", $"The query '{query}' is not supported.");
            }

            string modelId = match.Groups["model"].Value;
            JsonArray value = new JsonArray();
            lock (_twinLock)
            {
                foreach (JsonObject twin in _twins.Values.Where(t => t["$metadata"]?["$model"]?.GetValue<string>() == modelId))
                {
                    value.Add(new JsonObject { ["$dtId"] = twin["$dtId"]?.DeepClone() });
                }
            }
            // All matches come back in one page with a null continuationToken and a fixed
            // query-charge of 1. Azure Digital Twins pages large results and reports the actual
            // charge.
            return (200, new JsonObject { ["value"] = value, ["continuationToken"] = null }, new Dictionary<string, string> { ["query-charge"] = "1" });
        }

        private static string NewETag()
        {
            return $"W/\"{Guid.NewGuid()}\"";
        }

        private static Dictionary<string, string> ETagHeader(JsonObject twin)
        {
            return new Dictionary<string, string> { ["ETag"] = twin["$etag"]?.GetValue<string>() };
        }

        private static (int, JsonNode, Dictionary<string, string>) TwinNotFound(string twinId)
        {
            return Error(404, "DigitalTwinNotFound", $"There is no digital twin instance that exists with the ID {twinId}.");
        }

        private static (int, JsonNode, Dictionary<string, string>) Error(int status, string code, string message)
        {
            return (status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }, null);
        }

        private static async Task WriteResponseAsync(Stream stream, int status, JsonNode body, Dictionary<string, string> headers)
        {
            byte[] content = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body.ToJsonString());
            StringBuilder head = new StringBuilder($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\n");
            if (body != null)
            {
                head.Append("Content-Type: application/json; charset=utf-8\r\n");
            }
            head.Append($"Content-Length: {content.Length}\r\n");
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                head.Append($"{header.Key}: {header.Value}\r\n");
            }
            head.Append("\r\n");
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            await stream.WriteAsync(headBytes, 0, headBytes.Length).ConfigureAwait(false);
            await stream.WriteAsync(content, 0, content.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// One HTTP/1.1 request, read from a stream.
        /// </summary>
        private sealed class HttpRequest
        {
            public string Method { get; private set; }

            public string Target { get; private set; }

            public string Path { get; private set; }

            public Dictionary<string, string> Query { get; } = new Dictionary<string, string>();

            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public string BodyText { get; private set; } = string.Empty;

            /// <summary>
            /// Reads the next request, or returns null when the peer has closed the connection.
            /// </summary>
            public static async Task<HttpRequest> ReadAsync(Stream stream)
            {
                string requestLine = await ReadLineAsync(stream).ConfigureAwait(false);
                if (string.IsNullOrEmpty(requestLine))
                {
                    return null;
                }

                string[] parts = requestLine.Split(' ');
                HttpRequest request = new HttpRequest() { Method = parts[0], Target = parts.Length > 1 ? parts[1] : string.Empty };
                string[] pathAndQuery = request.Target.Split('?', 2);
                request.Path = pathAndQuery[0];
                if (pathAndQuery.Length > 1)
                {
                    foreach (string pair in pathAndQuery[1].Split('&', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string[] nameValue = pair.Split('=', 2);
                        request.Query[Uri.UnescapeDataString(nameValue[0])] = nameValue.Length > 1 ? Uri.UnescapeDataString(nameValue[1]) : string.Empty;
                    }
                }

                string line;
                while (!string.IsNullOrEmpty(line = await ReadLineAsync(stream).ConfigureAwait(false)))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                    {
                        request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                    }
                }

                MemoryStream body = new MemoryStream();
                if (request.Headers.TryGetValue("Transfer-Encoding", out string encoding) && encoding.Contains("chunked"))
                {
                    int size;
                    while ((size = Convert.ToInt32((await ReadLineAsync(stream).ConfigureAwait(false)).Split(';')[0], 16)) > 0)
                    {
                        await CopyExactlyAsync(stream, body, size).ConfigureAwait(false);
                        await ReadLineAsync(stream).ConfigureAwait(false);
                    }
                    await ReadLineAsync(stream).ConfigureAwait(false);
                }
                else if (request.Headers.TryGetValue("Content-Length", out string length))
                {
                    await CopyExactlyAsync(stream, body, int.Parse(length)).ConfigureAwait(false);
                }
                request.BodyText = Encoding.UTF8.GetString(body.ToArray());
                return request;
            }

            private static async Task CopyExactlyAsync(Stream source, Stream target, int count)
            {
                byte[] buffer = new byte[count];
                await source.ReadExactlyAsync(buffer, 0, count).ConfigureAwait(false);
                target.Write(buffer, 0, count);
            }

            private static async Task<string> ReadLineAsync(Stream stream)
            {
                StringBuilder line = new StringBuilder();
                byte[] one = new byte[1];
                while (true)
                {
                    if (await stream.ReadAsync(one, 0, 1).ConfigureAwait(false) == 0)
                    {
                        return line.Length == 0 ? null : line.ToString();
                    }
                    if (one[0] == '\n')
                    {
                        return line.ToString().TrimEnd('\r');
                    }
                    line.Append((char)one[0]);
                }
            }
        }
    }
}
