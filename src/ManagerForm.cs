/*
 * Main window: the constructor loads profiles and settings from the Profiles folder under the
 * portable root, builds the header, the card grid, the tray icon and the poll timer, and renders
 * the grid once. On Shown it hides itself if started minimized and launches auto-start profiles
 * one at a time, 1.5 s apart. Closing by the user hides the window to the tray when CloseToTray is
 * on, unless the tray Exit item set _reallyExit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

internal sealed partial class ManagerForm : Form
{
    private readonly string _portableRoot, _launcherExe, _profilesPath, _settingsPath;
    private ProfileStore _store;
    private ManagerSettings _settings;
    private readonly FlowLayoutPanel _gridPanel;
    private readonly NotifyIcon _trayIcon;
    private readonly ContextMenuStrip _trayMenu;
    /// <summary>
    /// Maps keyed by profile id are case-insensitive, matching the OrdinalIgnoreCase comparisons
    /// used for the default id.
    /// </summary>
    private readonly Dictionary<string, ProfileProc> _procs = new Dictionary<string, ProfileProc>(StringComparer.OrdinalIgnoreCase);
    private readonly string _appDir;
    private Timer _pollTimer;
    private readonly Dictionary<string, Control> _cards = new Dictionary<string, Control>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _lastRunningStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by full avatar path; the entries are owned here and disposed only by ClearAvatarCache.
    /// </summary>
    private readonly Dictionary<string, Image> _avatarCache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only by the tray Exit item, so that close really ends the app.
    /// </summary>
    private bool _reallyExit;

    public ManagerForm(string portableRoot, string launcherExe, bool startMinimized)
    {
        _portableRoot = portableRoot;
        _appDir = Path.Combine(portableRoot, "App");
        _launcherExe = launcherExe;
        _profilesPath = Path.Combine(portableRoot, "Profiles", "profiles.json");
        _settingsPath = Path.Combine(portableRoot, "Profiles", "settings.json");
        _store = ProfileStore.Load(_profilesPath);
        _settings = ManagerSettings.Load(_settingsPath);
        // The autostart registration is brought back in line with the saved flag on every start.
        LauncherCore.SetAutostart(_launcherExe, _settings.StartWithWindows);

        // Automatic scaling is off; all sizes come from explicit Ui.S calls.
        AutoScaleMode = AutoScaleMode.None;
        Text = "Lordatia Portable"; ClientSize = new Size(Ui.S(620), Ui.S(500));
        MinimumSize = new Size(Ui.S(420), Ui.S(360));
        // Runs after MinimumSize is set, so the saved size is clamped against it.
        RestoreSavedSize();
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Ui.Regular(9.5f);
        try { Icon = Icon.ExtractAssociatedIcon(launcherExe); } catch { }

        Panel header = new Panel(); header.Dock = DockStyle.Top; header.Height = Ui.S(80); header.BackColor = Theme.Surface;
        header.Paint += delegate(object s, PaintEventArgs e)
        { using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, header.Height - 1, header.Width, header.Height - 1); };

        // Logo badge
        Panel logo = new Panel(); logo.Size = new Size(Ui.S(42), Ui.S(42)); logo.Location = new Point(Ui.S(28), Ui.S(19)); logo.BackColor = Theme.Surface;
        logo.Paint += delegate(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Ui.Quality(g);
            using (GraphicsPath path = Ui.RoundedRect(new Rectangle(0, 0, logo.Width - 1, logo.Height - 1), Ui.S(11)))
            using (SolidBrush b = new SolidBrush(Theme.Accent))
                g.FillPath(b, path);
            using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString("Z", Ui.Bold(15f), Brushes.White, new RectangleF(0, 0, logo.Width, logo.Height), sf);
        };

        Label title = new Label(); title.Text = "Lordatia Portable"; title.Font = Ui.Bold(15f); title.ForeColor = Theme.Text; title.BackColor = Theme.Surface; title.AutoSize = true; title.Location = new Point(Ui.S(82), Ui.S(15));
        Label sub = new Label(); sub.Text = "Choose a profile to open Lordatia"; sub.Font = Ui.Regular(9.5f); sub.ForeColor = Theme.TextMuted; sub.BackColor = Theme.Surface; sub.AutoSize = true; sub.Location = new Point(Ui.S(84), Ui.S(45));
        UiButton settingsBtn = new UiButton();
        settingsBtn.Text = "Settings"; settingsBtn.Glyph = "\uE713"; settingsBtn.Size = new Size(Ui.S(110), Ui.S(34));
        settingsBtn.Click += delegate { ShowSettingsDialog(); };
        // Keeps the settings button right-aligned and vertically centered; it runs on every header
        // resize and once now for the first layout.
        EventHandler place = delegate
        {
            settingsBtn.Location = new Point(header.ClientSize.Width - settingsBtn.Width - Ui.S(28), (header.Height - settingsBtn.Height) / 2);
        };
        header.Resize += place;
        header.Controls.Add(logo); header.Controls.Add(title); header.Controls.Add(sub); header.Controls.Add(settingsBtn);
        place(header, EventArgs.Empty);

        _gridPanel = new DoubleBufferedFlow();
        _gridPanel.Dock = DockStyle.Fill;
        _gridPanel.Padding = new Padding(Ui.S(28), Ui.S(24), Ui.S(4), Ui.S(12));
        _gridPanel.AutoScroll = true;
        _gridPanel.FlowDirection = FlowDirection.LeftToRight;
        _gridPanel.WrapContents = true;
        // Horizontal scrolling is off; CenterGrid keeps the rows inside the client width.
        _gridPanel.HorizontalScroll.Enabled = false;
        _gridPanel.HorizontalScroll.Visible = false;
        _gridPanel.BackColor = Theme.Bg;
        _gridPanel.Resize += delegate { CenterGrid(); };
        ResizeEnd += delegate { SaveWindowSize(); };

        // The fill panel is added before the header so the header docks first and the grid takes
        // the space left over.
        Controls.Add(_gridPanel);
        Controls.Add(header);

        _trayMenu = NewMenu();
        // Polling when the menu opens keeps the tray labels current even while the timer is
        // stopped in the tray.
        _trayMenu.Opening += delegate { OnPollTick(); };
        _trayIcon = new NotifyIcon();
        _trayIcon.Icon = Icon;
        _trayIcon.Text = "Lordatia Portable";
        _trayIcon.ContextMenuStrip = _trayMenu;
        _trayIcon.Visible = true;
        _trayIcon.DoubleClick += delegate { RestoreFromTray(); };
        _trayIcon.MouseClick += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) RestoreFromTray(); };

        // Cheap profile-row refresh: runs off a dictionary of known processes
        // (see OnPollTick).
        _pollTimer = new Timer();
        _pollTimer.Interval = 2000; // responsive, but cheap
        _pollTimer.Tick += delegate { OnPollTick(); };

        // Stop ticking while the app sits in the tray or is minimized: nothing is
        // watching, so the timer would just burn CPU.
        VisibleChanged += delegate { UpdatePolling(); };
        // Resize covers minimize and restore, which VisibleChanged does not report.
        Resize += delegate { UpdatePolling(); };

        // Rendered before Shown, so the first visible frame already has cards.
        RenderProfiles();

        // Start Lordatia for every profile marked auto-start once the window is up,
        // one at a time off a timer so the launches are staggered. When started
        // minimized, the window goes to the tray first.
        Shown += delegate
        {
            // The window hides to the tray before any launch begins.
            if (startMinimized) Hide();

            Queue<ProfileItem> queue = new Queue<ProfileItem>();
            foreach (ProfileItem p in _store.Profiles)
                if (p.AutoStart && !IsProfileRunning(p.Id)) queue.Enqueue(p);
            if (queue.Count > 0)
            {
                // The first launch is immediate, the rest one per tick; with 3 queued they start
                // at about 0, 1.5 and 3.0 s, and each is re-checked before launching.
                Launch(queue.Dequeue());
                if (queue.Count > 0)
                {
                    Timer stagger = new Timer();
                    stagger.Interval = 1500;
                    stagger.Tick += delegate
                    {
                        if (queue.Count > 0)
                        {
                            ProfileItem next = queue.Dequeue();
                            if (!IsProfileRunning(next.Id)) Launch(next);
                        }
                        // The stagger timer stops and disposes itself once the queue is empty.
                        if (queue.Count == 0)
                        {
                            stagger.Stop();
                            stagger.Dispose();
                        }
                    };
                    stagger.Start();
                }
            }
        };
        if (startMinimized)
        {
            Opacity = 0; // avoid a one-frame flash at login
            WindowState = FormWindowState.Minimized;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Ui.ApplyChrome(this, Theme.Surface);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user-initiated close is turned into hiding; a shutdown or an Exit from the tray
        // closes for real.
        if (!_reallyExit && _settings.CloseToTray && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        // The tray icon is hidden and disposed so it does not linger in the notification area
        // after exit.
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        ClearAvatarCache();
        base.OnFormClosing(e);
    }

    public void RestoreFromTray()
    {
        // Restores full opacity after a start-minimized launch set it to 0.
        Opacity = 1;
        Show();
        // Restore only from the minimized state: calling this while the window is
        // maximized (e.g. re-opening the already-running manager) must not collapse it.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Bring to front without leaving TopMost set: switching Topmost off returns
        // the window to its normal band instead of keeping it above every app.
        TopMost = true;
        Activate();
        TopMost = false;
    }

    // ----------------------------------------------------------- components

    private static ContextMenuStrip NewMenu()
    {
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Renderer = new ThemedMenuRenderer();
        menu.ShowImageMargin = false;
        menu.BackColor = Theme.Surface;
        menu.ForeColor = Theme.Text;
        menu.Font = Ui.Regular(9.5f);
        // Vertical breathing room so items aren't crammed against the rounded
        // corners; horizontal padding lives on each ToolStripMenuItem (below).
        menu.Padding = new Padding(0, Ui.S(4), 0, Ui.S(4));
        return menu;
    }

    /// <summary>
    /// Horizontal padding is set per item, because the menu itself carries only vertical padding.
    /// </summary>
    private static ToolStripMenuItem NewItem(string text)
    {
        return new ToolStripMenuItem(text)
        {
            Padding = new Padding(Ui.S(6), Ui.S(5), Ui.S(6), Ui.S(5))
        };
    }
}
