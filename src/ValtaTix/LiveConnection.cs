using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;

namespace ValtaTix
{
    /// <summary>
    /// Keeps the agent connected to the PosApi real-time hub. The hub only says "there may be
    /// jobs for this club" - the agent polls for the jobs themselves.
    /// </summary>
    internal sealed class LiveConnection : IDisposable
    {
        private const string HubName = "PrintAgentHub";
        private const string JobsAvailableMethod = "JobsAvailable";
        /// <summary>
        /// Indexed by attempt and clamped to the last entry. Attempt 0 waits 2 s and attempt 4 or
        /// later waits 60 s, each scaled by WithJitter, so attempt 7 waits between 48 and 72 s.
        /// </summary>
        private static readonly TimeSpan[] Backoff =
        {
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(5),
            TimeSpan.FromSeconds(10),
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(60)
        };
        /// <summary>
        /// A refusal always waits this long, whatever the attempt count.
        /// </summary>
        private static readonly TimeSpan RejectedRetry = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Used as both due time and period, so the first watchdog check comes 30 s after Start.
        /// </summary>
        private static readonly TimeSpan WatchdogInterval = TimeSpan.FromSeconds(30);

        private readonly AgentConfiguration _config;
        private readonly Action<string> _log;
        private readonly Random _jitter = new Random();
        private readonly object _sync = new object();
        private HubConnection _connection;
        private Timer _watchdog;
        private CancellationTokenSource _wake;
        private bool _stopped = true;
        private bool _loopRunning;
        private LiveConnectionState _state;

        public event Action JobsAvailable;
        public event Action<LiveConnectionState, string> StateChanged;

        public LiveConnectionState State { get { return _state; } }

        public LiveConnection(AgentConfiguration config, Action<string> log)
        {
            _config = config;
            // A null log becomes a no-op, and every call is wrapped so that a throwing logger
            // never escapes into the connect loop or SignalR callbacks.
            Action<string> logger = log ?? delegate(string message) { };
            _log = delegate(string message)
            {
                try { logger(message); } catch { }
            };
        }

        public void Start()
        {
            lock (_sync)
            {
                if (!_stopped)
                    return;   // already running; redundant starts are ignored
                _stopped = false;
            }

            // Subscribed only after _stopped is cleared, and Stop unsubscribes before waking the
            // loop.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _watchdog = new Timer(delegate { OnWatchdog(); }, null, WatchdogInterval, WatchdogInterval);
            StartConnectLoop();
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_stopped)
                    return;
                _stopped = true;   // every loop and callback checks this flag and stands down
            }

            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            if (_watchdog != null)
            {
                _watchdog.Dispose();
                _watchdog = null;
            }

            WakeLoop();           // interrupt a back-off delay so the loop sees _stopped now
            DisposeConnection();
            SetState(LiveConnectionState.Off, "Live connection off");
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Starts the connect loop unless it is already running. A single retry loop runs at a
        /// time: the watchdog, the hub's own Closed report and the Windows network event all
        /// ask for (re)connects, and they must not stack into simultaneous handshakes.
        /// </summary>
        private void StartConnectLoop()
        {
            lock (_sync)
            {
                if (_stopped || _loopRunning)
                    return;
                _loopRunning = true;
            }

            // Runs off the caller's thread so Start never blocks on the handshake.
            Task.Run(delegate { return ConnectLoopAsync(); });
        }

        /// <summary>
        /// Connects, and reconnects with exponential back-off while the connection stays down.
        /// Every attempt rebuilds the connection from scratch.
        ///
        /// A rejection (401/403 - bad agent key or club id) is not a transport problem and is
        /// retried rarely rather than hammered every few seconds.
        /// </summary>
        private async Task ConnectLoopAsync()
        {
            // Counts failed tries. 0 reports Connecting and selects the first back-off slot.
            int attempt = 0;
            try
            {
                while (!IsStopped())
                {
                    SetState(
                        attempt == 0 ? LiveConnectionState.Connecting : LiveConnectionState.Reconnecting,
                        attempt == 0
                            ? "Connecting live"
                            : "Live connection down - polling, retry " + attempt);

                    TimeSpan delay;
                    try
                    {
                        await ConnectOnceAsync();
                        // Leaving here runs the finally, which clears _loopRunning so a later
                        // Closed event or the watchdog can start a new loop.
                        return;   // connected; connection events drive any later reconnects
                    }
                    catch (Exception ex)
                    {
                        if (IsRejected(ex))
                        {
                            SetState(LiveConnectionState.Rejected,
                                "Live connection refused by PosApi (check Agent ID, key and Club ID) - polling");
                            delay = RejectedRetry;
                        }
                        else
                        {
                            _log("Live connection attempt " + (attempt + 1) + " failed: " + Describe(ex));
                            SetState(LiveConnectionState.Reconnecting, "Live connection down - polling");
                            delay = WithJitter(Backoff[Math.Min(attempt, Backoff.Length - 1)]);
                        }
                    }

                    // Also incremented after a rejection, so a later transport failure uses a
                    // longer back-off slot.
                    attempt++;
                    await WaitAsync(delay);
                }
            }
            finally
            {
                lock (_sync)
                {
                    _loopRunning = false;
                }
            }
        }

