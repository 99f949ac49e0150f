/*
 * Keeps running minimum, maximum, sum and count for one sensor, plus a ring of its last 180
 * readings. Push updates both. ResetStats clears only the statistics, so Cur and the history
 * survive it.
 */
using LibreHardwareMonitor.Hardware;

namespace KelvinPro;

/// <summary>Per-sensor running statistics + recent-value history.</summary>
internal class Tracked
{
    public const int N = 180; // history length

    public ISensor Sensor;
    public float Cur;            // latest reading
    public float Min = float.NaN;
    public float Max = float.NaN;
    public float Sum;
    public int Count;

    private readonly float[] _hist = new float[N];
    private int _pos;
    private bool _full;

    public Tracked(ISensor s) { Sensor = s; }

    public void Push(float v)
    {
        Cur = v;
        // NaN means no reading yet, so the first Push sets both Min and Max.
        if (float.IsNaN(Min) || v < Min) Min = v;
        if (float.IsNaN(Max) || v > Max) Max = v;
        Sum += v; Count++;
        _hist[_pos] = v;
        _pos = (_pos + 1) % N;
        if (_pos == 0) _full = true;
    }

    /// <summary>
    /// Avg reads 0 when there are no readings, for example right after ResetStats.
    /// </summary>
    public float Avg => Count > 0 ? Sum / Count : 0;

    /// <summary>History values oldest → newest.</summary>
    public int HistCount => _full ? N : _pos;
    /// <summary>
    /// Uses the same oldest-first ring mapping as Sparkline. With a full ring and _pos 10, index 0
    /// reads slot 10.
    /// </summary>
    public float HistAt(int i) => _hist[((_full ? _pos : 0) + i) % N];

    public void ResetStats()
    {
        Min = Max = float.NaN; Sum = 0; Count = 0;
    }
}
