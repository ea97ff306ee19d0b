/*
 * Renders the profile grid and the tray menu, and carries out the profile actions: open or focus,
 * quit, set default and delete. A 2-second timer calls OnPollTick, which asks IsProfileRunning for
 * each profile and compares the answer with _lastRunningStates. Only cards whose state changed are
 * rebuilt, and the tray menu is rebuilt when anything changed; RenderProfiles rebuilds the whole
 * grid. Running state comes first from _procs, a per-profile record of the spawned root process
 * and the descendant PIDs that Launch and its watcher thread collect, and falls back to a lockfile
 * in the profile's data folder. Replaced controls and menu items go through DisposeLater, so a
 * handler still running on one of them finishes before it is torn down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal sealed partial class ManagerForm
{
    const int GridMinSide = 16;

    // ------------------------------------------------------ grid rendering

    /// <summary>
    /// Re-evaluate polling against the current window visibility. Called from
    /// hide/show and resize so we're not ticking in the tray or while minimized.
    /// </summary>
    void UpdatePolling()
    {
        // Polling is wanted only when the form is both visible and not minimized, so hiding to the
        // tray or minimizing stops it.
        bool want = Visible && WindowState != FormWindowState.Minimized;
        // Returning when nothing changes stops repeated Resize events from firing an immediate
        // tick each time.
        if (want == _pollTimer.Enabled) return;
        _pollTimer.Enabled = want;
        if (want) OnPollTick(); // trip immediately so the screen isn't stale on show
    }

    /// <summary>
    /// Drops the tracked record for a profile and disposes its root Process handle. An unknown id
    /// does nothing, and a failing Dispose is swallowed so cleanup cannot throw into callers such
    /// as Launch or DeleteProfile.
    /// </summary>
    void ForgetProfile(string id)
    {
        ProfileProc pp;
        if (!_procs.TryGetValue(id, out pp)) return;
        _procs.Remove(id);
        try { if (pp.Root != null) pp.Root.Dispose(); } catch { }
    }

    bool IsLockfileHeld(string id)
    {
        // The fallback signal is this fixed path under the profile's roaming data folder. Only the
        // file's existence is checked, not whether any process has it open.
        string lockPath = Path.Combine(_portableRoot, "Profiles", id, "Roaming", "LordatiaData", "lockfile");
        return File.Exists(lockPath);
    }

    /// <summary>
    /// Tracked profiles are checked first: a live root process answers at once, and otherwise any
    /// recorded PID that WinWindowHelper still reports live in _appDir counts. When none survives,
    /// the stale record is dropped and the lockfile decides. Profiles this instance never launched
    /// are judged by the lockfile alone.
    /// </summary>
    bool IsProfileRunning(string id)
    {
        ProfileProc pp;
        if (_procs.TryGetValue(id, out pp))
        {
            bool rootAlive = false;
            // Any exception while reading the root process is treated as "not alive" rather than
            // propagated.
            try { rootAlive = pp.Root != null && !pp.Root.HasExited; } catch { }
            if (rootAlive) return true;   // our spawn is alive, nothing more to check
            int[] snap;
            // The launch watcher thread adds to Pids concurrently, so a copy is taken under the
            // lock and iterated outside it.
            lock (pp.Pids) snap = new List<int>(pp.Pids).ToArray();
            foreach (int pid in snap)
            {
                if (WinWindowHelper.IsLiveProcessInDir(pid, _appDir)) return true;
            }
            // Nothing tracked is alive any more, so the record and its handle are released and the
            // next Launch starts fresh tracking.
            ForgetProfile(id);
        }
        return IsLockfileHeld(id);
    }

    /// <summary>
    /// Gather the full descendant tree of a profile's processes: the known
    /// PIDs plus the spawned root, expanded to their children. Updates pp.Pids
    /// so later captures see the latest picture.
    /// </summary>
    HashSet<int> CollectProfilePids(ProfileProc pp)
    {
        HashSet<int> seeds = new HashSet<int>();
        lock (pp.Pids) foreach (int p in pp.Pids) seeds.Add(p);
        // Reading Id throws when the Process object has no associated process; the catch leaves
        // the root out and keeps the other seeds.
        try { if (pp.Root != null) seeds.Add(pp.Root.Id); } catch { }
        HashSet<int> tree = WinWindowHelper.ExpandProcessTree(seeds);
        // Results are merged back, so pp.Pids only grows, and later calls seed from the larger set
        // even after intermediate parents have exited.
        lock (pp.Pids) foreach (int p in tree) pp.Pids.Add(p);
        return tree;
    }

    /// <summary>
    /// Static and given appDir as a parameter so the CloseProfile worker thread can call it without
    /// reading form fields. Each PID is re-checked before killing and waited on for up to 2 s;
    /// failures such as an already exited process are skipped so one bad PID does not stop the
    /// rest.
    /// </summary>
    static void KillPids(IEnumerable<int> pids, string appDir)
    {
        foreach (int p in pids)
        {
            if (!WinWindowHelper.IsLiveProcessInDir(p, appDir)) continue;
            try
            {
                using (Process proc = Process.GetProcessById(p))
                {
                    proc.Kill();
                    proc.WaitForExit(2000);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Compares each profile's current running state with the last one recorded. Example: A running
    /// and B stopped last tick, and now A has exited; only A is added to changed, only A's card is
    /// rebuilt, and the tray menu is rebuilt once.
    /// </summary>
    void OnPollTick()
    {
        List<ProfileItem> changed = new List<ProfileItem>();
        foreach (ProfileItem p in _store.Profiles)
        {
            bool running = IsProfileRunning(p.Id);
            bool was;
            // A profile with no recorded state counts as changed, so a newly added profile gets a
            // card even without a full render.
            if (!_lastRunningStates.TryGetValue(p.Id, out was) || was != running)
            {
                _lastRunningStates[p.Id] = running;
                changed.Add(p);
            }
        }
        // When nothing changed, no card or menu work is done.
        if (changed.Count == 0) return;
        foreach (ProfileItem p in changed) RefreshCard(p);
        RebuildTrayMenu();
    }

    /// <summary>
    /// Swaps a single card in place and keeps the grid order. If the card is unknown or no longer
    /// in the panel, the layout itself differs, so the method falls back to a full RenderProfiles.
    /// </summary>
    void RefreshCard(ProfileItem profile)
    {
        Control old;
        if (!_cards.TryGetValue(profile.Id, out old) || !_gridPanel.Controls.Contains(old))
        {
            RenderProfiles(); // grid layout changed; cheap to rebuild the whole thing
            return;
        }
        _gridPanel.SuspendLayout();
        int index = _gridPanel.Controls.GetChildIndex(old);
        Control fresh = CreateProfileCard(profile);
        // Fresh cards need the hover-focus handler that RenderProfiles attaches to every control
        // in the full build.
        fresh.MouseEnter += FocusGridOnHover;
        _gridPanel.Controls.Add(fresh);
        // Example: the old card sits at index 2 of 5. The fresh card is added at index 5 and moved
        // to 2, which pushes the old one to 3, and removing the old one leaves the fresh card at
        // 2.
        _gridPanel.Controls.SetChildIndex(fresh, index);
        _gridPanel.Controls.Remove(old);
        // Disposal is deferred because this refresh can run from inside a handler of the old card,
        // such as its context menu.
        DisposeLater(new List<IDisposable> { old });
        // The map must point at the control now in the panel, or the next RefreshCard would not
        // find it and would force a full rebuild.
        _cards[profile.Id] = fresh;
        _gridPanel.ResumeLayout();
    }

    /// <summary>
    /// Giving the scrollable grid focus when the pointer enters any card lets mouse-wheel input
    /// scroll it without a click first.
    /// </summary>
    void FocusGridOnHover(object sender, EventArgs e)
    {
        if (!_gridPanel.Focused) _gridPanel.Focus();
    }

    /// <summary>
    /// Dispose the given items once the current message has been handled, so
    /// controls still inside an event handler aren't torn down mid-call.
    /// </summary>
    void DisposeLater(List<IDisposable> items)
    {
        // An empty list schedules nothing.
        if (items.Count == 0) return;
        Action dispose = delegate
        {
            foreach (IDisposable it in items)
                try { it.Dispose(); }
                catch { }
        };
        // BeginInvoke posts the disposal to the message queue, so it runs after the current event
        // handler returns. Without a window handle there is no queue to post to, so disposal
        // happens at once.
        if (IsHandleCreated) BeginInvoke(dispose);
        else dispose();
    }

    /// <summary>
    /// Full rebuild: the old controls are detached and disposed later, the card map is cleared, and
    /// one card per profile is built in store order, followed by the "add profile" card. Window
    /// sizing, centering and the tray menu then follow the new card count.
    /// </summary>
    void RenderProfiles()
    {
        _gridPanel.SuspendLayout();
        List<IDisposable> dead = new List<IDisposable>();
        foreach (Control c in _gridPanel.Controls) dead.Add(c);
        _gridPanel.Controls.Clear();
        DisposeLater(dead);
        _cards.Clear();
        foreach (ProfileItem profile in _store.Profiles)
        {
            // Recording the state here stops the next OnPollTick from seeing every profile as
            // changed and rebuilding each card a second time.
            _lastRunningStates[profile.Id] = IsProfileRunning(profile.Id);
            Control card = CreateProfileCard(profile);
            _cards[profile.Id] = card;
            _gridPanel.Controls.Add(card);
        }
        _gridPanel.Controls.Add(CreateAddCard());
        // This loop runs after the add card is appended, so the add card also focuses the grid on
        // hover.
        foreach (Control c in _gridPanel.Controls) c.MouseEnter += FocusGridOnHover;
        _gridPanel.ResumeLayout();
        // Size the window to the card count we just rendered, then center the
        // grid against the (possibly new) client width.
        FitWindowToContent(_store.Profiles.Count + 1); // + the "add profile" card
        CenterGrid();
        RebuildTrayMenu();
    }

    // Window-size persistence is opt-in: the first-run autofit sizes the window
    // to its content; once the user drags a size, it's remembered thereafter.
    void RestoreSavedSize()
    {
        // A zero or negative saved size means the user never sized the window, so the default size
        // and FitWindowToContent stay in charge.
        if (_settings.WindowWidth <= 0 || _settings.WindowHeight <= 0) return;
        var work = Screen.PrimaryScreen.WorkingArea;
        // Saved sizes are unscaled, so Ui.S rescales them and the result is clamped to the work
        // area minus a margin, but never below MinimumSize. Example at a scale where Ui.S leaves
        // values unchanged: a saved width of 2000 on a 1920-wide work area gives min(2000, 1880) =
        // 1880.
        int w = Math.Max(MinimumSize.Width, Math.Min(Ui.S(_settings.WindowWidth), work.Width - Ui.S(40)));
        int h = Math.Max(MinimumSize.Height, Math.Min(Ui.S(_settings.WindowHeight), work.Height - Ui.S(80)));
        ClientSize = new Size(w, h);
    }

    void SaveWindowSize()
    {
        // Only the Normal state is saved, so a maximized size is never remembered as the window's
        // own size.
        if (WindowState != FormWindowState.Normal) return;
        // Stored unscaled so RestoreSavedSize can reapply Ui.S if the display scale differs on the
        // next run.
        int w = Ui.Unscale(ClientSize.Width);
        int h = Ui.Unscale(ClientSize.Height);
        // ResizeEnd also fires after a plain move, and an unchanged size skips the disk write.
        if (w == _settings.WindowWidth && h == _settings.WindowHeight) return;
        // Once a positive width is stored, FitWindowToContent stops resizing the window on later
        // renders.
        _settings.WindowWidth = w;
        _settings.WindowHeight = h;
        try { _settings.Save(_settingsPath); } catch { /* best-effort */ }
    }

    /// <summary>
    /// Keep the whole grid horizontally centered: as many cards as fit per row,
    /// with the flow panel's left padding centering that row.
    /// </summary>
    void CenterGrid()
    {
        // Example at a scale where Ui.S leaves values unchanged, with a 620-wide client: cardStep
        // is 176, perRow = (620 - 32) / 176 = 3, rowWidth = 3 * 176 - 12 = 516, so left = (620 -
        // 516) / 2 = 52. Only the left padding centers the row; the right padding stays 0.
        int cardStep = Ui.S(164) + Ui.S(12);     // card width + right margin
        int sideMargin = Ui.S(GridMinSide);      // minimum margin each side
        int clientW = _gridPanel.ClientSize.Width;
        // A zero width, as while minimized, leaves the current padding untouched.
        if (clientW <= 0) return;
        int perRow = Math.Max(1, (clientW - sideMargin * 2) / cardStep);
        int rowWidth = perRow * cardStep - Ui.S(12); // drop the trailing margin
        int left = Math.Max(sideMargin, (clientW - rowWidth) / 2);
        // Padding is reassigned only when the value differs, so resizes that keep the same column
        // count cause no extra layout pass.
        if (_gridPanel.Padding.Left != left)
            _gridPanel.Padding = new Padding(left, Ui.S(24), 0, Ui.S(12));
    }

    /// <summary>
    /// Size the window to fit all profile cards in one scroll-free screenful,
    /// capped at ~92% of the work area. Only before the user has dragged a size.
    /// </summary>
    void FitWindowToContent(int cardCount)
    {
        // Any saved width means the user has chosen a size, which always wins over autofit.
        if (_settings.WindowWidth > 0) return;

        int cardStep = Ui.S(164) + Ui.S(12);
        int rowStep = Ui.S(184) + Ui.S(12);
        // The usable row width leaves 16 on each side plus a vertical scrollbar, so the row count
        // holds even when a scrollbar appears.
        int clientW = ClientSize.Width - Ui.S(GridMinSide) * 2 - SystemInformation.VerticalScrollBarWidth;
        int perRow = Math.Max(1, clientW / cardStep);
        // Ceiling division: 7 cards at 3 per row gives (7 + 2) / 3 = 3 rows.
        int rows = (cardCount + perRow - 1) / perRow;

        // Header height 80, top padding 24 and bottom padding 12, plus one 196 step per row;
        // unscaled, 3 rows want 116 + 588 = 704.
        int wanted = Ui.S(80) + Ui.S(24) + Ui.S(12) + rows * rowStep;

        var wa = IsHandleCreated ? Screen.FromControl(this).WorkingArea : Screen.PrimaryScreen.WorkingArea;
        // Chrome is the title bar and borders, so maxH is the client height at which the outer
        // window fills 92% of the work-area height.
        int chrome = Height - ClientSize.Height;
        int maxH = (int)(wa.Height * 0.92) - chrome;
        int target = Math.Min(wanted, maxH);

        // The window only ever grows here, never shrinks, so a taller window is kept after
        // profiles are deleted.
        if (target > ClientSize.Height)
        {
            ClientSize = new Size(ClientSize.Width, target);
            // Keep it on-screen when we grew it downward.
            if (IsHandleCreated && Bottom > wa.Bottom)
                Top = Math.Max(wa.Top, wa.Bottom - Height);
        }
    }

    /// <summary>
    /// Builds one card whose state is fixed at creation: isDef and isRun are copied into locals, so
    /// a change of running or default state needs a new card from RefreshCard or RenderProfiles,
    /// not just a repaint. The hovered and pressed flags are closure locals shared by the paint
    /// handler and the mouse handlers.
    /// </summary>
    Control CreateProfileCard(ProfileItem profile)
    {
        bool isRun;
        bool isDef = string.Equals(profile.Id, _store.DefaultProfileId, StringComparison.OrdinalIgnoreCase);
        // The state recorded by the last poll or render is preferred, and a live check is made
        // only when none is recorded.
        if (!_lastRunningStates.TryGetValue(profile.Id, out isRun)) isRun = IsProfileRunning(profile.Id);
        bool hovered = false, pressed = false;
        int w = Ui.S(164), h = Ui.S(184);
        RoundedPanel card = new RoundedPanel();
        card.Size = new Size(w, h);
        card.Margin = new Padding(0, 0, Ui.S(12), Ui.S(12));
        card.BackColor = Theme.Bg; // paint the area outside the rounded hover shadow
        card.Cursor = Cursors.Hand;

        Color avColor = ParseColor(profile.Color);
        // A blank name falls back to a fixed letter, so Substring never sees an empty string.
        string initial = string.IsNullOrEmpty(profile.Name) ? "Z" : profile.Name.Substring(0, 1).ToUpperInvariant();
        // Null when there is no readable avatar, in which case the paint handler draws the initial
        // on a colored disc.
        Image avImg = GetProfileAvatarImage(profile);
        Label moreBtn = new Label();
        moreBtn.Text = Ui.Glyph("\uE712", "⋮");
        moreBtn.Size = new Size(Ui.S(28), Ui.S(28));
        moreBtn.Location = new Point(w - Ui.S(40), Ui.S(11));
        moreBtn.TextAlign = ContentAlignment.MiddleCenter;
        moreBtn.Font = Ui.HasIconFont ? Ui.Icon(11f) : Ui.Bold(11f);
        moreBtn.ForeColor = Theme.TextSubtle;
        moreBtn.BackColor = Theme.Surface;
        moreBtn.Cursor = Cursors.Hand;
        card.Paint += delegate(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Ui.Quality(g);
            // The inset rectangle leaves room for the drop shadow inside the card bounds. Pressing
            // shrinks it by 1 on every side and skips the shadow, which gives a pushed-in look.
            Rectangle shadow = new Rectangle(Ui.S(4), Ui.S(3), card.Width - Ui.S(9), card.Height - Ui.S(11));
            if (pressed) shadow.Inflate(-Ui.S(1), -Ui.S(1));
            else Ui.DrawShadow(g, shadow, Ui.S(14), hovered ? 8 : 4);
            using (GraphicsPath path = Ui.RoundedRect(shadow, Ui.S(14)))
            using (SolidBrush b = new SolidBrush(Theme.Surface))
            using (Pen p = new Pen(hovered ? Theme.Accent : Theme.Border, hovered ? 1.5f : 1f))
            {
                g.FillPath(b, path); g.DrawPath(p, path);
            }
            int avSize = Ui.S(64);
            // A 64-pixel avatar, centered horizontally and placed 24 below the top of the card
            // face.
            Rectangle av = new Rectangle(shadow.X + (shadow.Width - avSize) / 2, shadow.Y + Ui.S(24), avSize, avSize);
            if (avImg != null)
            {
                // Clip to circle: draw the image inside an ellipse path.
                Ui.DrawCircularImage(g, avImg, av);
                using (Pen ring = new Pen(avColor, 2.5f))
                    g.DrawEllipse(ring, av);
            }
            else
            {
                using (SolidBrush b = new SolidBrush(avColor))
                    g.FillEllipse(b, av);
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(initial, Ui.Bold(20f), Brushes.White, av, sf);
            }

            // Running status dot (bottom right of avatar)
            if (isRun)
            {
                int dotSize = Ui.S(16);
                // The dot sits at the avatar's bottom-right and overhangs it by 2, and its
                // surface-colored ring separates it from the avatar.
                Rectangle dotRect = new Rectangle(av.Right - dotSize + Ui.S(2), av.Bottom - dotSize + Ui.S(2), dotSize, dotSize);
                using (SolidBrush sb = new SolidBrush(Theme.Success))
                using (Pen pw = new Pen(Theme.Surface, 2.5f))
                {
                    g.FillEllipse(sb, dotRect);
                    g.DrawEllipse(pw, dotRect);
                }
            }

            RectangleF nameRect = new RectangleF(shadow.X + Ui.S(10), av.Bottom + Ui.S(10), shadow.Width - Ui.S(20), Ui.S(24));
            using (SolidBrush nb = new SolidBrush(Theme.Text)) // name always high-contrast
            using (StringFormat nameFormat = new StringFormat
            {
                Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
                Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap // never wrap the name
            })
                g.DrawString(profile.Name, Ui.Semi(9.5f), nb, nameRect, nameFormat);

            // Four outcomes: "Running · Default", "Running", "Default", or an empty string, which
            // draws no pill at all.
            string sub = isRun ? (isDef ? "Running · Default" : "Running") : (isDef ? "Default" : "");
            if (!string.IsNullOrEmpty(sub))
            {
                Color pill = isRun ? Theme.Success : Theme.Accent;
                Font f = Ui.Semi(8.5f);
                SizeF sz = g.MeasureString(sub, f, PointF.Empty, StringFormat.GenericTypographic);
                // The pill is the measured text width plus 18, and a corner radius of half its
                // height gives fully round ends.
                int pillW = (int)sz.Width + Ui.S(18), pillH = Ui.S(20);
                Rectangle pr = new Rectangle(shadow.X + (shadow.Width - pillW) / 2, (int)nameRect.Bottom + Ui.S(4), pillW, pillH);
                // The fill is a translucent tint of the pill color, with alpha 48 on the dark
                // theme and 30 on the light one.
                using (GraphicsPath path = Ui.RoundedRect(pr, pillH / 2))
                using (SolidBrush b = new SolidBrush(Color.FromArgb(Theme.Dark ? 48 : 30, pill)))
                    g.FillPath(b, path);
                using (SolidBrush st = new SolidBrush(pill))
                using (StringFormat dotFormat = new StringFormat(StringFormat.GenericTypographic)
                    { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(sub, f, st, pr, dotFormat);
            }
        };
        card.MouseEnter += delegate { hovered = true; card.Invalidate(); };
        // Leaving also clears pressed, so pressing and then dragging off the card drops the pushed
        // look and the release launches nothing.
        card.MouseLeave += delegate { hovered = false; pressed = false; card.Invalidate(); };
        card.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; card.Invalidate(); } };
        // Entering the child button fires the card's MouseLeave, so the button sets hovered again
        // to keep the card highlighted.
        moreBtn.MouseEnter += delegate { hovered = true; moreBtn.ForeColor = Theme.Text; card.Invalidate(); };
        moreBtn.MouseLeave += delegate { moreBtn.ForeColor = Theme.TextSubtle; };

        ProfileItem captured = profile;
        // The menu is built fresh on every open, and its labels use the isRun and isDef values
        // this card was built with. "Quit" appears only for a running profile that this instance
        // tracks in _procs, so a profile seen as running only through its lockfile cannot be
        // closed here.
        Action<Control, Point> showCardMenu = delegate(Control anchor, Point pt)
        {
            var menu = NewMenu();
            var openItem = NewItem(isRun ? "Show Lordatia" : "Open Lordatia");
            openItem.Click += delegate { Launch(captured); };
            var defItem = NewItem(isDef ? "Default profile" : "Set as default");
            defItem.Enabled = !isDef;
            defItem.Click += delegate { SetDefaultProfile(captured.Id); RenderProfiles(); };
            var editItem = NewItem("Edit profile");
            editItem.Click += delegate { ShowProfileDialog(captured); };
            var dirItem = NewItem("Open data folder");
            dirItem.Click += delegate
            {
                // A null directory means GetProfileDir rejected the id, and nothing is opened.
                string dir = LauncherCore.GetProfileDir(_portableRoot, captured.Id);
                if (dir == null) return;
                // The folder is created first so Explorer opens an existing folder even for a
                // profile that has never been launched.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + dir + "\"", UseShellExecute = true });
            };
            menu.Items.Add(openItem); menu.Items.Add(defItem); menu.Items.Add(editItem); menu.Items.Add(dirItem);
            if (isRun && _procs.ContainsKey(captured.Id))
            {
                var closeItem = NewItem("Quit Lordatia");
                closeItem.Click += delegate { CloseProfile(captured); };
                menu.Items.Add(closeItem);
            }
            var deleteItem = NewItem("Delete profile");
            deleteItem.Tag = "danger";
            deleteItem.Click += delegate { DeleteProfile(captured); };
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(deleteItem);
            // Disposal is posted rather than done in Closed, because the menu is still inside its
            // own event when Closed fires.
            menu.Closed += delegate { BeginInvoke((Action)(() => menu.Dispose())); };
            menu.Show(anchor, pt);
        };

        card.MouseUp += delegate(object s, MouseEventArgs e)
        {
            pressed = false; card.Invalidate();
            // A left button counts as a click only when it is released inside the card, so
            // pressing and dragging out cancels the launch.
            if (e.Button == MouseButtons.Left && card.ClientRectangle.Contains(e.Location)) Launch(captured);
            else if (e.Button == MouseButtons.Right) showCardMenu(card, e.Location);
        };
        moreBtn.Click += delegate { showCardMenu(moreBtn, new Point(0, moreBtn.Height)); };
        card.Controls.Add(moreBtn);
        return card;
    }

    /// <summary>
    /// Shares the profile card's size, inset, hover and press scheme but draws a dashed outline; a
    /// left click opens ShowProfileDialog with null, which creates a new profile.
    /// </summary>
    Control CreateAddCard()
    {
        bool hovered = false, pressed = false;
        int w = Ui.S(164), h = Ui.S(184);
        RoundedPanel card = new RoundedPanel();
        card.Size = new Size(w, h);
        card.Margin = new Padding(0, 0, Ui.S(12), Ui.S(12));
        card.BackColor = Theme.Bg;
        card.Cursor = Cursors.Hand;
        card.Paint += delegate(object s, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Ui.Quality(g);
            Rectangle rect = new Rectangle(Ui.S(4), Ui.S(3), card.Width - Ui.S(9), card.Height - Ui.S(11));
            if (pressed) rect.Inflate(-Ui.S(1), -Ui.S(1));
            Color stroke = hovered ? Theme.Accent : Theme.TextMuted;
            using (GraphicsPath path = Ui.RoundedRect(rect, Ui.S(14)))
            using (SolidBrush b = new SolidBrush(hovered ? Theme.AccentSoft : Theme.Bg))
            using (Pen p = new Pen(hovered ? Theme.Accent : Theme.BorderStrong, 1.5f) { DashStyle = DashStyle.Dash })
            { g.FillPath(b, path); g.DrawPath(p, path); }
            int circleSize = Ui.S(64);
            Rectangle circle = new Rectangle(rect.X + (rect.Width - circleSize) / 2, rect.Y + Ui.S(24), circleSize, circleSize);
            using (Pen ring = new Pen(stroke, 1.5f) { DashStyle = hovered ? DashStyle.Solid : DashStyle.Dash })
                g.DrawEllipse(ring, circle);
            using (SolidBrush b = new SolidBrush(stroke))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                // With no icon font, a plain "+" in the regular font takes the glyph's place.
                if (Ui.HasIconFont) g.DrawString("\uE710", Ui.Icon(16f), b, circle, format);
                else g.DrawString("+", Ui.Regular(20f), b, circle, format);
            }
            RectangleF label = new RectangleF(rect.X + Ui.S(10), circle.Bottom + Ui.S(10), rect.Width - Ui.S(20), Ui.S(24));
            using (SolidBrush b = new SolidBrush(stroke))
            using (StringFormat format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString("Add profile", Ui.Semi(9.5f), b, label, format);
        };
        card.MouseEnter += delegate { hovered = true; card.Invalidate(); };
        card.MouseLeave += delegate { hovered = false; pressed = false; card.Invalidate(); };
        card.MouseDown += delegate(object s, MouseEventArgs e) { if (e.Button == MouseButtons.Left) { pressed = true; card.Invalidate(); } };
        card.MouseUp += delegate(object s, MouseEventArgs e)
        {
            pressed = false; card.Invalidate();
            if (e.Button == MouseButtons.Left && card.ClientRectangle.Contains(e.Location)) ShowProfileDialog(null);
        };
        return card;
    }

    /// <summary>
    /// Rebuilt from scratch: one entry per profile, labelled "Show" or "Open" with default and
    /// running suffixes, a separator only when profiles exist, then the fixed entries. The old
    /// items are disposed later because this can run from the menu's own Opening handler, through
    /// OnPollTick.
    /// </summary>
    void RebuildTrayMenu()
    {
        List<IDisposable> dead = new List<IDisposable>();
        foreach (ToolStripItem i in _trayMenu.Items) dead.Add(i);
        _trayMenu.Items.Clear();
        DisposeLater(dead);
        foreach (ProfileItem p in _store.Profiles)
        {
            ProfileItem captured = p;
            bool isDef = string.Equals(p.Id, _store.DefaultProfileId, StringComparison.OrdinalIgnoreCase);
            bool isRun;
            if (!_lastRunningStates.TryGetValue(p.Id, out isRun)) isRun = IsProfileRunning(p.Id);

            string text = (isRun ? "Show: " : "Open: ") + p.Name + (isDef ? " (default)" : "") + (isRun ? " (running)" : "");
            var item = NewItem(text);
            item.Click += delegate { Launch(captured); };
            _trayMenu.Items.Add(item);
        }
        if (_store.Profiles.Count > 0) _trayMenu.Items.Add(new ToolStripSeparator());
        var showItem = NewItem("Show window");
        showItem.Click += delegate { RestoreFromTray(); };
        _trayMenu.Items.Add(showItem);
        var settingsItem = NewItem("Settings");
        settingsItem.Click += delegate { RestoreFromTray(); ShowSettingsDialog(); };
        _trayMenu.Items.Add(settingsItem);
        var exitItem = NewItem("Exit");
        // _reallyExit makes OnFormClosing skip close-to-tray, so Exit always ends the app.
        exitItem.Click += delegate { _reallyExit = true; Close(); };
        _trayMenu.Items.Add(exitItem);
    }

    // ------------------------------------------------------ profile actions

    void Launch(ProfileItem profile)
    {
        // If this instance tracks the profile and it is alive, its first top-level window is
        // focused and nothing new starts. Otherwise a new process is started. If the profile was
        // alive but had no window, the new PID joins the existing record; otherwise tracking
        // restarts with a background watcher.
        try
        {
            ProfileProc pp;
            // Alive only when this instance tracks the profile, so a profile seen as running only
            // through its lockfile goes straight to LaunchProfile.
            bool alive = _procs.TryGetValue(profile.Id, out pp) && IsProfileRunning(profile.Id);
            if (alive)
            {
                // Already open: bring its window forward instead of starting another.
                List<IntPtr> windows = WinWindowHelper.FindTopWindowsForPids(CollectProfilePids(pp));
                if (windows.Count > 0)
                {
                    WinWindowHelper.FocusWindow(windows[0]);
                    return;
                }
            }
            Process proc = LauncherCore.LaunchProfile(_portableRoot, profile, "");
            // A null process means nothing started, and no tracking state is touched.
            if (proc == null) return;
            ProfileProc known;
            if (alive && _procs.TryGetValue(profile.Id, out known))
            {
                lock (known.Pids) known.Pids.Add(proc.Id);
                // Only the PID is kept in the existing record; this extra Process handle is
                // released at once.
                proc.Dispose();
            }
            else
            {
                // Clears any stale record and disposes its handle before the new one replaces it.
                ForgetProfile(profile.Id);
                ProfileProc tracked = new ProfileProc { Root = proc };
                lock (tracked.Pids) tracked.Pids.Add(proc.Id);
                _procs[profile.Id] = tracked;
                // Pick up child processes as they appear in the first seconds after start.
                Thread watcher = new Thread(() =>
                {
                    // Six rounds 400 ms apart, about 2.4 s in all, pick up children spawned after
                    // the start. The locks matter because the UI thread reads the same set in
                    // IsProfileRunning and CollectProfilePids.
                    for (int i = 0; i < 6; i++)
                    {
                        Thread.Sleep(400);
                        try
                        {
                            HashSet<int> seeds = new HashSet<int>();
                            lock (tracked.Pids) foreach (int p in tracked.Pids) seeds.Add(p);
                            HashSet<int> tree = WinWindowHelper.ExpandProcessTree(seeds);
                            lock (tracked.Pids) foreach (int p in tree) tracked.Pids.Add(p);
                        }
                        catch { }
                    }
                });
                // A background thread does not keep the process alive if the app exits during
                // those seconds.
                watcher.IsBackground = true;
                watcher.Start();
            }
            // A full render re-reads every running state and rebuilds the tray menu, too.
            RenderProfiles();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Failed to launch Lordatia:\n\n" + ex.Message, "Lordatia Portable", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    void SetDefaultProfile(string id)
    {
        // A null id is stored as an empty string; the store is saved, then the protocol handler is
        // registered again for the launcher executable.
        _store.DefaultProfileId = id ?? "";
        _store.Save(_profilesPath);
        LauncherCore.RegisterProtocolHandler(_launcherExe);
    }

    void CloseProfile(ProfileItem profile)
    {
        ProfileProc pp;
        if (!_procs.TryGetValue(profile.Id, out pp)) return;
        // The PID tree is collected on the UI thread before the worker starts, and appDir is
        // copied into a local so the worker reads no form state.
        HashSet<int> all = CollectProfilePids(pp);
        string appDir = _appDir;
        Thread closer = new Thread(delegate()
        {
            try
            {
                // Ask the tray icons to clean up first, give them a moment, then kill the tree.
                List<int> signalled = WinWindowHelper.SignalTrayCleanup(all);
                // Waits while any signalled PID is still live, up to 15 checks 100 ms apart, about
                // 1.5 s. If nothing was signalled, Exists is false at once and the kill follows
                // with no wait.
                for (int i = 0; i < 15 && signalled.Exists(pid => WinWindowHelper.IsLiveProcessInDir(pid, appDir)); i++)
                    Thread.Sleep(100);
                KillPids(all, appDir);
            }
            catch { }
            // The grid refresh is marshalled back to the UI thread; the catch covers a form whose
            // handle is already gone.
            try { BeginInvoke((Action)RenderProfiles); } catch { }
        });
        closer.IsBackground = true;
        closer.Start();
    }

    void DeleteProfile(ProfileItem profile)
    {
        // Steps run in order: refuse while running, confirm, resolve the folder, delete it with
        // retries, and only then drop the profile from memory and the store.
        if (IsProfileRunning(profile.Id))
        {
            MessageBox.Show("Profile '" + profile.Name + "' is running.\n\nQuit Lordatia for this profile first, then delete it.",
                "Lordatia Portable", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (MessageBox.Show("Delete profile '" + profile.Name + "'?\n\nThis permanently removes its login and all local data.",
                "Delete profile", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        string dir = LauncherCore.GetProfileDir(_portableRoot, profile.Id);
        // An id that GetProfileDir rejects aborts the delete before any file is touched.
        if (dir == null)
        {
            MessageBox.Show("This profile has an invalid id ('" + profile.Id + "'), so its folder was not touched.",
                "Lordatia Portable", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        Exception lastError = null;
        // Up to 10 attempts 200 ms apart, about 2 s, for deletes that fail at first; the loop ends
        // early once the folder is gone.
        for (int attempt = 0; attempt < 10 && Directory.Exists(dir); attempt++)
        {
            try
            {
                Directory.Delete(dir, true);
                lastError = null;
            }
            catch (Exception ex)
            {
                lastError = ex;
                Thread.Sleep(200);
            }
        }
        // If the folder still exists, the profile stays in the store and the grid is re-rendered
        // to match what remains.
        if (Directory.Exists(dir))
        {
            MessageBox.Show("Could not delete the profile folder:\n\n" + (lastError != null ? lastError.Message : "Unknown error.") +
                "\n\nQuit Lordatia for this profile and try again.", "Lordatia Portable", MessageBoxButtons.OK, MessageBoxIcon.Error);
            RenderProfiles();
            return;
        }

        ForgetProfile(profile.Id);
        _lastRunningStates.Remove(profile.Id);
        _store.Profiles.Remove(profile);
        // Deleting the default makes the first remaining profile the default, or empty when none
        // are left; SetDefaultProfile saves the store, otherwise it is saved here.
        if (string.Equals(_store.DefaultProfileId, profile.Id, StringComparison.OrdinalIgnoreCase))
            SetDefaultProfile(_store.Profiles.Count > 0 ? _store.Profiles[0].Id : "");
        else
            _store.Save(_profilesPath);
        RenderProfiles();
    }
}
