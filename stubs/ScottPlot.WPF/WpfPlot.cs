// Stand-in for ScottPlot.WPF's WpfPlot: a WPF element that renders a ScottPlot.Plot with
// ScottPlot's own renderer into a bitmap of the element's size and draws it. Mouse input is
// not forwarded to the UserInputProcessor; ThrottleScope switches it off on every plot.
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ScottPlot.Interactivity;
using SkiaSharp;

namespace ScottPlot.WPF;

public class WpfPlot : FrameworkElement, IPlotControl
{
    private WriteableBitmap? _bitmap;

    public WpfPlot()
    {
        Multiplot = new Multiplot(Plot);
        UserInputProcessor = new UserInputProcessor(this);
        SizeChanged += (_, _) => Refresh();
        Loaded += (_, _) => { DisplayScale = DetectDisplayScale(); Refresh(); };
    }

    public Plot Plot { get; private set; } = new();
    public IMultiplot Multiplot { get; set; }
    public UserInputProcessor UserInputProcessor { get; }
    /// <summary>
    /// Menu starts as null in this stub, so ShowContextMenu shows nothing until a menu is assigned,
    /// unlike ScottPlot's WpfPlot, which creates its own right-click menu when it is built.
    /// </summary>
    public IPlotMenu? Menu { get; set; }
    public GRContext? GRContext => null;

    /// <summary>Physical pixels per device-independent unit.</summary>
    public float DisplayScale { get; set; } = 1;

    public float DetectDisplayScale() =>
        PresentationSource.FromVisual(this)?.CompositionTarget is { } target ? (float)target.TransformToDevice.M11 : 1;

    /// <summary>Renders the plot at the element's size in physical pixels and shows it.</summary>
    public void Refresh()
    {
        int width = (int)(ActualWidth * DisplayScale), height = (int)(ActualHeight * DisplayScale);
        if (width < 1 || height < 1) return;
        if (_bitmap is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
            _bitmap = new WriteableBitmap(width, height, 96 * DisplayScale, 96 * DisplayScale, PixelFormats.Pbgra32, null);

        _bitmap.Lock();
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using (var surface = SKSurface.Create(info, _bitmap.BackBuffer, _bitmap.BackBufferStride))
            Plot.Render(surface.Canvas, width, height);
        _bitmap.AddDirtyRect(new Int32Rect(0, 0, width, height));
        _bitmap.Unlock();
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_bitmap is not null) drawingContext.DrawImage(_bitmap, new Rect(0, 0, ActualWidth, ActualHeight));
    }

    public void ShowContextMenu(Pixel position) => Menu?.ShowContextMenu(position);

    public void Reset() => Reset(new Plot());

    public void Reset(Plot plot)
    {
        Plot = plot;
        Multiplot = new Multiplot(plot);
        Refresh();
    }

    public void SetCursor(ScottPlot.Cursor cursor) => Cursor = cursor switch
    {
        ScottPlot.Cursor.Hand => System.Windows.Input.Cursors.Hand,
        ScottPlot.Cursor.Cross => System.Windows.Input.Cursors.Cross,
        ScottPlot.Cursor.Wait => System.Windows.Input.Cursors.Wait,
        ScottPlot.Cursor.No => System.Windows.Input.Cursors.No,
        ScottPlot.Cursor.SizeAll => System.Windows.Input.Cursors.SizeAll,
        ScottPlot.Cursor.SizeNorthSouth => System.Windows.Input.Cursors.SizeNS,
        ScottPlot.Cursor.SizeWestEast => System.Windows.Input.Cursors.SizeWE,
        _ => System.Windows.Input.Cursors.Arrow,
    };
}
