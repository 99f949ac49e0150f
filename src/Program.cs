using System;
using System.Windows.Forms;

namespace KelvinPro;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
#if NET
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Any exception thrown while building or running the main form is shown in an error dialog
        // before the process exits.
        try
        {
            Application.Run(new MainForm());
        }
        catch (Exception ex)
        {
            MessageBox.Show("KelvinPRO could not start:\n\n" + ex.ToString(),
                "KelvinPRO", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
