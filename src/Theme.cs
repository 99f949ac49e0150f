/*
 * Holds the shared colours and font names and turns sensor readings into display text.
 * Format(ISensor) shows a dash when there is no sensor or no value. Otherwise it formats the value
 * by sensor type, in invariant culture, with a unit suffix. Throughput scales bytes per second
 * into a fitting prefix, and Unit returns just the bare unit for a type.
 */
using System.Drawing;
using System.Windows.Forms;
using LibreHardwareMonitor.Hardware;

namespace KelvinPro;

/// <summary>Dark palette and value formatting.</summary>
internal static class Theme
{
    public static readonly Color Bg = Color.FromArgb(24, 25, 31);
    public static readonly Color Card = Color.FromArgb(38, 40, 49);
    public static readonly Color Card2 = Color.FromArgb(32, 34, 42);
    public static readonly Color Track = Color.FromArgb(52, 55, 66);
    public static readonly Color Text = Color.FromArgb(232, 234, 240);
    public static readonly Color Sub = Color.FromArgb(150, 154, 166);

    public static readonly Color Cpu = Color.FromArgb(79, 195, 247);
    public static readonly Color Gpu = Color.FromArgb(129, 199, 132);
    public static readonly Color Ram = Color.FromArgb(255, 183, 77);
    public static readonly Color Net = Color.FromArgb(186, 143, 247);
    public static readonly Color Fan = Color.FromArgb(96, 205, 202);
    public static readonly Color Warn = Color.FromArgb(255, 193, 68);
    public static readonly Color Crit = Color.FromArgb(239, 83, 96);
    public static readonly Color Hot = Color.FromArgb(239, 121, 138);

    public const string Ui = "Segoe UI";
    public const string Mono = "Consolas";

    public static string Format(ISensor s)
    {
        if (s == null || !s.Value.HasValue) return "—";
        return Format(s.SensorType, s.Value.Value);
    }

    public static string Format(SensorType t, float v)
    {
        // Invariant culture keeps the decimal separator a dot whatever the system locale, so
        // output reads 1.5 W rather than 1,5 W.
        var c = System.Globalization.CultureInfo.InvariantCulture;
        // Some worked cases: Temperature 45.26 gives "45.3 °C". Voltage 1.2 gives "1.2 V", because
        // "#" drops trailing zeros. Clock 3599.6 rounds to "3600 MHz". Unlisted types get up to
        // two decimals and no unit.
        return t switch
        {
            SensorType.Voltage => v.ToString("0.###", c) + " V",
            SensorType.Clock => v.ToString("0", c) + " MHz",
            SensorType.Temperature => v.ToString("0.0", c) + " °C",
            SensorType.Load => v.ToString("0", c) + " %",
            SensorType.Fan => v.ToString("0", c) + " RPM",
            SensorType.Flow => v.ToString("0", c) + " L/h",
            SensorType.Control => v.ToString("0", c) + " %",
            SensorType.Level => v.ToString("0", c) + " %",
            SensorType.Power => v.ToString("0.0", c) + " W",
            SensorType.Data => v.ToString("0.0", c) + " GB",
            SensorType.SmallData => v.ToString("0", c) + " MB",
            SensorType.Throughput => Throughput(v),
            SensorType.Factor => v.ToString("0.###", c),
            _ => v.ToString("0.##", c),
        };
    }

    public static string Throughput(float bytesPerSec)
    {
        var c = System.Globalization.CultureInfo.InvariantCulture;
        // Steps are powers of 1024. For example, 1572864 gives "1.5 MB/s", 2048 gives "2.0 KB/s"
        // and 500 gives "500 B/s". Anything below 1024, negatives included, takes the bytes
        // branch.
        if (bytesPerSec >= 1024f * 1024f) return (bytesPerSec / (1024f * 1024f)).ToString("0.0", c) + " MB/s";
        if (bytesPerSec >= 1024f) return (bytesPerSec / 1024f).ToString("0.0", c) + " KB/s";
        return bytesPerSec.ToString("0", c) + " B/s";
    }

    /// <summary>
    /// Throughput yields only "/s" because Throughput picks its own prefix, and any type not listed
    /// here gives an empty string.
    /// </summary>
    public static string Unit(SensorType t) => t switch
    {
        SensorType.Voltage => "V",
        SensorType.Clock => "MHz",
        SensorType.Temperature => "°C",
        SensorType.Load or SensorType.Control or SensorType.Level => "%",
        SensorType.Fan => "RPM",
        SensorType.Power => "W",
        SensorType.Data => "GB",
        SensorType.SmallData => "MB",
        SensorType.Throughput => "/s",
        _ => "",
    };
}
