/*
 * Draws menu items with a rounded fill behind the hovered enabled item and colors text by enabled
 * state and a "danger" tag, and holds a running profile's root process with a set of process ids.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

sealed class ThemedMenuRenderer : ToolStripProfessionalRenderer
{
    public ThemedMenuRenderer() : base(new ThemedMenuColors()) { RoundedEdges = false; }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Base is never called, so unselected or disabled items get no background drawn here.
        if (e.Item.Selected && e.Item.Enabled)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = new Rectangle(Ui.S(4), Ui.S(2), e.Item.Width - Ui.S(8), e.Item.Height - Ui.S(4));
            using (GraphicsPath path = Ui.RoundedRect(rect, Ui.S(6)))
            using (SolidBrush brush = new SolidBrush(Theme.AccentSoft))
            {
                e.Graphics.FillPath(brush, path);
            }
        }
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled wins over the "danger" tag, which is matched through the tag's string form.
        if (!e.Item.Enabled) e.TextColor = Theme.TextSubtle;
        else if (e.Item.Tag != null && e.Item.Tag.ToString() == "danger") e.TextColor = Theme.Danger;
        else e.TextColor = Theme.Text;
        base.OnRenderItemText(e);
    }
}

sealed class ProfileProc
{
    public Process Root;
    /// <summary>
    /// Adding a pid already present leaves the set unchanged.
    /// </summary>
    public readonly HashSet<int> Pids = new HashSet<int>();
}
