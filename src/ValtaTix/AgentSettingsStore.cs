/*
 * Holds the agent's editable settings and persists them as indented JSON in a per-user local
 * application data folder. Load prefers that file; if the file is absent, unreadable or null, Load
 * builds settings from appSettings with fallback defaults. Both load paths and Save run Normalize,
 * which trims and clamps values in place, so callers get bounded intervals and job counts.
 */
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace ValtaTix
{
    internal class AgentSettingsStore
    {
        public string ApiBaseUrl { get; set; }
        public string AgentKey { get; set; }
        public long AgentId { get; set; }
        public long ClubId { get; set; }
        public int PollIntervalSeconds { get; set; }
        public int MaxJobsPerPoll { get; set; }
        public string LogPath { get; set; }

        // Live = subscribe to the hub for instant push wakeups, with a floor
        // safety poll. Polling = polling only, no hub.
        public string ConnectionMode { get; set; }
        public int SafetyPollSeconds { get; set; }

        public static string FilePath
        {
            get
            {
                var folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ValtaTix");

                return Path.Combine(folder, "agent-settings.json");
            }
        }

        public static AgentSettingsStore Load()
        {
            var path = FilePath;

            if (File.Exists(path))
            {
                try
                {
                    var json = File.ReadAllText(path);
                    // A JSON null literal deserializes to null, which falls through to the config
                    // defaults just as a corrupt file does.
                    var loaded = JsonConvert.DeserializeObject<AgentSettingsStore>(json);
                    if (loaded != null)
                        return Normalize(loaded);
                }
                catch
                {
                    // Fall through to defaults if the file is corrupt; user can save again.
                }
            }

            // Missing or non-numeric config values take the given defaults: for example, an absent
            // PollIntervalSeconds yields 5 and an absent MaxJobsPerPoll yields 1.
            return Normalize(new AgentSettingsStore
            {
                ApiBaseUrl = ConfigurationManager.AppSettings["ApiBaseUrl"],
                AgentKey = ConfigurationManager.AppSettings["AgentKey"],
                AgentId = ParseLong(ConfigurationManager.AppSettings["AgentId"], 0),
                ClubId = ParseLong(ConfigurationManager.AppSettings["ClubId"], 0),
                PollIntervalSeconds = ParseInt(ConfigurationManager.AppSettings["PollIntervalSeconds"], 5),
                MaxJobsPerPoll = ParseInt(ConfigurationManager.AppSettings["MaxJobsPerPoll"], 1),
                LogPath = ConfigurationManager.AppSettings["LogPath"],
                ConnectionMode = ConfigurationManager.AppSettings["ConnectionMode"],
                SafetyPollSeconds = ParseInt(ConfigurationManager.AppSettings["SafetyPollSeconds"], AgentConnectionModes.DefaultSafetyPollSeconds)
            });
        }

        public void Save()
        {
            var path = FilePath;
            var dir = Path.GetDirectoryName(path);

            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Normalize mutates and returns this same instance, so saving also changes the
            // caller's object.
            var normalized = Normalize(this);
            var json = JsonConvert.SerializeObject(normalized, Formatting.Indented);
            File.WriteAllText(path, json);
        }

        private static AgentSettingsStore Normalize(AgentSettingsStore s)
        {
            // Trailing slashes collapse to exactly one, e.g. "api//" becomes "api/". A blank value
            // becomes empty, which AgentConfiguration.Load rejects.
            s.ApiBaseUrl = string.IsNullOrWhiteSpace(s.ApiBaseUrl) ? string.Empty : s.ApiBaseUrl.Trim().TrimEnd('/') + "/";
            s.AgentKey = s.AgentKey == null ? string.Empty : s.AgentKey.Trim();

            // An interval below 1 resets to 5, while MaxJobsPerPoll is clamped to 1..10, e.g. 0
            // becomes 1 and 25 becomes 10.
            if (s.PollIntervalSeconds < 1) s.PollIntervalSeconds = 5;
            if (s.MaxJobsPerPoll < 1) s.MaxJobsPerPoll = 1;
            if (s.MaxJobsPerPoll > 10) s.MaxJobsPerPoll = 10;
            if (s.LogPath != null) s.LogPath = s.LogPath.Trim();

            s.ConnectionMode = AgentConnectionModes.Normalize(s.ConnectionMode);
            // Zero means unset and takes the default before clamping; other values, negatives
            // included, are pulled into the min..max range.
            if (s.SafetyPollSeconds == 0) s.SafetyPollSeconds = AgentConnectionModes.DefaultSafetyPollSeconds;
            s.SafetyPollSeconds = Math.Max(AgentConnectionModes.MinSafetyPollSeconds, Math.Min(AgentConnectionModes.MaxSafetyPollSeconds, s.SafetyPollSeconds));

            return s;
        }

        private static int ParseInt(string value, int defaultValue)
        {
            int result;
            // TryParse returns false for null, so an absent key yields the default.
            return int.TryParse(value, out result) ? result : defaultValue;
        }

        private static long ParseLong(string value, long defaultValue)
        {
            long result;
            return long.TryParse(value, out result) ? result : defaultValue;
        }
    }
}
