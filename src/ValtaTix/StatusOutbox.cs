using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace ValtaTix
{
    /// <summary>
    /// Persists job status reports that could not be delivered, so they can be sent later.
    ///
    /// Entries are keyed by job id: re-reporting the same job with a new status replaces the
    /// earlier one rather than stacking up conflicting entries.
    /// </summary>
    internal class StatusOutbox
    {
        /// <summary>
        /// Applied only when the file is read, so an entry older than this stays in memory until
        /// the next StatusOutbox is built.
        /// </summary>
        private static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

        private readonly string _filePath;
        private List<PendingStatusReport> _items;
        private readonly object _sync = new object();

        public StatusOutbox(string logPath)
        {
            // A null or blank log path puts the file in a Logs folder under the application's base
            // directory.
            string baseFolder = string.IsNullOrWhiteSpace(logPath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")
                : logPath;

            _filePath = Path.Combine(baseFolder, "PendingStatusReports.json");
            _items = Load();
        }

        public int Count
        {
            get { lock (_sync) { return _items.Count; } }
        }

        public void Add(long jobId, string status)
        {
            lock (_sync)
            {
                _items.RemoveAll(i => i.JobId == jobId);
                _items.Add(new PendingStatusReport
                {
                    JobId = jobId,
                    Status = status,
                    QueuedAt = DateTime.UtcNow
                });
                // Save runs inside the lock so two writers never interleave their file writes.
                Save();
            }
        }

        public void Remove(long jobId)
        {
            lock (_sync)
            {
                int removed = _items.RemoveAll(i => i.JobId == jobId);
                if (removed > 0)
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Removes an entry taken from Snapshot(), unless a newer report for its job has replaced it.
        /// </summary>
        public void Remove(PendingStatusReport report)
        {
            lock (_sync)
            {
                // PendingStatusReport does not override Equals, so this matches by reference: an
                // entry that Add has since replaced is a different object and is left alone.
                if (_items.Remove(report))
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// A copy of the pending items, so the caller can drain it while Add()/Remove() keep
        /// working - a report that lands mid-drain must not be lost.
        /// </summary>
        public List<PendingStatusReport> Snapshot()
        {
            lock (_sync)
            {
                // Only the list is copied; the entries are the same objects, which is what lets
                // Remove(report) find them later.
                return _items.ToList();
            }
        }

        private List<PendingStatusReport> Load()
        {
            try
            {
                if (!File.Exists(_filePath))
                {
                    return new List<PendingStatusReport>();
                }

                var loaded = JsonConvert.DeserializeObject<List<PendingStatusReport>>(File.ReadAllText(_filePath));
                if (loaded == null)
                {
                    loaded = new List<PendingStatusReport>();
                }

                // Reports older than MaxAge are dropped.
                DateTime cutoff = DateTime.UtcNow - MaxAge;
                // Null entries and job ids of zero or below are dropped. With MaxAge at 7 days, an
                // entry queued 8 days ago is dropped and one queued 6 days ago is kept.
                return loaded.Where(i => i != null && i.JobId > 0 && i.QueuedAt >= cutoff).ToList();
            }
            catch
            {
                // An unreadable or malformed file gives an empty outbox, and the next Save
                // overwrites it.
                return new List<PendingStatusReport>();
            }
        }

        private void Save()
        {
            try
            {
                string directory = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // The whole list is rewritten on every change; an empty list is written as []
                // rather than the file being deleted.
                File.WriteAllText(_filePath, JsonConvert.SerializeObject(_items, Formatting.Indented));
            }
            catch
            {
                // Best-effort only.
            }
        }
    }

    /// <summary>
    /// One status report that could not be delivered.
    /// </summary>
    internal class PendingStatusReport
    {
        public long JobId { get; set; }
        public string Status { get; set; }
        public DateTime QueuedAt { get; set; }
    }
}
