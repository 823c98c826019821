/*
 * Builds two modal dialogs in code on themed windows from NewWindow, each laid out as a StackPanel
 * and shown with ShowDialog. AskRunStart collects a run label and optional notes. AskRunEnd lays
 * out a finished run's summary figures in a two-column grid and asks for a pass/fail verdict. Both
 * return null unless a confirming button is clicked; a local result variable set by click handlers
 * carries the choice out after ShowDialog returns. Brushes and styles are looked up from
 * application resources by key, so those keys must exist.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ThrottleScope.Monitoring;

namespace ThrottleScope;

/// <summary>
/// The small text-entry dialogs: start a run (label + notes) and end a run
/// (with the run's summary shown and a suggested pass/fail verdict).
/// </summary>
public static class Dialogs {
  public sealed record RunStartInfo(string Label, string? Notes);

  /// <summary>
  /// Returns null on Cancel or window close; the label is trimmed, and notes that are blank or only
  /// whitespace come back as null.
  /// </summary>
  public static RunStartInfo? AskRunStart(Window owner, string suggestion) {
    var dialog = NewWindow(owner, "Start test run", 460);
    var stack = new StackPanel { Margin = new Thickness(16) };
    stack.Children.Add(Muted("Name the run"));
    var label = new TextBox { Text = suggestion, Margin = new Thickness(0, 6, 0, 12), FontSize = 14 };
    stack.Children.Add(label);
    stack.Children.Add(Muted("Notes (optional)"));
    var notes = new TextBox {
      Margin = new Thickness(0, 6, 0, 12),
      Height = 64,
      TextWrapping = TextWrapping.Wrap,
      AcceptsReturn = true,
      VerticalContentAlignment = VerticalAlignment.Top,
    };
    stack.Children.Add(notes);

    RunStartInfo? result = null;
    var start = new Button { Content = "Start run", IsDefault = true, FontWeight = FontWeights.SemiBold };
    start.Click += (_, _) => {
      // A blank label keeps the dialog open and puts focus back in the box, so an empty name can
      // never be returned.
      if (string.IsNullOrWhiteSpace(label.Text)) { label.Focus(); return; }
      result = new RunStartInfo(label.Text.Trim(), string.IsNullOrWhiteSpace(notes.Text) ? null : notes.Text.Trim());
      // Setting DialogResult closes the modal window, which lets ShowDialog return with result
      // already filled in.
      dialog.DialogResult = true;
    };
    stack.Children.Add(Buttons(start, new Button { Content = "Cancel", IsCancel = true }));
    dialog.Content = stack;
    // Selecting the suggested text lets the first keystroke replace it.
    dialog.Loaded += (_, _) => { label.Focus(); label.SelectAll(); };
    dialog.ShowDialog();
    return result;
  }

  /// <summary>
  /// A null return means "Keep running" or the window was closed without choosing a verdict.
  /// </summary>
  public static RunResult? AskRunEnd(Window owner, TestRun run, RunSummary s, RunResult suggested) {
    var dialog = NewWindow(owner, "End test run", 480);
    var stack = new StackPanel { Margin = new Thickness(16) };
    stack.Children.Add(new TextBlock { Text = run.Label, FontSize = 16, FontWeight = FontWeights.SemiBold,
      TextWrapping = TextWrapping.Wrap });
    stack.Children.Add(Muted($"Started {run.Start:g} · ran {RunRow.FormatSpan(s.Duration)}"));

    var grid = new Grid { Margin = new Thickness(0, 12, 0, 12) };
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
    grid.ColumnDefinitions.Add(new ColumnDefinition());
    var bad = (Brush)Application.Current.FindResource("Bad");
    var ok = (Brush)Application.Current.FindResource("Ok");
    var soft = (Brush)Application.Current.FindResource("Warn");
    // Each call appends a new grid row, so rows appear in call order, with the name in the
    // 170-pixel column and the value in the second column.
    void Row(string name, string value, Brush? color = null) {
      grid.RowDefinitions.Add(new RowDefinition());
      int r = grid.RowDefinitions.Count - 1;
      var n = Muted(name);
      n.FontSize = 12.5;
      n.Margin = new Thickness(0, 2, 0, 2);
      Grid.SetRow(n, r);
      var v = new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2),
        TextWrapping = TextWrapping.Wrap };
      if (color != null) v.Foreground = color;
      Grid.SetRow(v, r);
      Grid.SetColumn(v, 1);
      grid.Children.Add(n);
      grid.Children.Add(v);
    }
    // For example, 3 errors on cores 2 and 5 read "3 (core 2, 5)" in the Bad brush, while zero
    // errors read "None" in the Ok brush.
    Row("WHEA hardware errors",
      s.WheaErrors == 0 ? "None"
        : $"{s.WheaErrors}" + (s.ErrorCores.Count > 0 ? " (core " + string.Join(", ", s.ErrorCores) + ")" : ""),
      s.WheaErrors == 0 ? ok : bad);
    Row("Clock stretching", s.Stretched > TimeSpan.Zero ? RunRow.FormatSpan(s.Stretched) : "None",
      s.Stretched > TimeSpan.Zero ? soft : null);
    Row("Throttled", s.Throttled > TimeSpan.Zero ? RunRow.FormatSpan(s.Throttled) : "Never");
    // Readings that are null show a dash instead of a number.
    Row("Peak temperature", s.PeakTempC is {} t ? $"{t:0.0} °C" : "–");
    Row("Peak package power", s.PeakPowerW is {} p ? $"{p:0.0} W" : "–");
    Row("Peak Vcore / VID", (s.PeakVcore is {} v1 ? $"{v1:0.000} V" : "–")
      + " / " + (s.PeakVid is {} v2 ? $"{v2:0.000} V" : "–"));
    Row("Loaded effective clock",
      s.AvgLoadedEffectiveClockMhz is {} m ? $"{m:0} MHz average" : "–");
    Row("Average load", s.AvgLoadPct is {} al ? $"{al:0} %" : "–");
    stack.Children.Add(grid);

    stack.Children.Add(Muted(suggested == RunResult.Failed
      ? "Hardware errors were logged, so this run should count as failed."
      : "No hardware errors. Mark it passed if the stress program also found no errors."));

    RunResult? result = null;
    // The button for the suggested verdict is bold and default, so pressing Enter picks it.
    Button B(string text, RunResult value) {
      var b = new Button { Content = text, FontWeight = value == suggested ? FontWeights.Bold : FontWeights.Normal,
        IsDefault = value == suggested };
      b.Click += (_, _) => { result = value; dialog.DialogResult = true; };
      return b;
    }
    stack.Children.Add(Buttons(B("Passed", RunResult.Passed), B("Failed", RunResult.Failed),
      new Button { Content = "Keep running", IsCancel = true }));
    dialog.Content = stack;
    dialog.ShowDialog();
    return result;
  }

  /// <summary>
  /// Height follows the content, and Topmost is copied from the owner so the dialog is not buried
  /// under an always-on-top owner window.
  /// </summary>
  static Window NewWindow(Window owner, string title, double width) => new() {
    Title = title, Owner = owner, Width = width, SizeToContent = SizeToContent.Height,
    ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
    ShowInTaskbar = false, Background = (Brush)System.Windows.Application.Current.FindResource("Bg"),
    Foreground = (Brush)System.Windows.Application.Current.FindResource("Text"),
    Topmost = owner.Topmost,
  };

  static TextBlock Muted(string text) => new() {
    Text = text, Style = (Style)System.Windows.Application.Current.FindResource("Muted"),
    TextWrapping = TextWrapping.Wrap,
  };

  /// <summary>
  /// Every button gets the same minimum width and padding and is placed in a right-aligned
  /// horizontal row.
  /// </summary>
  static StackPanel Buttons(params Button[] buttons) {
    var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
      HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
    foreach (var b in buttons) { b.MinWidth = 90; b.Padding = new Thickness(12, 5, 12, 5); row.Children.Add(b); }
    return row;
  }
}
