/*
 * Checks the value formatting, the running statistics, the GPU and maximum finders and the
 * temperature colours. The finder and colour tests use Rig to lay out fake hwmon and cpuinfo
 * files, then read them back through SensorHub or through the opened MainForm.
 */
using System.Drawing;
using LibreHardwareMonitor.Hardware;

namespace KelvinPro.Tests;

/// <summary>The rules the jobs rest on: value formatting, the running statistics, the finders and the
/// temperature colours.</summary>
public class RuleTests
{
    [Fact]
    public void ThemeFormatsEachTypeWithItsUnitAndInvariantDecimals()
    {
        Assert.Equal("—", Theme.Format(null!));
        Assert.Equal("85.0 °C", Theme.Format(SensorType.Temperature, 85f));
        Assert.Equal("1.25 V", Theme.Format(SensorType.Voltage, 1.25f));
        // Fan speed shows no decimals, so 1200.4 becomes 1200. Power keeps one decimal, so 45.66
        // rounds to 45.7.
        Assert.Equal("1200 RPM", Theme.Format(SensorType.Fan, 1200.4f));
        Assert.Equal("45.7 W", Theme.Format(SensorType.Power, 45.66f));
        Assert.Equal("3.5 GB", Theme.Format(SensorType.Data, 3.49f));
    }

    [Fact]
    public void ThroughputStepsFromBytesToKilobytesToMegabytes()
    {
        // 1023 stays in bytes, 1536 / 1024 = 1.5 KB, and 2097152 / 1048576 = 2.0 MB.
        Assert.Equal("1023 B/s", Theme.Throughput(1023f));
        Assert.Equal("1.5 KB/s", Theme.Throughput(1536f));
        Assert.Equal("2.0 MB/s", Theme.Format(SensorType.Throughput, 2097152f));
    }

    [Fact]
    public void TrackedKeepsMinMaxAverageAndHistoryAndResetKeepsHistory()
    {
        var t = new Tracked(null!);
        // Pushes 1 to N+2, so the minimum is 1, the maximum is N+2 and the mean of 1..M is
        // (M+1)/2, which gives (N+3)/2.
        for (int i = 1; i <= Tracked.N + 2; i++) t.Push(i);
        Assert.Equal((1f, Tracked.N + 2f, (Tracked.N + 3) / 2f), (t.Min, t.Max, t.Avg));
        // Full after N pushes: the oldest kept value is the third.
        Assert.Equal((Tracked.N, 3f, Tracked.N + 2f), (t.HistCount, t.HistAt(0), t.HistAt(Tracked.N - 1)));
        // Reset clears minimum, maximum and average but not the history, so HistCount stays N
        // after one more push.
        t.ResetStats();
        t.Push(7);
        Assert.Equal((7f, 7f, 7f, Tracked.N), (t.Min, t.Max, t.Avg, t.HistCount));
    }

    [Fact]
    public void FindGpuRanksNvidiaOverAmdOverIntelAndFindsNoneWithoutAGpu()
    {
        using var rig = new Rig().Write("sys/class/hwmon/hwmon0/name", "i915").Write("sys/class/hwmon/hwmon1/name", "amdgpu");
        Assert.Equal(HardwareType.GpuAmd, new SensorHub().FindGpu().HardwareType);
        // Adding a nouveau hwmon entry makes Nvidia outrank the AMD entry.
        rig.Write("sys/class/hwmon/hwmon2/name", "nouveau");
        Assert.Equal(HardwareType.GpuNvidia, new SensorHub().FindGpu().HardwareType);
        // With no hwmon entries left, FindGpu returns null.
        Directory.Delete(Path.Combine(rig.Root, "sys"), true);
        Assert.Null(new SensorHub().FindGpu());
    }

    [Fact]
    public void MaxWalksIntoSubHardwareAndSkipsNamesContainingTheExclusion()
    {
        // Inputs are millidegrees: 40000 is 40 °C and 70000 is 70 °C.
        using var rig = new Rig().Write("sys/class/hwmon/hwmon0/name", "nct6775")
            .Write("sys/class/hwmon/hwmon0/temp1_input", "40000").Write("sys/class/hwmon/hwmon0/temp1_label", "SYSTIN")
            .Write("sys/class/hwmon/hwmon0/temp2_input", "70000").Write("sys/class/hwmon/hwmon0/temp2_label", "CPU Hotspot");
        var hub = new SensorHub();
        hub.Update();
        var board = hub.FindAll(HardwareType.Motherboard).Single();
        Assert.Equal("CPU Hotspot", SensorHub.Max(board, SensorType.Temperature).Name);
        // The lowercase exclusion still skips "CPU Hotspot", so the name match ignores case.
        Assert.Equal("SYSTIN", SensorHub.Max(board, SensorType.Temperature, "hotspot").Name);
    }

    [Fact]
    public void CpuTemperatureTurnsWarnFromEightyAndCritFromNinety()
    {
        // 79900 is 79.9 °C, just below the 80 °C warning threshold, so the first colour is plain
        // text.
        using var rig = new Rig().Write("proc/cpuinfo", "model name\t: Test CPU\n")
            .Write("sys/class/hwmon/hwmon0/name", "coretemp").Write("sys/class/hwmon/hwmon0/temp1_input", "79900");
        rig.Open();
        var temp = rig.Card("Test CPU")["TEMP"];
        var colours = new List<Color> { temp.ForeColor };
        foreach (var milli in new[] { "80000", "90000" })
        {
            rig.Write("sys/class/hwmon/hwmon0/temp1_input", milli);
            rig.Tick();
            colours.Add(temp.ForeColor);
        }
        Assert.Equal(new[] { Theme.Text, Theme.Warn, Theme.Crit }, colours);
    }
}
