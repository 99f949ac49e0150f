// Replacement of LibreHardwareMonitorLib (not served by the package registry here): the types that
// KelvinPro calls, with only the members it uses.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Cpu, GpuNvidia, GpuAmd, GpuIntel, Memory, Motherboard, Storage, Network }

public enum SensorType
{
    Voltage, Clock, Temperature, Load, Fan, Flow, Control, Level, Power, Data, SmallData, Throughput, Factor
}

public interface IVisitor
{
    void VisitComputer(IComputer computer);
    void VisitHardware(IHardware hardware);
    void VisitSensor(ISensor sensor);
    void VisitParameter(IParameter parameter);
}

public interface IComputer
{
    void Traverse(IVisitor visitor);
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
    void Accept(IVisitor visitor);
}

public interface ISensor
{
    Identifier Identifier { get; }
    float? Value { get; }
    string Name { get; }
    SensorType SensorType { get; }
    IHardware Hardware { get; }
    IControl Control { get; }
}

public interface IControl
{
    void SetSoftware(float percent);
    void SetDefault();
}

public interface IParameter { }

/// <summary>A sensor's path, unique and stable for one Open: node, sensor type, index in that type.</summary>
public class Identifier
{
    private readonly string _path;

    public Identifier(params string[] parts) { _path = "/" + string.Join("/", parts); }

    public override string ToString() => _path;
}
