/*
 * Loads and caches avatar images, parses profile colors, and runs the settings dialog and the
 * create/edit profile dialog. Avatars are decoded from an in-memory copy of the file into Bitmaps
 * kept in _avatarCache, keyed by full path and shared by every card that draws them. The profile
 * dialog holds all edits in closure locals (color, picked image, clear flag, preview image) and
 * applies them only on Save. It then clears the avatar cache, writes a resized avatar.png, updates
 * the store, may set the default and re-renders the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

internal sealed partial class ManagerForm
{
    /// <summary>
    /// Disposes every cached image. Cards hold their Image in a paint closure, so the grid must be
    /// re-rendered after this, as ShowProfileDialog does; OnFormClosing calls it during shutdown.
    /// </summary>
    void ClearAvatarCache()
    {
        foreach (Image img in _avatarCache.Values)
            try { img.Dispose(); }
            catch { }
        _avatarCache.Clear();
    }
    Image GetProfileAvatarImage(ProfileItem profile)
    {
        // With no avatar set, the result is null and the card falls back to its initial.
        if (string.IsNullOrEmpty(profile.Avatar)) return null;
        string path = Path.Combine(_portableRoot, "Profiles", profile.Id, profile.Avatar);
        if (!File.Exists(path)) return null;

        Image cached;
        // A cache hit returns the same instance every card uses, so callers must not dispose it;
        // only ClearAvatarCache does.
        if (_avatarCache.TryGetValue(path, out cached)) return cached;

        try
        {
            // Load detached from the file: a Bitmap built with
            // Image.FromFile keeps an exclusive GDI+ hold on the PNG, which
            // would block every future overwrite/delete of the same avatar
            // until this process exits.
            byte[] bytes = File.ReadAllBytes(path);
            using (MemoryStream ms = new MemoryStream(bytes))
            using (Image raw = Image.FromStream(ms))
            {
                Image img = new Bitmap(raw); // copy owned by our cache
                _avatarCache[path] = img;
                return img;
            }
        }
        catch
        {
            return null; // avatar missing/corrupt: caller falls back to the initial
        }
    }

    /// <summary>
    /// Parses an HTML color, falling back to the default blue.
    /// </summary>
    private static Color ParseColor(string hex)
    {
        // Any string FromHtml rejects yields the fixed fallback blue instead of an exception.
        try { return ColorTranslator.FromHtml(hex); }
        catch { return Color.FromArgb(0, 104, 255); }
    }

    /// <summary>
    /// Index 0 is the color for new profiles, and each index sets a swatch position, 38 apart, in
    /// the profile dialog.
    /// </summary>
    static readonly string[] PresetColors = new string[]
    {
        "#0068FF", "#5B72F0", "#E84393", "#FD7014", "#00B894",
        "#6C5CE7", "#E17055", "#0984E3", "#FDCB6E", "#636E72"
    };

    void ShowSettingsDialog()
    {
        using (Form dlg = Ui.CreateDialog("Settings", 420, 264))
        {
            // Places a toggle 372 wide at the given unscaled y and adds it to the dialog.
            Func<string, int, bool, UiToggle> add = (text, y, on) =>
            {
                UiToggle t = new UiToggle();
                t.Text = text; t.Location = new Point(Ui.S(24), Ui.S(y)); t.Size = new Size(Ui.S(372), Ui.S(28)); t.Checked = on;
                dlg.Controls.Add(t);
                return t;
            };
            UiToggle startWin = add("Start with Windows (minimized to tray)", 24, _settings.StartWithWindows);
            UiToggle closeTray = add("Keep running in tray when window is closed", 64, _settings.CloseToTray);
            UiToggle autoLauncher = add("Automatically update this launcher", 104, _settings.AutoUpdateLauncher);
            UiToggle autoLordatia = add("Automatically update Lordatia", 144, _settings.AutoUpdateLordatia);

            UiButton ok = new UiButton();
            ok.Text = "Save"; ok.Kind = UiButtonKind.Primary; ok.DialogResult = DialogResult.OK;
            ok.Size = new Size(Ui.S(96), Ui.S(34)); ok.Location = new Point(Ui.S(300), Ui.S(210));
            UiButton cancel = new UiButton();
            cancel.Text = "Cancel"; cancel.DialogResult = DialogResult.Cancel;
            cancel.Size = new Size(Ui.S(96), Ui.S(34)); cancel.Location = new Point(Ui.S(196), Ui.S(210));
            dlg.Controls.Add(cancel); dlg.Controls.Add(ok);
            dlg.AcceptButton = ok; dlg.CancelButton = cancel;

            // Cancel leaves every setting unchanged.
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            _settings.StartWithWindows = startWin.Checked;
            _settings.CloseToTray = closeTray.Checked;
            _settings.AutoUpdateLauncher = autoLauncher.Checked;
            _settings.AutoUpdateLordatia = autoLordatia.Checked;
            _settings.Save(_settingsPath);
            // Autostart registration follows the saved flag; the constructor applies it again on
            // every start.
            LauncherCore.SetAutostart(_launcherExe, _settings.StartWithWindows);
        }
    }

    /// <summary>
    /// Cover-fit: scaling by the larger ratio fills all 128x128 pixels, centered, and the overflow
    /// is cropped. Example: a 256x128 source gives scale max(0.5, 1) = 1 and is drawn 256x128 at x
    /// = -64, so 64 pixels are cut from each side.
    /// </summary>
    static void SaveResizedAvatar(string srcFile, string destFile)
    {
        // Creates the profile folder, which does not yet exist for a new profile.
        Directory.CreateDirectory(Path.GetDirectoryName(destFile));
        using (Image src = Image.FromFile(srcFile))
        using (Bitmap dst = new Bitmap(128, 128))
        using (Graphics g = Graphics.FromImage(dst))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            float scale = Math.Max(128f / src.Width, 128f / src.Height);
            float sw = src.Width * scale, sh = src.Height * scale;
            g.DrawImage(src, (128f - sw) / 2, (128f - sh) / 2, sw, sh);
            dst.Save(destFile, System.Drawing.Imaging.ImageFormat.Png);
        }
    }

    void ShowProfileDialog(ProfileItem existing)
    {
        // A null profile means "create"; otherwise the fields of the given profile are edited in
        // place on Save.
        bool isEdit = existing != null;

        using (Form dlg = Ui.CreateDialog(isEdit ? "Edit profile" : "New profile", 440, 448))
        {
            Label nameLbl = Ui.CaptionLabel("PROFILE NAME", 24, 20);
            UiTextBox txt = new UiTextBox();
            txt.Location = new Point(Ui.S(24), Ui.S(42)); txt.Size = new Size(Ui.S(392), Ui.S(36));
            txt.Text = isEdit ? existing.Name : "";

            Label colorLbl = Ui.CaptionLabel("AVATAR", 24, 94);
            // The selection lives in these locals until Save, so Cancel discards every change.
            string selectedColor = isEdit ? existing.Color : PresetColors[0];
            string pickedImagePath = null;
            bool clearAvatar = false;

            // When editing, the preview starts from the same cached image the card uses.
            Image previewImg = isEdit ? GetProfileAvatarImage(existing) : null;
            // A picked image belongs to the dialog, unlike the cached one, and is disposed by it.
            Image pickedImg = null;
            dlg.Disposed += delegate { if (pickedImg != null) pickedImg.Dispose(); };
            RoundedPanel previewBox = new RoundedPanel();
            previewBox.Location = new Point(Ui.S(24), Ui.S(228));
            previewBox.Size = new Size(Ui.S(392), Ui.S(60));
            previewBox.BackColor = Theme.Surface;
            previewBox.Paint += delegate(object ps, PaintEventArgs pe)
            {
                Graphics g = pe.Graphics;
                Ui.Quality(g);
                using (GraphicsPath path = Ui.RoundedRect(new Rectangle(0, 0, previewBox.Width - 1, previewBox.Height - 1), Ui.S(10)))
                using (SolidBrush b = new SolidBrush(Theme.SurfaceAlt))
                using (Pen p = new Pen(Theme.Border))
                { g.FillPath(b, path); g.DrawPath(p, path); }
                // With a blank name, the preview shows a placeholder name and its initial.
                string name = string.IsNullOrWhiteSpace(txt.Text) ? "Profile Name" : txt.Text.Trim();
                string initial = name.Substring(0, 1).ToUpperInvariant();
                int sz = Ui.S(38);
                Rectangle av = new Rectangle(Ui.S(14), (previewBox.Height - sz) / 2, sz, sz);
                if (previewImg != null)
                {
                    Ui.DrawCircularImage(g, previewImg, av);
                    using (Pen ring = new Pen(ParseColor(selectedColor), 2f))
                        g.DrawEllipse(ring, av);
                }
                else
                {
                    using (SolidBrush b = new SolidBrush(ParseColor(selectedColor))) g.FillEllipse(b, av);
                    using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(initial, Ui.Bold(9.5f), Brushes.White, av, sf);
                }
                using (SolidBrush b = new SolidBrush(Theme.Text))
                using (StringFormat nameFormat = new StringFormat
                {
                    LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter,
                    FormatFlags = StringFormatFlags.NoWrap // never wrap the preview name
                })
                    g.DrawString(name, Ui.Semi(9.5f), b,
                        new RectangleF(av.Right + Ui.S(12), 0, previewBox.Width - av.Right - Ui.S(24), previewBox.Height), nameFormat);
            };
            txt.TextChanged += delegate { previewBox.Invalidate(); };

            List<Panel> swatches = new List<Panel>();
            for (int i = 0; i < PresetColors.Length; i++)
            {
                string hex = PresetColors[i];
                Panel sw = new Panel();
                // Swatches are 38 apart: the last, at i = 9, sits at x = 24 + 342 = 366.
                sw.Size = new Size(Ui.S(30), Ui.S(30)); sw.Location = new Point(Ui.S(24 + i * 38), Ui.S(116));
                sw.BackColor = Theme.Surface; sw.Cursor = Cursors.Hand;
                sw.Paint += delegate(object ps, PaintEventArgs pe)
                {
                    Ui.Quality(pe.Graphics);
                    using (SolidBrush b = new SolidBrush(ParseColor(hex)))
                        pe.Graphics.FillEllipse(b, 2, 2, sw.Width - 5, sw.Height - 5);
                    // The case-insensitive match lets a stored lowercase hex still show the
                    // selection ring.
                    if (string.Equals(selectedColor, hex, StringComparison.OrdinalIgnoreCase))
                        using (Pen p = new Pen(Theme.Text, 2.5f))
                            pe.Graphics.DrawEllipse(p, 1, 1, sw.Width - 3, sw.Height - 3);
                };
                sw.Click += delegate
                {
                    selectedColor = hex;
                    // Every swatch is repainted, because the previously selected one must lose its
                    // ring.
                    foreach (Panel s in swatches) s.Invalidate();
                    previewBox.Invalidate();
                };
                swatches.Add(sw);
                dlg.Controls.Add(sw);
            }

            UiButton chooseBtn = new UiButton();
            chooseBtn.Text = "Choose image..."; chooseBtn.Font = Ui.Regular(9.5f);
            chooseBtn.Location = new Point(Ui.S(24), Ui.S(160)); chooseBtn.Size = new Size(Ui.S(136), Ui.S(32));
            chooseBtn.Click += delegate
            {
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.ico";
                    if (ofd.ShowDialog(dlg) == DialogResult.OK)
                    {
                        pickedImagePath = ofd.FileName;
                        // Picking an image cancels an earlier "Remove image".
                        clearAvatar = false;
                        // Detached read (Image.FromFile would lock the source).
                        try
                        {
                            byte[] bytes = File.ReadAllBytes(pickedImagePath);
                            using (MemoryStream ms = new MemoryStream(bytes))
                            using (Image raw = Image.FromStream(ms))
                                previewImg = new Bitmap(raw);
                            if (pickedImg != null) pickedImg.Dispose();
                            pickedImg = previewImg;
                            previewBox.Invalidate();
                        }
                        catch { /* unreadable as image: we keep the old preview */ }
                    }
                }
            };
            UiButton clearBtn = new UiButton();
            clearBtn.Text = "Remove image"; clearBtn.Font = Ui.Regular(9.5f);
            clearBtn.Location = new Point(Ui.S(168), Ui.S(160)); clearBtn.Size = new Size(Ui.S(112), Ui.S(32));
            // Removal only resets the dialog state; the file is deleted on Save, and only when
            // editing.
            clearBtn.Click += delegate { pickedImagePath = null; clearAvatar = true; previewImg = null; previewBox.Invalidate(); };
            clearBtn.Click += delegate { if (pickedImg != null) pickedImg.Dispose(); pickedImg = null; };

            Label prevLbl = Ui.CaptionLabel("PREVIEW", 24, 206);

            UiToggle autoStart = new UiToggle();
            autoStart.Text = "Open this profile when the app starts";
            autoStart.Location = new Point(Ui.S(24), Ui.S(308)); autoStart.Size = new Size(Ui.S(392), Ui.S(28));
            autoStart.Checked = isEdit && existing.AutoStart;

            // A new profile starts with the default toggle on only when the store has no profiles
            // yet.
            bool currentlyDefault = isEdit
                ? string.Equals(existing.Id, _store.DefaultProfileId, StringComparison.OrdinalIgnoreCase)
                : _store.Profiles.Count == 0;
            UiToggle defToggle = new UiToggle();
            defToggle.Text = "Set as default (opens lordatia:// links)";
            defToggle.Location = new Point(Ui.S(24), Ui.S(348)); defToggle.Size = new Size(Ui.S(392), Ui.S(28));
            defToggle.Checked = currentlyDefault;
            defToggle.Enabled = !currentlyDefault; // already default: cannot be turned off

            UiButton saveBtn = new UiButton();
            saveBtn.Text = isEdit ? "Save" : "Create"; saveBtn.Kind = UiButtonKind.Primary; saveBtn.DialogResult = DialogResult.OK;
            saveBtn.Size = new Size(Ui.S(124), Ui.S(34)); saveBtn.Location = new Point(Ui.S(292), Ui.S(394));
            UiButton cancelBtn = new UiButton();
            cancelBtn.Text = "Cancel"; cancelBtn.DialogResult = DialogResult.Cancel;
            cancelBtn.Size = new Size(Ui.S(96), Ui.S(34)); cancelBtn.Location = new Point(Ui.S(188), Ui.S(394));

            dlg.Controls.Add(nameLbl); dlg.Controls.Add(txt); dlg.Controls.Add(colorLbl); dlg.Controls.Add(chooseBtn);
            dlg.Controls.Add(clearBtn); dlg.Controls.Add(prevLbl); dlg.Controls.Add(previewBox);
            dlg.Controls.Add(autoStart); dlg.Controls.Add(defToggle); dlg.Controls.Add(cancelBtn); dlg.Controls.Add(saveBtn);

            // Save stays disabled for a blank name and is re-checked on every text change.
            saveBtn.Enabled = !string.IsNullOrWhiteSpace(txt.Text);
            txt.TextChanged += delegate { saveBtn.Enabled = !string.IsNullOrWhiteSpace(txt.Text); };
            dlg.AcceptButton = saveBtn; dlg.CancelButton = cancelBtn;
            dlg.Shown += delegate { txt.FocusInner(); };

            if (dlg.ShowDialog(this) != DialogResult.OK) return;

            string newName = txt.Text.Trim();
            // Checked again after Trim as a guard, since the dialog can also close through
            // AcceptButton.
            if (string.IsNullOrEmpty(newName)) return;

            bool needsDefault = false;
            string defaultId = null;

            // The cache is cleared before the avatar file is rewritten, so the re-render below
            // reloads from disk instead of drawing an older bitmap for the same path.
            ClearAvatarCache();

            if (isEdit)
            {
                existing.Name = newName;
                existing.Color = selectedColor;
                existing.AutoStart = autoStart.Checked;
                // Edited profiles always use the fixed name avatar.png inside their own folder.
                string avatarFile = Path.Combine(_portableRoot, "Profiles", existing.Id, "avatar.png");
                if (!string.IsNullOrEmpty(pickedImagePath))
                {
                    // A failed resize leaves Avatar as it was, so the card keeps its previous
                    // image or initial.
                    try { SaveResizedAvatar(pickedImagePath, avatarFile); existing.Avatar = "avatar.png"; }
                    catch { }
                }
                else if (clearAvatar)
                {
                    existing.Avatar = "";
                    try { if (File.Exists(avatarFile)) File.Delete(avatarFile); } catch { }
                }
            }
            else
            {
                // The id is a sanitized slug of the name plus the current Unix time in
                // milliseconds, which keeps two profiles with the same name apart.
                string id = "profile_" + LauncherCore.SanitizeSlug(newName) + "_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                string avatar = "";
                if (!string.IsNullOrEmpty(pickedImagePath))
                {
                    string avatarFile = Path.Combine(_portableRoot, "Profiles", id, "avatar.png");
                    try { SaveResizedAvatar(pickedImagePath, avatarFile); avatar = "avatar.png"; }
                    catch { }
                }

                ProfileItem item = new ProfileItem();
                item.Id = id;
                item.Name = newName;
                item.Color = selectedColor;
                item.Avatar = avatar;
                item.AutoStart = autoStart.Checked;
                item.CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                _store.Profiles.Add(item);

                // A new profile becomes the default when toggled, or when no valid default exists,
                // either empty or pointing at a profile no longer in the store.
                needsDefault = defToggle.Checked || string.IsNullOrEmpty(_store.DefaultProfileId) || _store.FindById(_store.DefaultProfileId) == null;
                defaultId = item.Id;
            }

            // When editing, only a toggle switched on now counts; the toggle is disabled when the
            // profile is already the default.
            if (isEdit && defToggle.Checked && !currentlyDefault)
            {
                needsDefault = true;
                defaultId = existing.Id;
            }

            // The profile list is saved first; SetDefaultProfile then saves it again with the new
            // default id.
            _store.Save(_profilesPath);
            if (needsDefault) SetDefaultProfile(defaultId);

            RenderProfiles();
        }
    }
}
