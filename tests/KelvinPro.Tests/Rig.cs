using System.Reflection;
using KelvinPro;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KelvinPro.Tests;

/// <summary>A root tree of kernel files in a temporary folder (LHM_SYSROOT), WMI instance files in its
/// folder wmi (WMI_REPOSITORY), and the MainForm built on them.</summary>
internal sealed class Rig : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "kelvin-" + Guid.NewGuid().ToString("N"));
    public MainForm? Form;

    public Rig()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("LHM_SYSROOT", Root);
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(Root, "wmi"));
    }

    public Rig Write(string relative, string text)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return this;
    }

    public string Read(string relative) => File.ReadAllText(Path.Combine(Root, relative)).Trim();

    public MainForm Open()
    {
        Form = new MainForm();
        Form.Show();
        return Form;
    }

    /// <summary>One timer tick, as the form's timer runs it.</summary>
    public void Tick() => typeof(MainForm).GetMethod("Tick", BindingFlags.Instance | BindingFlags.NonPublic)!
        .Invoke(Form, new object?[] { null, null });

    public static IEnumerable<Control> All(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            yield return c;
            foreach (var d in All(c)) yield return d;
        }
    }

    public T Find<T>(Func<T, bool> match) where T : Control => All(Form!).OfType<T>().First(match);

    /// <summary>The text of the label on the tab page named <paramref name="tab"/> that holds <paramref name="part"/>.</summary>
    public string Page(string tab, string part) =>
        All(Find<TabPage>(p => p.Text == tab)).OfType<Label>().Select(l => l.Text).First(t => t.Contains(part));

    /// <summary>Overview card by its header: each caption with its value label.</summary>
    public Dictionary<string, Label> Card(string header)
    {
        var labels = All(Find<Label>(l => l.Text.StartsWith(header)).Parent).OfType<Label>().Skip(1).ToList();
        return Enumerable.Range(0, labels.Count / 2).ToDictionary(i => labels[2 * i].Text, i => labels[2 * i + 1]);
    }

    /// <summary>Presses <paramref name="button"/> on the next dialog that opens over the form.</summary>
    public void Answer(string button)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form);
            var press = dialog == null ? null : All(dialog).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == button);
            if (press == null) return;
            timer.Dispose();
            press.PerformClick();
        };
        timer.Start();
    }

    public void Dispose()
    {
        Form?.Close();
        Form?.Dispose();
        Environment.SetEnvironmentVariable("LHM_SYSROOT", null);
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
        try { Directory.Delete(Root, true); } catch { }
    }
}
