/*
 * Builds a WPF panel that lists print jobs for a chosen date and printer scope in three tabs
 * (Pending, Failed and Printed), and lets the user retry failed jobs or reprint printed ones.
 * Refresh reads the filter controls and asks the runner's client for the job list. ApplyJobs then
 * sorts the returned items by status into the tabs. Each JobTab pairs a DataGrid of JobRow
 * wrappers with a placeholder text that covers the grid when the list is empty or a message is
 * shown. Row buttons call back into this view, which sends the request through the same client,
 * calls the runner's PollNow on success, and refreshes again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ValtaTix
{
    /// <summary>
    /// Construction only builds the controls and loads no data, so every tab shows its "No jobs"
    /// placeholder until a caller invokes Refresh. Callers place Root in their own layout.
    /// </summary>
    internal class JobsTabsView
    {
        /// <summary>
        /// Supplies the client used for every server call, plus IsRunning and PollNow. Refresh and
        /// UpdateRetryAllButton both check it for null before use.
        /// </summary>
        private readonly PrintAgentRunner _runner;
        private readonly Grid _root;

        private readonly TabControl _tabs;
        private readonly JobTab _pendingTab;
        private readonly JobTab _failedTab;
        private readonly JobTab _printedTab;

        private readonly Button _retryAllButton;
        private readonly TextBlock _retryAllHint;

        private readonly DatePicker _datePicker;
        private readonly ComboBox _printerScope;

        // Counts refreshes, so a response for an older filter that arrives late is not shown.
        private int _refreshCount;

        /// <summary>
        /// The root grid has three rows: an auto-sized filter bar, an auto-sized retry-all bar, and
        /// the tab control, which takes all remaining height.
        /// </summary>
        public JobsTabsView(PrintAgentRunner runner)
        {
            _runner = runner;
            _root = new Grid();
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var filterRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };

            filterRow.Children.Add(new TextBlock
            {
                Text = "Show date: ",
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            });

            // SelectedDate is set in the initializer before the change handler is attached on the
            // next statement, so building the view does not start a refresh.
            _datePicker = new DatePicker
            {
                SelectedDate = DateTime.Today,
                Width = 130
            };
            _datePicker.SelectedDateChanged += delegate { Refresh(); };
            filterRow.Children.Add(_datePicker);

            filterRow.Children.Add(new TextBlock
            {
                Text = "Printers: ",
                Margin = new Thickness(16, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = FontWeights.SemiBold
            });

            _printerScope = new ComboBox
            {
                Width = 150,
                VerticalAlignment = VerticalAlignment.Center
            };
            _printerScope.Items.Add("This agent");
            _printerScope.Items.Add("All printers");
            // Index 0 is selected before SelectionChanged is hooked, so no refresh fires here.
            // Refresh treats index 1 ("All printers") as allPrinters, so the order of these items
            // matters.
            _printerScope.SelectedIndex = 0;
            _printerScope.SelectionChanged += delegate { Refresh(); };
            filterRow.Children.Add(_printerScope);

            var refreshButton = new Button
            {
                Content = "Refresh",
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(12, 4, 12, 4),
                VerticalAlignment = VerticalAlignment.Center
            };
            refreshButton.Click += delegate { Refresh(); };
            filterRow.Children.Add(refreshButton);

            Grid.SetRow(filterRow, 0);
            _root.Children.Add(filterRow);

            var buttonRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 8)
            };

            // Starts disabled with a zero count. UpdateRetryAllButton rewrites both the label and
            // the enabled state after each successful load.
            _retryAllButton = new Button
            {
                Content = "Retry All Failed (0)",
                Padding = new Thickness(12, 6, 12, 6),
                MinWidth = 160,
                IsEnabled = false
            };
            _retryAllButton.Click += OnRetryAllClicked;
            buttonRow.Children.Add(_retryAllButton);

            _retryAllHint = new TextBlock
            {
                Text = string.Empty,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = Brushes.DarkOrange,
                FontStyle = FontStyles.Italic
            };
            buttonRow.Children.Add(_retryAllHint);

            Grid.SetRow(buttonRow, 1);
            _root.Children.Add(buttonRow);

            _tabs = new TabControl();
            Grid.SetRow(_tabs, 2);
            _root.Children.Add(_tabs);

            // Pending passes null for both the label and the callback, so its grid gets no Action
            // column. Failed gets Retry buttons and Printed gets Reprint buttons.
            _pendingTab = new JobTab("Pending", actionLabel: null, onAction: null);
            _failedTab = new JobTab("Failed", actionLabel: "Retry", onAction: OnRetrySingleJob);
            _printedTab = new JobTab("Printed", actionLabel: "Reprint", onAction: OnReprintJob);

            _tabs.Items.Add(_pendingTab.TabItem);
            _tabs.Items.Add(_failedTab.TabItem);
            _tabs.Items.Add(_printedTab.TabItem);
            _tabs.SelectionChanged += OnTabSelectionChanged;

            // Runs after the tabs exist, so the retry bar starts collapsed unless the Failed tab
            // is already the selected item.
            UpdateFailedHeaderVisibility();
        }

        public FrameworkElement Root
        {
            get { return _root; }
        }

        /// <summary>
        /// Declared async void so event handlers can call it directly. Any exception from the
        /// client is caught and shown as placeholder text on all three tabs. Each call reserves a
        /// sequence number, and only the newest call may apply its result or error. Example:
        /// changing the date starts call 1 and switching scope starts call 2. If call 1 finishes
        /// last, it sees 1 != 2 and its stale list is dropped.
        /// </summary>
        public async void Refresh()
        {
            // Without a client, the message is shown and the counter is left unchanged, so a
            // request already in flight can still apply its result.
            if (_runner == null || _runner.Client == null)
            {
                ShowMessage("Start the agent at least once to load print history.", isError: false);
                return;
            }

            // A cleared date picker gives null, which is passed to the client as is.
            DateTime? date = _datePicker == null ? null : _datePicker.SelectedDate;
            bool allPrinters = _printerScope != null && _printerScope.SelectedIndex == 1;
            // The number is taken before the await, so later calls made during the wait get higher
            // numbers.
            int refresh = ++_refreshCount;

            try
            {
                var jobs = await _runner.Client.ListJobsAsync(date, allPrinters);
                if (refresh == _refreshCount)
                {
                    ApplyJobs(jobs);
                }
            }
            catch (Exception ex)
            {
                if (refresh == _refreshCount)
                {
                    ShowMessage("Could not load jobs: " + ex.Message, isError: true);
                }
            }
        }

        /// <summary>
        /// Any status other than Failed or Printed goes to Pending, including null or unknown
        /// values. A null list is treated as empty, which clears all three tabs.
        /// </summary>
        private void ApplyJobs(IReadOnlyList<PrintAgentJobListItem> jobs)
        {
            var pending = new List<PrintAgentJobListItem>();
            var failed = new List<PrintAgentJobListItem>();
            var printed = new List<PrintAgentJobListItem>();

            foreach (var job in jobs ?? new List<PrintAgentJobListItem>())
            {
                if (job.Status == PrintJobStatuses.Failed)
                {
                    failed.Add(job);
                }
                else if (job.Status == PrintJobStatuses.Printed)
                {
                    printed.Add(job);
                }
                else
                {
                    pending.Add(job);
                }
            }

            _pendingTab.SetJobs(pending);
            _failedTab.SetJobs(failed);
            _printedTab.SetJobs(printed);
            // The retry-all count comes from this load's failed list, which keeps the button label
            // in step with the Failed tab header.
            UpdateRetryAllButton(failed.Count);
            UpdateFailedHeaderVisibility();
        }

        /// <summary>
        /// Example: with 3 failed jobs the label reads "Retry All Failed (3)" and the button is
        /// enabled; with 0 it is disabled. The hint appears only when a runner exists and reports
        /// that it is not running; with a null runner the hint is cleared.
        /// </summary>
        private void UpdateRetryAllButton(int failedCount)
        {
            _retryAllButton.Content = "Retry All Failed (" + failedCount + ")";
            _retryAllButton.IsEnabled = failedCount > 0;

            if (_runner != null && !_runner.IsRunning)
            {
                _retryAllHint.Text = "Agent is stopped — start the agent to process retries.";
            }
            else
            {
                _retryAllHint.Text = string.Empty;
            }
        }

        /// <summary>
        /// SelectionChanged is a routed event, so a row selection in any DataGrid inside a tab also
        /// reaches this handler. Recomputing visibility is harmless in that case.
        /// </summary>
        private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateFailedHeaderVisibility();
        }

        /// <summary>
        /// Shows the retry-all button and its hint only while the Failed tab is selected. It is
        /// called from the constructor, from ApplyJobs and on every selection change.
        /// </summary>
        private void UpdateFailedHeaderVisibility()
        {
            bool onFailedTab = _tabs.SelectedItem == _failedTab.TabItem;
            _retryAllButton.Visibility = onFailedTab ? Visibility.Visible : Visibility.Collapsed;
            _retryAllHint.Visibility = onFailedTab ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The number in the prompt is the Failed tab's row count as currently displayed, not a
        /// fresh count from the server. Cancel is the default button, so pressing Enter dismisses
        /// the prompt without retrying.
        /// </summary>
        private async void OnRetryAllClicked(object sender, RoutedEventArgs e)
        {
            int failedCount = _failedTab.Count;
            if (failedCount == 0)
            {
                return;
            }

            var confirm = MessageBox.Show(
                Application.Current.MainWindow,
                "Retry all " + failedCount.ToString() + " failed prints from today? " +
                "They will be queued and printed again.",
                "Confirm Retry All",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question,
                MessageBoxResult.Cancel);

            if (confirm != MessageBoxResult.OK)
            {
                return;
            }

            // Disabled while the request is pending so a second click cannot send a duplicate
            // request. On success it stays disabled until the next ApplyJobs recomputes it from
            // the refreshed list.
            _retryAllButton.IsEnabled = false;

            AgentActionResult result;
            try
            {
                result = await _runner.Client.RetryAllFailedAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    "Could not reach server. " + ex.Message,
                    "Retry failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // After a network error, the enabled state is restored from the rows still shown.
                _retryAllButton.IsEnabled = _failedTab.Count > 0;
                return;
            }

            if (result.Count > 0)
            {
                // When the server sends no message, the count is used instead; for example, 4
                // gives "Reset 4 job(s).". This goes through ShowMessage, which empties every tab
                // until the Refresh below repopulates them.
                ShowMessage(result.Message ?? ("Reset " + result.Count.ToString() + " job(s)."), isError: false);
                _runner.PollNow();
            }
            else
            {
                // A zero count shows a dialog instead of placeholder text, using the fallback
                // wording when the server message is blank.
                MessageBox.Show(
                    Application.Current.MainWindow,
                    string.IsNullOrWhiteSpace(result.Message) ? "No jobs were retried." : result.Message,
                    "Retry All Failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Reached after both success and a zero count, so the lists always reload once the
            // server has answered.
            Refresh();
        }

        /// <summary>
        /// Invoked by a Failed-tab row button with the row's underlying list item, and asks for no
        /// confirmation. A network exception shows a dialog and returns without refreshing. A
        /// server-side rejection shows a warning and then still refreshes.
        /// </summary>
        private async void OnRetrySingleJob(PrintAgentJobListItem job)
        {
            if (job == null)
            {
                return;
            }

            AgentActionResult result;
            try
            {
                result = await _runner.Client.RetryJobAsync(job.JobId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    "Could not reach server. " + ex.Message,
                    "Retry failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (!result.Success)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    string.IsNullOrWhiteSpace(result.Message) ? "Retry failed." : result.Message,
                    "Retry Job",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                _runner.PollNow();
            }

            Refresh();
        }

        /// <summary>
        /// Follows the same flow as a single retry, but first asks for confirmation naming the job
        /// number and printer, with Cancel as the default.
        /// </summary>
        private async void OnReprintJob(PrintAgentJobListItem job)
        {
            if (job == null)
            {
                return;
            }

            var confirm = MessageBox.Show(
                Application.Current.MainWindow,
                "Reprint job #" + job.JobId.ToString() + " on printer '" + job.PrinterName + "'?",
                "Confirm Reprint",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Question,
                MessageBoxResult.Cancel);

            if (confirm != MessageBoxResult.OK)
            {
                return;
            }

            AgentActionResult result;
            try
            {
                result = await _runner.Client.ReprintAsync(job.JobId);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    "Could not reach server. " + ex.Message,
                    "Reprint failed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            if (!result.Success)
            {
                MessageBox.Show(
                    Application.Current.MainWindow,
                    string.IsNullOrWhiteSpace(result.Message) ? "Reprint failed." : result.Message,
                    "Reprint Job",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
            else
            {
                _runner.PollNow();
            }

            Refresh();
        }

        /// <summary>
        /// Puts the same text on all three tabs and empties their rows, resetting the header counts
        /// to zero. The text stays until the next SetJobs call replaces it.
        /// </summary>
        private void ShowMessage(string message, bool isError)
        {
            _pendingTab.SetPlaceholder(message);
            _failedTab.SetPlaceholder(message);
            _printedTab.SetPlaceholder(message);
        }

        /// <summary>
        /// One tab of the view. Its content grid holds the DataGrid and the placeholder in the same
        /// cell. The placeholder is added second, so it draws over the grid, and it is collapsed
        /// whenever rows exist.
        /// </summary>
        private class JobTab
        {
            private readonly string _label;
            private readonly TabItem _tabItem;
            private readonly TextBlock _headerText;
            private readonly DataGrid _grid;
            private readonly TextBlock _placeholder;
            /// <summary>
            /// Used as the DataGrid's ItemsSource, so clearing it and adding to it update the grid
            /// through collection change notifications.
            /// </summary>
            private readonly ObservableCollection<JobRow> _rows = new ObservableCollection<JobRow>();

            public JobTab(string label, string actionLabel, Action<PrintAgentJobListItem> onAction)
            {
                _label = label;
                // The header is a TextBlock kept in a field, so the count can be updated by
                // changing its text without replacing the TabItem header.
                _headerText = new TextBlock { Text = label + " (0)" };
                _tabItem = new TabItem { Header = _headerText };

                var panel = new Grid();

                _grid = new DataGrid
                {
                    AutoGenerateColumns = false,
                    IsReadOnly = true,
                    CanUserAddRows = false,
                    CanUserDeleteRows = false,
                    CanUserResizeRows = false,
                    SelectionMode = DataGridSelectionMode.Single,
                    GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                    HeadersVisibility = DataGridHeadersVisibility.Column,
                    ItemsSource = _rows
                };
                // Each column binds by property name to JobRow. Renaming a JobRow property leaves
                // that column blank rather than throwing, because WPF binding errors are only
                // traced.
                _grid.Columns.Add(new DataGridTextColumn { Header = "Job #", Binding = new System.Windows.Data.Binding("JobId"), Width = new DataGridLength(80) });
                _grid.Columns.Add(new DataGridTextColumn { Header = "Created", Binding = new System.Windows.Data.Binding("CreatedAtText"), Width = new DataGridLength(90) });
                _grid.Columns.Add(new DataGridTextColumn { Header = "Printer", Binding = new System.Windows.Data.Binding("PrinterName"), Width = new DataGridLength(180) });
                _grid.Columns.Add(new DataGridTextColumn { Header = "Format", Binding = new System.Windows.Data.Binding("PayloadFormat"), Width = new DataGridLength(80) });
                _grid.Columns.Add(new DataGridTextColumn { Header = "Status", Binding = new System.Windows.Data.Binding("Status"), Width = new DataGridLength(80) });
                _grid.Columns.Add(new DataGridTextColumn { Header = "Attempts", Binding = new System.Windows.Data.Binding("AttemptsText"), Width = new DataGridLength(80) });
                var errorColumn = new DataGridTextColumn
                {
                    Header = "Error",
                    Binding = new System.Windows.Data.Binding("ErrorTruncated"),
                    Width = new DataGridLength(1, DataGridLengthUnitType.Star)
                };
                // Bind tooltip on the cell so the full LastErrorMessage is available on hover.
                var errorCellStyle = new Style(typeof(DataGridCell));
                // Rows without an error bind a null tooltip, so no tooltip appears for them.
                errorCellStyle.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("LastErrorMessage")));
                errorColumn.CellStyle = errorCellStyle;
                _grid.Columns.Add(errorColumn);

                // The Action column is added only when both a label and a callback are supplied.
                if (!string.IsNullOrEmpty(actionLabel) && onAction != null)
                {
                    var actionColumn = new DataGridTemplateColumn
                    {
                        Header = "Action",
                        Width = new DataGridLength(90)
                    };

                    // The factory stamps out one button per row, and each button inherits that
                    // row's JobRow as its DataContext.
                    var buttonFactory = new FrameworkElementFactory(typeof(Button));
                    buttonFactory.SetValue(ContentControl.ContentProperty, actionLabel);
                    // The button is enabled only for jobs whose printer belongs to this agent.
                    // ActionTooltip supplies the reason text for other printers.
                    buttonFactory.SetBinding(UIElement.IsEnabledProperty, new System.Windows.Data.Binding("IsOwnPrinter"));
                    buttonFactory.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding("ActionTooltip"));
                    buttonFactory.SetValue(Control.PaddingProperty, new Thickness(8, 2, 8, 2));
                    buttonFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
                    // The handler finds the row through the clicked button's DataContext and
                    // passes the wrapped list item, not the JobRow, to the callback.
                    buttonFactory.AddHandler(Button.ClickEvent, new RoutedEventHandler(delegate (object s, RoutedEventArgs e)
                    {
                        Button button = s as Button;
                        JobRow row = button == null ? null : button.DataContext as JobRow;
                        if (row != null)
                        {
                            onAction(row.Source);
                        }
                    }));

                    actionColumn.CellTemplate = new DataTemplate { VisualTree = buttonFactory };
                    _grid.Columns.Add(actionColumn);
                }

                panel.Children.Add(_grid);

                _placeholder = new TextBlock
                {
                    Text = "No jobs",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Brushes.Gray,
                    FontStyle = FontStyles.Italic,
                    Visibility = Visibility.Visible
                };
                panel.Children.Add(_placeholder);

                _tabItem.Content = panel;
            }

            public TabItem TabItem
            {
                get { return _tabItem; }
            }

            public int Count
            {
                get { return _rows.Count; }
            }

            /// <summary>
            /// Replaces all rows; for example, two jobs set the header to "Failed (2)". The
            /// placeholder text goes back to "No jobs" in case a message was shown earlier, and it
            /// is visible only when the list is empty.
            /// </summary>
            public void SetJobs(IEnumerable<PrintAgentJobListItem> jobs)
            {
                _rows.Clear();
                if (jobs != null)
                {
                    foreach (var job in jobs)
                    {
                        _rows.Add(new JobRow(job));
                    }
                }

                _headerText.Text = _label + " (" + _rows.Count.ToString() + ")";
                _placeholder.Text = "No jobs";
                _placeholder.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }

            /// <summary>
            /// A null or blank message falls back to "No jobs". The placeholder is always shown
            /// because the rows were just cleared.
            /// </summary>
            public void SetPlaceholder(string message)
            {
                _rows.Clear();
                _headerText.Text = _label + " (0)";
                _placeholder.Text = string.IsNullOrWhiteSpace(message) ? "No jobs" : message;
                _placeholder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// A read-only wrapper that gives the grid display-ready values. Every getter reads Source
        /// at call time, and no change notification is raised, so rows are replaced on each load
        /// rather than updated in place.
        /// </summary>
        private class JobRow
        {
            private const int ErrorTruncateLength = 80;

            public JobRow(PrintAgentJobListItem source)
            {
                Source = source;
            }

            public PrintAgentJobListItem Source { get; private set; }

            public long JobId
            {
                get { return Source.JobId; }
            }

            public string PrinterName
            {
                get { return Source.PrinterName; }
            }

            public bool IsOwnPrinter
            {
                get { return Source.IsOwnPrinter; }
            }

            /// <summary>
            /// Returns null for this agent's printers so that no tooltip is shown for them.
            /// </summary>
            public string ActionTooltip
            {
                get
                {
                    return Source.IsOwnPrinter
                        ? null
                        : "This agent does not handle printer '" + Source.PrinterName + "'.";
                }
            }

            public string PayloadFormat
            {
                get { return Source.PayloadFormat; }
            }

            public string Status
            {
                get { return Source.Status; }
            }

            public string CreatedAtText
            {
                // Only the time of day is shown, for example "14:05:09"; the date is implied by
                // the date filter.
                get
                {
                    // Created at is UTC on the server; show HH:mm:ss in local time.
                    return Source.CreatedAt.ToLocalTime().ToString("HH:mm:ss");
                }
            }

            public string AttemptsText
            {
                // Example: 2 attempts out of a maximum of 5 gives "2/5".
                get { return Source.Attempts.ToString() + "/" + Source.MaxAttempts.ToString(); }
            }

            public string LastErrorMessage
            {
                get { return Source.LastErrorMessage; }
            }

            public string ErrorTruncated
            {
                // Example: a 120-character message becomes its first 80 characters plus "...", 83
                // characters in all. Exactly 80 characters are returned unchanged, and null or
                // empty gives an empty string. The full text stays available through the cell
                // tooltip.
                get
                {
                    string message = Source.LastErrorMessage;
                    if (string.IsNullOrEmpty(message))
                    {
                        return string.Empty;
                    }
                    if (message.Length > ErrorTruncateLength)
                    {
                        return message.Substring(0, ErrorTruncateLength) + "...";
                    }
                    return message;
                }
            }
        }
    }
}
