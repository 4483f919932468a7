/*
 * Runs the print agent: Start loads the configuration and builds the client, processor, logger,
 * history writer and outbox, then polls on a timer. In live mode it also polls when the live
 * connection hints at work or reconnects. Every trigger goes through PollNow, which queues
 * ProcessOnceAsync on the thread pool. A lock-guarded flag lets only one pass run at a time and
 * folds overlapping triggers into one follow-up pass. Each pass resends delayed status reports,
 * polls, prints the jobs one by one and reports each outcome, while a set of job IDs printed here,
 * rebuilt from history at Start, keeps a requeued job from printing twice. Each state change
 * rebuilds a status snapshot and raises StatusChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace ValtaTix
{
    class PrintAgentRunner : IDisposable
    {
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so passes can be triggered
        /// from several threads at once. Its interval switches between PollIntervalSeconds and
        /// SafetyPollSeconds.
        /// </summary>
        private Timer _timer;
        private AgentConfiguration _config;
        private PrintAgentClient _client;
        private PrintJobProcessor _processor;
        private AgentLogger _logger;
        private JobHistoryWriter _historyWriter;
        /// <summary>
        /// Guards _isProcessing, _pollRequested and the replacement of _status.
        /// </summary>
        private readonly object _syncRoot = new object();
        private bool _isRunning;
        /// <summary>
        /// True while a pass runs. _pollRequested records that a trigger arrived during that pass,
        /// so the pass runs once more when it ends instead of dropping the trigger.
        /// </summary>
        private bool _isProcessing;
        private bool _pollRequested;
        /// <summary>
        /// UpdateStatus replaces this snapshot and never changes it in place. The initial empty
        /// snapshot lets the first update carry fields over without a null check.
        /// </summary>
        private PrintAgentStatusSnapshot _status = new PrintAgentStatusSnapshot();

        // JobIds already printed on this PC (PosApi can put a job back into the queue).
        private HashSet<long> _printedHere = new HashSet<long>();
        /// <summary>
        /// Passed to ReadPrintedJobIds at Start to bound how far back the printed-here set is
        /// rebuilt from history.
        /// </summary>
        private static readonly TimeSpan PrintedHistoryWindow = TimeSpan.FromDays(7);

        /// <summary>
        /// Set only in live mode, between Start and Stop. _liveState drives both the timer interval
        /// and the connection label.
        /// </summary>
        private LiveConnection _live;
        private LiveConnectionState _liveState = LiveConnectionState.Off;
        /// <summary>
        /// Holds Printed reports that could not be sent. It is built from the log path, so reports
        /// left by a previous run are counted at Start and flushed at the start of each pass.
        /// </summary>
        private StatusOutbox _outbox;

        /// <summary>
        /// Raised on whatever thread called UpdateStatus, which is often a thread-pool or timer
        /// thread.
        /// </summary>
        public event Action<PrintAgentStatusSnapshot> StatusChanged;

        public string LogPath    { get { return _logger != null ? _logger.LogPath : null; } }
        public bool IsRunning    { get { return _isRunning; } }

        /// <summary>
        /// Both return 0 before Start, because _config is only loaded there.
        /// </summary>
        public int CurrentPollIntervalSeconds { get { return _config != null ? _config.PollIntervalSeconds : 0; } }
        public int CurrentMaxJobsPerPoll { get { return _config != null ? _config.MaxJobsPerPoll : 0; } }
        public PrintAgentClient Client { get { return _client; } }
        public AgentConfiguration Configuration { get { return _config; } }

        /// <summary>
        /// Changes the in-memory configuration only. While the live connection is Connected, the
        /// safety interval stays on the timer and the new value takes effect once the connection
        /// drops. Before Start, the log line is dropped and only the status is published.
        /// </summary>
        public void UpdatePollInterval(int seconds)
        {
            if (seconds < 1 || seconds > 3600) throw new ArgumentOutOfRangeException("seconds", "Poll interval must be between 1 and 3600 seconds.");
            if (_config != null) _config.PollIntervalSeconds = seconds;
            ApplyTimerInterval();
            WriteLog("Poll interval changed to " + seconds + " second(s).");
            UpdateStatus("Poll interval changed to " + seconds + "s");
        }

        /// <summary>
        /// Changes the shared configuration object, which is the instance the client was built with
        /// and which ProcessOnceAsync reads to decide whether a batch was full.
        /// </summary>
        public void UpdateMaxJobsPerPoll(int maxJobs)
        {
            if (maxJobs < 1 || maxJobs > 10) throw new ArgumentOutOfRangeException("maxJobs", "Max jobs per poll must be between 1 and 10.");
            if (_config != null) _config.MaxJobsPerPoll = maxJobs;
            WriteLog("Max jobs per poll changed to " + maxJobs + ".");
            UpdateStatus("Max jobs per poll changed to " + maxJobs);
        }

        /// <summary>
        /// Does nothing while running. Order matters: the logger must exist before the first
        /// WriteLog, and _isRunning must be true before the timer and PollNow, because PollNow
        /// returns without polling while it is false.
        /// </summary>
        public void Start()
        {
            if (_isRunning) return;
            _config       = AgentConfiguration.Load();
            _client       = new PrintAgentClient(_config);
            _processor    = new PrintJobProcessor();
            _logger       = new AgentLogger(_config.LogPath);
            _historyWriter = new JobHistoryWriter(_config.LogPath);
            _outbox = new StatusOutbox(_config.LogPath);
            // Loaded before any poll can run, so a job printed before a restart is still
            // recognised.
            _printedHere = _historyWriter.ReadPrintedJobIds(PrintedHistoryWindow);
            _liveState = LiveConnectionState.Off;

            _isRunning = true;
            WriteLog("Synergy Print Agent starting at " + DateTime.UtcNow);
            WriteLog(_config.IsLive
                ? ("Live mode for club " + _config.ClubId + " as agent " + _config.AgentId + ": safety poll every " + _config.SafetyPollSeconds + "s while connected, polling every " + _config.PollIntervalSeconds + "s while not.")
                : ("Polling club " + _config.ClubId + " as agent " + _config.AgentId + " every " + _config.PollIntervalSeconds + " second(s)."));
            if (_outbox.Count > 0) WriteLog(_outbox.Count + " status report(s) from a previous run are waiting to be sent.");

            // Always starts at the regular interval, even in live mode. ApplyTimerInterval moves
            // it to the safety interval once the live connection reports Connected.
            _timer = new Timer(_config.PollIntervalSeconds * 1000);
            _timer.Elapsed += OnElapsedTime;
            // The timer keeps firing even while a slow pass is running. Such ticks only set
            // _pollRequested.
            _timer.AutoReset = true;
            _timer.Enabled = true;

            if (_config.IsLive)
            {
                // Handlers are attached before Start so the first state change is not missed.
                _live = new LiveConnection(_config, WriteLog);
                _live.JobsAvailable += OnJobsAvailable;
                _live.StateChanged += OnLiveStateChanged;
                _live.Start();
            }

            UpdateStatus("Running");

            // Polls at once instead of waiting a full interval.
            PollNow();
        }

        /// <summary>
        /// Returns the names of printers installed on this machine, sorted case-insensitively,
        /// which are the values a job's PrinterName must match.
        /// </summary>
        public static List<string> GetInstalledPrinters()
        {
            return System.Drawing.Printing.PrinterSettings.InstalledPrinters
                .Cast<string>()
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Handlers are detached before the live connection stops, so a late state change cannot
        /// reset the interval or start a poll. Stop does not wait for a pass in flight: that pass
        /// finishes its jobs, and its closing PollNow does nothing because _isRunning is false.
        /// </summary>
        public void Stop()
        {
            if (!_isRunning) return;

            if (_live != null)
            {
                _live.JobsAvailable -= OnJobsAvailable;
                _live.StateChanged -= OnLiveStateChanged;
                _live.Stop();
                _live = null;
            }
            // Reset so the connection label and any later Start begin from Off.
            _liveState = LiveConnectionState.Off;

            if (_timer != null)
            {
                _timer.Stop();
                _timer.Elapsed -= OnElapsedTime;
                _timer.Dispose();
                _timer = null;
            }
            _isRunning = false;
            WriteLog("Synergy Print Agent stopped at " + DateTime.UtcNow);
            UpdateStatus("Stopped");
        }

        /// <summary>
        /// Returns at once without awaiting. Poll and print errors are caught inside
        /// ProcessOnceAsync, so the discarded task needs no observer.
        /// </summary>
        public void PollNow()
        {
            if (!_isRunning) return;
            Task.Run(() => ProcessOnceAsync());
        }

        private void OnElapsedTime(object sender, ElapsedEventArgs e)
        {
            PollNow();
        }

        private void OnJobsAvailable()
        {
            // A hint that there is work; the poll fetches it.
            PollNow();
        }

        /// <summary>
        /// Runs on the live connection's thread. It updates the interval first, so Connected moves
        /// to the slow safety poll and any other state returns to the regular interval.
        /// </summary>
        private void OnLiveStateChanged(LiveConnectionState state, string message)
        {
            _liveState = state;
            ApplyTimerInterval();
            WriteLog("Live connection: " + message);
            UpdateStatus(message);

            // A (re)connect means work may have arrived while we were away.
            if (state == LiveConnectionState.Connected) PollNow();
        }

        /// <summary>
        /// Uses SafetyPollSeconds only while live and Connected. Every other state, including
        /// Reconnecting and Rejected, uses PollIntervalSeconds. Example: with a poll of 5 and a
        /// safety poll of 60, the interval is 60000 ms while connected and 5000 ms otherwise. An
        /// interval already within 1 ms of the target is left alone, so the countdown is not
        /// restarted for nothing.
        /// </summary>
        private void ApplyTimerInterval()
        {
            // A local copy, so a concurrent Stop that nulls _timer cannot break the code between
            // the check and its use.
            Timer timer = _timer;
            if (timer == null || _config == null) return;

            double seconds = _config.IsLive && _liveState == LiveConnectionState.Connected
                ? _config.SafetyPollSeconds
                : _config.PollIntervalSeconds;

            if (Math.Abs(timer.Interval - (seconds * 1000.0)) < 1) return;

            timer.Stop();
            timer.Interval = seconds * 1000;
            if (_isRunning) timer.Start();
        }

        /// <summary>
        /// One poll-and-print pass; only one pass runs at a time.
        /// </summary>
        private async Task ProcessOnceAsync()
        {
            lock (_syncRoot)
            {
                // Another pass is running. Recording the request makes that pass repeat when it
                // ends, so two passes never print at once.
                if (_isProcessing) { _pollRequested = true; return; }
                _isProcessing = true;
                _pollRequested = false;
            }

            bool pollAgain = false;
            try
            {
                // Delayed Printed reports go out before the poll. Flushing stops quietly at the
                // first transient failure, and the poll still runs.
                await FlushOutboxAsync();

                UpdateStatus("Polling for print jobs");
                List<PrintAgentPollResponse> jobs = await _client.PollAsync();
                // Passing true stamps LastPollAt for both an empty and a non-empty result.
                UpdateStatus(jobs.Count == 0 ? "No print jobs available" : "Processing " + jobs.Count + " print job(s)", true);

                foreach (PrintAgentPollResponse job in jobs)
                {
                    // Jobs print one after another in the order returned. ProcessJobAsync handles
                    // print and report failures itself, so one bad job does not stop the rest.
                    await ProcessJobAsync(job);
                }

                // A full batch may leave more queued; run again rather than waiting for the next interval.
                pollAgain = jobs.Count > 0 && jobs.Count >= _config.MaxJobsPerPoll;
            }
            catch (Exception ex)
            {
                // A failed poll does not set pollAgain. The next attempt comes from the timer or
                // from a trigger that arrived meanwhile.
                WriteLog("Poll failed: " + ex.ToString());
                UpdateStatus("Poll failed: " + ex.Message, true);
            }
            finally
            {
                lock (_syncRoot)
                {
                    _isProcessing = false;
                    // The request flag is read and cleared under the same lock that set it, so a
                    // trigger arriving during the pass is merged into this follow-up and not lost.
                    pollAgain = pollAgain || _pollRequested;
                    _pollRequested = false;
                }
                // Republishes the last message so the snapshot shows IsProcessing as false.
                UpdateStatus(_status.LastMessage);
            }

            // Called after _isProcessing is cleared; otherwise the new pass would only set
            // _pollRequested and return.
            if (pollAgain) PollNow();
        }

        /// <summary>
        /// Reports Printing, prints, then records history, marks the job printed here and reports
        /// Printed. A failure up to the end of printing goes down the Failed path instead.
        /// </summary>
        private async Task ProcessJobAsync(PrintAgentPollResponse job)
        {
            // PosApi can hand a job back after a transient status-update failure. Never print it twice.
            if (WasPrintedHere(job.JobId))
            {
                WriteLog("Job " + job.JobId + " was already printed on this PC; not printing it again, re-sending Printed.");
                // An already-printed job only has Printed sent again; no new history entry is
                // written.
                await ReportPrintedAsync(job);
                UpdateStatus("Job " + job.JobId + " already printed", true, job, PrintJobStatuses.Printed);
                return;
            }

            try
            {
                WriteLog("Printing job " + job.JobId + " to " + job.PrinterName);
                UpdateStatus("Printing job " + job.JobId, true, job, PrintJobStatuses.Printing);
                // Reported before printing. If this report throws, the job is not printed and is
                // reported as Failed.
                await _client.UpdateStatusAsync(job, PrintJobStatuses.Printing, null);

                // Printing blocks on the spooler, so it runs on a pool thread.
                await Task.Run(() => _processor.Print(job));
            }
            catch (Exception ex)
            {
                WriteHistory(job, PrintJobStatuses.Failed, ex.Message);
                WriteLog("Failed job " + job.JobId + ": " + ex.ToString());
                UpdateStatus("Failed job " + job.JobId + ": " + ex.Message, true, job, PrintJobStatuses.Failed);

                // The Failed report is best effort: if it fails, it is logged but not queued in
                // the outbox.
                try { await _client.UpdateStatusAsync(job, PrintJobStatuses.Failed, ex.Message); }
                catch (Exception statusEx)
                {
                    WriteLog("Unable to update failed status for job " + job.JobId + ": " + statusEx.ToString());
                }
                // A failed job is not marked printed, so it prints again if the server hands it
                // back.
                return;
            }

            // Marked before history and the report, so a later failure in either cannot let the
            // job print twice while the agent runs.
            MarkPrintedHere(job.JobId);
            WriteHistory(job, PrintJobStatuses.Printed, null);
            WriteLog("Printed job " + job.JobId);
            UpdateStatus("Printed job " + job.JobId, true, job, PrintJobStatuses.Printed);
            await ReportPrintedAsync(job);
        }

        // Tell PosApi the job printed. This MUST NOT raise: the job has already printed, and an
        // exception here would be followed by a "Failed" report for a ticket that is in the
        // customer's hand.
        private async Task ReportPrintedAsync(PrintAgentPollResponse job)
        {
            try
            {
                await _client.UpdateStatusAsync(job, PrintJobStatuses.Printed, null);
                // Also clears an entry left by an earlier failed report for the same job, as on
                // the already-printed path.
                _outbox.Remove(job.JobId);
            }
            catch (Exception ex) when (IsTransient(ex))
            {
                // PosApi is unreachable: keep the report and send it when it is back.
                _outbox.Add(job.JobId, PrintJobStatuses.Printed);
                // The report is queued in the outbox; the job ID is already in the printed-here
                // set.
                WriteLog("Job " + job.JobId + " printed but its status could not be reported (" + ex.Message + "); will retry. It will not be printed again.");
            }
            catch (Exception ex)
            {
                // PosApi refused. Re-reporting cannot succeed, so do not keep an entry that would
                // retry forever.
                _outbox.Remove(job.JobId);
                WriteLog("Job " + job.JobId + " printed; PosApi refused the status update: " + ex.Message);
            }
        }

        /// <summary>
        /// Iterates a snapshot, so removing entries during the loop does not disturb the
        /// enumeration. The first transient failure ends the flush and leaves that entry and the
        /// rest for the next pass. A refusal drops only that entry and moves on.
        /// </summary>
        private async Task FlushOutboxAsync()
        {
            foreach (PendingStatusReport pending in _outbox.Snapshot())
            {
                try
                {
                    // The response object carries only the JobId; all other fields keep their
                    // defaults.
                    await _client.UpdateStatusAsync(new PrintAgentPollResponse { JobId = pending.JobId }, pending.Status, null);
                    _outbox.Remove(pending);
                    WriteLog("Sent delayed " + pending.Status + " report for job " + pending.JobId + ".");
                }
                catch (Exception ex) when (IsTransient(ex))
                {
                    // Still unreachable; leave the rest for the next attempt without flooding.
                    return;
                }
                catch (Exception ex)
                {
                    // PosApi will not accept it any more; keeping it would retry forever.
                    _outbox.Remove(pending);
                    WriteLog("Dropped delayed report for job " + pending.JobId + "; PosApi refused it: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Network errors, web errors and task cancellations (HttpClient reports a timeout as
        /// TaskCanceledException) count as transient. Any other exception type counts as a refusal,
        /// and its report is dropped.
        /// </summary>
        private static bool IsTransient(Exception ex)
        {
            return ex is System.Net.Http.HttpRequestException
                || ex is TaskCanceledException
                || ex is System.Net.WebException;
        }

        /// <summary>
        /// Reads and writes of the printed-here set go through these two helpers under a lock on
        /// the set.
        /// </summary>
        private bool WasPrintedHere(long jobId)
        {
            lock (_printedHere) { return _printedHere.Contains(jobId); }
        }

        private void MarkPrintedHere(long jobId)
        {
            lock (_printedHere) { _printedHere.Add(jobId); }
        }

        /// <summary>
        /// History failures are logged and swallowed, so a disk problem cannot turn a printed job
        /// into a Failed report.
        /// </summary>
        private void WriteHistory(PrintAgentPollResponse job, string status, string errorMessage)
        {
            try
            {
                _historyWriter.Append(new JobHistoryRecord
                {
                    JobId = job.JobId,
                    PrinterName = job.PrinterName,
                    Status = status,
                    Timestamp = DateTime.UtcNow,
                    ErrorMessage = errorMessage
                });
            }
            catch (Exception ex)
            {
                WriteLog("Could not write job history for job " + job.JobId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Before Start the logger is null and messages are dropped.
        /// </summary>
        private void WriteLog(string message)
        {
            if (_logger != null) _logger.Write(message);
        }

        /// <summary>
        /// Builds a new snapshot under the lock. It carries over LastPollAt and the last job fields
        /// unless new values are given, so UpdateStatus("Stopped") still shows the last job
        /// printed.
        /// </summary>
        private void UpdateStatus(string message, bool updatePollTime = false, PrintAgentPollResponse job = null, string jobStatus = null)
        {
            lock (_syncRoot)
            {
                _status = new PrintAgentStatusSnapshot
                {
                    IsRunning = _isRunning,
                    IsProcessing = _isProcessing,
                    LastPollAt = updatePollTime ? System.DateTime.Now : _status.LastPollAt,
                    LastMessage = message,
                    LastJobId = job == null ? _status.LastJobId : job.JobId,
                    LastPrinterName = job == null ? _status.LastPrinterName : job.PrinterName,
                    LastJobStatus = jobStatus ?? _status.LastJobStatus,
                    Connection = ConnectionLabel()
                };
            }
            // Published after the lock is released, so handlers never run while holding _syncRoot.
            // PublishStatus reads _status again, so it may publish a newer snapshot set by another
            // thread.
            PublishStatus();
        }

        /// <summary>
        /// Returns "-" before Start or after Stop.
        /// </summary>
        private string ConnectionLabel()
        {
            if (!_isRunning || _config == null) return "-";
            if (!_config.IsLive) return "Polling only";

            switch (_liveState)
            {
                case LiveConnectionState.Connected:    return "Live";
                case LiveConnectionState.Connecting:   return "Live - connecting";
                // These two labels say polling because ApplyTimerInterval uses the regular
                // interval in every state but Connected.
                case LiveConnectionState.Reconnecting: return "Live - reconnecting (polling)";
                case LiveConnectionState.Rejected:     return "Live - refused by PosApi (polling)";
                default:                               return "Live - off";
            }
        }

        private void PublishStatus()
        {
            // Copied once, so a handler removed between the check and the call cannot cause a null
            // call.
            var handler = StatusChanged;
            if (handler != null) handler(_status);
        }

        /// <summary>
        /// Only stops the runner. Start rebuilds every collaborator, so a disposed runner can be
        /// started again.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
