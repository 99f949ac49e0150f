/*
 * Draws a tab strip by hand. The constructor turns on user painting with double buffering and
 * fixes every tab at 128×30 along the top. OnPaint then clears to the background, fills each tab
 * rectangle, marks the selected tab with a bar and draws each caption centered.
 */
using System.Drawing;
using System.Windows.Forms;

namespace KelvinPro;

/// <summary>Dark owner-drawn tab strip with an accent bar under the selected tab.</summary>
internal class DarkTab : TabControl
{
    public DarkTab()
    {
        // UserPaint sends all drawing through OnPaint. AllPaintingInWmPaint together with
        // OptimizedDoubleBuffer drops the separate background erase, which is what keeps the strip
        // from flickering.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.UserPaint, true);
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Fixed;
        ItemSize = new Size(128, 30);
        Alignment = TabAlignment.Top;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Bg);

        if (SelectedTab != null)
        {
            using var fill = new SolidBrush(Theme.Bg);
            g.FillRectangle(fill, DisplayRectangle);
        }

        for (int i = 0; i < TabCount; i++)
        {
            var tab = GetTabRect(i);
            bool selected = i == SelectedIndex;
            using (var back = new SolidBrush(selected ? Theme.Card : Theme.Bg))
                g.FillRectangle(back, tab);

            if (selected)
            {
                using var accent = new SolidBrush(Theme.Cpu);
                // The bar covers the bottom 3 pixels of the tab rectangle. For a tab at Y 2 with
                // height 30, Bottom is 32, so the bar fills rows 29 to 31.
                g.FillRectangle(accent, new Rectangle(tab.X, tab.Bottom - 3, tab.Width, 3));
            }

            // A font is created for each tab on every paint and disposed right after its caption
            // is drawn; only the selected tab is bold.
            using var font = new Font(Theme.Ui, 9.5f, selected ? FontStyle.Bold : FontStyle.Regular);
            TextRenderer.DrawText(g, TabPages[i].Text, font,
                tab, selected ? Theme.Text : Theme.Sub,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
