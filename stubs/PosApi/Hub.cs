// Stands in for PosApi's SignalR 2 hub PrintAgentHub at /signalr, as the Microsoft.AspNet.SignalR.Client
// 2.4.2 client speaks to it: negotiate, then the longPolling transport (connect, start, poll, abort).
// The hub sends one client method, JobsAvailable, to the connections of a club.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace PosApi
{
    public static class Hub
    {
        private static readonly TimeSpan PollHold = TimeSpan.FromSeconds(20);
        private static readonly ConcurrentDictionary<string, HubClient> Clients = new ConcurrentDictionary<string, HubClient>();

        private class HubClient
        {
            public long ClubId;
            public long MessageId;
            public Channel<bool> Signals = Channel.CreateUnbounded<bool>();
        }

        public static void JobsAvailable(long clubId)
        {
            foreach (HubClient client in Clients.Values.Where(c => c.ClubId == clubId))
            {
                client.Signals.Writer.TryWrite(true);
            }
        }

        public static void Map(WebApplication app)
        {
            app.MapGet("signalr/negotiate", delegate(HttpRequest request)
            {
                long clubId;
                long agentId;
                long.TryParse(request.Headers["X-PrintAgent-ClubId"], out clubId);
                long.TryParse(request.Headers["X-PrintAgent-AgentId"], out agentId);
                if (Program.Find(clubId, agentId, request.Headers["X-PrintAgent-Key"]) == null)
                {
                    return Results.StatusCode(StatusCodes.Status401Unauthorized);
                }

                string token = Guid.NewGuid().ToString("N");
                Clients[token] = new HubClient { ClubId = clubId };
                // TryWebSockets is always false in this stub, so the client does not try
                // WebSockets; a SignalR 2 server reports true where the host supports them.
                return Results.Json(new { Url = "/signalr", ConnectionToken = token, ConnectionId = token, KeepAliveTimeout = (double?)null, DisconnectTimeout = 30, TryWebSockets = false, ProtocolVersion = "1.5", TransportConnectTimeout = 5 });
            });

            app.MapMethods("signalr/connect", new[] { "GET", "POST" }, delegate(HttpRequest request)
            {
                HubClient client = Lookup(request);
                if (client == null || request.Query["transport"] != "longPolling")
                {
                    return Results.NotFound();
                }
                return Results.Json(new { C = Interlocked.Increment(ref client.MessageId).ToString(), S = 1, M = new object[0] });
            });

            app.MapGet("signalr/start", delegate(HttpRequest request)
            {
                return Lookup(request) == null ? Results.NotFound() : Results.Json(new { Response = "started" });
            });

            app.MapMethods("signalr/{action:regex(^(poll|reconnect)$)}", new[] { "GET", "POST" }, async delegate(HttpRequest request)
            {
                HubClient client = Lookup(request);
                if (client == null)
                {
                    return Results.NotFound();
                }

                // Held until a signal arrives or PollHold passes; signals that came meanwhile go as one message.
                bool signalled = false;
                using (CancellationTokenSource hold = CancellationTokenSource.CreateLinkedTokenSource(request.HttpContext.RequestAborted))
                {
                    hold.CancelAfter(PollHold);
                    try
                    {
                        signalled = await client.Signals.Reader.WaitToReadAsync(hold.Token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }
                bool ignored;
                while (client.Signals.Reader.TryRead(out ignored))
                {
                }

                object[] messages = signalled ? new object[] { new { H = "PrintAgentHub", M = "JobsAvailable", A = new object[0] } } : new object[0];
                return Results.Json(new { C = Interlocked.Increment(ref client.MessageId).ToString(), M = messages });
            });

            app.MapPost("signalr/abort", delegate(HttpRequest request)
            {
                // Ends the connection's held poll too, as the client waits for it on stop.
                HubClient removed;
                if (Clients.TryRemove(request.Query["connectionToken"].ToString(), out removed))
                {
                    removed.Signals.Writer.TryComplete();
                }
                return Results.Ok();
            });
        }

        private static HubClient Lookup(HttpRequest request)
        {
            HubClient client;
            return Clients.TryGetValue(request.Query["connectionToken"].ToString(), out client) ? client : null;
        }
    }
}
