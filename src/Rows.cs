using System.ComponentModel;
using System.Windows.Media;
using ThrottleScope.Monitoring;

namespace ThrottleScope;

/// <summary>
/// A row of the sensor or core table, which the graph plots when clicked. It keeps the row's
/// temperature with its minimum and maximum since the last reset.
/// </summary>
public abstract class Row : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The temperature series key: a sensor's name, or the sensor a core's temperature comes from.</summary>
    public abstract string? SensorName { get; }
    public abstract string PlotLabel { get; }

    /// <summary>The colour the graph plots this row in; null when it isn't plotted.</summary>
    public Brush? PlotBrush { get; private set; }

    public double? Now { get; private set; }
    public double? Min { get; private set; }
    public double? Max { get; private set; }
    public string NowText => Temp(Now);
    public string MinText => Temp(Min);
    public string MaxText => Temp(Max);

    /// <summary>A null index unmarks the row.</summary>
    public void SetPlot(int? index, Brush? brush)
    {
        PlotBrush = index is null ? null : brush;
        Changed();
    }

    public void ResetMinMax()
    {
        Min = Max = Now;
        Changed();
    }

    /// <summary>A missing reading leaves the minimum and maximum as they were.</summary>
    protected void Track(double? temperature)
    {
        Now = temperature;
        if (temperature is { } t)
        {
            Min = Min is { } min ? Math.Min(min, t) : t;
            Max = Max is { } max ? Math.Max(max, t) : t;
        }
    }

    /// <summary>
    /// An empty property name tells WPF that every property changed, as in RunRow.
    /// </summary>
    protected void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

    private static string Temp(double? t) => t is { } v ? $"{v:0.0} °C" : "–";
}

/// <summary>One temperature sensor.</summary>
public sealed class TempRow(string name) : Row
{
    public string Name { get; } = name;
    public override string? SensorName => Name;
    public override string PlotLabel => Name;

    public void Update(double? value)
    {
        Track(value);
        Changed();
    }
}

/// <summary>One core: its clocks, power, VID and load, and the temperature of the sensor that covers it.</summary>
public sealed class CoreRow(int index) : Row
{
    private CoreReading? _core;
    private CoreTemperatureSource? _source;

    public int Index { get; } = index;
    public string Name => $"Core {Index}";
    public override string? SensorName => _source?.SensorName;

    /// <summary>Says where the temperature comes from when it isn't the core's own sensor, e.g. "Core 3 (CCD1)".</summary>
    public override string PlotLabel => _source?.Source is { } from ? $"{Name} ({from})" : Name;

    public string ClockText => Mhz(_core?.ClockMhz);
    public string EffectiveText => Mhz(_core?.EffectiveClockMhz);
    public string PowerText => _core?.PowerW is { } p ? $"{p:0.00} W" : "–";
    public string VidText => _core?.Vid is { } v ? $"{v:0.000} V" : "–";
    public string LoadText => _core?.LoadPct is { } l ? $"{l:0} %" : "–";
    /// <summary>Why the core counts as clock-stretched; empty when it doesn't.</summary>
    public string StretchText { get; private set; } = "";

    public void Update(CoreReading core, CoreTemperatureSource? source, double? temperature, bool stretched)
    {
        _core = core;
        _source = source;
        StretchText = stretched ? ClockStretchDetector.Explain(core) : "";
        Track(temperature);
        Changed();
    }

    private static string Mhz(double? v) => v is { } mhz ? $"{mhz:0} MHz" : "–";
}
