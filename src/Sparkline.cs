/*
 * Draws a small filled line chart of the most recent values, kept in a fixed ring buffer of 180
 * slots by default. Each Push stores a value, advances the write position and invalidates the
 * control. OnPaint scales the stored points between their minimum and maximum, or a pinned
 * ceiling, to the control's height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace KelvinPro;

/// <summary>Tiny trend line that retains its own recent history.</summary>
internal class Sparkline : Control
{
    private readonly float[] _buf;
    private int _pos;
    private bool _full;
    private float _fixedMax = float.NaN;

    public Sparkline(int capacity = 180)
    {
        _buf = new float[capacity];
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        BackColor = Theme.Card2;
    }

    public Color LineColor = Theme.Cpu;
    /// <summary>Pin the vertical scale ceiling (e.g. 100 for a % series); NaN = auto.</summary>
    public void SetFixedMax(float max) => _fixedMax = max;

    public void Push(float v)
    {
        _buf[_pos] = v;
        _pos = (_pos + 1) % _buf.Length;
        // When the write position wraps back to 0 the buffer is full, and from then on _pos points
        // at the oldest value.
        if (_pos == 0) _full = true;
        Invalidate();
    }

    private int Count => _full ? _buf.Length : _pos;
    /// <summary>
    /// Maps logical index 0 (the oldest value) to its physical slot. With capacity 4, a full buffer
    /// and _pos 1, At(0) reads slot 1 and At(3) reads slot 0.
    /// </summary>
    private float At(int i) => _buf[((_full ? _pos : 0) + i) % _buf.Length];

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        int n = Count;
        // A line needs at least two points.
        if (n < 2) return;

        float min = float.MaxValue, max = float.MinValue;
        for (int i = 0; i < n; i++) { var v = At(i); if (v < min) min = v; if (v > max) max = v; }
        // A pinned ceiling also lowers the floor to 0 when every value is positive.
        if (!float.IsNaN(_fixedMax)) { max = _fixedMax; if (min > 0) min = 0; }
        // This avoids dividing by zero on a flat series. If every value is 5, the range becomes 5
        // to 6 and the line sits on the bottom padding.
        if (max - min < 0.001f) max = min + 1;

        float w = Width, h = Height, padY = 3f;
        Func<int, float> x = i => i / (float)(n - 1) * (w - 1f);
        Func<float, float> y = v => h - padY - (v - min) / (max - min) * (h - 2 * padY);

        using var line = new GraphicsPath();
        var pts = new PointF[n];
        for (int i = 0; i < n; i++) pts[i] = new PointF(x(i), y(At(i)));
        line.AddLines(pts);

        using (var fill = new GraphicsPath())
        {
            fill.AddLines(pts);
            // Closes the area under the line down to the bottom edge and back to the first x. That
            // area is filled with LineColor at alpha 38.
            fill.AddLine(x(n - 1), y(At(n - 1)), x(n - 1), h);
            fill.AddLine(x(n - 1), h, x(0), h);
            fill.CloseFigure();
            using var brush = new SolidBrush(Color.FromArgb(38, LineColor));
            g.FillPath(brush, fill);
        }

        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(LineColor, 1.5f);
        g.DrawPath(pen, line);
    }
}
