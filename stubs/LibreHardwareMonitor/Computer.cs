// Replacement of LibreHardwareMonitorLib (not served by the package registry here): builds the CPU,
// memory, drive and network nodes from the Linux kernel's files under LHM_SYSROOT (default "/");
// Chips.cs adds the sensor chips.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibreHardwareMonitor.Hardware;

public partial class Computer : IComputer
{
    private const double GB = 1024.0 * 1024 * 1024;
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsNetworkEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    /// <summary>Builds the nodes and their sensors once; each node's Update re-reads the values.</summary>
    public void Open()
    {
        var sys = new Sys(Environment.GetEnvironmentVariable("LHM_SYSROOT") ?? "/");
        _hardware.Clear();
        var cpu = IsCpuEnabled ? AddCpu(sys) : null;
        var memory = IsMemoryEnabled ? AddMemory(sys) : null;
        var drives = new Dictionary<string, Node>();
        if (IsStorageEnabled) AddDrives(sys, drives);
        if (IsNetworkEnabled) AddAdapters(sys);
        AddChips(sys, cpu, memory, drives);
    }

    public void Close() => _hardware.Clear();

    public void Accept(IVisitor visitor) => visitor.VisitComputer(this);

    public void Traverse(IVisitor visitor)
    {
        foreach (var hardware in _hardware) hardware.Accept(visitor);
    }

    private Node Add(Node node)
    {
        _hardware.Add(node);
        return node;
    }

    /// <summary>The text after the colon of each line that starts with <paramref name="key"/>.</summary>
    private static IEnumerable<string> Values(string[] lines, string key) =>
        lines.Where(l => l.StartsWith(key) && l.Contains(':')).Select(l => l.Substring(l.IndexOf(':') + 1).Trim());

    private Node AddCpu(Sys sys)
    {
        var info = sys.Lines("proc/cpuinfo");
        var cpu = Add(new Node(Values(info, "model name").FirstOrDefault() ?? "CPU", HardwareType.Cpu, "cpu", "0"));
        var rows = sys.Lines("proc/stat").Where(l => l.StartsWith("cpu")).Select(l => Sys.Fields(l)[0]).ToList();
        var loads = rows.Select((r, i) => cpu.Add(i == 0 ? "CPU Total" : "CPU Core #" + i, SensorType.Load)).ToList();
        var busy = new double[rows.Count];
        var total = new double[rows.Count];
        var clocks = Values(info, "cpu MHz").Select((v, i) => cpu.Add("Core #" + (i + 1), SensorType.Clock)).ToList();
        const string rapl = "sys/class/powercap/intel-rapl:0/energy_uj";
        var power = sys.Exists(rapl) ? cpu.Add("Package", SensorType.Power) : null;
        var energy = new Counter();
        cpu.Updating += () =>
        {
            var stat = sys.Lines("proc/stat").Select(Sys.Fields).Where(f => f.Length > 4).ToList();
            for (int i = 0; i < rows.Count; i++)
            {
                var f = stat.FirstOrDefault(x => x[0] == rows[i]);
                if (f == null) { loads[i].Value = null; continue; }
                // user nice system idle iowait irq softirq steal: idle and iowait are the idle share.
                var n = f.Skip(1).Take(8).Select(v => Sys.Parse(v) ?? 0).ToArray();
                double t = n.Sum(), b = t - n[3] - (n.Length > 4 ? n[4] : 0);
                // Unchanged counters (two updates within one clock tick) keep the previous load.
                if (t > total[i]) loads[i].Value = (float)(100 * (b - busy[i]) / (t - total[i]));
                busy[i] = b; total[i] = t;
            }
            var mhz = Values(sys.Lines("proc/cpuinfo"), "cpu MHz").Select(Sys.Parse).ToList();
            for (int i = 0; i < clocks.Count; i++) clocks[i].Value = i < mhz.Count ? (float?)mhz[i] : null;
            if (power != null) power.Value = energy.Rate(sys.Number(rapl), cpu.Elapsed) / 1e6f;
        };
        return cpu;
    }

    private Node AddMemory(Sys sys)
    {
        var mem = Add(new Node("Memory", HardwareType.Memory, "ram"));
        var used = mem.Add("Memory Used", SensorType.Data);
        var available = mem.Add("Memory Available", SensorType.Data);
        var load = mem.Add("Memory", SensorType.Load);
        mem.Updating += () =>
        {
            var info = sys.Lines("proc/meminfo");
            // meminfo counts kB.
            double? Kb(string key) => Sys.Parse(Values(info, key + ":").Select(v => v.Split(' ')[0]).FirstOrDefault());
            double? all = Kb("MemTotal"), free = Kb("MemAvailable");
            used.Value = (float?)((all - free) * 1024 / GB);
            available.Value = (float?)(free * 1024 / GB);
            load.Value = all > 0 ? (float?)(100 * (all - free) / all) : null;
        };
        return mem;
    }

