/*
 * Builds the agent's main window entirely in code: a title, four label/value status rows, a row of
 * command buttons and the jobs view filling the remaining height. The buttons either call the
 * shared runner directly or open modal child windows. The runner's StatusChanged event feeds the
 * status rows through the dispatcher. The jobs view refreshes on load, whenever the window becomes
 * visible, and every 10 seconds while it stays visible. Closing only hides the window until
 * AllowClose has been called, so the owner must call it before the window can really close.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValtaTix
{
    internal class MainWindow : Window
    {
        /// <summary>
        /// The same runner instance is passed on to the jobs view and the settings window.
        /// </summary>
        private readonly PrintAgentRunner _runner;
        /// <summary>
        /// These four value blocks are returned by AddStatusRow and rewritten only in
        /// OnStatusChanged.
        /// </summary>
        private readonly TextBlock _statusText;
        private readonly TextBlock _connectionText;
        private readonly TextBlock _lastPollText;
        private readonly TextBlock _lastJobText;
        private readonly JobsTabsView _jobsView;
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so its Tick can touch the jobs view directly.
        /// It is started and stopped only by visibility changes.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _autoRefreshTimer;
        /// <summary>
        /// While this is false, a close request is turned into Hide, which keeps the window object
        /// and its runner subscription alive so the window can be shown again.
        /// </summary>
        private bool _allowClose = false;

        public MainWindow(PrintAgentRunner runner)
        {
            _runner = runner;

            Title = "Synergy Print Agent";
            Width = 920;
            Height = 640;
            MinWidth = 720;
            MinHeight = 520;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
                new System.Uri("pack://application:,,,/Resources/app.ico", System.UriKind.Absolute));

            Grid rootGrid = new Grid
            {
                Margin = new Thickness(20)
            };

            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Rows 0 to 2 size to their content. The star row gives the jobs view all the height
            // left over, so it grows and shrinks with the window.
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            TextBlock title = new TextBlock
            {
                Text = "Synergy Print Agent",
                FontSize = 22,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 16)
            };

            Grid.SetRow(title, 0);
            rootGrid.Children.Add(title);

            StackPanel statusPanel = new StackPanel();

            // These initial texts stay until the runner first raises StatusChanged.
            _statusText = AddStatusRow(statusPanel, "Status", "Stopped");
            _connectionText = AddStatusRow(statusPanel, "Connection", "-");
            _lastPollText = AddStatusRow(statusPanel, "Last poll", "-");
            _lastJobText = AddStatusRow(statusPanel, "Last job", "-");

            Grid.SetRow(statusPanel, 1);
            rootGrid.Children.Add(statusPanel);

            StackPanel buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 12, 0, 16)
            };

            buttonPanel.Children.Add(CreateButton("Start", delegate
            {
                _runner.Start();
            }));

            buttonPanel.Children.Add(CreateButton("Stop", delegate
            {
                _runner.Stop();
            }));

            buttonPanel.Children.Add(CreateButton("Poll Now", delegate
            {
                _runner.PollNow();
            }));

            buttonPanel.Children.Add(CreateButton("Printers", delegate
            {
                OpenPrinters();
            }));

            buttonPanel.Children.Add(CreateButton("Settings", delegate
            {
                OpenSettings();
            }));

            buttonPanel.Children.Add(CreateButton("Open Logs", delegate
            {
                OpenLogs();
            }));

            Grid.SetRow(buttonPanel, 2);
            rootGrid.Children.Add(buttonPanel);

            // The jobs view builds its own visual tree, and only its Root element is placed in the
            // grid.
            _jobsView = new JobsTabsView(_runner);
            Grid.SetRow(_jobsView.Root, 3);
            rootGrid.Children.Add(_jobsView.Root);

            // Keep the jobs view live while the window is open.
            _autoRefreshTimer = new System.Windows.Threading.DispatcherTimer();
            _autoRefreshTimer.Interval = System.TimeSpan.FromSeconds(10);
            _autoRefreshTimer.Tick += delegate { _jobsView.Refresh(); };

            // A hidden window stops refreshing. Showing it again refreshes at once instead of
            // waiting up to 10 seconds for the next tick.
            this.IsVisibleChanged += delegate (object s, DependencyPropertyChangedEventArgs e)
            {
                if ((bool)e.NewValue)
                {
                    _jobsView.Refresh();
                    _autoRefreshTimer.Start();
                }
                else
                {
                    _autoRefreshTimer.Stop();
                }
            };

            Content = rootGrid;

            _runner.StatusChanged += OnStatusChanged;

            Loaded += OnWindowLoaded;
        }

        public void AllowClose()
        {
            _allowClose = true;
        }

        /// <summary>
        /// Cancelling and hiding turns a title-bar close into a move to the background. Only after
        /// AllowClose does the close go ahead and detach the window from the runner.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
                Hide();
                return;
            }

            // Without this, the runner would keep a reference to the closed window and keep
            // queueing updates onto its dispatcher.
            _runner.StatusChanged -= OnStatusChanged;

            base.OnClosing(e);
        }

        /// <summary>
        /// Puts a fixed-width bold label and a wrapping value block in one horizontal row, and
        /// returns the value block so OnStatusChanged can update it later.
        /// </summary>
        private TextBlock AddStatusRow(Panel parent, string label, string value)
        {
            StackPanel row = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };

            row.Children.Add(new TextBlock
            {
                Text = label + ": ",
                Width = 90,
                FontWeight = FontWeights.SemiBold
            });

            TextBlock valueText = new TextBlock
            {
                Text = value,
                TextWrapping = TextWrapping.Wrap
            };

            row.Children.Add(valueText);
            parent.Children.Add(row);

            return valueText;
        }

        private Button CreateButton(string text, RoutedEventHandler handler)
        {
            Button button = new Button
            {
                Content = text,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(10, 5, 10, 5)
            };

            button.Click += handler;

            return button;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            _jobsView.Refresh();
        }

        private void OnStatusChanged(PrintAgentStatusSnapshot status)
        {
            // BeginInvoke queues the update on the window's dispatcher thread. This lets the
            // runner raise StatusChanged from any thread without waiting for the UI.
            Dispatcher.BeginInvoke(new System.Action(delegate
            {
                // IsProcessing matters only while running: running and processing gives "Running -
                // processing", and not running gives "Stopped" whatever IsProcessing says.
                _statusText.Text = status.IsRunning
                    ? status.IsProcessing ? "Running - processing" : "Running"
                    : "Stopped";
                // A null or empty connection description shows as a dash.
                _connectionText.Text = string.IsNullOrEmpty(status.Connection) ? "-" : status.Connection;
                // The "g" format uses the current culture's short date and short time.
                _lastPollText.Text = status.LastPollAt.HasValue
                    ? status.LastPollAt.Value.ToString("g")
                    : "-";

                // For job 42 on printer Bar with status Printed this shows "#42 / Bar / Printed".
                // A null printer name or status leaves that slot empty, because string
                // concatenation treats null as empty.
                _lastJobText.Text = status.LastJobId.HasValue
                    ? "#" + status.LastJobId.Value + " / " + status.LastPrinterName + " / " + status.LastJobStatus
                    : "-";
            }));
        }

        private void OpenSettings()
        {
            // ShowDialog blocks until the dialog closes, and setting Owner keeps the dialog above
            // this window.
            SettingsWindow settingsWindow = new SettingsWindow(_runner)
            {
                Owner = this
            };

            settingsWindow.ShowDialog();
        }

        private void OpenPrinters()
        {
            PrintersWindow printersWindow = new PrintersWindow
            {
                Owner = this
            };

            printersWindow.ShowDialog();
        }

        private void OpenLogs()
        {
            string logPath = _runner.LogPath;

            // A blank log path makes the button do nothing.
            if (string.IsNullOrWhiteSpace(logPath))
                return;

            // The folder is created first so the shell always has a folder to open.
            if (!System.IO.Directory.Exists(logPath))
                System.IO.Directory.CreateDirectory(logPath);

            // Passing a folder path to Process.Start hands it to the shell, which opens it in a
            // file browser.
            System.Diagnostics.Process.Start(logPath);
        }
    }
}
