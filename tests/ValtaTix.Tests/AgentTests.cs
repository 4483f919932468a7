/*
 * End-to-end tests of the agent: each test saves settings, often starts a PrintAgentRunner, queues
 * jobs through TestEnvironment, then waits on printer captures, on job statuses read back from
 * PosApi, and on the JobHistory.jsonl file. Every test gets its own log folder, so its history and
 * outbox start empty, while the settings file is shared and deleted after each test. The runner's
 * StatusChanged handler keeps the latest snapshot in _status, which the assertions poll. Payloads
 * carry a fresh GUID, so a capture count can only match the test's own job, even when other jobs
 * sit on the same printer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ValtaTix.Tests
{
    /// <summary>
    /// The agent as the App joins it: settings saved, then PrintAgentRunner.Start, against the
    /// PosApi stand-in and the capture printer.
    /// </summary>
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// Upper bound for waits that depend on a poll, the hub connection or a status round trip.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);
        /// <summary>
        /// xUnit builds a new instance for each test, so this is a fresh folder per test.
        /// </summary>
        private readonly string _logPath = TestEnvironment.NewFolder();
        private PrintAgentRunner _runner;
        /// <summary>
        /// Starts as an empty snapshot so assertions that read it before the first StatusChanged do
        /// not see null.
        /// </summary>
        private PrintAgentStatusSnapshot _status = new PrintAgentStatusSnapshot();

        /// <summary>
        /// _runner stays null in tests that only call SaveSettings. Deleting the shared settings
        /// file keeps one test's mode, key or interval from reaching the next.
        /// </summary>
        public void Dispose()
        {
            if (_runner != null)
            {
                _runner.Dispose();
            }
            File.Delete(AgentSettingsStore.FilePath);
        }

        /// <summary>
        /// Gives a client built from the saved configuration without starting a runner, so a test
        /// can call PosApi while nothing prints.
        /// </summary>
        private PrintAgentClient SaveSettings(string connectionMode, int pollIntervalSeconds, string agentKey = TestEnvironment.AgentKey)
        {
            TestEnvironment.SaveSettings(connectionMode, agentKey, _logPath, pollIntervalSeconds, 300);
            return new PrintAgentClient(AgentConfiguration.Load());
        }

        /// <summary>
        /// StatusChanged is attached before Start so that no status raised during start-up is
        /// missed. The runner's own client is returned so later calls use the same credentials.
        /// </summary>
        private PrintAgentClient StartAgent(string connectionMode, int pollIntervalSeconds, string agentKey = TestEnvironment.AgentKey)
        {
            SaveSettings(connectionMode, pollIntervalSeconds, agentKey);
            _runner = new PrintAgentRunner();
            _runner.StatusChanged += delegate(PrintAgentStatusSnapshot status) { _status = status; };
            _runner.Start();
            return _runner.Client;
        }

        private string History()
        {
            return File.ReadAllText(Path.Combine(_logPath, "JobHistory.jsonl"));
        }

        /// <summary>
        /// The GUID keeps payloads distinct between tests that share the capture printer.
        /// </summary>
        private static string UniquePayload()
        {
            return "Order " + Guid.NewGuid().ToString("N") + "\n";
        }

        /// <summary>
        /// The job is queued before the agent starts, so the first poll hands it out. Exactly one
        /// capture is required, not at least one. The history assertion also fixes the field order
        /// JobId, PrinterName, Status at the start of the record.
        /// </summary>
        [Fact]
        public void Polling_prints_a_queued_job_and_reports_it_Printed()
        {
            string payload = UniquePayload();
            long jobId = TestEnvironment.QueueJob(TestEnvironment.Printer, payload, PrintPayloadFormats.RawText);

            PrintAgentClient client = StartAgent(AgentConnectionModes.Polling, 1);

            TestEnvironment.WaitUntil(delegate { return TestEnvironment.CountCapturesOf(payload) == 1; }, Patience);
            TestEnvironment.WaitForJobStatus(client, jobId, PrintJobStatuses.Printed);
            Assert.Contains("{\"JobId\":" + jobId + ",\"PrinterName\":\"ReceiptPrinter\",\"Status\":\"Printed\"", History());
            Assert.Equal("Polling only", _status.Connection);

            // Between polls the main window shows "Running", not "Running - processing".
            TestEnvironment.WaitUntil(delegate { return !_status.IsProcessing; }, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// With a one-hour poll interval, polling cannot explain a print within the 5-second
        /// window, so the test passes only if the hub signal wakes the agent. The job is queued
        /// only after the connection reads "Live" and a further pause.
        /// </summary>
        [Fact]
        public void Live_mode_prints_as_soon_as_the_hub_signals()
        {
            StartAgent(AgentConnectionModes.Live, 3600);
            TestEnvironment.WaitUntil(delegate { return _status.Connection == "Live"; }, Patience);
            Thread.Sleep(1000);

            // Polls run every hour and the safety poll every 5 minutes: only the hub can wake the agent now.
            string payload = UniquePayload();
            TestEnvironment.QueueJob(TestEnvironment.Printer, payload, PrintPayloadFormats.RawText);

            TestEnvironment.WaitUntil(delegate { return TestEnvironment.CountCapturesOf(payload) == 1; }, TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// The poll-failure message is expected to start with PosApi's refusal text for unknown
        /// credentials, "Unknown print agent". Live mode must report the refusal in its connection
        /// label while polling carries on.
        /// </summary>
        [Fact]
        public void Live_mode_with_a_wrong_key_is_refused_and_keeps_polling()
        {
            StartAgent(AgentConnectionModes.Live, 1, "wrong-key");

            TestEnvironment.WaitUntil(delegate { return _status.Connection == "Live - refused by PosApi (polling)"; }, Patience);
            TestEnvironment.WaitUntil(delegate { return _status.LastMessage.StartsWith("Poll failed: Unknown print agent"); }, Patience);
        }

        /// <summary>
        /// A Printed record already in the history must stop a second print yet still be reported.
        /// The one-second sleep gives a late print time to show up before zero captures are
        /// asserted.
        /// </summary>
        [Fact]
        public void A_job_already_in_the_history_is_not_printed_again_but_reported_Printed()
        {
            string payload = UniquePayload();
            long jobId = TestEnvironment.QueueJob(TestEnvironment.Printer, payload, PrintPayloadFormats.RawText);
            new JobHistoryWriter(_logPath).Append(new JobHistoryRecord { JobId = jobId, PrinterName = TestEnvironment.Printer, Status = "Printed", Timestamp = DateTime.UtcNow });

            PrintAgentClient client = StartAgent(AgentConnectionModes.Polling, 1);

            TestEnvironment.WaitForJobStatus(client, jobId, PrintJobStatuses.Printed);
            Thread.Sleep(1000);
            Assert.Equal(0, TestEnvironment.CountCapturesOf(payload));
        }

        /// <summary>
        /// One report is for a real job. The other uses jobId + 100000, which should not exist on
        /// the server, so the server refuses it ("was not found") and the outbox must drop it
        /// rather than retry it. The job is reported Printed from the outbox, so it is no longer
        /// Pending and should never be handed out or printed.
        /// </summary>
        [Fact]
        public void Reports_left_in_the_outbox_are_sent_on_the_first_poll_and_refused_ones_dropped()
        {
            string payload = UniquePayload();
            long jobId = TestEnvironment.QueueJob(TestEnvironment.Printer, payload, PrintPayloadFormats.RawText);
            StatusOutbox outbox = new StatusOutbox(_logPath);
            outbox.Add(jobId, "Printed");
            outbox.Add(jobId + 100000, "Printed");

            PrintAgentClient client = StartAgent(AgentConnectionModes.Polling, 1);

            TestEnvironment.WaitForJobStatus(client, jobId, PrintJobStatuses.Printed);
            TestEnvironment.WaitUntil(delegate { return new StatusOutbox(_logPath).Count == 0; }, Patience);
            Thread.Sleep(1000);
            Assert.Equal(0, TestEnvironment.CountCapturesOf(payload));

            // A newer report for a job, added while an older one is being sent, stays queued.
            StatusOutbox draining = new StatusOutbox(TestEnvironment.NewFolder());
            draining.Add(jobId, PrintJobStatuses.Failed);
            PendingStatusReport sent = draining.Snapshot()[0];
            draining.Add(jobId, PrintJobStatuses.Printed);
            // Remove is given the older report taken from the first snapshot, and it must not take
            // out the Printed report added after that snapshot.
            draining.Remove(sent);
            Assert.Equal(PrintJobStatuses.Printed, draining.Snapshot().Single().Status);
        }

        /// <summary>
        /// Each of the three jobs fails for a different reason: an HTML payload, an empty payload
        /// and a printer that is not installed. Each must reach Failed with its own message.
        /// </summary>
        [Fact]
        public void Jobs_that_cannot_print_are_reported_Failed_with_their_reason()
        {
            long html = TestEnvironment.QueueJob(TestEnvironment.Printer, "<p>Ticket</p>", PrintPayloadFormats.Html);
            long empty = TestEnvironment.QueueJob(TestEnvironment.Printer, "", PrintPayloadFormats.EscPos);
            long notInstalled = TestEnvironment.QueueJob(TestEnvironment.NotInstalledPrinter, "Ticket", PrintPayloadFormats.RawText);

            PrintAgentClient client = StartAgent(AgentConnectionModes.Polling, 1);

            TestEnvironment.WaitForJobStatus(client, html, PrintJobStatuses.Failed);
            TestEnvironment.WaitForJobStatus(client, empty, PrintJobStatuses.Failed);
            TestEnvironment.WaitForJobStatus(client, notInstalled, PrintJobStatuses.Failed);
            Assert.Equal("This job is in the old HTML format, which this print agent no longer prints. Print it again from the POS.", TestEnvironment.FindJob(client, html).LastErrorMessage);
            Assert.Equal("Print payload is empty.", TestEnvironment.FindJob(client, empty).LastErrorMessage);
            Assert.Equal("Printer 'NotInstalledPrinter' is not installed on this Windows machine.", TestEnvironment.FindJob(client, notInstalled).LastErrorMessage);
            Assert.Contains("{\"JobId\":" + notInstalled + ",\"PrinterName\":\"NotInstalledPrinter\",\"Status\":\"Failed\"", History());
        }

        /// <summary>
        /// No runner is started, so no job here prints or changes status except through the
        /// client's own calls.
        /// </summary>
        [Fact]
        public async Task The_jobs_view_lists_by_date_and_printers_and_retries_all_failed()
        {
            PrintAgentClient client = SaveSettings(AgentConnectionModes.Polling, 1);
            long own = TestEnvironment.QueueJob(TestEnvironment.Printer, UniquePayload(), PrintPayloadFormats.RawText);
            long other = TestEnvironment.QueueJob(TestEnvironment.OtherAgentsPrinter, UniquePayload(), PrintPayloadFormats.RawText);
            // A poll response carrying only JobId is enough to tell the client which job to
            // report.
            await client.UpdateStatusAsync(new PrintAgentPollResponse { JobId = own }, PrintJobStatuses.Failed, "Paper out");

            List<PrintAgentJobListItem> mine = await client.ListJobsAsync(DateTime.UtcNow.Date);
            List<PrintAgentJobListItem> all = await client.ListJobsAsync(DateTime.UtcNow.Date, true);

            Assert.True(mine.Single(j => j.JobId == own).IsOwnPrinter);
            Assert.DoesNotContain(mine, j => j.JobId == other);
            Assert.False(all.Single(j => j.JobId == other).IsOwnPrinter);
            // All jobs were created today in UTC, so the day before must list nothing, even with
            // all printers included.
            Assert.Empty(await client.ListJobsAsync(DateTime.UtcNow.Date.AddDays(-1), true));

            // The date goes to PosApi as a Gregorian date whatever the machine's calendar.
            System.Globalization.CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar, so a year formatted through the current
            // culture would be 543 higher and match no jobs. The call is started under th-TH, and
            // the culture is restored before the await.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            Task<List<PrintAgentJobListItem>> listed;
            try
            {
                listed = client.ListJobsAsync(DateTime.UtcNow.Date);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
            Assert.Contains(await listed, j => j.JobId == own);

            // The count comes from the earlier list, which also holds failed jobs from other tests
            // created today on this agent's printers. RetryAllFailed resets all of those too, so
            // its count should equal this one.
            int failed = mine.Count(j => j.Status == PrintJobStatuses.Failed);
            AgentActionResult retryAll = await client.RetryAllFailedAsync();

            Assert.True(retryAll.Success);
            Assert.Equal(failed, retryAll.Count);
            Assert.Equal(PrintJobStatuses.Pending, TestEnvironment.FindJob(client, own).Status);
            Assert.DoesNotContain(await client.ListJobsAsync(DateTime.UtcNow.Date), j => j.Status == PrintJobStatuses.Failed);
        }

        /// <summary>
        /// The job is marked Failed before the agent starts, so the agent's first poll cannot take
        /// it. The one-hour interval means that only PollNow makes the prints happen.
        /// </summary>
        [Fact]
        public async Task Retry_and_Reprint_print_again_and_another_agents_job_is_refused()
        {
            PrintAgentClient client = SaveSettings(AgentConnectionModes.Polling, 3600);
            string payload = UniquePayload();
            long jobId = TestEnvironment.QueueJob(TestEnvironment.Printer, payload, PrintPayloadFormats.RawText);
            long other = TestEnvironment.QueueJob(TestEnvironment.OtherAgentsPrinter, UniquePayload(), PrintPayloadFormats.RawText);
            await client.UpdateStatusAsync(new PrintAgentPollResponse { JobId = jobId }, PrintJobStatuses.Failed, "Paper out");
            client = StartAgent(AgentConnectionModes.Polling, 3600);

            Assert.True((await client.RetryJobAsync(jobId)).Success);
            _runner.PollNow();
            TestEnvironment.WaitUntil(delegate { return TestEnvironment.CountCapturesOf(payload) == 1; }, Patience);
            TestEnvironment.WaitForJobStatus(client, jobId, PrintJobStatuses.Printed);

            // Reprint queues a new job with the same payload, so the capture count of that payload
            // rises to two.
            Assert.True((await client.ReprintAsync(jobId)).Success);
            _runner.PollNow();
            TestEnvironment.WaitUntil(delegate { return TestEnvironment.CountCapturesOf(payload) == 2; }, Patience);

            // The job is on another agent's printer, so the expected refusal is the ownership
            // message, not a status mismatch.
            AgentActionResult refused = await client.RetryJobAsync(other);
            Assert.False(refused.Success);
            Assert.Equal("Job " + other + " is on printer 'BarPrinter', which is not one of this agent's printers.", refused.Message);
        }
    }
}