    private void AddDrives(Sys sys, Dictionary<string, Node> drives)
    {
        foreach (var folder in sys.Folders("sys/block"))
        {
            var x = Path.GetFileName(folder);
            var block = "sys/block/" + x;
            if (x.StartsWith("loop") || x.StartsWith("ram") || x.StartsWith("zram") || !sys.Exists(block + "/device")) continue;
            var drive = drives[x] = Add(new Node(sys.Text(block + "/device/model") ?? x, HardwareType.Storage, "storage", x));
            var usedSpace = drive.Add("Used Space", SensorType.Load);
            var read = drive.Add("Data Read", SensorType.Data);
            var written = drive.Add("Data Written", SensorType.Data);
            var readRate = drive.Add("Read Rate", SensorType.Throughput);
            var writeRate = drive.Add("Write Rate", SensorType.Throughput);
            Counter reads = new(), writes = new();
            drive.Updating += () =>
            {
                double size = 0, free = 0;
                foreach (var mount in sys.Lines("proc/mounts").Select(Sys.Fields).Where(f => f.Length > 1 && f[0].StartsWith("/dev/")))
                {
                    // The drive itself or one of its partitions, which the kernel lists inside its folder.
                    var device = mount[0].Substring(5);
                    if (device != x && !sys.Exists(block + "/" + device)) continue;
                    try
                    {
                        var info = new DriveInfo(sys.PathOf(mount[1]));
                        size += info.TotalSize;
                        free += info.TotalFreeSpace;
                    }
                    catch { }
                }
                usedSpace.Value = size > 0 ? (float?)(100 * (size - free) / size) : null;
                // diskstats: major minor name, then sectors read at 5 and sectors written at 9, 512 bytes each.
                var stats = sys.Lines("proc/diskstats").Select(Sys.Fields).FirstOrDefault(f => f.Length > 9 && f[2] == x);
                double? r = Sys.Parse(stats?[5]) * 512, w = Sys.Parse(stats?[9]) * 512;
                read.Value = (float?)(r / GB);
                written.Value = (float?)(w / GB);
                readRate.Value = reads.Rate(r, drive.Elapsed);
                writeRate.Value = writes.Rate(w, drive.Elapsed);
            };
        }
    }

    private void AddAdapters(Sys sys)
    {
        foreach (var line in sys.Lines("proc/net/dev").Where(l => l.Contains(':')))
        {
            var x = line.Substring(0, line.IndexOf(':')).Trim();
            if (x == "lo") continue;
            var nic = Add(new Node(x, HardwareType.Network, "nic", x));
            var down = nic.Add("Download Speed", SensorType.Throughput);
            var up = nic.Add("Upload Speed", SensorType.Throughput);
            var received = nic.Add("Data Downloaded", SensorType.Data);
            var sent = nic.Add("Data Uploaded", SensorType.Data);
            var speed = "sys/class/net/" + x + "/speed";
            var utilization = sys.Number(speed) > 0 ? nic.Add("Network Utilization", SensorType.Load) : null;
            Counter rx = new(), tx = new();
            nic.Updating += () =>
            {
                var row = sys.Lines("proc/net/dev").Where(l => l.Contains(':') && l.Substring(0, l.IndexOf(':')).Trim() == x)
                    .Select(l => Sys.Fields(l.Substring(l.IndexOf(':') + 1))).FirstOrDefault(f => f.Length > 8);
                // Received bytes are the first field after the colon, sent bytes the ninth.
                double? r = Sys.Parse(row?[0]), t = Sys.Parse(row?[8]);
                received.Value = (float?)(r / GB);
                sent.Value = (float?)(t / GB);
                down.Value = rx.Rate(r, nic.Elapsed);
                up.Value = tx.Rate(t, nic.Elapsed);
                if (utilization == null) return;
                // speed is in Mbit/s; the busier direction against the link's capacity.
                var mbit = sys.Number(speed);
                utilization.Value = mbit > 0 ? (float?)(Math.Max(down.Value ?? 0, up.Value ?? 0) * 8 / (mbit * 1e6) * 100) : null;
            };
        }
    }
}
