using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ThrottleScope;

/// <summary>
/// The notification-area icon: it shows the package temperature (red while throttling), a
/// tooltip with the latest readings, an Open/Exit menu and balloons.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>The longest tooltip NotifyIcon accepts.</summary>
    private const int MaxTooltip = 127;

    private readonly NotifyIcon _icon;
    private string? _shown;

    public event Action? OpenRequested;
    public event Action? ExitRequested;

    public TrayIcon()
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open ThrottleScope", null, (_, _) => OpenRequested?.Invoke());
        menu.Items.Add("Exit", null, (_, _) => ExitRequested?.Invoke());
        _icon = new NotifyIcon { Text = "ThrottleScope", ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke();
        Update(null, false, "ThrottleScope");
    }

    public void Update(double? temperature, bool throttling, string tooltip)
    {
        _icon.Text = tooltip.Length > MaxTooltip ? tooltip[..MaxTooltip] : tooltip;
        var text = temperature is { } t ? $"{t:0}" : "–";
        // The icon is redrawn only when what it shows changes.
        if (_shown == text + throttling) return;
        _shown = text + throttling;

        using var bitmap = new Bitmap(16, 16);
        using (var g = Graphics.FromImage(bitmap))
        using (var font = new Font("Segoe UI", 9, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel))
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString(text, font, throttling ? Brushes.OrangeRed : Brushes.White, new RectangleF(0, 0, 16, 16), format);
        }
        // The handle from GetHicon isn't owned by the Icon made from it, so a copy is kept and the
        // handle destroyed.
        var handle = bitmap.GetHicon();
        using (var fromHandle = Icon.FromHandle(handle))
        {
            var previous = _icon.Icon;
            _icon.Icon = (Icon)fromHandle.Clone();
            previous?.Dispose();
        }
        DestroyIcon(handle);
    }

    public void ShowBalloon(string title, string text) =>
        _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Warning);

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Icon?.Dispose();
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
