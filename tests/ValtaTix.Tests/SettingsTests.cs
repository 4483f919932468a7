/*
 * Checks that AgentSettingsStore.Save and Load round-trip through the file at FilePath and clamp
 * or default their values. A corrupt file should yield defaults, and AgentConfiguration.Load
 * should reject each missing value with its own message and fill in a default log path. Every test
 * writes the same settings file. xUnit builds a fresh instance per test and calls Dispose
 * afterwards, so deleting the file there keeps one test's values out of the next.
 */
using System;
using System.Configuration;
using System.IO;
using Xunit;

namespace ValtaTix.Tests
{
    public class SettingsTests : IDisposable
    {
        public void Dispose()
        {
            File.Delete(AgentSettingsStore.FilePath);
        }

        [Fact]
        public void Save_then_Load_normalises_the_values()
        {
            new AgentSettingsStore
            {
                // Expected: surrounding spaces trimmed and doubled trailing slashes reduced to
                // one, MaxJobsPerPoll 25 cut to 10, SafetyPollSeconds 0 replaced by 60, and
                // "polling" matched regardless of case.
                ApiBaseUrl = " http://pos.local/api// ",
                AgentKey = "  key-1 ",
                AgentId = 3,
                ClubId = 4,
                MaxJobsPerPoll = 25,
                SafetyPollSeconds = 0,
                ConnectionMode = "polling"
            }.Save();
            AgentSettingsStore loaded = AgentSettingsStore.Load();

            Assert.Equal("http://pos.local/api/", loaded.ApiBaseUrl);
            Assert.Equal("key-1", loaded.AgentKey);
            Assert.Equal(3, loaded.AgentId);
            Assert.Equal(10, loaded.MaxJobsPerPoll);
            Assert.Equal(60, loaded.SafetyPollSeconds);
            Assert.Equal(AgentConnectionModes.Polling, loaded.ConnectionMode);

            // This save leaves the other properties at their defaults. The test expects
            // MaxJobsPerPoll 0 raised to 1, SafetyPollSeconds 900 cut to 300, and the mode
            // "ApiOnly" read as Live.
            new AgentSettingsStore { MaxJobsPerPoll = 0, SafetyPollSeconds = 900, ConnectionMode = "ApiOnly" }.Save();
            loaded = AgentSettingsStore.Load();

            Assert.Equal(1, loaded.MaxJobsPerPoll);
            Assert.Equal(300, loaded.SafetyPollSeconds);
            Assert.Equal(AgentConnectionModes.Live, loaded.ConnectionMode);

            // A nonzero value below the floor is raised to 15, whereas 0 above became 60.
            new AgentSettingsStore { SafetyPollSeconds = 5 }.Save();
            Assert.Equal(15, AgentSettingsStore.Load().SafetyPollSeconds);
        }

        [Fact]
        public void A_corrupt_settings_file_falls_back_to_the_app_settings()
        {
            // The folder may not exist yet, because Dispose removes only the file.
            Directory.CreateDirectory(Path.GetDirectoryName(AgentSettingsStore.FilePath));
            // Truncated JSON that cannot be parsed.
            File.WriteAllText(AgentSettingsStore.FilePath, "{ \"AgentId\": ");

            AgentSettingsStore loaded = AgentSettingsStore.Load();

            // Expected fallbacks: empty URL, agent 0, poll interval 5, one job per poll, Live mode
            // and a 60-second safety poll.
            Assert.Equal(string.Empty, loaded.ApiBaseUrl);
            Assert.Equal(0, loaded.AgentId);
            Assert.Equal(5, loaded.PollIntervalSeconds);
            Assert.Equal(1, loaded.MaxJobsPerPoll);
            Assert.Equal(AgentConnectionModes.Live, loaded.ConnectionMode);
            Assert.Equal(60, loaded.SafetyPollSeconds);
        }

        [Theory]
        [InlineData("", "key", 1, 1, "ApiBaseUrl is required. Open Settings in the agent and set it.")]
        [InlineData("http://pos.local/", " ", 1, 1, "AgentKey is required. Open Settings in the agent and set it.")]
        [InlineData("http://pos.local/", "key", 0, 1, "Agent Id must be greater than zero. Open Settings in the agent and set it.")]
        [InlineData("http://pos.local/", "key", 1, 0, "Club Id must be greater than zero. Open Settings in the agent and set it.")]
        public void Configuration_refuses_each_missing_value(string apiBaseUrl, string agentKey, long agentId, long clubId, string message)
        {
            // Each row leaves exactly one required value blank or zero, and the exact message
            // names it.
            new AgentSettingsStore { ApiBaseUrl = apiBaseUrl, AgentKey = agentKey, AgentId = agentId, ClubId = clubId }.Save();

            ConfigurationErrorsException error = Assert.Throws<ConfigurationErrorsException>(delegate { AgentConfiguration.Load(); });

            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void Configuration_fills_in_the_default_log_path()
        {
            new AgentSettingsStore { ApiBaseUrl = "http://pos.local", AgentKey = "key", AgentId = 1, ClubId = 2, LogPath = " " }.Save();

            AgentConfiguration config = AgentConfiguration.Load();

            // The URL gains a trailing slash, and the blank LogPath becomes
            // LocalApplicationData\ValtaTix\Logs.
            Assert.Equal("http://pos.local/", config.ApiBaseUrl);
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValtaTix", "Logs"), config.LogPath);
        }
    }
}