        private async Task ConnectOnceAsync()
        {
            // Drops any previous connection first, so at most one connection is current and events
            // from the old one fail IsCurrent.
            DisposeConnection();

            HubConnection connection = new HubConnection(_config.ApiBaseUrl);
            connection.Headers.Add("X-PrintAgent-ClubId", _config.ClubId.ToString());
            connection.Headers.Add("X-PrintAgent-AgentId", _config.AgentId.ToString());
            connection.Headers.Add("X-PrintAgent-Key", _config.AgentKey);

            IHubProxy hub = connection.CreateHubProxy(HubName);
            hub.On(JobsAvailableMethod, delegate ()
            {
                // Copied to a local so an unsubscribe between the check and the call cannot null
                // it. Handler exceptions are logged, not thrown into the SignalR client.
                Action handler = JobsAvailable;
                if (handler == null)
                    return;
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    _log("JobsAvailable handler failed: " + ex.Message);
                }
            });

            // Whether THIS attempt ever reached Connected. The Closed event is only trusted as a
            // lost connection once we have actually been up - if the attempt died in the
            // handshake, ConnectOnceAsync's own caller reports the failure.
            bool wasConnected = false;
            connection.StateChanged += delegate(StateChange change)
            {
                if (change.NewState == ConnectionState.Connected)
                    wasConnected = true;
                OnConnectionStateChanged(connection, change);
            };
            connection.Closed += delegate
            {
                if (wasConnected)
                    OnConnectionClosed(connection);
            };

            // Published before Start so that state events raised during the handshake pass
            // IsCurrent. If Start throws, it stays here until the next attempt or Stop disposes
            // it.
            lock (_sync)
            {
                _connection = connection;
            }

            await connection.Start();

            // Stop may have run during the handshake. Connected must not be reported then.
            // DisposeConnection does nothing if Stop already took the connection.
            if (IsStopped())
            {
                DisposeConnection();
                return;
            }

