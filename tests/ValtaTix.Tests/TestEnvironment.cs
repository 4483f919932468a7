using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

// The tests share one settings file, one PosApi stand-in and one printer.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValtaTix.Tests
{
    /// <summary>
    /// What tests/run sets up: the PosApi stand-in (POSAPI_URL) with the agents of
    /// stubs/PosApi/agents.json, and the capture printer ReceiptPrinter (PRINTER_CAPTURE_DIR).
    /// </summary>
    internal static class TestEnvironment
    {
        public const string Printer = "ReceiptPrinter";
        public const string NotInstalledPrinter = "NotInstalledPrinter";
        public const string OtherAgentsPrinter = "BarPrinter";
        public const long ClubId = 7;
        public const long AgentId = 1;
        public const string AgentKey = "front-desk-key";

        /// <summary>
        /// A static constructor runs before any member is first used, so the handler is in place
        /// before any test reaches TestEnvironment.
        /// </summary>
        static TestEnvironment()
        {
            // Mono closes its network-change socket when the last handler goes (LiveConnection.Stop),
            // and the next socket that reuses its descriptor loses its reads. One handler for the
            // whole run keeps that socket open.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += delegate { };
        }

        public static string PosApiUrl
        {
            get { return Environment.GetEnvironmentVariable("POSAPI_URL"); }
        }

        public static string CaptureFolder
        {
            get { return Environment.GetEnvironmentVariable("PRINTER_CAPTURE_DIR"); }
        }

        public static string NewFolder()
        {
            // The "N" format gives 32 hex digits without dashes, so each call makes a new, empty
            // folder under the temp path.
            string folder = Path.Combine(Path.GetTempPath(), "valtatix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// MaxJobsPerPoll is fixed at 5, while the caller picks every other setting that varies
        /// between tests.
        /// </summary>
        public static void SaveSettings(string connectionMode, string agentKey, string logPath, int pollIntervalSeconds, int safetyPollSeconds)
        {
            new AgentSettingsStore
            {
                ApiBaseUrl = PosApiUrl,
                AgentKey = agentKey,
                AgentId = AgentId,
                ClubId = ClubId,
                PollIntervalSeconds = pollIntervalSeconds,
                MaxJobsPerPoll = 5,
                LogPath = logPath,
                ConnectionMode = connectionMode,
                SafetyPollSeconds = safetyPollSeconds
            }.Save();
        }

        public static List<string> CapturedFiles()
        {
            // Only job-*.prn files count as captures. Full paths are returned, and
            // WaitForNewCapture compares them by string.
            return Directory.GetFiles(CaptureFolder, "job-*.prn").ToList();
        }

        /// <summary>The first document the printer captures that was not there before.</summary>
        public static byte[] WaitForNewCapture(List<string> before)
        {
            string file = null;
            WaitUntil(delegate
            {
                file = CapturedFiles().FirstOrDefault(f => !before.Contains(f));
                return file != null;
            }, TimeSpan.FromSeconds(20));
            // If nothing new appeared, WaitUntil has already failed the test, so file is set here.
            return File.ReadAllBytes(file);
        }

        public static int CountCapturesOf(string payload)
        {
            // Counts captures that are byte-for-byte the payload's UTF-8 bytes, so only payloads
            // printed unchanged are matched.
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            return CapturedFiles().Count(f => File.ReadAllBytes(f).SequenceEqual(bytes));
        }

        public static void WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            // The condition is checked before the deadline, so a condition that is already true
            // returns at once.
            DateTime until = DateTime.UtcNow + timeout;
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "Timed out after " + timeout.TotalSeconds + "s.");
                Thread.Sleep(100);
            }
        }

        /// <summary>Queues a job the way the POS does; returns its JobId.</summary>
        public static long QueueJob(string printerName, string payload, string payloadFormat)
        {
            using (HttpClient client = new HttpClient())
            {
                string json = JsonConvert.SerializeObject(new { ClubId = ClubId, PrinterName = printerName, Payload = payload, PayloadFormat = payloadFormat });
                // PosApiUrl must end in "/", because the path is appended directly. .Result blocks
                // until the request completes.
                HttpResponseMessage response = client.PostAsync(PosApiUrl + "PrintJobs/Queue", new StringContent(json, Encoding.UTF8, "application/json")).Result;
                ApiResponse<PrintAgentPollResponse> parsed = JsonConvert.DeserializeObject<ApiResponse<PrintAgentPollResponse>>(response.Content.ReadAsStringAsync().Result);
                // The new job's id comes from the Record of the ApiResponse envelope.
                return parsed.Record.JobId;
            }
        }

        public static PrintAgentJobListItem FindJob(PrintAgentClient client, long jobId, bool allPrinters = false)
        {
            // Lists jobs from the current UTC date only, and returns null when the id is not among
            // them.
            return client.ListJobsAsync(DateTime.UtcNow.Date, allPrinters).Result.FirstOrDefault(j => j.JobId == jobId);
        }

        public static void WaitForJobStatus(PrintAgentClient client, long jobId, string status)
        {
            // Compares Status by exact string, rechecking every 100 ms for up to 20 seconds.
            WaitUntil(delegate { return FindJob(client, jobId).Status == status; }, TimeSpan.FromSeconds(20));
        }
    }
}
