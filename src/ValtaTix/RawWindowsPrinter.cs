/*
 * Sends raw bytes straight to an installed Windows printer through the print spooler. It also
 * provides two code-built WPF dialogs: one lists installed printers for copying a name, and one
 * edits the agent's settings. RawWindowsPrinter.Send checks its inputs and opens a printer handle.
 * It then starts a document and a page, writes the whole payload, and undoes those steps in
 * reverse order. PrintersWindow fills its list from PrintAgentRunner.GetInstalledPrinters each
 * time it loads or is refreshed. SettingsWindow loads AgentSettingsStore once, checks every field
 * on Save, and writes a new store. It then stops and restarts the runner it was given.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing.Printing;
using System.Windows;

namespace ValtaTix
{
    /// <summary>
    /// Static wrapper over the winspool API; holds no state, so each Send call opens and closes its
    /// own printer handle.
    /// </summary>
    internal static class RawWindowsPrinter
    {
        /// <summary>
        /// The ANSI entry point is used, matching the LPStr fields of DOCINFOA; SetLastError lets
        /// ThrowWin32 read the spooler's error code after a failed call.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "OpenPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool OpenPrinter(string szPrinter, out IntPtr hPrinter, IntPtr pd);

        [DllImport("winspool.Drv", EntryPoint = "ClosePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        /// <summary>
        /// Level 1 tells the spooler that the DOCINFOA argument uses the DOC_INFO_1 layout; the
        /// class instance is marshalled as a pointer to that structure.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "StartDocPrinterA", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOCINFOA di);

        [DllImport("winspool.Drv", EntryPoint = "EndDocPrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "StartPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.Drv", EntryPoint = "EndPagePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        /// <summary>
        /// dwWritten reports how many bytes the spooler accepted, which Send compares with the
        /// payload length.
        /// </summary>
        [DllImport("winspool.Drv", EntryPoint = "WritePrinter", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool WritePrinter(IntPtr hPrinter, IntPtr pBytes, int dwCount, out int dwWritten);

        /// <summary>
        /// Throws InvalidOperationException for a blank name, an empty or null payload, or a
        /// printer that is not installed. It throws Win32Exception when a spooler call fails. Every
        /// spooler step that succeeded is undone in reverse order before the exception leaves.
        /// </summary>
        public static void Send(string printerName, byte[] payload, string documentName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                throw new InvalidOperationException("PrinterName is required.");
            }

            if (payload == null || payload.Length == 0)
            {
                throw new InvalidOperationException("Print payload is empty.");
            }

            // Checking the installed list first gives a readable message instead of a bare Win32
            // error from OpenPrinter.
            if (!Exists(printerName))
            {
                throw new InvalidOperationException("Printer '" + printerName + "' is not installed on this Windows machine.");
            }

            IntPtr printer;
            // A failure here throws before the try block, so there is no handle to close and
            // ClosePrinter is not reached.
            if (!OpenPrinter(printerName, out printer, IntPtr.Zero))
            {
                ThrowWin32("Unable to open printer '" + printerName + "'");
            }

            // Kept at zero until allocation so the outer finally frees the block only when one was
            // actually allocated.
            IntPtr buffer = IntPtr.Zero;

            try
            {
                // The RAW data type makes the spooler pass the bytes to the printer without driver
                // rendering; a blank documentName falls back to a fixed job name.
                DOCINFOA documentInfo = new DOCINFOA
                {
                    pDocName = string.IsNullOrWhiteSpace(documentName) ? "Synergy Print Job" : documentName,
                    pDataType = "RAW"
                };

                // If starting the document fails, only the outer finally runs, so the printer
                // handle is still closed.
                if (!StartDocPrinter(printer, 1, documentInfo))
                {
                    ThrowWin32("Unable to start print document");
                }

                // Each try/finally is entered only after its matching Start call succeeds.
                // EndDocPrinter therefore runs only for a started document, and EndPagePrinter
                // only for a started page.
                try
                {
                    if (!StartPagePrinter(printer))
                    {
                        ThrowWin32("Unable to start print page");
                    }

                    try
                    {
                        // WritePrinter takes a native pointer, so the managed array is copied into
                        // unmanaged memory of the same size; a 512-byte payload gives a 512-byte
                        // block.
                        buffer = Marshal.AllocCoTaskMem(payload.Length);
                        Marshal.Copy(payload, 0, buffer, payload.Length);

                        int written;
                        // A short write counts as a failure too: if the spooler accepts 300 of 512
                        // bytes, the job is reported as failed rather than left incomplete.
                        if (!WritePrinter(printer, buffer, payload.Length, out written) || written != payload.Length)
                        {
                            ThrowWin32("Unable to write raw printer data");
                        }
                    }
                    finally
                    {
                        // Return values of the End calls are ignored, so an exception thrown
                        // earlier is the one that reaches the caller.
                        EndPagePrinter(printer);
                    }
                }
                finally
                {
                    EndDocPrinter(printer);
                }
            }
            finally
            {
                // The unmanaged block is released only after the page and document are ended, just
                // before the handle is closed.
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(buffer);
                }

                ClosePrinter(printer);
            }
        }

        /// <summary>
        /// Returns false for a blank name rather than throwing. Otherwise it compares against the
        /// installed printer names, ignoring case.
        /// </summary>
        public static bool Exists(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return false;
            }

            // InstalledPrinters is a non-generic collection of name strings, hence the Cast before
            // the LINQ query; it is read fresh on every call.
            return PrinterSettings.InstalledPrinters
                .Cast<string>()
                .Any(installedPrinter => string.Equals(installedPrinter, printerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Must be called straight after the failing spooler call, because any later native call
        /// can overwrite the last-error value it reads.
        /// </summary>
        private static void ThrowWin32(string message)
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), message);
        }

        /// <summary>
        /// Field order must stay as declared, because it mirrors the native DOC_INFO_1 structure;
        /// pOutputFile is left null, so no output file is named.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class DOCINFOA
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDocName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pOutputFile;
            [MarshalAs(UnmanagedType.LPStr)]
            public string pDataType;
        }
    }

    /// <summary>
    /// Read-only dialog listing installed printer names so one can be copied exactly. The list is
    /// loaded when the window loads and reloaded by the Refresh button.
    /// </summary>
    internal class PrintersWindow : Window
    {
        private readonly System.Windows.Controls.ListBox _printerList;
        private readonly System.Windows.Controls.TextBlock _summaryText;

        public PrintersWindow()
        {
            Title = "Printers On This Machine";
            Width = 560;
            Height = 440;
            MinWidth = 420;
            MinHeight = 300;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // DockPanel children take space in the order they are added. The header sits at the
            // top, the buttons at the bottom, and the summary just above the buttons; the list
            // must come last to fill what is left.
            System.Windows.Controls.DockPanel root = new System.Windows.Controls.DockPanel
            {
                Margin = new Thickness(20),
                LastChildFill = true
            };

            System.Windows.Controls.StackPanel header = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(0, 0, 0, 12)
            };

            header.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Printers On This Machine",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            header.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Copy a name into Synergy under Settings > Print Agents to give this agent that printer. Names must match exactly.",
                FontStyle = FontStyles.Italic,
                Foreground = System.Windows.Media.Brushes.Gray,
                TextWrapping = TextWrapping.Wrap
            });

            System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            root.Children.Add(header);

            System.Windows.Controls.StackPanel actions = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            actions.Children.Add(CreateButton("Copy Name", false, delegate { CopySelectedName(); }));
            actions.Children.Add(CreateButton("Refresh", true, delegate { Refresh(); }));
            actions.Children.Add(CreateButton("Close", false, delegate { Close(); }));

            System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(actions);

            _summaryText = new System.Windows.Controls.TextBlock
            {
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = System.Windows.Media.Brushes.Gray,
                FontStyle = FontStyles.Italic
            };
            // Docked bottom after the button row, so the summary text appears directly above the
            // buttons.
            System.Windows.Controls.DockPanel.SetDock(_summaryText, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(_summaryText);

            _printerList = new System.Windows.Controls.ListBox();
            root.Children.Add(_printerList);

            Content = root;
            // Filling the list on Loaded rather than in the constructor keeps the printer query
            // out of window construction.
            Loaded += delegate { Refresh(); };
        }

        /// <summary>
        /// Replaces the list and summary with the current printer names. Any exception from the
        /// query is shown in the summary instead of escaping the event handler.
        /// </summary>
        private void Refresh()
        {
            try
            {
                List<string> printers = PrintAgentRunner.GetInstalledPrinters();
                _printerList.ItemsSource = printers;
                _summaryText.Text = printers.Count.ToString() + " printer(s) installed on this machine.";
            }
            catch (Exception ex)
            {
                // Clearing the source on failure avoids showing an older list next to an error
                // message.
                _printerList.ItemsSource = null;
                _summaryText.Text = "Could not read the printers on this machine: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies the selected name, or asks the user to select one first when nothing is selected.
        /// </summary>
        private void CopySelectedName()
        {
            string selected = _printerList.SelectedItem as string;
            if (string.IsNullOrEmpty(selected))
            {
                System.Windows.MessageBox.Show(this, "Select a printer first.", "Copy Name", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                return;
            }

            try
            {
                // Clipboard access can fail when another process holds the clipboard, so the
                // failure is shown as a warning and the summary keeps its previous text.
                System.Windows.Clipboard.SetText(selected);
                _summaryText.Text = "Copied \"" + selected + "\" to the clipboard.";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Could not copy to the clipboard." + Environment.NewLine + ex.Message, "Copy Name", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds a right-aligned action button. Enter activates the default button (Refresh), and
        /// Escape activates the one marked cancel.
        /// </summary>
        private System.Windows.Controls.Button CreateButton(string text, bool isDefault, System.Windows.RoutedEventHandler handler)
        {
            System.Windows.Controls.Button button = new System.Windows.Controls.Button
            {
                Content = text,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(14, 6, 14, 6),
                MinWidth = 80,
                IsDefault = isDefault
            };

            // Only the non-default "Close" button becomes the cancel button, so Escape closes the
            // window.
            button.IsCancel = !isDefault && text == "Close";
            button.Click += handler;

            return button;
        }
    }

    /// <summary>
    /// Modal settings editor. The form is filled from AgentSettingsStore once at construction. Save
    /// checks every field in turn and, on success, writes a new store, restarts the runner and
    /// closes with DialogResult true.
    /// </summary>
    internal class SettingsWindow : Window
    {
        /// <summary>
        /// Shared by the field hints and by Save's range checks, so the text shown and the rule
        /// enforced stay the same.
        /// </summary>
        private const int MinPollSeconds = 1;
        private const int MaxPollSeconds = 3600;
        private const int MinJobsPerPoll = 1;
        private const int MaxJobsPerPoll = 10;

        /// <summary>
        /// May be null; Save then writes the settings without restarting anything.
        /// </summary>
        private readonly PrintAgentRunner _runner;
        private readonly System.Windows.Controls.TextBox _apiBaseUrlInput;
        private readonly System.Windows.Controls.TextBox _agentKeyInput;
        private readonly System.Windows.Controls.TextBox _agentIdInput;
        private readonly System.Windows.Controls.TextBox _clubIdInput;
        private readonly System.Windows.Controls.TextBox _pollIntervalInput;
        private readonly System.Windows.Controls.TextBox _maxJobsPerPollInput;
        private readonly System.Windows.Controls.TextBox _logPathInput;
        private readonly System.Windows.Controls.ComboBox _connectionModeInput;
        private readonly System.Windows.Controls.TextBox _safetyPollInput;
        private readonly System.Windows.Controls.TextBlock _settingsFilePathText;

        public SettingsWindow(PrintAgentRunner runner)
        {
            _runner = runner;

            Title = "Print Agent Settings";
            Width = 600;
            MinWidth = 480;
            MinHeight = 360;
            SizeToContent = SizeToContent.Height;
            // SizeToContent fits the height to the form, capped at 90% of the work area but never
            // below 360. A 1040-pixel work area gives a 936-pixel cap, and the ScrollViewer takes
            // over beyond that.
            MaxHeight = Math.Max(360, SystemParameters.WorkArea.Height * 0.9);
            ResizeMode = ResizeMode.CanResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // Loaded once, so the form shows the values as they were when the window opened.
            AgentSettingsStore settings = AgentSettingsStore.Load();

            System.Windows.Controls.DockPanel root = new System.Windows.Controls.DockPanel
            {
                Margin = new Thickness(20),
                LastChildFill = true
            };

            System.Windows.Controls.StackPanel header = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(0, 0, 0, 12)
            };

            header.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Print Agent Settings",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 4)
            });
            header.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Saved values are written per-user to a JSON file (no admin required).",
                FontStyle = FontStyles.Italic,
                Foreground = System.Windows.Media.Brushes.Gray,
                TextWrapping = TextWrapping.Wrap
            });

            System.Windows.Controls.DockPanel.SetDock(header, System.Windows.Controls.Dock.Top);
            root.Children.Add(header);

            System.Windows.Controls.StackPanel actions = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 12, 0, 0)
            };
            actions.Children.Add(CreateButton("Open Settings Folder", false, delegate { OpenSettingsFolder(); }));
            actions.Children.Add(CreateButton("Save", true, delegate { Save(); }));
            actions.Children.Add(CreateButton("Cancel", false, delegate { Close(); }));

            System.Windows.Controls.DockPanel.SetDock(actions, System.Windows.Controls.Dock.Bottom);
            root.Children.Add(actions);

            System.Windows.Controls.StackPanel fields = new System.Windows.Controls.StackPanel();

            _apiBaseUrlInput = AddTextField(fields, "API base URL:", settings.ApiBaseUrl, "e.g. https://your-pos-api.example.com/");
            _agentKeyInput = AddTextField(fields, "Agent key:", settings.AgentKey, "Must match GF_PrintAgent.AgentKey for this agent.");
            // Numbers are shown with the invariant culture, matching the invariant-culture parsing
            // in Save.
            _agentIdInput = AddTextField(fields, "Agent ID:", settings.AgentId.ToString(System.Globalization.CultureInfo.InvariantCulture), "Must match GF_PrintAgent.Id. Shown next to the key in Settings > Print Agents.", true);
            _clubIdInput = AddTextField(fields, "Club ID:", settings.ClubId.ToString(System.Globalization.CultureInfo.InvariantCulture), "Must match GF_PrintAgent.ClubId. Integer greater than zero.", true);
            // Each choice pairs a stored mode value (Key) with its display text (Value);
            // SelectedValuePath makes the combo report the Key.
            _connectionModeInput = AddChoiceField(fields, "Connection mode:", new[]
            {
                new KeyValuePair<string, string>(AgentConnectionModes.Live, "Live - print as soon as a job is queued (polling stays on as the fail-safe)"),
                new KeyValuePair<string, string>(AgentConnectionModes.Polling, "Polling only - check for jobs every poll interval")
            }, settings.ConnectionMode, "Live uses a SignalR connection to PosApi. Whenever it is down the agent polls on its own.");
            _pollIntervalInput = AddTextField(fields, "Poll interval (seconds):", settings.PollIntervalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "Allowed range: " + MinPollSeconds.ToString() + " to " + MaxPollSeconds.ToString() + " seconds. In Live mode this is used while the live connection is down.", true);
            _safetyPollInput = AddTextField(fields, "Safety poll while live (seconds):", settings.SafetyPollSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "Allowed range: " + AgentConnectionModes.MinSafetyPollSeconds.ToString() + " to " + AgentConnectionModes.MaxSafetyPollSeconds.ToString() + " seconds. Catches any job whose signal was missed.", true);
            _maxJobsPerPollInput = AddTextField(fields, "Max jobs per poll:", settings.MaxJobsPerPoll.ToString(System.Globalization.CultureInfo.InvariantCulture), "Allowed range: " + MinJobsPerPoll.ToString() + " to " + MaxJobsPerPoll.ToString() + ". Receipt printers usually stay at 1.", true);
            _logPathInput = AddTextField(fields, "Log folder (optional):", settings.LogPath ?? string.Empty, "Leave blank to use the default %LocalAppData%\\ValtaTix\\Logs.");

            _settingsFilePathText = new System.Windows.Controls.TextBlock
            {
                Text = "Settings file: " + AgentSettingsStore.FilePath,
                FontStyle = FontStyles.Italic,
                Foreground = System.Windows.Media.Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            fields.Children.Add(_settingsFilePathText);

            // Only the fields scroll; the header and buttons stay docked outside the ScrollViewer.
            System.Windows.Controls.ScrollViewer scroll = new System.Windows.Controls.ScrollViewer
            {
                Content = fields,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Padding = new Thickness(0, 0, 8, 0)
            };
            root.Children.Add(scroll);

            Content = root;
        }

        /// <summary>
        /// Adds a label, box and hint to the panel and returns the box. Every box saves on Enter,
        /// and integer boxes reject typed or pasted non-digits.
        /// </summary>
        private System.Windows.Controls.TextBox AddTextField(System.Windows.Controls.Panel parent, string label, string value, string hint, bool integersOnly = false)
        {
            parent.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });

            System.Windows.Controls.TextBox box = new System.Windows.Controls.TextBox
            {
                Text = value ?? string.Empty,
                Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 0, 4)
            };

            // The filters only block characters. An empty or zero value can still be entered, so
            // Save keeps its own parse and range checks.
            if (integersOnly)
            {
                box.PreviewTextInput += OnIntegerInput;
                DataObject.AddPastingHandler(box, OnIntegerPaste);
            }
            box.KeyDown += OnInputKeyDown;

            parent.Children.Add(box);

            parent.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = hint,
                FontStyle = FontStyles.Italic,
                Foreground = System.Windows.Media.Brushes.Gray,
                Margin = new Thickness(0, 0, 0, 10)
            });

            return box;
        }

        /// <summary>
        /// Adds a label, combo and hint. If selectedValue matches no Key, nothing is selected and
        /// Save passes null on to AgentConnectionModes.Normalize.
        /// </summary>
        private System.Windows.Controls.ComboBox AddChoiceField(System.Windows.Controls.Panel parent, string label, KeyValuePair<string, string>[] choices, string selectedValue, string hint)
        {
            parent.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 4)
            });

            System.Windows.Controls.ComboBox combo = new System.Windows.Controls.ComboBox
            {
                ItemsSource = choices,
                DisplayMemberPath = "Value",
                SelectedValuePath = "Key",
                SelectedValue = selectedValue,
                Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 0, 4)
            };

            parent.Children.Add(combo);

            parent.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = hint,
                FontStyle = FontStyles.Italic,
                Foreground = System.Windows.Media.Brushes.Gray,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            });

            return combo;
        }

        /// <summary>
        /// Enter in any text box submits the whole form, with the same checks as the Save button;
        /// Handled stops further processing of the key.
        /// </summary>
        private void OnInputKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                Save();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels the whole typed text if any character is not a digit, so a minus sign or a
        /// decimal point never reaches the box.
        /// </summary>
        private void OnIntegerInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            string text = e.Text;
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsDigit(text[i]))
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Pastes without a text form are cancelled. A paste is also cancelled if any character is
        /// not a digit, so "12a" is rejected whole rather than trimmed.
        /// </summary>
        private void OnIntegerPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
            {
                e.CancelCommand();
                return;
            }

            string pasted = (string)e.SourceDataObject.GetData(DataFormats.UnicodeText);
            for (int i = 0; i < pasted.Length; i++)
            {
                if (!char.IsDigit(pasted[i]))
                {
                    e.CancelCommand();
                    return;
                }
            }
        }

        /// <summary>
        /// Fields are checked top to bottom. The first failure shows a warning and returns with the
        /// window still open, and nothing is written until every field passes.
        /// </summary>
        private void Save()
        {
            string apiBaseUrl = (_apiBaseUrlInput.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                ShowWarning("API base URL is required.");
                return;
            }

            Uri parsedUri;
            if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out parsedUri)
                || (parsedUri.Scheme != Uri.UriSchemeHttp && parsedUri.Scheme != Uri.UriSchemeHttps))
            {
                ShowWarning("API base URL must be a valid http(s) URL.");
                return;
            }

            string agentKey = (_agentKeyInput.Text ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(agentKey))
            {
                ShowWarning("Agent key is required.");
                return;
            }
            long agentId;
            // A typed "0" passes the digit filter but fails the greater-than-zero check here; an
            // empty box fails TryParse.
            if (!long.TryParse(_agentIdInput.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out agentId) || agentId <= 0)
            {
                ShowWarning("Agent ID must be a whole number greater than zero.");
                return;
            }

            long clubId;
            if (!long.TryParse(_clubIdInput.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out clubId) || clubId <= 0)
            {
                ShowWarning("Club ID must be a whole number greater than zero.");
                return;
            }

            int pollIntervalSeconds;
            // Checked against the inclusive 1..3600 range: "3600" is accepted and "3601" is
            // rejected.
            if (!int.TryParse(_pollIntervalInput.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out pollIntervalSeconds)
                || pollIntervalSeconds < MinPollSeconds || pollIntervalSeconds > MaxPollSeconds)
            {
                ShowWarning("Poll interval must be between " + MinPollSeconds + " and " + MaxPollSeconds + " seconds.");
                return;
            }

            int maxJobs;
            if (!int.TryParse(_maxJobsPerPollInput.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out maxJobs)
                || maxJobs < MinJobsPerPoll || maxJobs > MaxJobsPerPoll)
            {
                ShowWarning("Max jobs per poll must be between " + MinJobsPerPoll + " and " + MaxJobsPerPoll + ".");
                return;
            }

            int safetyPollSeconds;
            if (!int.TryParse(_safetyPollInput.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out safetyPollSeconds)
                || safetyPollSeconds < AgentConnectionModes.MinSafetyPollSeconds || safetyPollSeconds > AgentConnectionModes.MaxSafetyPollSeconds)
            {
                ShowWarning("Safety poll must be between " + AgentConnectionModes.MinSafetyPollSeconds + " and " + AgentConnectionModes.MaxSafetyPollSeconds + " seconds.");
                return;
            }

            // The selected Key goes through AgentConnectionModes.Normalize before it is stored; a
            // blank log folder is stored as an empty string.
            string connectionMode = AgentConnectionModes.Normalize(_connectionModeInput.SelectedValue as string);
            string logPath = (_logPathInput.Text ?? string.Empty).Trim();

            // A new store is built from the form values only, rather than by editing the instance
            // loaded in the constructor.
            AgentSettingsStore store = new AgentSettingsStore
            {
                ApiBaseUrl = apiBaseUrl,
                AgentKey = agentKey,
                AgentId = agentId,
                ClubId = clubId,
                PollIntervalSeconds = pollIntervalSeconds,
                MaxJobsPerPoll = maxJobs,
                LogPath = logPath,
                ConnectionMode = connectionMode,
                SafetyPollSeconds = safetyPollSeconds
            };

            try
            {
                // If writing fails, the window stays open and the runner is left untouched.
                store.Save();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    "Could not save settings to " + AgentSettingsStore.FilePath + Environment.NewLine + Environment.NewLine + ex.Message,
                    "Save failed",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                return;
            }

            try
            {
                // The runner is stopped if running and then started, so it starts again after the
                // new file is written; a stopped runner is also started here.
                if (_runner != null)
                {
                    if (_runner.IsRunning)
                    {
                        _runner.Stop();
                    }
                    _runner.Start();
                }
            }
            catch (Exception ex)
            {
                // The settings are already on disk at this point, so the dialog still closes with
                // a positive result after warning about the restart.
                System.Windows.MessageBox.Show(this,
                    "Settings saved, but the running agent could not be restarted." + Environment.NewLine + Environment.NewLine + ex.Message + Environment.NewLine + Environment.NewLine + "The new values will take effect the next time you launch the agent.",
                    "Live update failed",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                // WPF accepts DialogResult only on a window opened with ShowDialog, so this window
                // must be shown modally.
                DialogResult = true;
                Close();
                return;
            }

            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Opens the folder holding the settings file, creating it first when absent. Any failure
        /// becomes a warning rather than an exception.
        /// </summary>
        private void OpenSettingsFolder()
        {
            try
            {
                string folder = System.IO.Path.GetDirectoryName(AgentSettingsStore.FilePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    if (!System.IO.Directory.Exists(folder))
                    {
                        // Creating the folder first means the button works before settings have
                        // ever been saved.
                        System.IO.Directory.CreateDirectory(folder);
                    }
                    System.Diagnostics.Process.Start(folder);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, "Could not open the settings folder." + Environment.NewLine + ex.Message, "Open folder failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
        }

        private void ShowWarning(string message)
        {
            System.Windows.MessageBox.Show(this, message, "Invalid value", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }

        /// <summary>
        /// Same button factory as PrintersWindow's, except that the cancel button is the one
        /// labelled "Cancel".
        /// </summary>
        private System.Windows.Controls.Button CreateButton(string text, bool isDefault, System.Windows.RoutedEventHandler handler)
        {
            System.Windows.Controls.Button button = new System.Windows.Controls.Button
            {
                Content = text,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(14, 6, 14, 6),
                MinWidth = 80,
                IsDefault = isDefault
            };

            // Escape clicks "Cancel", which closes the window without saving.
            button.IsCancel = !isDefault && text == "Cancel";
            button.Click += handler;

            return button;
        }
    }
}
