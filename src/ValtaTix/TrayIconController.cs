/*
 * Puts a Windows Forms tray icon in front of the WPF agent window. Its context menu forwards
 * Start, Stop and Poll Now to the runner, shows the main window, opens the log folder and toggles
 * starting with Windows. The tooltip is rebuilt from each runner status event. Exit and Dispose
 * both hide the icon, and Dispose also unsubscribes from the runner.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ValtaTix
{
    internal class TrayIconController : IDisposable
    {
        private readonly PrintAgentRunner _runner;
        private readonly MainWindow _mainWindow;
        private readonly NotifyIcon _notifyIcon;

        public TrayIconController(PrintAgentRunner runner, MainWindow mainWindow)
        {
            _runner = runner;
            _mainWindow = mainWindow;
            _notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "Synergy Print Agent",
                Visible = true,
                ContextMenuStrip = CreateContextMenu()
            };
            _notifyIcon.DoubleClick += (sender, args) => ShowWindow();
            // Dispose removes this handler, so status events stop updating the icon once it is
            // disposed.
            _runner.StatusChanged += OnStatusChanged;
        }

        private ContextMenuStrip CreateContextMenu()
        {
            return new ContextMenuStrip
            {
                Items =
                {
                    { "Show", null, (sender, args) => ShowWindow() },
                    { "Start", null, (sender, args) => _runner.Start() },
                    { "Stop", null, (sender, args) => _runner.Stop() },
                    { "Poll Now", null, (sender, args) => _runner.PollNow() },
                    { "Open Logs", null, (sender, args) => OpenLogs() },
                    new ToolStripMenuItem("Start with Windows", null, (sender, args) => ToggleAutoStart((ToolStripMenuItem)sender)) { Checked = AutoStartHelper.IsAutoStartEnabled() },
                    new ToolStripSeparator(),
                    { "Exit", null, (sender, args) => Exit() }
                }
            };
        }

        private void OnStatusChanged(PrintAgentStatusSnapshot status)
        {
            var label = status.IsRunning
                ? "Synergy Print Agent: Running"
                : "Synergy Print Agent: Stopped";
            if (status.IsRunning && !string.IsNullOrEmpty(status.Connection))
            {
                label = label + " (" + status.Connection + ")";
            }
            if (status.LastPollAt.HasValue)
            {
                label = label + " | Last poll " + status.LastPollAt.Value.ToShortTimeString();
            }
            // Windows Forms limits tooltip text to 63 characters and throws on longer text, so
            // longer labels are cut. For example, "Synergy Print Agent: Running (Connected) | Last
            // poll 10:42 AM" is 61 characters and stays whole.
            _notifyIcon.Text = label.Length > 63 ? label.Substring(0, 63) : label;
        }

        private void ShowWindow()
        {
            _mainWindow.Show();
            // Restores a minimized window before activating it, so it comes back to the front.
            _mainWindow.WindowState = System.Windows.WindowState.Normal;
            _mainWindow.Activate();
        }

        private void OpenLogs()
        {
            var path = _runner.LogPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }
            // The folder is created first, so Process.Start opens an empty folder instead of
            // failing on a missing path.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            Process.Start(path);
        }

        private void ToggleAutoStart(ToolStripMenuItem item)
        {
            // Writes the inverse of the current check mark, then re-reads the setting so the mark
            // shows what was actually stored, even if the write had no effect.
            AutoStartHelper.SetAutoStart(!item.Checked);
            item.Checked = AutoStartHelper.IsAutoStartEnabled();
        }

        private void Exit()
        {
            // The icon is hidden first so it does not linger in the tray. The runner is then
            // stopped, and the window's AllowClose runs before the application shuts down.
            _notifyIcon.Visible = false;
            _runner.Stop();
            _mainWindow.AllowClose();
            System.Windows.Application.Current.Shutdown();
        }

        public void Dispose()
        {
            _runner.StatusChanged -= OnStatusChanged;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }
    }
}
