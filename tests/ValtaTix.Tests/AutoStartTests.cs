/*
 * Tests AutoStartHelper against the "ValtaTix" value under the current user's Run key. They read
 * and write that value directly, and Dispose turns auto-start off so that no value outlives a
 * test.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace ValtaTix.Tests
{
    public class AutoStartTests : IDisposable
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// Location of the assembly that holds AutoStartHelper, which is the path the Run value is
        /// expected to hold.
        /// </summary>
        private readonly string _agentPath = typeof(AutoStartHelper).Assembly.Location;

        public AutoStartTests()
        {
            // Windows always has the Run key; Mono's registry has it only once made.
            Registry.CurrentUser.CreateSubKey(RunKey).Dispose();
        }

        public void Dispose()
        {
            AutoStartHelper.SetAutoStart(false);
        }

        /// <summary>
        /// RegistryKey.GetValue gives null when the name is absent, which is what the removal
        /// assertion relies on.
        /// </summary>
        private static object RunValue()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                return key.GetValue("ValtaTix");
            }
        }

        [Fact]
        public void SetAutoStart_writes_the_agents_path_and_removes_it()
        {
            AutoStartHelper.SetAutoStart(true);

            Assert.True(AutoStartHelper.IsAutoStartEnabled());
            Assert.Equal(_agentPath, RunValue());

            AutoStartHelper.SetAutoStart(false);

            Assert.False(AutoStartHelper.IsAutoStartEnabled());
            Assert.Null(RunValue());
        }

        /// <summary>
        /// An outdated path is written straight into the Run value, and EnsureAutoStartCurrent must
        /// replace it with the current assembly location.
        /// </summary>
        [Fact]
        public void EnsureAutoStartCurrent_rewrites_a_stale_path()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                key.SetValue("ValtaTix", @"C:\Old\ValtaTix.exe");
            }

            AutoStartHelper.EnsureAutoStartCurrent();

            Assert.Equal(_agentPath, RunValue());
        }
    }
}
