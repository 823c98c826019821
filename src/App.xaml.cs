using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Windows;

namespace ThrottleScope;

public partial class App : System.Windows.Application {
  /// <summary>
  /// Opening a recording, relaunching elevated, and normal start are mutually exclusive. Each path
  /// calls base.OnStartup at most once and returns.
  /// </summary>
  protected override void OnStartup(StartupEventArgs e) {
    // Opening a saved recording (double-clicked in Explorer): no elevation needed to read a
    // file and no live monitor, so no prompt — show the viewer straight away.
    var recording = e.Args.FirstOrDefault(a => !a.StartsWith("--") && System.IO.File.Exists(a));
    if (recording != null) {
      base.OnStartup(e);
      try {
        var loaded = Monitoring.RecordingReader.Load(recording);
        var win = new MainWindow(loaded);
        win.Closed += (_, _) => Shutdown();
        win.Show();
      } catch (Exception ex) {
        MessageBox.Show("Couldn't open the recording: " + ex.Message, "ThrottleScope",
          MessageBoxButton.OK, MessageBoxImage.Warning);
        // No window was ever shown, so the app must shut down explicitly or it would keep running
        // with no window.
        Shutdown();
      }
      return;
    }
    bool demo = e.Args.Contains("--demo", StringComparer.OrdinalIgnoreCase);
    bool skipElevate = demo || e.Args.Contains("--no-elevate", StringComparer.OrdinalIgnoreCase);

    if (!skipElevate && !IsAdministrator()) {
      // Relaunch as admin so the wait-detail accounting and hardware sensors see everything.
      var exe = Environment.ProcessPath;
      if (exe != null) {
        try {
          // The elevated copy gets only "--no-elevate", so it cannot prompt again.
          Process.Start(new ProcessStartInfo(exe, "--no-elevate") { Verb = "runas", UseShellExecute = true });
          Shutdown();
          return;
        } catch (Win32Exception) {
          // Declined the UAC prompt — fine, run degraded instead.
        }
      }
    }

    base.OnStartup(e);
    new MainWindow(demo).Show();
  }

  static bool IsAdministrator() {
    using var id = WindowsIdentity.GetCurrent();
    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
  }
}
