// Stand-in for LibreHardwareMonitorLib: the sensor library reads the CPU through the PawnIO
// driver, a device that isn't here. This Computer finds no hardware, so the engine's own
// fallbacks run.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu }

public enum SensorType { Voltage, Clock, Temperature, Load, Power }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

/// <summary>The hardware groups that are enabled, opened and listed.</summary>
public class Computer
{
    private readonly List<IHardware> _hardware = [];

    public bool IsCpuEnabled { get; set; }

    /// <summary>What Open found: nothing, since no driver reaches the CPU's sensors here.</summary>
    public IList<IHardware> Hardware => _hardware;

    public void Open() => _hardware.Clear();

    public void Close() => _hardware.Clear();
}
