/*
 * Polls hardware sensors through a SensorHub once a second and shows them in a Windows Forms
 * window with five tabs, a tray icon and an optional CSV log. The constructor builds every control
 * first, then fills the window once by calling Tick directly; after that the timer drives Tick.
 * Each Tick updates the hub, fills the four Overview cards, then rebuilds the text of the All
 * Sensors, Storage and Network tabs, refreshes the fan rows, the tray tooltip and, when on, the
 * log. Fan rows are built once, the first time any fan or control sensor is reported. On close,
 * SafeShutdown returns fans to default before FormClosed stops the timer and closes the hub.
 */
using System.Management;
using LibreHardwareMonitor.Hardware;

namespace KelvinPro;

/// <summary>KelvinPRO main window.</summary>
internal class MainForm : Form
{
    /// <summary>
    /// Every sensor value shown in the window is read through this hub after its Update call in
    /// Tick. FormClosed closes it.
    /// </summary>
    private readonly SensorHub _hub = new();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so Tick can write to labels directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new();
    /// <summary>
    /// Filled once in the constructor by a WMI query. An empty string means no speed was found, and
    /// Tick then shows a dash.
    /// </summary>
    private string _ramSpeed = "";

    /// <summary>
    /// These control fields are assigned by the tab builders that BuildUi calls. The Update methods
    /// still check for null before using them.
    /// </summary>
    private Label _storageText = null!;
    private Label _networkText = null!;
    private Panel _fanList = null!;
    /// <summary>
    /// Set by BuildFanRows. Once it is true, UpdateFans stops probing, so fan sensors that appear
    /// later get no row.
    /// </summary>
    private bool _fanBuilt;
    private CheckBox _manualFans = null!;
    /// <summary>
    /// Nullable because SafeShutdown disposes the icon and clears this field. UpdateTray checks for
    /// null first.
    /// </summary>
    private NotifyIcon? _tray;
    /// <summary>
    /// Kept in step with _logWriter: ToggleLogging sets both, and StopLogging clears both.
    /// </summary>
    private bool _logging;
    private StreamWriter? _logWriter;
    private Button _logBtn = null!;
    private Label _logLabel = null!;
    private ProCard _cpu = null!;
    private ProCard _gpu = null!;
    private ProCard _ram = null!;
    private ProCard _quick = null!;
    private Label _allSensors = null!;
    private Label _status = null!;
    private TabControl _tabs = null!;
    /// <summary>
    /// Holds one entry per controllable fan sensor that has a slider. _fanRpms pairs each fan speed
    /// sensor with its value label.
    /// </summary>
    private readonly List<FanCtl> _fanCtls = new();
    private readonly List<KeyValuePair<ISensor, Label>> _fanRpms = new();

    public MainForm()
    {
        Text = "KelvinPRO";
        LoadAppIcon();
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
        Font = new Font(Theme.Ui, 9F);
        MinimumSize = new Size(760, 560);
        ClientSize = new Size(1000, 720);
        StartPosition = FormStartPosition.CenterScreen;
        // Read once here, because the module clock speed from WMI is not refreshed on each tick.
        _ramSpeed = ReadRamSpeed();
        // Must run before Tick, because Tick writes into the card labels and tab labels that
        // BuildUi creates.
        BuildUi();
        // Tick updates the hub again, so the first values shown come from a second sample.
        _hub.Update();
        // Called directly with null arguments so the window shows values without waiting one
        // second for the first timer event.
        Tick(null, null);
        _timer.Interval = 1000;
        _timer.Tick += Tick;
        _timer.Start();
        // FormClosed follows FormClosing, so SafeShutdown has already reset the fans. The timer
        // stops before the hub closes, so no Tick runs against a closed hub.
        FormClosed += (s, e) => { try { _timer.Stop(); } catch { } _hub.Close(); };
    }

    /// <summary>Use the KelvinPRO icon as the window / taskbar icon.</summary>
    private void LoadAppIcon()
    {
        // Any failure leaves the default window icon in place.
        try
        {
            var asm = System.Reflection.Assembly.GetExecutingAssembly();
            foreach (var name in asm.GetManifestResourceNames())
            {
                // Matching only the end of the name accepts any namespace or folder prefix on the
                // embedded resource name. The first match wins.
                if (name.EndsWith("appicon.ico", StringComparison.OrdinalIgnoreCase))
                {
                    using var stream = asm.GetManifestResourceStream(name);
                    if (stream != null) Icon = new Icon(stream);
                    break;
                }
            }
        }
        catch { }
    }

    // ---------------- UI construction ----------------

