/*
 * Shows the current settings in editable boxes and writes them back to the shared AppSettings only
 * when the user saves. Save_Click parses every number first, then changes the Windows startup
 * task, and only then copies the values and saves. A number that does not parse, or a startup
 * change that is refused, returns before any setting is touched. Int and Double use Refuse, so the
 * first bad box gets the focus.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ThrottleScope.Monitoring;

namespace ThrottleScope;

/// <summary>
/// Edits the settings that no other control edits, and "Start with Windows". ShowDialog returns
/// true once they are saved; a number that doesn't parse keeps the window open.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// The same instance the caller passed in; Save_Click edits it in place, so the caller sees the
    /// new values.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Read once when the window opens, so Save_Click only touches the startup task when the
    /// checkbox differs from this value.
    /// </summary>
    private readonly bool _startsWithWindows = StartupTask.IsEnabled();

    public SettingsWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        IntervalBox.Text = settings.IntervalMs.ToString(CultureInfo.CurrentCulture);
        // An empty box stands for no override; Save_Click turns empty text back into null.
        ThermalLimitBox.Text = settings.ThermalLimitOverrideC?.ToString(CultureInfo.CurrentCulture) ?? "";
        ThresholdBox.Text = settings.LimitThresholdPercent.ToString(CultureInfo.CurrentCulture);
        LogRetentionBox.Text = settings.LogRetentionDays.ToString(CultureInfo.CurrentCulture);
        RecordingRetentionBox.Text = settings.RecordingRetentionDays.ToString(CultureInfo.CurrentCulture);
        MinimizeToTrayBox.IsChecked = settings.MinimizeToTray;
        CloseToTrayBox.IsChecked = settings.CloseToTray;
        StartMinimizedBox.IsChecked = settings.StartMinimized;
        NotifyThrottlingBox.IsChecked = settings.NotifyThrottling;
        NotifyErrorsBox.IsChecked = settings.NotifyHardwareErrors;
        AlwaysOnTopBox.IsChecked = settings.AlwaysOnTop;
        StartWithWindowsBox.IsChecked = _startsWithWindows;

        // Bytes divided by 1,048,576 gives megabytes; for example, 5,242,880 bytes shows as "5.0
        // MB".
        var size = LogPruner.FolderSize(AppSettings.DataFolder) / (1024d * 1024);
        DataFolderText.Text = $"Data folder: {AppSettings.DataFolder} ({size:0.0} MB)";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The || chain stops at the first box that fails, so only that box is focused and the
        // later boxes are not parsed.
        if (!Int(IntervalBox, out var interval) || !Double(ThresholdBox, out var threshold)
            || !Int(LogRetentionBox, out var logDays) || !Int(RecordingRetentionBox, out var recordingDays))
            return;
        double? thermalLimit = null;
        // Whitespace alone counts as empty and keeps the override null.
        if (ThermalLimitBox.Text.Trim().Length > 0)
        {
            if (!Double(ThermalLimitBox, out var limit)) return;
            thermalLimit = limit;
        }

        // The task is changed before anything is saved, so that a refusal leaves all as it was.
        if (StartWithWindowsBox.IsChecked == true != _startsWithWindows)
        {
            // The comparison above reads as (IsChecked == true) != _startsWithWindows, so this
            // runs only when the checkbox changed. Enable and Disable return an error text, or
            // null on success.
            var failure = StartWithWindowsBox.IsChecked == true
                ? StartupTask.Enable(Environment.ProcessPath ?? "")
                : StartupTask.Disable();
            if (failure is not null)
            {
                // The message stays in the window, which is left open so the user can retry or
                // untick the box.
                StartupError.Text = "Start with Windows: " + failure;
                StartupError.Visibility = Visibility.Visible;
                return;
            }
        }

        // Reached only when every number parsed and the startup task agrees with the checkbox.
        _settings.IntervalMs = interval;
        _settings.ThermalLimitOverrideC = thermalLimit;
        _settings.LimitThresholdPercent = threshold;
        _settings.LogRetentionDays = logDays;
        _settings.RecordingRetentionDays = recordingDays;
        _settings.MinimizeToTray = MinimizeToTrayBox.IsChecked == true;
        _settings.CloseToTray = CloseToTrayBox.IsChecked == true;
        _settings.StartMinimized = StartMinimizedBox.IsChecked == true;
        _settings.NotifyThrottling = NotifyThrottlingBox.IsChecked == true;
        _settings.NotifyHardwareErrors = NotifyErrorsBox.IsChecked == true;
        _settings.AlwaysOnTop = AlwaysOnTopBox.IsChecked == true;
        _settings.Save();
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>A box that doesn't parse takes the focus, with its text selected.</summary>
    private static bool Int(TextBox box, out int value) =>
        int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value) || Refuse(box);

    /// <summary>
    /// Same rule as Int, but NumberStyles.Float also accepts decimals and exponents in the current
    /// culture.
    /// </summary>
    private static bool Double(TextBox box, out double value) =>
        double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value) || Refuse(box);

    /// <summary>
    /// Returns false so the caller's "TryParse || Refuse" evaluates to false after focusing the
    /// box.
    /// </summary>
    private static bool Refuse(TextBox box)
    {
        box.Focus();
        box.SelectAll();
        return false;
    }
}
