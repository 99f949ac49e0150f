// Replacement of LibreHardwareMonitorLib (not served by the package registry here): the sensor chips
// of sys/class/hwmon under LHM_SYSROOT, placed on the CPU, GPU, memory, drive or motherboard nodes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LibreHardwareMonitor.Hardware;

public partial class Computer
{
    /// <summary>Each kind of hwmon value: file prefix, value files by preference, sensor type, default
    /// name before the index, and the factor from the file's unit to the sensor's.</summary>
    private static readonly (string Prefix, string[] Files, SensorType Type, string Name, double Scale)[] Kinds =
    {
        ("temp", new[] { "_input" }, SensorType.Temperature, "Temperature #", 1e-3), // m°C
        ("fan", new[] { "_input" }, SensorType.Fan, "Fan #", 1),                     // RPM
        ("in", new[] { "_input" }, SensorType.Voltage, "Voltage #", 1e-3),           // mV
        ("power", new[] { "_input", "_average" }, SensorType.Power, "Power #", 1e-6), // µW
        ("freq", new[] { "_input" }, SensorType.Clock, "Clock #", 1e-6),             // Hz
        ("pwm", new[] { "" }, SensorType.Control, "Fan Control #", 100 / 255.0),     // 0-255
    };

    private void AddChips(Sys sys, Node cpu, Node memory, Dictionary<string, Node> drives)
    {
        Node board = null;
        foreach (var folder in sys.Folders("sys/class/hwmon"))
        {
            var hwmon = Path.GetFileName(folder);
            var chip = "sys/class/hwmon/" + hwmon;
            var name = sys.Text(chip + "/name");
            switch (name)
            {
                case null: break;
                case "k10temp": case "coretemp": case "zenpower":
                    if (cpu != null) AddSensors(sys, chip, cpu);
                    break;
                case "jc42": case "spd5118":
                    if (memory != null) AddSensors(sys, chip, memory);
                    break;
                case "amdgpu": case "nouveau": case "i915": case "xe":
                    if (!IsGpuEnabled) break;
                    var type = name == "amdgpu" ? HardwareType.GpuAmd : name == "nouveau" ? HardwareType.GpuNvidia : HardwareType.GpuIntel;
                    var gpu = Add(new Node(name, type, "gpu", hwmon));
                    var busy = chip + "/device/gpu_busy_percent";
                    if (sys.Exists(busy))
                    {
                        var load = gpu.Add("GPU Core", SensorType.Load);
                        gpu.Updating += () => load.Value = (float?)sys.Number(busy);
                    }
                    AddSensors(sys, chip, gpu);
                    break;
                case "nvme": case "drivetemp":
                    // The drive whose device folder holds this hwmon folder.
                    var drive = drives.FirstOrDefault(d => sys.Exists($"sys/block/{d.Key}/device/{hwmon}")
                                                           || sys.Exists($"sys/block/{d.Key}/device/hwmon/{hwmon}")).Value;
                    if (drive == null) break;
                    var temp = drive.Add("Temperature", SensorType.Temperature);
                    drive.Updating += () => temp.Value = (float?)(sys.Number(chip + "/temp1_input") / 1000);
                    break;
                default:
                    if (!IsMotherboardEnabled) break;
                    board ??= Add(new Node(sys.Text("sys/class/dmi/id/board_name") ?? "Motherboard", HardwareType.Motherboard, "motherboard"));
                    var sub = new Node(name, HardwareType.Motherboard, "hwmon", hwmon);
                    board.AddSub(sub);
                    AddSensors(sys, chip, sub);
                    break;
            }
        }
    }

    /// <summary>A sensor on <paramref name="node"/> for each value file of the chip, re-read on each update.</summary>
    private static void AddSensors(Sys sys, string chip, Node node)
    {
        var files = new HashSet<string>(Directory.GetFiles(sys.PathOf(chip)).Select(Path.GetFileName));
        var reads = new List<(Sensor Sensor, string File, double Scale)>();
        foreach (var kind in Kinds)
        {
            var indices = files.Select(f => Regex.Match(f, "^" + kind.Prefix + @"(\d+)")).Where(m => m.Success)
                .Select(m => int.Parse(m.Groups[1].Value)).Distinct().OrderBy(n => n);
            foreach (var n in indices)
            {
                var file = kind.Files.Select(f => kind.Prefix + n + f).FirstOrDefault(files.Contains);
                if (file == null) continue;
                var name = sys.Text($"{chip}/{kind.Prefix}{n}_label") ?? kind.Name + n;
                var control = kind.Type == SensorType.Control ? new FanControl(sys, chip + "/" + file) : null;
                reads.Add((node.Add(name, kind.Type, control), chip + "/" + file, kind.Scale));
            }
        }
        node.Updating += () => { foreach (var r in reads) r.Sensor.Value = (float?)(sys.Number(r.File) * r.Scale); };
    }
}

/// <summary>A chip's pwmN: manual control writes its duty cycle; default restores the pwmN_enable
/// value read at Open (the chip's automatic mode).</summary>
internal sealed class FanControl : IControl
{
    private readonly Sys _sys;
    private readonly string _pwm;
    private readonly string _automatic;

    public FanControl(Sys sys, string pwm)
    {
        _sys = sys;
        _pwm = pwm;
        _automatic = sys.Text(pwm + "_enable");
    }

    public void SetSoftware(float percent)
    {
        // pwmN_enable 1 is manual; a chip without that file takes the duty cycle alone.
        if (_automatic != null) _sys.Write(_pwm + "_enable", "1");
        _sys.Write(_pwm, Math.Round(percent * 255 / 100).ToString(CultureInfo.InvariantCulture));
    }

    public void SetDefault()
    {
        if (_automatic != null) _sys.Write(_pwm + "_enable", _automatic);
    }
}
