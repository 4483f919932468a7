using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace ValtaTix
{
    /// <summary>
    /// Append-only JSON-Lines history of printed and failed agent jobs.
    /// Stored next to the agent logs so troubleshooting can just open the
    /// folder; we don't need a SQL database for the agent.
    ///
    /// Why this exists: the server flips a job to terminal as soon as the
    /// agent calls PUT .../complete. If that PUT fails (transient network,
    /// server hiccup) the agent has no way to discover the job was already
    /// printed before the local-claim timeout. Without this file, requeueing
    /// LOCAL jobs at every startup would print them a second time.
    /// </summary>
    internal class JobHistoryWriter
    {
        private readonly string _historyFilePath;

        public JobHistoryWriter(string logPath)
        {
            // An empty or whitespace logPath falls back to a Logs folder under the app base
            // directory.
            var dir = string.IsNullOrWhiteSpace(logPath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")
                : logPath;

            _historyFilePath = Path.Combine(dir, "JobHistory.jsonl");
        }

        public void Append(JobHistoryRecord record)
        {
            // The folder is checked on every append, so it is recreated if it was deleted while
            // running.
            var dir = Path.GetDirectoryName(_historyFilePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // One record per line, so the reader can parse each line on its own and skip a torn
            // one.
            var line = JsonConvert.SerializeObject(record) + Environment.NewLine;

            // Retry briefly in case the file is briefly locked by another
            // process.
            for (var attempt = 1; attempt <= 3; attempt++)
            {
                try
                {
                    File.AppendAllText(_historyFilePath, line);
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    // Waits 20 ms, then 40 ms. On the third IOException the filter is false, so it
                    // reaches the caller.
                    Thread.Sleep(20 * attempt);
                }
            }
        }

        /// <summary>
        /// Returns the set of jobIds that we already printed within the given
        /// window. Callers use this to decide whether a LOCAL server row that
        /// has gone stale should be requeued (it wasn't printed → safe) or
        /// failed out as already-printed (local evidence says it was → unsafe).
        /// The file grows append-only, so the whole thing is scanned.
        /// </summary>
        public HashSet<long> ReadPrintedJobIds(TimeSpan window)
        {
            var printed = new HashSet<long>();
            if (!File.Exists(_historyFilePath))
                return printed;

            // With a 24h window at 12:00 UTC, records stamped before 12:00 UTC the previous day
            // are ignored. Timestamps are compared against UTC.
            var cutoff = DateTime.UtcNow - window;

            try
            {
                foreach (var line in File.ReadLines(_historyFilePath))
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;

                    JobHistoryRecord rec;
                    try
                    {
                        rec = JsonConvert.DeserializeObject<JobHistoryRecord>(line);
                    }
                    catch (JsonException)
                    {
                        // A partial line can appear if the process died mid-write.
                        // Just skip rather than failing the whole sweep.
                        continue;
                    }

                    // A line holding the JSON literal null deserializes to null.
                    if (rec == null)
                        continue;

                    // Failed records never count as printed.
                    if (rec.Status != PrintJobStatuses.Printed)
                        continue;

                    if (rec.Timestamp < cutoff)
                        continue;

                    // The set collapses repeated Printed records for the same job.
                    printed.Add(rec.JobId);
                }
            }
            catch (IOException)
            {
                // Best effort — if the file is locked we'd rather miss a
                // stale local row than crash startup.
            }

            // After an IOException, the ids read before it are still returned.
            return printed;
        }
    }
}
