/*
 * Runs the main window of a tray-resident uploader. It builds an AppHost on the window's
 * dispatcher, subscribes to the host's state, queue, revocation and failure events, and redraws
 * the window through RefreshUi. Minimizing or closing only hides the window to a tray icon, and
 * only RequestQuit lets Closing shut the application down. RefreshUi shows either the activation
 * panel or the queue counts, activity, held files and device guidance read from the host's Store,
 * while the checkbox handlers write settings back to the host. A code-gated diagnostics panel
 * shows the log snapshot.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using BrireTo.UploadUtility.Services;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;

namespace BrireTo.UploadUtility;

public partial class MainWindow : Window
{
    private readonly AppHost _host;
    private readonly NotifyIcon _tray;
    /// <summary>
    /// Set by a successful Activate_Click. While it is null or blank, OpenBrireTo_Click opens the
    /// upload devices page instead.
    /// </summary>
    private string? _activationUrl;
    /// <summary>
    /// Set only by RequestQuit. While it is false, MainWindow_Closing cancels every close and hides
    /// the window to the tray instead.
    /// </summary>
    private bool _forceClose;
    /// <summary>
    /// True while RefreshUi copies the host's settings into the checkboxes, so the _Changed
    /// handlers ignore the events raised by those assignments rather than writing the same values
    /// back.
    /// </summary>
    private bool _suppressSettingEvents;
    /// <summary>
    /// Limits the hide-to-tray balloon to the first hide in the window's lifetime.
    /// </summary>
    private bool _shownTrayBalloon;
    /// <summary>
    /// Gates RefreshLogUi and the diagnostics panel. It is set by UnlockDiagnostics and cleared by
    /// LockDiagnostics.
    /// </summary>
    private bool _diagnosticsUnlocked;
    private const string DiagnosticsUnlockCode = "2310";
    /// <summary>
    /// RefreshUi runs on every state and queue change, so the serial probe result is reused for
    /// this long. For example, a probe taken at 0 s serves refreshes at 10 s and 25 s, and the
    /// refresh at 31 s probes again.
    /// </summary>
    private static readonly TimeSpan FtdiProbeCacheTtl = TimeSpan.FromSeconds(30);
    private FtdiProbeResult? _cachedFtdiProbe;
    /// <summary>
    /// MinValue together with a null cache makes the first call to GetCachedFtdiProbe always probe.
    /// </summary>
    private DateTime _ftdiProbeUtc = DateTime.MinValue;

    public MainWindow()
    {
        InitializeComponent();
        Title = "BrireTo Upload Utility";
        _host = new AppHost(Dispatcher);
        _tray = CreateTrayIcon();

        _host.StateChanged += RefreshUi;
        _host.QueueChanged += RefreshUi;
        // The log can change on any thread, so the handler redraws directly when it is already on
        // the UI thread and otherwise blocks on Dispatcher.Invoke.
        AppLog.Changed += () =>
        {
            if (Dispatcher.CheckAccess())
                RefreshLogUi();
            else
                Dispatcher.Invoke(RefreshLogUi);
        };
        // The window is brought back from the tray first, so the warning has a visible owner, and
        // RefreshUi then switches the window to whatever panel the host's new state calls for.
        _host.Revoked += message =>
        {
            ShowFromTray();
            MessageBox.Show(this, message, "BrireTo Upload Utility", MessageBoxButton.OK, MessageBoxImage.Warning);
            RefreshUi();
        };
        // Re-enabling the button lets the user request a new code after a failed activation.
        _host.ActivationFailed += message =>
        {
            ActivationError.Text = message;
            ActivateButton.IsEnabled = true;
        };
        // Balloon errors are swallowed so that a tray failure adds nothing to an upload failure.
        _host.UploadFailed += message =>
        {
            try
            {
                _tray.ShowBalloonTip(4000, "BrireTo Upload Utility", message, ToolTipIcon.Warning);
            }
            catch
            {
            }
        };

        StateChanged += MainWindow_StateChanged;
        Closing += MainWindow_Closing;
        // Closed fires only when Closing was not cancelled, which means after RequestQuit. The
        // icon is hidden before it is disposed, and then the host is disposed.
        Closed += (_, _) =>
        {
            _tray.Visible = false;
            _tray.Dispose();
            _host.Dispose();
        };

        // The first refresh runs before background work starts, so the panels already match the
        // stored activation state.
        RefreshUi();
        AppLog.Info($"BrireTo Upload Utility {_host.AppVersion} started.");
        if (_host.IsActivated)
        {
            try
            {
                // A start failure is caught and shown so that the window stays usable for choosing
                // another inbox or scanning by hand.
                _host.StartBackgroundWork();
            }
            catch (Exception ex)
            {
                AppLog.Error($"Background start failed: {ex.Message}");
                MessageBox.Show(this,
                    "Could not start folder watching:\n\n" + ex.Message +
                    "\n\nThe app will stay open — choose a different inbox folder or use Scan folder now.",
                    "BrireTo Upload Utility", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        else
            AppLog.Info("Waiting for activation — choose Activate This Computer to link BrireTo.");
    }

    private NotifyIcon CreateTrayIcon()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowFromTray());
        menu.Items.Add("Open Upload devices", null, (_, _) => OpenUrl(Branding.WebsiteUploadDevicesUrl));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit", null, (_, _) => RequestQuit());

        var icon = LoadAppIcon();
        var tray = new NotifyIcon
        {
            Icon = icon,
            Text = "BrireTo Upload Utility",
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => ShowFromTray();
        return tray;
    }

    /// <summary>
    /// Tries the packed app.ico resource first, then the icon associated with the executable, then
    /// the system default. Every error is swallowed, so a caller always gets an icon.
    /// </summary>
    private static Icon LoadAppIcon()
    {
        try
        {
            var info = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico"));
            if (info?.Stream != null)
                return new Icon(info.Stream);
        }
        catch
        {
        }

        try
        {
            return System.Drawing.Icon.ExtractAssociatedIcon(StartupRegistration.ExePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    public void ShowFromTray()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
        // Setting Topmost and then clearing it lifts the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
    }

    /// <summary>
    /// Callers that do not pass false trigger the balloon, but it is still shown at most once
    /// because of _shownTrayBalloon.
    /// </summary>
    public void HideToTray(bool showBalloon = true)
    {
        Hide();
        if (showBalloon && !_shownTrayBalloon)
        {
            _shownTrayBalloon = true;
            try
            {
                _tray.ShowBalloonTip(3000, "BrireTo Upload Utility",
                    "Still running in the tray. Right-click the icon to Quit.",
                    ToolTipIcon.Info);
            }
            catch
            {
            }
        }
    }

    public void RequestQuit()
    {
        _forceClose = true;
        Close();
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
            HideToTray(showBalloon: true);
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // With the quit flag set, Shutdown ends the application and the Closed handler disposes
        // the tray icon and the host.
        if (_forceClose)
        {
            System.Windows.Application.Current.Shutdown();
            return;
        }

        // Cancelling keeps the process and background work alive, so the close button acts like
        // minimize.
        e.Cancel = true;
        HideToTray();
    }

    /// <summary>
    /// Rebuilds every visible part of the window from the host and its Store. Settings checkboxes
    /// are always refreshed, but the USB box and everything after the early return are refreshed
    /// only when activated.
    /// </summary>
    private void RefreshUi()
    {
        var activated = _host.IsActivated;
        UnactivatedPanel.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        ActivatedPanel.Visibility = activated ? Visibility.Visible : Visibility.Collapsed;

        _suppressSettingEvents = true;
        try
        {
            StartWithWindowsCheck.IsChecked = _host.StartWithWindowsEnabled;
            StartMinimizedCheck.IsChecked = _host.StartMinimizedEnabled;
            NotifyFailureCheck.IsChecked = _host.NotifyOnUploadFailureEnabled;
            if (activated)
                UsbCheck.IsChecked = _host.UsbImportEnabled;
        }
        finally
        {
            _suppressSettingEvents = false;
        }

        if (!activated)
            return;

        var binding = _host.CurrentBinding();
        OrgText.Text = binding.OrganisationName ?? "Organisation";
        DeviceText.Text = $"Device: {binding.DeviceName} · {Environment.MachineName}";
        var folders = _host.WatchFolders();
        WatchFolderText.Text = _host.UsbImportEnabled
            ? "USB auto-import is on. Inbox folder: " + string.Join(", ", folders)
            : "Watching inbox: " + string.Join(", ", folders);
        RefreshDigivuGuidance();

        var waiting = _host.Store.CountByStatus("queued");
        var uploading = _host.Store.CountByStatus("uploading");
        // Duplicates count as done. For example, 3 uploaded and 1 duplicate give 4, so with 2
        // queued, 0 uploading and 1 failed the summary reads 2 waiting, 0 uploading, 4 uploaded
        // and 1 failed, and the pill says Files waiting.
        var done = _host.Store.CountByStatus("uploaded") + _host.Store.CountByStatus("duplicate");
        var failed = _host.Store.CountByStatus("failed");
        QueueSummaryText.Text = $"{waiting} waiting · {uploading} uploading · {done} uploaded · {failed} failed";
        // Uploading outranks waiting. The pill falls back to Running only when both counts are
        // zero.
        StatusPillText.Text = uploading > 0 ? "Uploading…" : waiting > 0 ? "Files waiting" : "Running";
        // Each clear button is enabled only when its matching count is nonzero, which matches the
        // statuses the handlers below pass to ClearByStatuses.
        CancelWaitingButton.IsEnabled = waiting > 0;
        ClearFailedButton.IsEnabled = failed > 0;
        ClearUploadedButton.IsEnabled = done > 0;

        // Held rows are files queued under a previous organisation. They get a warning and a clear
        // button only when at least one exists.
        var held = _host.Store.ListHeld();
        if (held.Count > 0)
        {
            HeldText.Text = $"{held.Count} file(s) were queued for a previous organisation and will not be uploaded. Clear them below if you no longer need them.";
            ClearHeldButton.Visibility = Visibility.Visible;
        }
        else
        {
            HeldText.Text = "";
            ClearHeldButton.Visibility = Visibility.Collapsed;
        }

        // Activity is requested with a limit of 40. The empty-state text and the list swap
        // visibility, so exactly one of them shows.
        var activity = _host.Store.ListRecentActivity(40).Select(ActivityItem.FromRow).ToList();
        ActivityList.ItemsSource = activity;
        EmptyActivityText.Visibility = activity.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ActivityList.Visibility = activity.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        ConnectionStatusText.Text = _host.GetConnectionStatus().Summary;

        if (_diagnosticsUnlocked)
            RefreshLogUi();
    }

    /// <summary>
    /// Does nothing while diagnostics are locked or the list control does not exist. Each entry
    /// becomes local HH:mm:ss followed by a level tag, where any level other than Ok, Warn or Error
    /// is shown as INFO, and the list scrolls to the newest line.
    /// </summary>
    private void RefreshLogUi()
    {
        if (!_diagnosticsUnlocked || LogList == null)
            return;
        var lines = AppLog.Snapshot()
            .Select(e => $"{e.At.ToLocalTime():HH:mm:ss} [{e.Level switch { LogLevel.Ok => "OK", LogLevel.Warn => "WARN", LogLevel.Error => "ERR", _ => "INFO" }}] {e.Message}")
            .ToList();
        LogList.ItemsSource = lines;
        if (lines.Count > 0)
            LogList.ScrollIntoView(lines[^1]);
    }

    /// <summary>
    /// The button stays disabled after a successful request. It is re-enabled by an exception here,
    /// by the ActivationFailed event or by Deactivate_Click.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        ActivationError.Text = "";
        try
        {
            ActivateButton.IsEnabled = false;
            var (code, expires) = await _host.BeginActivationAsync(Environment.MachineName);
            CodeText.Text = code;
            ExpiryText.Text = $"Expires at {expires.ToLocalTime():t}. Sign in to BrireTo → Account → Upload devices and enter this code.";
            // The link is kept so Open BrireTo can go straight to this code. Without a code it
            // falls back to the Upload devices page.
            _activationUrl = _host.ActivationWebUrl(code);
            CodePanel.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            ActivationError.Text = ex.Message;
            ActivateButton.IsEnabled = true;
        }
    }

    private void OpenBrireTo_Click(object sender, RoutedEventArgs e)
        => OpenUrl(string.IsNullOrWhiteSpace(_activationUrl) ? Branding.WebsiteUploadDevicesUrl : _activationUrl);

    private void OpenWebsite_Click(object sender, RoutedEventArgs e)
        => OpenUrl("https://www.vendor.example");

    private void OpenUploadDevices_Click(object sender, RoutedEventArgs e)
        => OpenUrl(Branding.WebsiteUploadDevicesUrl);

    private void EmailSupport_Click(object sender, RoutedEventArgs e)
        => OpenUrl(Branding.SupportMailto);

    private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        OpenUrl(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    /// <summary>
    /// UseShellExecute hands the string to the shell, so web links and mailto links open in the
    /// user's default handler.
    /// </summary>
    private static void OpenUrl(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Replaces the whole watch list with the single chosen folder.
    /// </summary>
    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Choose the folder where .ddd files appear"
        };
        if (dialog.ShowDialog() == true)
        {
            var chosen = dialog.FolderName;
            var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Only an exact case-insensitive match on Documents or the profile root triggers the
            // warning. Subfolders of either pass without one.
            if (string.Equals(chosen, docs, StringComparison.OrdinalIgnoreCase)
                || string.Equals(chosen, profile, StringComparison.OrdinalIgnoreCase))
            {
                var warn = MessageBox.Show(this,
                    "That folder is very large (Documents/profile) and may include protected subfolders.\n\n" +
                    "Prefer the Digipost/digiConnect download folder or a dedicated inbox folder.\n\nUse it anyway?",
                    "Choose inbox folder",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                if (warn != MessageBoxResult.Yes)
                    return;
            }

            _host.SetWatchFolders(new[] { chosen });
            RefreshUi();
        }
    }

    private void ScanNow_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _host.ScanInboxNow();
            RefreshUi();
        }
        catch (Exception ex)
        {
            AppLog.Error($"Manual scan failed: {ex.Message}");
            // The log only shows if diagnostics are unlocked, so the user is told as well.
            MessageBox.Show(this, $"Manual scan failed: {ex.Message}", "BrireTo Upload Utility",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Redraws the log list so the error line appears when diagnostics are unlocked.
            RefreshLogUi();
        }
    }

    /// <summary>
    /// RefreshUi runs on success and on failure alike, so the connection status text is updated
    /// after every test.
    /// </summary>
    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _host.TestConnectivityAsync();
            RefreshUi();
        }
        catch (Exception ex)
        {
            AppLog.Error($"Connection test failed: {ex.Message}");
            RefreshUi();
        }
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        AppLog.Clear();
        RefreshLogUi();
    }

    private void Diagnostics_Click(object sender, RoutedEventArgs e)
    {
        // Once unlocked, the button only re-shows the panel without asking for the code again.
        if (_diagnosticsUnlocked)
        {
            DiagnosticsPanel.Visibility = Visibility.Visible;
            RefreshLogUi();
            return;
        }

        if (!TryPromptDiagnosticsCode(out var code))
            return;

        // The entered text is trimmed and then compared exactly, including case, with the
        // constant.
        if (!string.Equals(code.Trim(), DiagnosticsUnlockCode, StringComparison.Ordinal))
        {
            MessageBox.Show(this, "Incorrect diagnostics code.", "BrireTo Upload Utility",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        UnlockDiagnostics();
    }

    private void LockDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        LockDiagnostics();
    }

    private void UnlockDiagnostics()
    {
        _diagnosticsUnlocked = true;
        DiagnosticsPanel.Visibility = Visibility.Visible;
        RefreshLogUi();
        ConnectionStatusText.Text = _host.GetConnectionStatus().Summary;
    }

    /// <summary>
    /// Hides the panel and stops RefreshLogUi from updating the list. The lines already bound are
    /// left in place.
    /// </summary>
    private void LockDiagnostics()
    {
        _diagnosticsUnlocked = false;
        DiagnosticsPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>Prompt for diagnostics code using a plain WPF window.</summary>
    private bool TryPromptDiagnosticsCode(out string code)
    {
        // The out value stays empty unless OK was clicked. Cancel, Escape and the window's close
        // button all return false.
        code = "";
        var dialog = new Window
        {
            Title = "Diagnostics",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            Background = System.Windows.Media.Brushes.White
        };

        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock
        {
            Text = "Enter diagnostics code",
            Margin = new Thickness(0, 0, 0, 10),
            Foreground = (System.Windows.Media.Brush)FindResource("MutedBrush")
        });
        var box = new PasswordBox { Width = 220, FontSize = 16, Padding = new Thickness(8, 6, 8, 6) };
        panel.Children.Add(box);
        var buttons = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0)
        };
        var ok = new Button { Content = "OK", IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 8, 14, 8) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Padding = new Thickness(14, 8, 14, 8) };
        var accepted = false;
        ok.Click += (_, _) => { accepted = true; dialog.DialogResult = true; dialog.Close(); };
        cancel.Click += (_, _) => { dialog.DialogResult = false; dialog.Close(); };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        dialog.Content = panel;
        dialog.Loaded += (_, _) => { box.Focus(); };

        // The accepted flag is set only in the OK handler, so a true DialogResult from any other
        // path is still refused.
        if (dialog.ShowDialog() != true || !accepted)
            return false;

        code = box.Password;
        return true;
    }

    private void RefreshDigivuGuidance()
    {
        try
        {
            var drives = UsbWatcher.ListReadyRemovableDrives();
            var ftdi = GetCachedFtdiProbe();
            DigivuGuidanceText.Text = FtdiSerialProbe.BuildGuidance(_host.UsbImportEnabled, drives, ftdi);
        }
        catch (Exception ex)
        {
            DigivuGuidanceText.Text = "Digivu / Digivu+: use USB auto-import with the Digivu V4 USB adapter, or digiConnect archive → inbox for Digidock.";
            AppLog.Error($"Digivu guidance refresh failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the cached probe while it is younger than FtdiProbeCacheTtl, and otherwise probes
    /// again and restamps the time in UTC.
    /// </summary>
    private FtdiProbeResult GetCachedFtdiProbe()
    {
        if (_cachedFtdiProbe != null && DateTime.UtcNow - _ftdiProbeUtc < FtdiProbeCacheTtl)
            return _cachedFtdiProbe;
        _cachedFtdiProbe = FtdiSerialProbe.Probe();
        _ftdiProbeUtc = DateTime.UtcNow;
        return _cachedFtdiProbe;
    }

    private void Usb_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSettingEvents)
            return;
        // Only this setting triggers a full refresh, because the inbox text and the device
        // guidance depend on it.
        _host.SetUsbImport(UsbCheck.IsChecked == true);
        RefreshUi();
    }

    private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSettingEvents)
            return;
        _host.SetStartWithWindows(StartWithWindowsCheck.IsChecked == true);
    }

    private void StartMinimized_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSettingEvents)
            return;
        _host.SetStartMinimized(StartMinimizedCheck.IsChecked == true);
    }

    private void NotifyFailure_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressSettingEvents)
            return;
        _host.SetNotifyOnUploadFailure(NotifyFailureCheck.IsChecked == true);
    }

    /// <summary>
    /// Opens the application's data root through the shell.
    /// </summary>
    private void OpenDataFolder_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo { FileName = AppPaths.Root, UseShellExecute = true });

    private void Quit_Click(object sender, RoutedEventArgs e)
        => RequestQuit();

    /// <summary>
    /// Nothing changes unless the user confirms. After deactivation, the Activate button is enabled
    /// again and the old code panel is hidden.
    /// </summary>
    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Deactivate this computer? Automatic uploads will stop. Queued files for this organisation will be held and will not be sent to a different organisation later.",
                "Deactivate This Computer",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        await _host.DeactivateAsync();
        ActivateButton.IsEnabled = true;
        CodePanel.Visibility = Visibility.Collapsed;
        RefreshUi();
    }

    private void ClearHeld_Click(object sender, RoutedEventArgs e)
    {
        _host.Store.ClearHeld();
        RefreshUi();
    }

    private void ActivityRemove_Click(object sender, RoutedEventArgs e)
    {
        // Ignores any sender that is not a button whose Tag is a boxed long queue id.
        if (sender is not Button { Tag: long id })
            return;
        // A false result, which the message links to a row that is still uploading, leaves the
        // queue unchanged. The list is refreshed either way.
        if (!_host.Store.TryRemoveQueueItem(id))
        {
            MessageBox.Show(this,
                "That file could not be removed. If it is currently uploading, wait for it to finish or fail, then try again.",
                "BrireTo Upload Utility",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        RefreshUi();
    }

    private void CancelWaiting_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Cancel all files waiting to upload? They will be removed from the queue and will not be sent to BrireTo.",
                "Cancel waiting uploads",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Only rows with the queued status are removed. Uploading rows are left alone.
        _host.Store.ClearByStatuses(new[] { "queued" });
        RefreshUi();
    }

    private void ClearFailed_Click(object sender, RoutedEventArgs e)
    {
        _host.Store.ClearByStatuses(new[] { "failed" });
        RefreshUi();
    }

    private void ClearUploaded_Click(object sender, RoutedEventArgs e)
    {
        // Clears the same two statuses that RefreshUi adds together into the done count.
        _host.Store.ClearByStatuses(new[] { "uploaded", "duplicate" });
        RefreshUi();
    }
}
