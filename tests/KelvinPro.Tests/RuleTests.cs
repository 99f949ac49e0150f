using LibreHardwareMonitor.Hardware;

namespace KelvinPro.Tests;

/// <summary>The rules the jobs rest on: value formatting and the running statistics.</summary>
public class RuleTests
{
    [Fact]
    public void ThemeFormatsEachTypeWithItsUnitAndInvariantDecimals()
    {
        Assert.Equal("—", Theme.Format(null!));
        Assert.Equal("85.0 °C", Theme.Format(SensorType.Temperature, 85f));
        Assert.Equal("1.25 V", Theme.Format(SensorType.Voltage, 1.25f));
        Assert.Equal("1200 RPM", Theme.Format(SensorType.Fan, 1200.4f));
        Assert.Equal("45.7 W", Theme.Format(SensorType.Power, 45.66f));
        Assert.Equal("3.5 GB", Theme.Format(SensorType.Data, 3.49f));
    }

    [Fact]
    public void ThroughputStepsFromBytesToKilobytesToMegabytes()
    {
        Assert.Equal("1023 B/s", Theme.Throughput(1023f));
        Assert.Equal("1.5 KB/s", Theme.Throughput(1536f));
        Assert.Equal("2.0 MB/s", Theme.Format(SensorType.Throughput, 2097152f));
    }

    [Fact]
    public void TrackedKeepsMinMaxAverageAndHistoryAndResetKeepsHistory()
    {
        var t = new Tracked(null!);
        for (int i = 1; i <= Tracked.N + 2; i++) t.Push(i);
        Assert.Equal((1f, Tracked.N + 2f, (Tracked.N + 3) / 2f), (t.Min, t.Max, t.Avg));
        // Full after N pushes: the oldest kept value is the third.
        Assert.Equal((Tracked.N, 3f, Tracked.N + 2f), (t.HistCount, t.HistAt(0), t.HistAt(Tracked.N - 1)));
        t.ResetStats();
        t.Push(7);
        Assert.Equal((7f, 7f, 7f, Tracked.N), (t.Min, t.Max, t.Avg, t.HistCount));
    }
}
