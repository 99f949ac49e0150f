using System.Windows.Forms;

namespace KelvinPro;

/// <summary>The controls making up one dashboard card: header, caption/value rows and an optional
/// history <see cref="Sparkline"/>.</summary>
internal class ProCard
{
    public Panel Root;
    public Label Header;
    /// <summary>
    /// Caption[i] labels Value[i]; both arrays describe the same rows.
    /// </summary>
    public Label[] Caption;
    public Label[] Value;
    public Sparkline Spark;
}
