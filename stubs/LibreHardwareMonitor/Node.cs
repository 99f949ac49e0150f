// Replacement of LibreHardwareMonitorLib (not served by the package registry here): a hardware node,
// its sensors, and the reader of the kernel's files under the root folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware;

/// <summary>One hardware node; <see cref="Updating"/> re-reads the values of its sensors.</summary>
internal sealed class Node : IHardware
{
    private readonly List<ISensor> _sensors = new();
    private readonly List<IHardware> _sub = new();
    private long _last;

    public Node(string name, HardwareType type, params string[] id) { Name = name; HardwareType = type; Id = id; }

    public string Name { get; }
    public HardwareType HardwareType { get; }
    public string[] Id { get; }
    public ISensor[] Sensors => _sensors.ToArray();
    public IHardware[] SubHardware => _sub.ToArray();

    /// <summary>Seconds since this node's previous update; 0 on the first.</summary>
    public double Elapsed { get; private set; }

    public event Action Updating;

    public Sensor Add(string name, SensorType type, IControl control = null)
    {
        int index = _sensors.FindAll(s => s.SensorType == type).Count;
        var sensor = new Sensor(this, name, type, index, control);
        _sensors.Add(sensor);
        return sensor;
    }

    public void AddSub(IHardware hardware) => _sub.Add(hardware);

    public void Update()
    {
        long now = Stopwatch.GetTimestamp();
        Elapsed = _last == 0 ? 0 : (now - _last) / (double)Stopwatch.Frequency;
        _last = now;
        Updating?.Invoke();
    }

    public void Accept(IVisitor visitor) => visitor.VisitHardware(this);
}

internal sealed class Sensor : ISensor
{
    public Sensor(Node hardware, string name, SensorType type, int index, IControl control)
    {
        Hardware = hardware; Name = name; SensorType = type; Control = control;
        var id = new List<string>(hardware.Id) { type.ToString().ToLowerInvariant(), index.ToString(CultureInfo.InvariantCulture) };
        Identifier = new Identifier(id.ToArray());
    }

    public Identifier Identifier { get; }
    public float? Value { get; set; }
    public string Name { get; }
    public SensorType SensorType { get; }
    public IHardware Hardware { get; }
    public IControl Control { get; }
}

/// <summary>Rate of a growing counter: its change over the seconds since the previous reading.</summary>
internal sealed class Counter
{
    private double? _last;

    public float? Rate(double? now, double seconds)
    {
        var last = _last;
        _last = now;
        return now >= last && seconds > 0 ? (float)((now - last) / seconds) : null;
    }
}

/// <summary>The kernel's files under a root folder; a missing or unreadable file reads as null.</summary>
internal sealed class Sys
{
    private readonly string _root;

    public Sys(string root) { _root = root; }

    public string PathOf(string relative) => Path.Combine(_root, relative.TrimStart('/'));

    public bool Exists(string relative) => File.Exists(PathOf(relative)) || Directory.Exists(PathOf(relative));

    public string Text(string relative)
    {
        try { return File.ReadAllText(PathOf(relative)).Trim(); } catch { return null; }
    }

    public string[] Lines(string relative)
    {
        try { return File.ReadAllLines(PathOf(relative)); } catch { return new string[0]; }
    }

    public string[] Folders(string relative)
    {
        try { return Directory.GetDirectories(PathOf(relative)).OrderBy(f => f, StringComparer.Ordinal).ToArray(); }
        catch { return new string[0]; }
    }

    public double? Number(string relative) => Parse(Text(relative));

    public static double? Parse(string text) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    public void Write(string relative, string text) => File.WriteAllText(PathOf(relative), text);

    public static string[] Fields(string line) => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
}