            _log("Live connection up (" + (connection.Transport != null ? connection.Transport.Name : "unknown transport") + ").");
            SetState(LiveConnectionState.Connected, "Live");
        }

        private void OnConnectionStateChanged(HubConnection connection, StateChange change)
        {
            // Events from a replaced or disposed connection are ignored.
            if (!IsCurrent(connection) || IsStopped())
                return;

            if (change.NewState == ConnectionState.Reconnecting)
            {
                // The transport is retrying on its own. Report that polling is the path for now,
                // but don't spawn a second connect loop - the transport either recovers
                // (Connected fires) or gives up and raises Closed, which is handled.
                SetState(LiveConnectionState.Reconnecting, "Live connection down - polling");
            }
            else if (change.NewState == ConnectionState.Connected && change.OldState == ConnectionState.Reconnecting)
            {
                _log("Live connection restored.");
                SetState(LiveConnectionState.Connected, "Live");
            }
        }

        /// <summary>
        /// Once the client has given up on its own reconnect, the connect loop takes over.
        /// </summary>
        private void OnConnectionClosed(HubConnection connection)
        {
            if (!IsCurrent(connection) || IsStopped())
                return;

            _log("Live connection closed; retrying.");
            SetState(LiveConnectionState.Reconnecting, "Live connection down - polling");
            StartConnectLoop();
        }

        /// <summary>
        /// When the network comes back while not connected, cut any back-off short and
        /// reconnect right away.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Losing the network is ignored here; only its return while not Connected triggers
            // anything.
            if (!e.IsAvailable || IsStopped() || _state == LiveConnectionState.Connected)
                return;

            _log("Network is back; reconnecting live connection now.");
            // If a loop is waiting, the wake cuts its delay short; if none runs, StartConnectLoop
            // starts one. Whichever does not apply returns without effect.
            WakeLoop();
            StartConnectLoop();
        }

        /// <summary>
        /// The safety net under every other reconnect path: while the connection is missing or
        /// disconnected and no loop is running, start one.
        /// </summary>
        private void OnWatchdog()
        {
            if (IsStopped())
                return;

            HubConnection connection;
            bool loopRunning;
            lock (_sync)
            {
                connection = _connection;
                loopRunning = _loopRunning;
            }

            // A running loop owns reconnecting.
            if (loopRunning)
                return;

            // Connecting and Reconnecting are left to the transport; only a missing or
            // Disconnected connection restarts the loop.
            if (connection == null || connection.State == ConnectionState.Disconnected)
            {
                _log("Live connection watchdog: connection is down with no retry running; restarting it.");
                StartConnectLoop();
            }
        }

        private async Task WaitAsync(TimeSpan delay)
        {
            CancellationTokenSource wake;
            lock (_sync)
            {
                // Each wait gets a fresh source, so WakeLoop only cancels the wait in progress. A
                // wake arriving between waits has no effect on the next delay.
                if (_wake != null)
                    _wake.Dispose();
                _wake = wake = new CancellationTokenSource();
            }

            try
            {
                await Task.Delay(delay, wake.Token);
            }
            catch (TaskCanceledException)
            {
                // woken early; the loop re-checks _stopped on its next pass
            }
        }

        private void WakeLoop()
        {
            lock (_sync)
            {
                if (_wake == null)
                    return;
                try
                {
                    _wake.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }

        private TimeSpan WithJitter(TimeSpan delay)
        {
            // +/-20% so a whole fleet of agents that dropped together does not redial together
            double factor;
            // System.Random is not thread-safe, so access is serialised.
            lock (_jitter)
            {
                // The factor lies in [0.8, 1.2). A 10 s slot becomes 8 to 12 s.
                factor = 0.8 + (_jitter.NextDouble() * 0.4);
            }
            return TimeSpan.FromMilliseconds(delay.TotalMilliseconds * factor);
        }

        private void DisposeConnection()
        {
            HubConnection connection;
            lock (_sync)
            {
                connection = _connection;
                // Cleared under the lock before Stop so that events raised while stopping fail
                // IsCurrent and do not trigger a reconnect.
                _connection = null;
            }

            if (connection == null)
                return;

            try
            {
                connection.Stop();
                connection.Dispose();
            }
            catch (Exception ex)
            {
                _log("Live connection cleanup: " + ex.Message);
            }
        }

        private bool IsCurrent(HubConnection connection)
        {
            lock (_sync)
            {
                return ReferenceEquals(_connection, connection);
            }
        }

        private bool IsStopped()
        {
            lock (_sync)
            {
                return _stopped;
            }
        }

        private void SetState(LiveConnectionState state, string message)
        {
            // After Stop only Off is reported, so late callbacks cannot flip the displayed state
            // back.
            if (IsStopped() && state != LiveConnectionState.Off)
                return;

            bool changed = _state != state;
            _state = state;
            if (!changed && state != LiveConnectionState.Connected)
                return;   // back-off retries reporting the same state add nothing; any transition still fires

            Action<LiveConnectionState, string> handler = StateChanged;
            if (handler == null)
                return;
            try
            {
                handler(state, message);
            }
            catch (Exception ex)
            {
                _log("Live connection state handler failed: " + ex.Message);
            }
        }

        /// <summary>
        /// True when the server deliberately refused the connection (bad agent key, wrong club)
        /// rather than the network failing. The HTTP status on the response is what
        /// distinguishes a 401/403 from a dropped socket.
        /// </summary>
        private static bool IsRejected(Exception ex)
        {
            // Walks the InnerException chain and every flattened aggregate. The first
            // HttpClientException that carries a response decides. Any status other than 401 or
            // 403 returns false at once.
            for (Exception current = ex; current != null; current = current.InnerException)
            {
                AggregateException aggregate = current as AggregateException;
                if (aggregate != null)
                {
                    foreach (Exception inner in aggregate.Flatten().InnerExceptions)
                    {
                        if (IsRejected(inner))
                            return true;
                    }
                }

                HttpClientException httpException = current as HttpClientException;
                if (httpException != null && httpException.Response != null)
                {
                    HttpStatusCode status = httpException.Response.StatusCode;
                    return status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden;
                }
            }
            return false;
        }

        private static string Describe(Exception ex)
        {
            AggregateException aggregate = ex as AggregateException;
            // Only the first inner exception of an aggregate is described.
            if (aggregate != null && aggregate.InnerExceptions.Count > 0)
                ex = aggregate.Flatten().InnerExceptions[0];
            return ex.GetType().Name + ": " + ex.Message;
        }
    }
}
