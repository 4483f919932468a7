using System;
using System.Configuration;
using System.IO;

namespace ValtaTix
{
    /// <summary>
    /// Runtime settings built from AgentSettingsStore. Load throws ConfigurationErrorsException
    /// when a required value is missing or not positive, so a runner that fails to load never
    /// starts.
    /// </summary>
    internal class AgentConfiguration
    {
        public string ApiBaseUrl { get; private set; }
        public string AgentKey { get; private set; }
        public long AgentId { get; private set; }
        public long ClubId { get; private set; }

        /// <summary>
        /// Settable because PrintAgentRunner changes these two in memory while running. Nothing
        /// here writes them back to the settings file.
        /// </summary>
        public int PollIntervalSeconds { get; set; }
        public int MaxJobsPerPoll { get; set; }
        public string LogPath { get; private set; }

        // SignalR-driven wake path. ConnectionMode values come from
        // AgentConnectionModes (Live | Polling). SafetyPollSeconds is the
        // floor timer that runs alongside the hub when live, so a missed
        // push or hub restart still gets swept within ~a minute.
        public string ConnectionMode { get; private set; }
        public int SafetyPollSeconds { get; private set; }

        public bool IsLive { get { return ConnectionMode == AgentConnectionModes.Live; } }

        public static AgentConfiguration Load()
        {
            var stored = AgentSettingsStore.Load();

            // Values are clamped again here, whatever the store did. PollIntervalSeconds is at
            // least 1. MaxJobsPerPoll is kept in 1..10, so 25 becomes 10 and 0 becomes 1.
            var config = new AgentConfiguration
            {
                ApiBaseUrl = NormalizeApiBaseUrl(stored.ApiBaseUrl),
                AgentKey = stored.AgentKey,
                AgentId = stored.AgentId,
                ClubId = stored.ClubId,
                PollIntervalSeconds = Math.Max(1, stored.PollIntervalSeconds),
                MaxJobsPerPoll = Math.Max(1, Math.Min(stored.MaxJobsPerPoll, 10)),
                LogPath = stored.LogPath,
                ConnectionMode = stored.ConnectionMode,
                SafetyPollSeconds = stored.SafetyPollSeconds
            };

            // Checks run in this order and stop at the first failure, so only one missing value is
            // reported at a time.
            if (string.IsNullOrWhiteSpace(config.ApiBaseUrl))
                throw new ConfigurationErrorsException("ApiBaseUrl is required. Open Settings in the agent and set it.");

            if (string.IsNullOrWhiteSpace(config.AgentKey))
                throw new ConfigurationErrorsException("AgentKey is required. Open Settings in the agent and set it.");

            if (config.AgentId <= 0)
                throw new ConfigurationErrorsException("Agent Id must be greater than zero. Open Settings in the agent and set it.");

            if (config.ClubId <= 0)
                throw new ConfigurationErrorsException("Club Id must be greater than zero. Open Settings in the agent and set it.");

            // A blank log path means the default folder, not "no logging".
            if (string.IsNullOrWhiteSpace(config.LogPath))
                config.LogPath = DefaultLogPath();

            return config;
        }

        public static string DefaultLogPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ValtaTix",
                "Logs");
        }

        // Guarantees the URL ends in a single trailing slash so endpoint
        // concatenation never produces //api/... or /api.../jobs.
        // Tolerant of trailing slashes and whitespace.
        private static string NormalizeApiBaseUrl(string value)
        {
            // Blank input is returned as is, so the required-value check in Load still rejects it.
            // Any number of trailing slashes collapses to one: a value ending in "//" gets a
            // single "/".
            if (string.IsNullOrWhiteSpace(value))
                return value;

            return value.Trim().TrimEnd('/') + "/";
        }
    }
}
