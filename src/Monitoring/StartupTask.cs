/*
 * Registers, queries and removes a Windows scheduled task that launches the program at the current
 * user's sign-in. Each operation runs schtasks.exe and reads its exit code and output. Enable
 * builds the task definition as XML and writes it to a uniquely named temp file for schtasks to
 * import, then deletes that file. Enable and Disable return null on success and otherwise return
 * the tool's text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;

namespace ThrottleScope.Monitoring;

/// <summary>
/// "Start with Windows" via a logon task at the highest-available run level, so no UAC prompt
/// at sign-in.
/// (HKCU Run can't grant elevation, so it can't do admin work until someone clicks through UAC.)
/// </summary>
public static class StartupTask
{
    public const string TaskName = "ThrottleScope";

    public static bool IsEnabled()
    {
        // Any nonzero exit, including -1 from a failed launch, reads as not enabled.
        return Run($"/Query /TN \"{TaskName}\"", out _) == 0;
    }

    /// <summary>Null on success, otherwise a human-readable reason.</summary>
    public static string? Enable(string exePath)
    {
        string xml = Path.Combine(Path.GetTempPath(), $"ThrottleScope-task-{Guid.NewGuid():N}.xml");
        try
        {
            // The file is written as UTF-16 to match the encoding named in the XML declaration,
            // and the user is given as domain\name for both the trigger and the principal.
            File.WriteAllText(xml, TaskXml(exePath, Environment.UserDomainName + @"\" + Environment.UserName), Encoding.Unicode);
            // /F replaces an existing task of the same name, so enabling twice re-registers the
            // task.
            return Run($"/Create /TN \"{TaskName}\" /XML \"{xml}\" /F", out string output) == 0
                ? null
                : output.Trim();
        }
        finally
        {
            // Runs whether creation succeeded, failed or threw; a failed delete is ignored.
            try { File.Delete(xml); } catch { }
        }
    }

    /// <summary>Null on success, otherwise a human-readable reason.</summary>
    public static string? Disable()
        => Run($"/Delete /TN \"{TaskName}\" /F", out string output) == 0 ? null : output.Trim();

    internal static string TaskXml(string exePath, string user)
    {
        // Escaping keeps characters such as & or < in a path or user name from breaking the XML.
        string U = SecurityElement.Escape(user)!, P = SecurityElement.Escape(exePath)!;
        // IgnoreNew skips a second start while one copy is running, and PT0S removes the run time
        // limit.
        return $$"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo><Description>Starts ThrottleScope at sign-in.</Description></RegistrationInfo>
              <Triggers>
                <LogonTrigger><Enabled>true</Enabled><UserId>{{U}}</UserId></LogonTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{{U}}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>7</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{{P}}</Command>
                  <Arguments>--no-elevate --autostart</Arguments>
                </Exec>
              </Actions>
            </Task>
            """;
    }

    private static int Run(string arguments, out string output)
    {
        try
        {
            var psi = new ProcessStartInfo("schtasks.exe", arguments)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(psi)!;
            // Both streams are captured so the error text that schtasks prints on failure reaches
            // the caller.
            output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit(10_000);
            return p.ExitCode;
        }
        catch (Exception ex)
        {
            // Any exception, such as schtasks.exe failing to start, becomes exit code -1 with the
            // exception message as output.
            output = ex.Message;
            return -1;
        }
    }
}
