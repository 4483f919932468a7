/*
 * Appends UTC-timestamped lines to a daily text file, using the agent's default log folder when no
 * path is given. A static lock serializes writes across all instances, and IO errors are retried.
 */
using System;
using System.IO;

namespace ValtaTix
{
    internal class AgentLogger
    {
        private readonly string _logPath;
        private static readonly object WriteLock = new object();

        public AgentLogger(string logPath)
        {
            _logPath = string.IsNullOrWhiteSpace(logPath)
                ? AgentConfiguration.DefaultLogPath()
                : logPath;
        }

        public string LogPath { get { return _logPath; } }

        public void Write(string message)
        {
            var line = DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine;

            lock (WriteLock)
            {
                for (var attempt = 1; attempt <= 3; attempt++)
                {
                    try
                    {
                        if (!Directory.Exists(_logPath))
                            Directory.CreateDirectory(_logPath);

                        // The name uses the UTC date as yyyy_MM_dd, so entries move to a new file
                        // at UTC midnight.
                        var file = Path.Combine(_logPath, "PrintAgent_" + DateTime.UtcNow.ToString("yyyy_MM_dd") + ".txt");
                        File.AppendAllText(file, line);
                        return;
                    }
                    catch (IOException)
                    {
                        // Waits are 20, 40 and 60 ms across the three attempts; if all three fail,
                        // the line is dropped.
                        System.Threading.Thread.Sleep(20 * attempt);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // Retrying will not clear an access denial, so the message is discarded at
                        // once.
                        return;
                    }
                }
            }
        }
    }
}