    private void BuildUi()
    {
        // The outer layout has three rows: a fixed 44-pixel header, the tabs filling the rest, and
        // a fixed 36-pixel toolbar.
        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = Theme.Bg
        };
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));   // header
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // tabs
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));   // toolbar
        Controls.Add(outer);

        // Header
        var header = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Bg };
        outer.Controls.Add(header, 0, 0);
        var title = new Label
        {
            Text = "KELVIN",
            Font = new Font(Theme.Ui, 15F, FontStyle.Bold),
            ForeColor = Theme.Text, AutoSize = true, Location = new Point(14, 9)
        };
        header.Controls.Add(title);
        var pro = new Label
        {
            Text = "PRO",
            Font = new Font(Theme.Ui, 15F, FontStyle.Bold),
            ForeColor = Theme.Cpu, AutoSize = true
        };
        header.Controls.Add(pro);
        // The title label sizes itself to its text, so PRO is placed at the title's right edge.
        // The position is set again on each header resize.
        header.Resize += (s, e) =>
        {
            pro.Location = new Point(title.Right + 2, 9);
        };
        pro.Location = new Point(title.Right + 2, 9);

        // Docked right and 320 pixels wide. Tick writes the last update time here.
        _status = new Label
        {
            AutoSize = false, TextAlign = ContentAlignment.MiddleRight,
            Dock = DockStyle.Right, Width = 320,
            ForeColor = Theme.Sub, Font = new Font(Theme.Ui, 8.5F)
        };
        header.Controls.Add(_status);

        // Tabs
        _tabs = new DarkTab { Dock = DockStyle.Fill };
        outer.Controls.Add(_tabs, 0, 1);

        // Toolbar
        var tb = BuildToolbar();
        tb.Dock = DockStyle.Fill;
        outer.Controls.Add(tb, 0, 2);

        // The order added here is the order of the tabs. Each builder also assigns the fields that
        // the update methods write to.
        _tabs.TabPages.Add(BuildOverviewTab());
        _tabs.TabPages.Add(BuildAllSensorsTab());
        _tabs.TabPages.Add(BuildStorageTab());
        _tabs.TabPages.Add(BuildNetworkTab());
        _tabs.TabPages.Add(BuildFansTab());

        // Runs after the controls exist and after LoadAppIcon, because the tray reuses the window
        // Icon.
        SetupTray();
    }

    private Panel BuildToolbar()
    {
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 36, BackColor = Theme.Card2 };

        var reset = MakeButton("Reset Min/Max", 10);
        // Clears the min/max statistics kept by the hub. The All Sensors tab reads them through
        // _hub.Get.
        reset.Click += (s, e) => _hub.ResetStats();
        panel.Controls.Add(reset);

        // Placed at x=130, just right of the 110-pixel reset button at x=10, and widened to fit
        // its text.
        _logBtn = MakeButton("● Log to CSV: Off", 130);
        _logBtn.Width = 150;
        _logBtn.Click += (s, e) => ToggleLogging();
        panel.Controls.Add(_logBtn);

        // Shows the log file path while logging. StopLogging clears it.
        _logLabel = new Label
        {
            AutoSize = false, Dock = DockStyle.Right, Width = 420,
            TextAlign = ContentAlignment.MiddleRight,
            ForeColor = Theme.Sub, Font = new Font(Theme.Ui, 8F),
            Padding = new Padding(0, 0, 10, 0)
        };
        panel.Controls.Add(_logLabel);
        return panel;
    }

    /// <summary>
    /// Every button is 110 by 24 pixels at y=6, which centres it in the 36-pixel toolbar. Callers
    /// widen or move it as needed.
    /// </summary>
    private Button MakeButton(string text, int x)
    {
        var b = new Button
        {
            Text = text, FlatStyle = FlatStyle.Flat,
            BackColor = Theme.Card, ForeColor = Theme.Text,
            Font = new Font(Theme.Ui, 8.5F),
            Location = new Point(x, 6), Size = new Size(110, 24)
        };
        b.FlatAppearance.BorderColor = Theme.Track;
        return b;
    }

    // ---------------- Storage tab ----------------

    private TabPage BuildStorageTab()
    {
        var tab = new TabPage("Storage") { BackColor = Theme.Bg, Padding = new Padding(10) };
        var scroll = new Panel
        {
            Dock = DockStyle.Fill, AutoScroll = true,
            BackColor = Theme.Card2, Padding = new Padding(10, 8, 8, 8)
        };
        tab.Controls.Add(scroll);
        _storageText = new Label
        {
            AutoSize = true, Font = new Font(Theme.Mono, 9.5F),
            ForeColor = Theme.Text
        };
        scroll.Controls.Add(_storageText);
        return tab;
    }

    /// <summary>
    /// Rebuilds the whole Storage text on every tick. That includes a fresh SMART query through WMI
    /// each second.
    /// </summary>
    private void UpdateStorage()
    {
        if (_storageText == null) return;
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(SmartStatus());
        sb.AppendLine();

        var drives = _hub.FindAll(HardwareType.Storage);
        if (drives.Count == 0)
        {
            // Shown when the hub reports no storage hardware. The SMART line above still appears.
            sb.AppendLine("No drives reported yet.");
            sb.AppendLine("(SMART/temperature access needs Administrator — this is normal at first launch.)");
        }

        foreach (var hw in drives)
        {
            sb.AppendLine("▍ " + hw.Name);
            // Temperature and Load rows show only the sensor with the given name. Level, Data and
            // Throughput rows show every sensor of that type.
            Row(sb, hw, SensorType.Temperature, "Temperature");
            Row(sb, hw, SensorType.Load, "Used Space");
            Row(sb, hw, SensorType.Level, null);
            Row(sb, hw, SensorType.Data, null);
            Row(sb, hw, SensorType.Throughput, null);
            sb.AppendLine();
        }
        _storageText.Text = sb.ToString();
    }

    /// <summary>
    /// Adds one line per sensor of the given type that has a current value. When onlyName is set,
    /// the sensor name must match it exactly. The indented name is cut to 34 characters and padded
    /// to 34, and the formatted value is right-aligned in 14, so lines line up in the monospace
    /// font.
    /// </summary>
    private void Row(System.Text.StringBuilder sb, IHardware hw, SensorType type, string? onlyName)
    {
        foreach (var s in hw.Sensors)
        {
            if (s.SensorType != type || !s.Value.HasValue) continue;
            if (onlyName != null && s.Name != onlyName) continue;
            string name = "  " + s.Name;
            if (name.Length > 34) name = name.Substring(0, 34);
            sb.AppendLine(name.PadRight(34) + Theme.Format(s).PadLeft(14));
        }
    }

    /// <summary>
    /// Counts the failure-prediction status instances under root\wmi and how many have
    /// PredictFailure true. For example, three instances with one true give "1 of 3 drive(s)
    /// predict failure". No instances returns the no-data message, and any exception returns the
    /// unavailable message.
    /// </summary>
    private static string SmartStatus()
    {
        try
        {
            int total = 0, failed = 0;
            using var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus");
            foreach (ManagementBaseObject o in searcher.Get())
            {
                total++;
                var pf = o["PredictFailure"];
                // A missing PredictFailure value counts the drive as OK.
                if (pf != null && Convert.ToBoolean(pf)) failed++;
            }
            if (total == 0) return "SMART health: no data (run as Administrator)";
            return failed == 0
                ? "SMART health: ✔ all " + total + " drive(s) report OK"
                : "SMART health: ⚠ WARNING — " + failed + " of " + total + " drive(s) predict failure";
        }
        catch { return "SMART health: unavailable (needs Administrator)"; }
    }

    // ---------------- Network tab ----------------

    private TabPage BuildNetworkTab()
    {
        var tab = new TabPage("Network") { BackColor = Theme.Bg, Padding = new Padding(10) };
        var scroll = new Panel
        {
            Dock = DockStyle.Fill, AutoScroll = true,
            BackColor = Theme.Card2, Padding = new Padding(10, 8, 8, 8)
        };
        tab.Controls.Add(scroll);
        _networkText = new Label { AutoSize = true, Font = new Font(Theme.Mono, 9.5F), ForeColor = Theme.Text };
        scroll.Controls.Add(_networkText);
        return tab;
    }

    /// <summary>
    /// Looks up each adapter's throughput, data and utilization sensors by exact name. The
    /// Utilization line appears only when that sensor exists.
    /// </summary>
    private void UpdateNetwork()
    {
        if (_networkText == null) return;
        var sb = new System.Text.StringBuilder();
        foreach (var nic in _hub.FindAll(HardwareType.Network))
        {
            var down = SensorHub.Sensor(nic, SensorType.Throughput, "Download Speed");
            var up = SensorHub.Sensor(nic, SensorType.Throughput, "Upload Speed");
            var totalDown = SensorHub.Sensor(nic, SensorType.Data, "Data Downloaded");
            var totalUp = SensorHub.Sensor(nic, SensorType.Data, "Data Uploaded");
            var used = SensorHub.Sensor(nic, SensorType.Load, "Network Utilization");
            sb.AppendLine("▍ " + nic.Name);
            sb.AppendLine("   Download   " + Theme.Format(down).PadLeft(12) + "     total " + Theme.Format(totalDown));
            sb.AppendLine("   Upload     " + Theme.Format(up).PadLeft(12) + "     total " + Theme.Format(totalUp));
            if (used != null) sb.AppendLine("   Utilization" + Theme.Format(used).PadLeft(11));
            sb.AppendLine();
        }
        // The builder is still empty only when the hub lists no network adapters.
        if (sb.Length == 0) sb.AppendLine("No network adapters reported.");
        _networkText.Text = sb.ToString();
    }

    // ---------------- Fans tab ----------------

    private TabPage BuildFansTab()
    {
        var tab = new TabPage("Fans") { BackColor = Theme.Bg, Padding = new Padding(10) };

        // top row: warning + manual control bits
        var top = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Theme.Bg };
        _manualFans = new CheckBox
        {
            Text = "Enable manual fan control (advanced)",
            ForeColor = Theme.Text, Font = new Font(Theme.Ui, 9.5F, FontStyle.Bold),
            AutoSize = true, Location = new Point(4, 6)
        };
        // CheckedChanged also fires when code changes Checked. This happens in ManualFansChanged
        // when the user declines, and in SetAllFansAuto.
        _manualFans.CheckedChanged += ManualFansChanged;
        top.Controls.Add(_manualFans);

        var restore = MakeButton("Set ALL fans to Auto", 4);
        restore.Location = new Point(4, 32);
        restore.Width = 160;
        restore.Click += (s, e) => SetAllFansAuto();
        top.Controls.Add(restore);

        var warn = new Label
        {
            Text = "⚠  Fans set too low can overheat/damage hardware. Auto control is restored on exit.",
            ForeColor = Theme.Warn, Font = new Font(Theme.Ui, 8.5F),
            AutoSize = true, Location = new Point(180, 36)
        };
        top.Controls.Add(warn);
        tab.Controls.Add(top);

        _fanList = new Panel
        {
            Dock = DockStyle.Fill, AutoScroll = true,
            BackColor = Theme.Card2, Padding = new Padding(10)
        };
        tab.Controls.Add(_fanList);
        // Bringing the list to the front makes it dock after the top strip, so it fills only the
        // space under that strip.
        _fanList.BringToFront();

        return tab;
    }

    /// <summary>
    /// Clears any previous rows and both lists, then places controls at absolute positions starting
    /// at y=8. Fan rows advance 26 pixels and control rows 40, with a section label before each
    /// group. UpdateFans calls this only until _fanBuilt is set.
    /// </summary>
    private void BuildFanRows()
    {
        _fanList.Controls.Clear();
        _fanCtls.Clear();
        _fanRpms.Clear();

        int y = 8;

        // Fan speeds
        var fans = new List<ISensor>();
        foreach (var hw in _hub.Hardware) SensorHub.Collect(hw, SensorType.Fan, fans);
        if (fans.Count > 0)
        {
            _fanList.Controls.Add(Section("FAN SPEEDS", y));
            y += 26;
            foreach (var f in fans)
            {
                var nameLbl = RowLabel(f.Hardware.Name + " · " + f.Name, 14, y, 320, Theme.Text);
                var rpm = RowLabel("—", 340, y, 110, Theme.Fan);
                rpm.Font = new Font(Theme.Ui, 9.5F, FontStyle.Bold);
                _fanList.Controls.Add(nameLbl);
                _fanList.Controls.Add(rpm);
                // The label is kept so UpdateFans can refresh the RPM text each tick without
                // rebuilding the rows.
                _fanRpms.Add(new KeyValuePair<ISensor, Label>(f, rpm));
                y += 26;
            }
            y += 10;
        }

        // Fan control
        var ctrls = new List<ISensor>();
        foreach (var hw in _hub.Hardware) SensorHub.Collect(hw, SensorType.Control, ctrls);
        if (ctrls.Count > 0)
        {
            _fanList.Controls.Add(Section("FAN CONTROL", y));
            y += 26;
            foreach (var c in ctrls)
            {
                // Sensors without a Control object get no slider row.
                if (c.Control == null) continue;
                var nameLbl = RowLabel(c.Hardware.Name + " · " + c.Name, 14, y, 300, Theme.Text);
                // Sliders run from 0 to 100 and stay disabled until manual control is confirmed.
                var slider = new TrackBar
                {
                    Minimum = 0, Maximum = 100, TickFrequency = 20,
                    Location = new Point(320, y - 4), Width = 240, Enabled = false
                };
                // The current control value is rounded and clamped to the slider range, because
                // TrackBar.Value throws outside Minimum to Maximum. A missing value becomes 0. For
                // example, 103.6 becomes 104, then 100.
                slider.Value = Clamp((int)Math.Round(c.Value.GetValueOrDefault()));
                var pct = RowLabel("—", 570, y, 60, Theme.Fan);
                pct.Font = new Font(Theme.Ui, 9.5F, FontStyle.Bold);

                var row = new FanCtl { Sensor = c, Bar = slider, Pct = pct };
                // The lambda captures this row, so each slider writes to its own sensor.
                slider.Scroll += (s, e) => OnFanSlider(row);
                _fanList.Controls.Add(nameLbl);
                _fanList.Controls.Add(slider);
                _fanList.Controls.Add(pct);
                _fanCtls.Add(row);
                // Control rows are 40 pixels tall to fit the TrackBar, against 26 for label rows.
                y += 40;
            }
        }

        if (fans.Count == 0 && ctrls.Count == 0)
        {
            _fanList.Controls.Add(RowLabel("No fans reported yet (fan sensors need Administrator).", 14, 8, 600, Theme.Sub));
        }
        _fanBuilt = true;
    }

    /// <summary>
    /// Limits a value to the 0–100 slider range. For example, -5 becomes 0 and 150 becomes 100.
    /// </summary>
    private static int Clamp(int v) => v < 0 ? 0 : (v > 100 ? 100 : v);

    private Label Section(string text, int y)
    {
        return new Label
        {
            Text = text, ForeColor = Theme.Fan,
            Font = new Font(Theme.Ui, 8.5F, FontStyle.Bold), AutoSize = true, Location = new Point(6, y)
        };
    }

    /// <summary>
    /// Fixed 22-pixel-high label at an absolute position, vertically centred. Width comes from the
    /// caller.
    /// </summary>
    private Label RowLabel(string text, int x, int y, int w, Color c)
    {
        return new Label
        {
            Text = text, ForeColor = c, Font = new Font(Theme.Ui, 9F),
            AutoSize = false, Location = new Point(x, y), Size = new Size(w, 22),
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// Until the rows exist, probes each hardware item for any fan or control sensor and builds the
    /// rows on the first hit. After that it only refreshes the RPM labels and the control
    /// percentages.
    /// </summary>
    private void UpdateFans()
    {
        if (_fanList == null) return;

        if (!_fanBuilt)
        {
            bool any = false;
            foreach (var hw in _hub.Hardware)
            {
                // A fresh list per hardware item, and the loop stops at the first item that
                // reports anything.
                var probe = new List<ISensor>();
                SensorHub.Collect(hw, SensorType.Fan, probe);
                SensorHub.Collect(hw, SensorType.Control, probe);
                if (probe.Count > 0) { any = true; break; }
            }
            if (any) BuildFanRows();
        }

        foreach (var kv in _fanRpms)
            kv.Value.Text = Theme.Format(kv.Key);
        foreach (var fc in _fanCtls)
            fc.Pct.Text = fc.Sensor.Value.HasValue ? Math.Round(fc.Sensor.Value.Value) + " %" : "—";
    }

    /// <summary>
    /// Checking asks for confirmation. Answering No resets Checked, which re-enters this handler
    /// through the unchecked path.
    /// </summary>
    private void ManualFansChanged(object? sender, EventArgs e)
    {
        if (_manualFans.Checked)
        {
            var r = MessageBox.Show(this,
                "Manual fan control lets you override your fans.\n\n" +
                "Setting fans too low can cause OVERHEATING and permanent hardware damage. " +
                "Only continue if you understand the risk.\n\n" +
                "KelvinPRO will restore automatic control when you close it.\n\n" +
                "Enable manual control?",
                "Manual Fan Control — Warning",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes)
            {
                _manualFans.Checked = false;
                return;
            }
        }
        // Sliders follow the checkbox. Unchecking sends every fan back to its default control.
        foreach (var fc in _fanCtls)
            fc.Bar.Enabled = _manualFans.Checked;
        if (!_manualFans.Checked) SetAllFansAuto();
    }

    /// <summary>
    /// Writes the slider value (0–100) to the fan's control only while manual mode is on. A failed
    /// write is ignored, so the UI keeps running.
    /// </summary>
    private void OnFanSlider(FanCtl fc)
    {
        if (!_manualFans.Checked || fc.Sensor.Control == null) return;
        try { fc.Sensor.Control.SetSoftware(fc.Bar.Value); } catch { }
    }

    /// <summary>
    /// Calls SetDefault on every fan control and then unchecks the box. That fires
    /// ManualFansChanged, which disables the sliders and calls this method once more. The box is
    /// already clear by then, so the recursion stops there.
    /// </summary>
    private void SetAllFansAuto()
    {
        foreach (var fc in _fanCtls)
        {
            try { fc.Sensor.Control?.SetDefault(); } catch { }
        }
        if (_manualFans != null && _manualFans.Checked) _manualFans.Checked = false;
    }

    // ---------------- Tray ----------------

    private void SetupTray()
    {
        _tray = new NotifyIcon();
        _tray.Text = "KelvinPRO";
        // Reuses the window icon loaded by LoadAppIcon. Any failure leaves the tray icon unset.
        try { if (Icon != null) _tray.Icon = Icon; } catch { }
        _tray.Visible = true;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Show KelvinPRO", null, (s, e) => RestoreFromTray());
        menu.Items.Add("Set all fans to Auto", null, (s, e) => SetAllFansAuto());
        // Close raises FormClosing, so exiting from the tray also runs SafeShutdown.
        menu.Items.Add("Exit", null, (s, e) => Close());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (s, e) => RestoreFromTray();

        // Minimizing hides the window and removes it from the taskbar. Only the tray menu or a
        // double-click brings it back.
        Resize += (s, e) =>
        {
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
                ShowInTaskbar = false;
            }
        };
        FormClosing += (s, e) => SafeShutdown();
    }

    /// <summary>
    /// Shows the window and puts it back on the taskbar before restoring Normal state and focusing
    /// it.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// The CPU temperature prefers the sensor named for Tctl/Tdie and falls back to the hottest CPU
    /// temperature. The GPU temperature uses only the "GPU Core" sensor.
    /// </summary>
    private void UpdateTray(IHardware? cpu, IHardware? gpu)
    {
        if (_tray == null) return;
        var ct = cpu != null ? SensorHub.Sensor(cpu, SensorType.Temperature, "Core (Tctl/Tdie)") : null;
        if (ct == null && cpu != null) ct = SensorHub.Max(cpu, SensorType.Temperature);
        var gt = gpu != null ? SensorHub.Sensor(gpu, SensorType.Temperature, "GPU Core") : null;

        string text = "KelvinPRO";
        // The value is rounded, so for example 64.6 shows as "CPU 65°C".
        if (ct != null && ct.Value.HasValue) text += "\nCPU " + Math.Round(ct.Value.Value) + "°C";
        if (gt != null && gt.Value.HasValue) text += "  GPU " + Math.Round(gt.Value.Value) + "°C";
        // Cut to 63 characters, a tooltip length that NotifyIcon.Text accepts.
        if (text.Length > 63) text = text.Substring(0, 63);
        _tray.Text = text;
    }

    /// <summary>
    /// Resets fans first, then closes the log file, then removes the tray icon. Hiding the icon
    /// before disposing it takes it out of the notification area right away.
    /// </summary>
    private void SafeShutdown()
    {
        SetAllFansAuto();
        StopLogging();
        if (_tray != null)
        {
            _tray.Visible = false;
            _tray.Dispose();
            _tray = null;
        }
    }

    // ---------------- Logging ----------------

    private void ToggleLogging()
    {
        // Works as a toggle: when logging is already on, this stops it.
        if (_logging) { StopLogging(); return; }
        try
        {
            // The file goes in the application's startup folder, named with the start time to the
            // second. Passing false overwrites any file of the same name.
            string file = Path.Combine(Application.StartupPath,
                "KelvinPro-log-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
            _logWriter = new StreamWriter(file, false);
            // There are eleven columns, and the order must match the values joined in LogRow.
            _logWriter.WriteLine("Time,CPU Temp (C),CPU Load (%),CPU Power (W),GPU Temp (C),GPU Load (%),GPU Power (W),RAM Used (%),Top Fan (RPM),Net Down (B/s),Net Up (B/s)");
            _logWriter.Flush();
            _logging = true;
            _logBtn.Text = "● Log to CSV: On";
            _logBtn.ForeColor = Theme.Gpu;
            _logLabel.Text = "Logging to " + file;
        }
        catch (Exception ex)
        {
            // If the file cannot be created, for example when the folder is not writable, a
            // message is shown and logging stays off.
            MessageBox.Show(this, "Could not start logging:\n" + ex.Message, "KelvinPRO");
        }
    }

    /// <summary>
    /// Can be called when logging is off, as SafeShutdown does. It then only resets the button and
    /// label.
    /// </summary>
    private void StopLogging()
    {
        _logging = false;
        if (_logBtn != null) { _logBtn.Text = "● Log to CSV: Off"; _logBtn.ForeColor = Theme.Text; }
        if (_logLabel != null) _logLabel.Text = "";
        if (_logWriter != null)
        {
            try { _logWriter.Flush(); _logWriter.Dispose(); } catch { }
            _logWriter = null;
        }
    }

    /// <summary>
    /// Formats with invariant culture so a comma decimal separator cannot split a CSV cell. It
    /// gives up to two decimals (45.678 becomes "45.68", 3.0 becomes "3") and an empty cell for a
    /// missing reading.
    /// </summary>
    private static string Num(ISensor? s)
    {
        if (s == null || !s.Value.HasValue) return "";
        return s.Value.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Looks up the same named CPU, GPU and memory sensors that Tick shows. It also takes the
    /// fastest fan and the adapter with the highest download speed. Any exception skips only this
    /// row.
    /// </summary>
    private void LogRow(IHardware? cpu, IHardware? gpu, IHardware? mem, float sysPower)
    {
        if (_logWriter == null) return;
        try
        {
            var cT = cpu != null ? SensorHub.Sensor(cpu, SensorType.Temperature, "Core (Tctl/Tdie)") ?? SensorHub.Max(cpu, SensorType.Temperature) : null;
            var cL = cpu != null ? SensorHub.Sensor(cpu, SensorType.Load, "CPU Total") : null;
            var cP = cpu != null ? SensorHub.Sensor(cpu, SensorType.Power, "Package") : null;
            var gT = gpu != null ? SensorHub.Sensor(gpu, SensorType.Temperature, "GPU Core") : null;
            var gL = gpu != null ? SensorHub.Sensor(gpu, SensorType.Load, "GPU Core") : null;
            var gP = gpu != null ? SensorHub.Sensor(gpu, SensorType.Power, "GPU Package") : null;
            var mU = mem != null ? SensorHub.Sensor(mem, SensorType.Load, "Memory") : null;

            var fans = new List<ISensor>();
            foreach (var hw in _hub.Hardware) SensorHub.Collect(hw, SensorType.Fan, fans);
            ISensor? topFan = null;
            foreach (var f in fans)
                if (f.Value.HasValue && (topFan == null || f.Value.Value > topFan.Value.Value)) topFan = f;

            ISensor? dl = null, ul = null;
            // Starts at -1 so an adapter reading 0 or missing is still chosen when all are idle.
            // On a tie, the first adapter wins.
            float best = -1f;
            foreach (var n in _hub.FindAll(HardwareType.Network))
            {
                var d = SensorHub.Sensor(n, SensorType.Throughput, "Download Speed");
                float v = (d != null && d.Value.HasValue) ? d.Value.Value : 0f;
                if (v > best) { best = v; dl = d; ul = SensorHub.Sensor(n, SensorType.Throughput, "Upload Speed"); }
            }

            var row = string.Join(",", new[]
            {
                DateTime.Now.ToString("HH:mm:ss"),
                Num(cT), Num(cL), Num(cP),
                Num(gT), Num(gL), Num(gP),
                Num(mU), Num(topFan), Num(dl), Num(ul)
            });
            _logWriter.WriteLine(row);
            // Flushed after each row, so the file holds every row as it is written.
            _logWriter.Flush();
        }
        catch { }
    }

    // ---------------- Overview tab ----------------

    private TabPage BuildOverviewTab()
    {
        var tab = new TabPage("Overview");
        tab.BackColor = Theme.Bg;
        tab.Padding = new Padding(10);

        // A 2×2 grid with each cell at 50%: CPU and GPU on top, RAM and the System card below.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2,
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 50F), new ColumnStyle(SizeType.Percent, 50F) },
            RowStyles = { new RowStyle(SizeType.Percent, 50F), new RowStyle(SizeType.Percent, 50F) },
            BackColor = Theme.Bg
        };
        tab.Controls.Add(grid);

        // Caption order sets the index that Tick writes to. For the CPU card, index 0 is Load, 1
        // Clock, 2 Temp and 3 Power.
        _cpu = MakeCard(Theme.Cpu, new[] { "Load", "Clock", "Temp", "Power" }, true);
        _gpu = MakeCard(Theme.Gpu, new[] { "Load", "Clock", "Temp", "Power" }, true);
        _ram = MakeCard(Theme.Ram, new[] { "Usage", "Used", "Speed", "Temp" }, true);
        // Created without a sparkline, so _quick.Spark stays null.
        _quick = MakeCard(Theme.Net, new[] { "Sys Power", "Top Fan", "Net Down", "Net Up" }, false);

        grid.Controls.Add(_cpu.Root, 0, 0);
        grid.Controls.Add(_gpu.Root, 1, 0);
        grid.Controls.Add(_ram.Root, 0, 1);
        grid.Controls.Add(_quick.Root, 1, 1);
        return tab;
    }

    /// <summary>
    /// Builds a card with a 4-pixel accent bar on the left and a three-row column: a 24-pixel
    /// header, a 60-pixel caption/value grid and an optional sparkline filling the rest. The
    /// Caption and Value arrays have one label per caption.
    /// </summary>
    private ProCard MakeCard(Color accent, string[] captions, bool hasSpark)
    {
        var card = new ProCard();
        int n = captions.Length;
        card.Caption = new Label[n];
        card.Value = new Label[n];

        var root = new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = Theme.Card };
        card.Root = root;

        // left accent bar
        var bar = new Panel { BackColor = accent, Dock = DockStyle.Left, Width = 4 };

        var col = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Card,
            ColumnCount = 1, RowCount = 3,
            Padding = new Padding(14, 6, 10, 10)
        };
        col.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        col.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        col.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        root.Controls.Add(bar);
        root.Controls.Add(col);

        var header = new Label
        {
            Dock = DockStyle.Fill, Font = new Font(Theme.Ui, 9.5F, FontStyle.Bold),
            ForeColor = accent, Text = "—", TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true
        };
        col.Controls.Add(header, 0, 0);
        card.Header = header;

        var row = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Card,
            ColumnCount = n, RowCount = 2, Margin = new Padding(0)
        };
        // Each caption gets an equal column. With four captions, each column is 25%.
        for (int i = 0; i < n; i++)
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / n));
        // Captions sit in a 15-pixel row aligned to its bottom. Values fill the rest of the
        // 60-pixel row.
        row.RowStyles.Add(new RowStyle(SizeType.Absolute, 15));
        row.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        col.Controls.Add(row, 0, 1);

        for (int i = 0; i < n; i++)
        {
            var cap = new Label
            {
                Text = captions[i].ToUpperInvariant(), Dock = DockStyle.Fill,
                Font = new Font(Theme.Ui, 7.5F), ForeColor = Theme.Sub,
                AutoSize = false, Margin = new Padding(0),
                TextAlign = ContentAlignment.BottomLeft
            };
            row.Controls.Add(cap, i, 0);
            card.Caption[i] = cap;

            var val = new Label
            {
                Text = "—", Dock = DockStyle.Fill,
                Font = new Font("Segoe UI Semibold", 12.5F, FontStyle.Bold),
                ForeColor = Theme.Text, AutoSize = false, Margin = new Padding(0),
                TextAlign = ContentAlignment.TopLeft, AutoEllipsis = true
            };
            row.Controls.Add(val, i, 1);
            card.Value[i] = val;
        }

        if (hasSpark)
        {
            var spark = new Sparkline(180) { Dock = DockStyle.Fill, LineColor = accent, Margin = new Padding(0, 2, 0, 0) };
            col.Controls.Add(spark, 0, 2);
            card.Spark = spark;
        }
        return card;
    }

    // ---------------- All Sensors tab ----------------

    private TabPage BuildAllSensorsTab()
    {
        var tab = new TabPage("All Sensors") { BackColor = Theme.Bg, Padding = new Padding(10) };

        var header = new Panel { Dock = DockStyle.Top, Height = 22, BackColor = Theme.Bg };
        // Column widths come from PadCols and match the 40/13/11/11/11 layout used in AppendHw, so
        // headings line up with the values.
        var hdr = new Label
        {
            Dock = DockStyle.Fill, Font = new Font(Theme.Mono, 9F, FontStyle.Bold), ForeColor = Theme.Sub,
            Text = PadCols("SENSOR", "CURRENT", "MIN", "MAX", "AVG")
        };
        header.Controls.Add(hdr);
        tab.Controls.Add(header);

        var scroll = new Panel
        {
            Dock = DockStyle.Fill, BackColor = Theme.Card2, AutoScroll = true,
            Padding = new Padding(8, 6, 8, 8)
        };
        tab.Controls.Add(scroll);
        // Bringing the scroll panel to the front makes it dock after the header, so it fills the
        // space left below the column header instead of sliding under it.
        scroll.BringToFront();

        _allSensors = new Label
        {
            AutoSize = true, Font = new Font(Theme.Mono, 9F), ForeColor = Theme.Text,
            Location = new Point(0, 0)
        };
        scroll.Controls.Add(_allSensors);
        return tab;
    }

    /// <summary>
    /// Pads the name to 40 characters, then right-aligns the current value in 13 and min, max and
    /// average in 11 each, for 86 characters in all.
    /// </summary>
    private static string PadCols(string name, string cur, string min, string max, string avg)
    {
        return name.PadRight(40) + cur.PadLeft(13) + min.PadLeft(11) + max.PadLeft(11) + avg.PadLeft(11);
    }

    // ---------------- Refresh ----------------

    private static readonly SensorType[] SensorOrder = new[]
    {
        SensorType.Temperature, SensorType.Fan, SensorType.Control, SensorType.Load,
        SensorType.Clock, SensorType.Power, SensorType.Voltage, SensorType.Data,
        SensorType.SmallData, SensorType.Throughput, SensorType.Level, SensorType.Flow, SensorType.Factor
    };

    /// <summary>
    /// The hub is updated once, and every display below reads that same sample. A card whose
    /// hardware is not found keeps its previous text.
    /// </summary>
    private void Tick(object? sender, EventArgs? e)
    {
        _hub.Update();

        var cpu = _hub.FindCpu();
        var gpu = _hub.FindGpu();
        var mem = _hub.FindMemory();

        // Only the CPU package power and the GPU power are added here. The sum is shown as Sys
        // Power.
        float totalPower = 0f;

        // CPU
        if (cpu != null)
        {
            _cpu.Header.Text = cpu.Name;
            var load = SensorHub.Sensor(cpu, SensorType.Load, "CPU Total");
            var clock = SensorHub.Max(cpu, SensorType.Clock, "Effective");
            // Falls back to the hottest CPU temperature sensor when the named Tctl/Tdie sensor is
            // absent.
            var temp = SensorHub.Sensor(cpu, SensorType.Temperature, "Core (Tctl/Tdie)") ?? SensorHub.Max(cpu, SensorType.Temperature);
            var power = SensorHub.Sensor(cpu, SensorType.Power, "Package");
            SetVal(_cpu, 0, load);
            SetVal(_cpu, 1, clock);
            SetVal(_cpu, 2, temp);
            SetVal(_cpu, 3, power);
            // The sparklines plot temperature for CPU and GPU and usage percentage for RAM, one
            // point per tick.
            if (temp != null && temp.Value.HasValue && _cpu.Spark != null) _cpu.Spark.Push(temp.Value.Value);
            if (power != null && power.Value.HasValue) totalPower += power.Value.Value;
        }

        // GPU
        if (gpu != null)
        {
            _gpu.Header.Text = gpu.Name;
            var load = SensorHub.Sensor(gpu, SensorType.Load, "GPU Core");
            var clock = SensorHub.Sensor(gpu, SensorType.Clock, "GPU Core");
            var temp = SensorHub.Sensor(gpu, SensorType.Temperature, "GPU Core") ?? SensorHub.Max(gpu, SensorType.Temperature);
            // Falls back to the first GPU power sensor when "GPU Package" is missing.
            var power = SensorHub.Sensor(gpu, SensorType.Power, "GPU Package") ?? SensorHub.First(gpu, SensorType.Power);
            SetVal(_gpu, 0, load);
            SetVal(_gpu, 1, clock);
            SetVal(_gpu, 2, temp);
            SetVal(_gpu, 3, power);
            if (temp != null && temp.Value.HasValue && _gpu.Spark != null) _gpu.Spark.Push(temp.Value.Value);
            if (power != null && power.Value.HasValue) totalPower += power.Value.Value;
        }

        // RAM
        if (mem != null)
        {
            var used = SensorHub.Sensor(mem, SensorType.Data, "Memory Used");
            var avail = SensorHub.Sensor(mem, SensorType.Data, "Memory Available");
            // NaN marks an unknown percentage, so it shows a dash and adds no sparkline point. For
            // example, 12.3 GB used plus 19.7 GB available gives 32.0 GB total and 38.4%, shown as
            // "38 %".
            float pct = float.NaN;
            if (used != null && used.Value.HasValue && avail != null && avail.Value.HasValue)
            {
                float total = used.Value.Value + avail.Value.Value;
                if (total > 0) pct = (used.Value.Value / total) * 100f;
                _ram.Header.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Memory  ({0:0.0} GB total)", total);
                // The Used label changes only when both readings exist. Otherwise it keeps its
                // earlier text.
                _ram.Value[1].Text = used.Value.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
            }
            _ram.Value[0].Text = float.IsNaN(pct) ? "—" : Math.Round(pct) + " %";
            _ram.Value[2].Text = _ramSpeed == "" ? "—" : _ramSpeed;
            var memTemp = SensorHub.Max(mem, SensorType.Temperature);
            _ram.Value[3].Text = Theme.Format(memTemp);
            if (!float.IsNaN(pct) && _ram.Spark != null) _ram.Spark.Push(pct);
        }

        // System quick stats
        _quick.Header.Text = "System";
        // Rounded to whole watts, so 87.6 shows as "88 W". A sum of zero shows a dash.
        _quick.Value[0].Text = totalPower > 0f ? totalPower.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " W" : "—";

        _quick.Value[1].Text = Theme.Format(TopFan());

        ActiveNet(out var nDown, out var nUp);
        _quick.Value[2].Text = Theme.Format(nDown);
        _quick.Value[3].Text = Theme.Format(nUp);

        // The other tabs are rebuilt on every tick, whether they are visible or not.
        _allSensors.Text = BuildAllSensorsText();
        UpdateStorage();
        UpdateNetwork();
        UpdateFans();
        UpdateTray(cpu, gpu);
        // The logged values come from the sample that the update at the top of this method read.
        if (_logging) LogRow(cpu, gpu, mem, totalPower);

        _status.Text = "Updated " + DateTime.Now.ToString("HH:mm:ss") + "   •   refresh 1s";
    }

    /// <summary>
    /// Writes the formatted value. For temperatures it also colours the label: 90 or more is
    /// critical, 80 or more is warning, so 85 shows in the warning colour. Without a reading, the
    /// previous colour stays.
    /// </summary>
    private void SetVal(ProCard c, int i, ISensor? s)
    {
        c.Value[i].Text = Theme.Format(s);
        if (s != null && s.SensorType == SensorType.Temperature && s.Value.HasValue)
        {
            float v = s.Value.Value;
            c.Value[i].ForeColor = v >= 90f ? Theme.Crit : (v >= 80f ? Theme.Warn : Theme.Text);
        }
    }

    /// <summary>
    /// Gathers every fan sensor from all hardware and returns the one with the highest current
    /// reading, or null when none has a value.
    /// </summary>
    private ISensor? TopFan()
    {
        var fans = new List<ISensor>();
        foreach (var hw in _hub.Hardware) SensorHub.Collect(hw, SensorType.Fan, fans);
        ISensor? best = null;
        foreach (var f in fans)
        {
            if (!f.Value.HasValue) continue;
            if (best == null || f.Value.Value > best.Value.Value) best = f;
        }
        return best;
    }

    /// <summary>
    /// Chooses the adapter with the highest download speed and returns its download and upload
    /// sensors together. Starting at -1 means an idle adapter is still chosen, and the first one
    /// wins ties.
    /// </summary>
    private void ActiveNet(out ISensor? down, out ISensor? up)
    {
        down = null; up = null;
        float best = -1f;
        foreach (var nic in _hub.FindAll(HardwareType.Network))
        {
            var d = SensorHub.Sensor(nic, SensorType.Throughput, "Download Speed");
            var u = SensorHub.Sensor(nic, SensorType.Throughput, "Upload Speed");
            float s = (d != null && d.Value.HasValue) ? d.Value.Value : 0f;
            if (s > best) { best = s; down = d; up = u; }
        }
    }

    private string BuildAllSensorsText()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var hw in _hub.Hardware)
            AppendHw(sb, hw, 0);
        return sb.ToString();
    }

    /// <summary>
    /// Writes one block per hardware item and recurses into sub-hardware with 2 more spaces of
    /// indent per level. Sensors are grouped by SensorOrder, names are cut to 40 characters, and
    /// min, max and average come from _hub.Get. They stay blank when the hub has no record.
    /// </summary>
    private void AppendHw(System.Text.StringBuilder sb, IHardware hw, int depth)
    {
        bool hasValue = false;
        foreach (var s in hw.Sensors) if (s.Value.HasValue) { hasValue = true; break; }
        string pad = new string(' ', depth * 2);
        // The heading is written only when the hardware has a sensor with a value or has
        // sub-hardware. This keeps empty items out of the list.
        if (hasValue || hw.SubHardware.Length > 0)
        {
            // A blank line separates blocks, except before the first one.
            if (sb.Length > 0) sb.AppendLine();
            sb.AppendLine(pad + "▍ " + hw.Name);
        }
        foreach (var type in SensorOrder)
        {
            foreach (var s in hw.Sensors)
            {
                if (s.SensorType != type) continue;
                if (!s.Value.HasValue) continue;
                var vt = _hub.Get(s);
                string name = "  " + pad + s.Name;
                if (name.Length > 40) name = name.Substring(0, 40);
                string cur = Theme.Format(s);
                string mn = vt != null ? Theme.Format(s.SensorType, vt.Min) : "";
                string mx = vt != null ? Theme.Format(s.SensorType, vt.Max) : "";
                string av = vt != null ? Theme.Format(s.SensorType, vt.Avg) : "";
                sb.AppendLine(name.PadRight(40) + cur.PadLeft(13) + mn.PadLeft(11) + mx.PadLeft(11) + av.PadLeft(11));
            }
        }
        foreach (var sub in hw.SubHardware) AppendHw(sb, sub, depth + 1);
    }

    // ---------------- RAM speed (best effort) ----------------

    private static string ReadRamSpeed()
    {
        try
        {
            uint best = 0;
            using var searcher = new ManagementObjectSearcher("SELECT ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory");
            foreach (ManagementBaseObject o in searcher.Get())
            {
                uint v = 0;
                var a = o["ConfiguredClockSpeed"];
                var b = o["Speed"];
                if (a != null) v = Convert.ToUInt32(a);
                if (v == 0 && b != null) v = Convert.ToUInt32(b);
                if (v > best) best = v;
            }
            if (best > 0) return best.ToString(System.Globalization.CultureInfo.InvariantCulture) + " MHz";
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Links one control sensor to its slider and its percentage label. BuildFanRows creates these,
    /// and UpdateFans and the slider handler read them.
    /// </summary>
    private class FanCtl
    {
        public ISensor Sensor = null!;
        public TrackBar Bar = null!;
        public Label Pct = null!;
    }
}
