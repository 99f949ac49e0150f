/*
 * Owns a LibreHardwareMonitor Computer opened with every hardware category enabled. Each Update
 * first refreshes all nodes through the visitor, then walks the tree recursively. Every sensor
 * that currently has a value is fed into a Tracked, keyed by the sensor's identifier string. Get
 * looks those Tracked up for the UI, ResetStats clears their statistics, and Close shuts the
 * Computer. The instance finders pick top-level hardware by type, while the static helpers search
 * a node and all its sub-hardware for sensors.
 */
using System;
using System.Collections.Generic;
using LibreHardwareMonitor.Hardware;

namespace KelvinPro;

/// <summary>
/// Wraps <see cref="Computer"/>, refreshes each node on every <see cref="Update"/>, and keeps
/// a <see cref="Tracked"/> per sensor so the UI can show min/avg/max and sparklines.
/// </summary>
internal class SensorHub
{
    private readonly Computer _computer;
    /// <summary>
    /// One visitor instance is reused for every Update.
    /// </summary>
    private readonly UpdateVisitor _visitor = new();
    /// <summary>
    /// Entries are added on a sensor's first reading and never removed, so a sensor that later
    /// loses its value keeps its last statistics.
    /// </summary>
    private readonly Dictionary<string, Tracked> _map = new();

    public SensorHub()
    {
        _computer = new Computer
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsControllerEnabled = true,
            IsStorageEnabled = true,
            IsNetworkEnabled = true,
            IsBatteryEnabled = true,
            IsPsuEnabled = true,
        };
        // Open fills the Hardware list that Update and every finder enumerate.
        _computer.Open();
    }

    public IList<IHardware> Hardware => _computer.Hardware;

    public void Update()
    {
        // Refreshing comes before tracking, so the values pushed are this cycle's readings.
        _computer.Accept(_visitor);
        foreach (var hw in _computer.Hardware) Track(hw);
    }

    private void Track(IHardware hw)
    {
        foreach (var s in hw.Sensors)
            if (s.Value.HasValue)
            {
                var id = s.Identifier.ToString();
                // Sensors without a value are skipped, so a Tracked exists only after the sensor's
                // first real reading.
                if (!_map.TryGetValue(id, out var t)) { t = new Tracked(s); _map[id] = t; }
                t.Push(s.Value.Value);
            }
        foreach (var sub in hw.SubHardware) Track(sub);
    }

    /// <summary>
    /// Returns null both for a null sensor and for one never seen with a value.
    /// </summary>
    public Tracked Get(ISensor s) => s != null && _map.TryGetValue(s.Identifier.ToString(), out var t) ? t : null;

    public void ResetStats() { foreach (var t in _map.Values) t.ResetStats(); }

    /// <summary>
    /// Any exception from Close is swallowed so shutdown can continue.
    /// </summary>
    public void Close() { try { _computer.Close(); } catch { } }

    // ----- finders ---------------------------------------------------------------------------

    public IHardware FindCpu()
    {
        foreach (var h in _computer.Hardware) if (h.HardwareType == HardwareType.Cpu) return h;
        return null;
    }

    public IHardware FindGpu()
    {
        IHardware best = null; int bestV = -1;
        foreach (var h in _computer.Hardware)
        {
            // NVIDIA ranks 3, AMD 2 and Intel 1. Non-GPU hardware scores -1, which never beats the
            // starting -1, so the result is null when no GPU exists. Because the comparison is
            // strict, the first GPU wins a tie. Intel followed by NVIDIA yields NVIDIA.
            int v = h.HardwareType switch { HardwareType.GpuNvidia => 3, HardwareType.GpuAmd => 2, HardwareType.GpuIntel => 1, _ => -1 };
            if (v > bestV) { bestV = v; best = h; }
        }
        return best;
    }

    public IHardware FindMemory()
    {
        IHardware mem = null;
        foreach (var h in _computer.Hardware)
            if (h.HardwareType == HardwareType.Memory)
            {
                // The first memory node is kept as a fallback. The first node whose name lacks
                // "Virtual" is returned at once, so if every memory node is virtual, the first one
                // is returned.
                mem ??= h;
                if (h.Name.IndexOf("Virtual", StringComparison.OrdinalIgnoreCase) < 0) return h;
            }
        return mem;
    }

    public List<IHardware> FindAll(HardwareType t)
    {
        var list = new List<IHardware>();
        foreach (var h in _computer.Hardware) if (h.HardwareType == t) list.Add(h);
        return list;
    }

    public static ISensor Sensor(IHardware hw, SensorType type, string name)
    {
        if (hw == null) return null;
        foreach (var s in hw.Sensors)
            if (s.SensorType == type && s.Name == name) return s;
        // The search is depth-first, with the node's own sensors checked before its sub-hardware.
        // Name matching is exact and case-sensitive, and the matched sensor need not have a value.
        foreach (var sub in hw.SubHardware) { var f = Sensor(sub, type, name); if (f != null) return f; }
        return null;
    }

    public static ISensor First(IHardware hw, SensorType type)
    {
        if (hw == null) return null;
        // Unlike Sensor, this skips sensors that currently have no value.
        foreach (var s in hw.Sensors) if (s.SensorType == type && s.Value.HasValue) return s;
        foreach (var sub in hw.SubHardware) { var f = First(sub, type); if (f != null) return f; }
        return null;
    }

    /// <summary>Hottest (or otherwise max) reading of <paramref name="type"/> whose sensor name
    /// does not contain <paramref name="excludeContains"/> (case-insensitive; null = no exclusion).</summary>
    public static ISensor Max(IHardware hw, SensorType type, string excludeContains = null)
    {
        ISensor best = null;
        MaxInto(hw, type, excludeContains, ref best);
        return best;
    }

    private static void MaxInto(IHardware hw, SensorType type, string excl, ref ISensor best)
    {
        if (hw == null) return;
        foreach (var s in hw.Sensors)
            if (s.SensorType == type && s.Value.HasValue
                && (excl == null || s.Name.IndexOf(excl, StringComparison.OrdinalIgnoreCase) < 0)
                && (best == null || s.Value.Value > best.Value.Value))
                best = s;
        foreach (var sub in hw.SubHardware) MaxInto(sub, type, excl, ref best);
    }

    /// <summary>Collect every sensor of a given type under a hardware node and its sub-nodes.</summary>
    public static void Collect(IHardware hw, SensorType type, List<ISensor> outList)
    {
        if (hw == null) return;
        // Sensors are added whether or not they have a value. outList is appended to without being
        // cleared.
        foreach (var s in hw.Sensors) if (s.SensorType == type) outList.Add(s);
        foreach (var sub in hw.SubHardware) Collect(sub, type, outList);
    }
}
