/*
 * Manages a per-user Windows auto-start entry in the current user's Run registry key, storing the
 * executing assembly's path under a fixed value name. IsAutoStartEnabled reads the entry,
 * SetAutoStart writes or removes it, and EnsureAutoStartCurrent rewrites it when the stored path
 * differs from the running one. Every method swallows exceptions, so registry failures never stop
 * the app.
 */
using System;
using System.Reflection;
using Microsoft.Win32;

namespace ValtaTix
{
    internal static class AutoStartHelper
    {
        private const string RunRegistryKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AppName = "ValtaTix";

        public static bool IsAutoStartEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, writable: false))
                {
                    // A missing Run key counts as disabled; the value being present, whatever its
                    // data, counts as enabled.
                    if (key == null) return false;
                    return key.GetValue(AppName) != null;
                }
            }
            catch
            {
                return false;
            }
        }

        public static void SetAutoStart(bool enable)
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, writable: true))
                {
                    // The key is only opened, not created, so if Run is absent nothing is written.
                    if (key == null) return;

                    if (enable)
                    {
                        var exePath = Assembly.GetExecutingAssembly().Location;
                        key.SetValue(AppName, exePath);
                    }
                    else
                    {
                        // Passing false makes disabling repeatable, because deleting an absent
                        // value does not throw.
                        key.DeleteValue(AppName, throwOnMissingValue: false);
                    }
                }
            }
            catch
            {
                // Non-fatal — user may not have registry access, but app still works
            }
        }

        /// <summary>
        /// Call on startup when auto-start is already enabled.
        /// Keeps the registry entry pointing to the current running executable.
        /// </summary>
        public static void EnsureAutoStartCurrent()
        {
            try
            {
                var exePath = Assembly.GetExecutingAssembly().Location;
                if (string.IsNullOrWhiteSpace(exePath)) return;

                using (var key = Registry.CurrentUser.OpenSubKey(RunRegistryKey, writable: true))
                {
                    if (key == null) return;

                    var existing = key.GetValue(AppName) as string;
                    // The case-insensitive compare skips rewrites when only casing differs; a
                    // missing value (null) also differs, so the entry is recreated.
                    if (!string.Equals(existing, exePath, StringComparison.OrdinalIgnoreCase))
                        key.SetValue(AppName, exePath);
                }
            }
            catch
            {
                // Non-fatal
            }
        }
    }
}
