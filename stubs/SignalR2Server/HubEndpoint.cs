// Stand-in for the ASP.NET SignalR 2 server, which doesn't restore for this runtime: one hub served over the
// SignalR 2 wire protocol, with only what the 2.4.2 .NET client uses: negotiate, connect/reconnect over server-sent
// events, start, send (hub invocations answered with their result), ping and abort, and calls of client-side hub methods.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SignalR2Server
{
    /// <summary>
    /// A client's connection to the hub, with what the hub's methods keep for it.
    /// </summary>
    public class HubConnectionContext
    {
        internal readonly Channel<string> Outbox = Channel.CreateUnbounded<string>();
        internal CancellationTokenSource Stream;
        internal long MessageId;

        public HubConnectionContext(string connectionId)
        {
            ConnectionId = connectionId;
        }

        public string ConnectionId { get; }
        public ConcurrentDictionary<string, object> Items { get; } = new ConcurrentDictionary<string, object>();
    }

    public class HubEndpoint
    {
        private readonly ConcurrentDictionary<string, HubConnectionContext> _connections = new ConcurrentDictionary<string, HubConnectionContext>();
        private readonly Dictionary<string, Func<HubConnectionContext, JArray, object>> _methods =
            new Dictionary<string, Func<HubConnectionContext, JArray, object>>(StringComparer.OrdinalIgnoreCase);

        public HubEndpoint(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; }
        public TimeSpan KeepAlive { get; } = TimeSpan.FromSeconds(10);
        public TimeSpan DisconnectTimeout { get; } = TimeSpan.FromSeconds(30);

        public IReadOnlyCollection<HubConnectionContext> Connections => _connections.Values.ToList();

        /// <summary>
        /// A hub method that clients invoke; what it returns is their result, and what it throws their error.
        /// </summary>
        public void On(string method, Func<HubConnectionContext, JArray, object> handler)
        {
            _methods[method] = handler;
        }

        /// <summary>
        /// Calls a client-side hub method on the given connections.
        /// </summary>
        public void Invoke(IEnumerable<HubConnectionContext> connections, string method, params object[] args)
        {
            string message = JsonConvert.SerializeObject(new { H = HubName, M = method, A = args });
            foreach (var connection in connections) {
                connection.Outbox.Writer.TryWrite(message);
            }
        }

        public void Map(IEndpointRouteBuilder routes, string path)
        {
            // A server that stops ends its streams, so that it stops at once and its clients start reconnecting.
            routes.ServiceProvider.GetService<IHostApplicationLifetime>()?.ApplicationStopping.Register(() =>
            {
                foreach (var connection in _connections.Values)
                {
                    connection.Stream?.Cancel();
                }
            });
            var group = routes.MapGroup(path);
            group.MapMethods("/negotiate", new[] { "GET", "POST" }, (HttpContext context) => Negotiate(context, path));
            group.MapMethods("/connect", new[] { "GET", "POST" }, (HttpContext context) => StreamAsync(context, true));
            group.MapMethods("/reconnect", new[] { "GET", "POST" }, (HttpContext context) => StreamAsync(context, false));
            group.MapMethods("/start", new[] { "GET", "POST" }, (HttpContext context) => Known(context) == null ? Unknown() : Json(new { Response = "started" }));
            group.MapMethods("/ping", new[] { "GET", "POST" }, () => Json(new { Response = "pong" }));
            group.MapPost("/send", SendAsync);
            group.MapPost("/abort", (HttpContext context) => {
                                        var connection = Known(context);
                                        if (connection != null && _connections.TryRemove(connection.ConnectionId, out _)) {
                                            connection.Stream?.Cancel();
                                        }

                                        return Results.Ok();
                                    });
        }

        private IResult Negotiate(HttpContext context, string path)
        {
            // The connection token is the bare connection id in this stub, whereas SignalR 2
            // issues a protected token that it unprotects and checks before accepting it.
            var connection = new HubConnectionContext(Guid.NewGuid().ToString());
            _connections[connection.ConnectionId] = connection;
            _ = ForgetUnlessStreamedAsync(connection);
            return Json(new {
                                Url = path,
                                ConnectionToken = connection.ConnectionId,
                                connection.ConnectionId,
                                KeepAliveTimeout = KeepAlive.TotalSeconds * 2,
                                DisconnectTimeout = DisconnectTimeout.TotalSeconds,
                                ConnectionTimeout = 110.0,
                                TryWebSockets = false,
                                ProtocolVersion = context.Request.Query["clientProtocol"].FirstOrDefault() ?? "1.5",
                                TransportConnectTimeout = 5.0,
                                LongPollDelay = 0.0
                            });
        }

        private async Task StreamAsync(HttpContext context, bool connect)
        {
            var connection = Known(context);
            // Any transport other than serverSentEvents gets 400 in this stub; SignalR 2 also
            // serves webSockets, longPolling and foreverFrame.
            if (connection == null || context.Request.Query["transport"] != "serverSentEvents") {
                context.Response.StatusCode = connection == null ? StatusCodes.Status403Forbidden : StatusCodes.Status400BadRequest;
                return;
            }

            var stream = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
            Interlocked.Exchange(ref connection.Stream, stream)?.Cancel(); // one stream a connection: a reconnect ends the old one

            var response = context.Response;
            response.ContentType = "text/event-stream";
            response.Headers.CacheControl = "no-cache";
            try {
                await WriteAsync(response, "initialized", stream.Token);
                if (connect) {
                    await WriteAsync(response, JsonConvert.SerializeObject(new { C = NextId(connection), S = 1, M = new object[0] }), stream.Token);
                }

                while (!stream.IsCancellationRequested) {
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(stream.Token);
                    wait.CancelAfter(KeepAlive);
                    string message = null;
                    try {
                        await connection.Outbox.Reader.WaitToReadAsync(wait.Token);
                        connection.Outbox.Reader.TryRead(out message);
                    } catch (OperationCanceledException) when (!stream.IsCancellationRequested) {
                        // no message within the keep-alive interval
                    }

                    await WriteAsync(response, message == null ? "{}" : "{\"C\":\"" + NextId(connection) + "\",\"M\":[" + message + "]}", stream.Token);
                }
            } catch (OperationCanceledException) {
                // the client went away, or a reconnect took over
            } finally {
                if (Interlocked.CompareExchange(ref connection.Stream, null, stream) == stream) {
                    _ = ForgetUnlessStreamedAsync(connection);
                }
            }
        }

        private async Task<IResult> SendAsync(HttpRequest request)
        {
            var connection = Known(request.HttpContext);
            if (connection == null) {
                return Unknown();
            }

            // The .NET client posts "data=..." form-encoded, without a Content-Type.
            var form = QueryHelpers.ParseQuery(await new StreamReader(request.Body).ReadToEndAsync());
            var invocation = JObject.Parse(form.TryGetValue("data", out var data) ? data.ToString() : "{}");
            var id = invocation["I"];
            try {
                if (!string.Equals((string) invocation["H"], HubName, StringComparison.OrdinalIgnoreCase)
                    || !_methods.TryGetValue((string) invocation["M"] ?? string.Empty, out var method)) {
                    throw new InvalidOperationException($"'{invocation["H"]}.{invocation["M"]}' method could not be resolved.");
                }

                // The invocation's state field S is ignored and never sent back in this stub,
                // unlike SignalR 2, which returns hub state to the caller.
                object result = method(connection, invocation["A"] as JArray ?? new JArray());
                return Json(result == null ? (object) new { I = id } : new { I = id, R = result });
            } catch (Exception ex) {
                // The exception's own message always goes back to the caller in this stub, whereas
                // SignalR 2 sends only a generic error unless detailed errors are enabled.
                return Json(new { I = id, E = ex.Message });
            }
        }

        /// <summary>
        /// The connection of the request's token. As with SignalR's own tokens, which a server that restarts still accepts,
        /// a token that this server did not issue starts a connection of that id.
        /// </summary>
        private HubConnectionContext Known(HttpContext context)
        {
            string token = context.Request.Query["connectionToken"].FirstOrDefault();
            return string.IsNullOrEmpty(token) ? null : _connections.GetOrAdd(token, id => new HubConnectionContext(id));
        }

        private async Task ForgetUnlessStreamedAsync(HubConnectionContext connection)
        {
            await Task.Delay(DisconnectTimeout);
            if (Volatile.Read(ref connection.Stream) == null) {
                _connections.TryRemove(connection.ConnectionId, out _);
            }
        }

        private static string NextId(HubConnectionContext connection)
        {
            return Interlocked.Increment(ref connection.MessageId).ToString();
        }

        private static async Task WriteAsync(HttpResponse response, string data, CancellationToken cancellationToken)
        {
            await response.WriteAsync("data: " + data + "\n\n", cancellationToken);
            await response.Body.FlushAsync(cancellationToken);
        }

        private static IResult Json(object value)
        {
            return Results.Text(JsonConvert.SerializeObject(value), "application/json");
        }

        private static IResult Unknown()
        {
            return Results.Text("Unrecognized user identity or connection token.", statusCode: StatusCodes.Status403Forbidden);
        }
    }
}
