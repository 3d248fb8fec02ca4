/*
 * PanelWindow is a top-level layered window that never takes activation. It serves either as the
 * fold tab or as the main panel. Its content is always drawn by PaintPanel into the LayerBuffer at
 * the current opacity. Extra overrides all drawing; otherwise the panel defers to Model.Paint and
 * the tab draws its own gear, grip dots and fold chevron in a 28×106 design space. ActionButton
 * paints nothing itself. Its parent calls Render, a 16 ms timer eases the hover highlight, and
 * every invalidation is passed on to the parent.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// The folded tab and main panel are separate top-level layered windows.
class PanelWindow : Control, ILayerWindow
{
    // Native, non-focusable overlay windows with the per-pixel alpha cutout.
    internal const int NoActivate = 0x08000000, ToolWindow = 0x80, Topmost = 0x8;
    internal const int Layered = 0x80000, Transparent = 0x20;
    readonly bool tab;
    readonly LayerBuffer layer = new LayerBuffer();
    byte opacity = 255;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr h, int cmd);
    public Action<Graphics> Extra;
    public bool Folded, LeftSide, Editing;
    public Hunt Model;

    public PanelWindow(bool isTab)
    {
        tab = isTab; Visible = false; SetTopLevel(true); BackColor = Theme.C(Theme.Bg);
        DoubleBuffered = true; SetStyle(ControlStyles.Selectable, false);
        if (tab) { Cursor = Cursors.Hand; AccessibleName = "설정, 위치 이동, 접기 및 펼치기"; }
    }

    protected override CreateParams CreateParams
    {
        get {
            CreateParams p = base.CreateParams;
            // Never steal foreground from the game.
            p.Style = unchecked((int)0x80000000); p.ExStyle = NoActivate | Layered | ToolWindow | Topmost | (tab ? 0 : Transparent);
            return p;
        }
    }

    protected override void Dispose(bool disposing) { if (disposing) layer.Dispose(); base.Dispose(disposing); }

    protected override void WndProc(ref Message m)
    {
        if (m.Msg == 0x0021) { m.Result = (IntPtr)3; return; } // MA_NOACTIVATE.
        base.WndProc(ref m);
    }

    /// <summary>
    /// When the window is hidden, the alpha is only stored and takes effect at the next Frame.
    /// </summary>
    public void Opacity(byte alpha)
    {
        opacity = alpha;
        if (Visible) Frame();
    }

    // Atomically update the surface, stored source rectangle, and alpha.
    public void Present(Rectangle bounds, byte alpha)
    {
        opacity = alpha;
        layer.RenderAt(this, bounds, PaintPanel, opacity);
        // Syncs the control's Bounds with the native window's position after the layered update.
        UpdateBounds();
        if (!Visible) ShowWindow(Handle, 4);
    }

    public void Reveal(bool show)
    {
        // Renders before showing so the first visible frame already has content. 4 and 0 are the
        // Win32 codes for show without activating and for hide.
        if (show) Frame();
        ShowWindow(Handle, show ? 4 : 0);
        if (show) Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // A layered window does not use the paint surface, so a paint request just re-renders the
        // layer.
        if (Visible) Frame();
    }

    public Bitmap Frame()
    {
        layer.Render(this, PaintPanel, opacity);
        return layer.Surface;
    }

    void PaintPanel(Graphics g)
    {
        // Everything after this is in design units, multiplied by Theme.Scale.
        g.ScaleTransform(Theme.Scale, Theme.Scale);
        if (Extra != null) { Extra(g); return; }
        if (!tab) { Model.Paint(g); return; }
        Theme.Surface(g, 28, 106, 9, 0x14171D, 0);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen gear = new Pen(Theme.C(Editing ? Theme.Gold : Theme.Text), 1.5f))
        {
            gear.StartCap = gear.EndCap = LineCap.Round;
            // Draws a gear: an outer ring of radius 5.5, a hub of radius 2 and eight short teeth
            // at 45° steps, all around (13.5, 15.5).
            g.DrawEllipse(gear, 8, 10, 11, 11);
            g.DrawEllipse(gear, 11.5f, 13.5f, 4, 4);
            for (int a = 0; a < 8; a++)
            {
                double v = a * Math.PI / 4; float cos = (float)Math.Cos(v), sin = (float)Math.Sin(v);
                g.DrawLine(gear, 13.5f + 5.5f * cos, 15.5f + 5.5f * sin,
                    13.5f + 7 * cos, 15.5f + 7 * sin);
            }
        }
        Theme.Rule(g, 5, 32, 17);
        // Two-column grip dots, then the fold chevron.
        using (SolidBrush dot = new SolidBrush(Theme.C(Theme.Muted)))
        {
            // Draws columns at x 10 and 16 and rows at y 44, 49, 54 and 59, for eight dots.
            for (int column = 10; column <= 16; column += 6)
                for (int row = 44; row <= 60; row += 5)
                    g.FillEllipse(dot, column, row, 3, 3);
            using (Pen gold = new Pen(Theme.C(Theme.Gold), 2))
            {
                // The chevron points left when this is −3, for example when the panel is folded on
                // the right side. It points right when Folded and LeftSide are equal.
                int shift = Folded != LeftSide ? -3 : 3;
                g.DrawLines(gold, new[] { new Point(14 - shift, 79), new Point(14 + shift, 85),
                    new Point(14 - shift, 91) });
            }
        }
    }
}

// Owner-drawn command button with an animated hover highlight.
class ActionButton : Button
{
    public Action<Graphics, bool> Draw;
    bool hover;
    float light;
    readonly Timer tween = new Timer { Interval = 16 };
    public ActionButton()
    {
        FlatStyle = FlatStyle.Flat; DoubleBuffered = true; Cursor = Cursors.Hand;
        tween.Tick += delegate {
            // Each tick closes 36% of the remaining distance to the target. Starting from 0, the
            // gap is about 0.028 after eight ticks, so the value snaps to its target in about 130
            // ms.
            light += ((hover ? 1 : 0) - light) * 0.36f;
            if (Math.Abs(light - (hover ? 1 : 0)) < .03f) { light = hover ? 1 : 0; tween.Stop(); }
            Invalidate();
        };
    }
    protected override void Dispose(bool disposing) { if (disposing) tween.Dispose(); base.Dispose(disposing); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; tween.Start(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; tween.Start(); }
    protected override void OnInvalidated(InvalidateEventArgs e)
    {
        base.OnInvalidated(e);
        // The parent draws this button through Render, so the parent must repaint the same area.
        if (Parent != null) Parent.Invalidate(Bounds);
    }
    /// <summary>
    /// Clears the highlight at once, without animating.
    /// </summary>
    public void ResetHover() { hover = false; light = 0; tween.Stop(); }
    // Painting happens in Render, called by the parent.
    protected override void OnPaintBackground(PaintEventArgs e) { }
    protected override void OnPaint(PaintEventArgs e) { }
    public void Render(Graphics g)
    {
        GraphicsState saved = g.Save();
        g.TranslateTransform(Left, Top);
        g.SetClip(ClientRectangle, CombineMode.Intersect);
        g.ScaleTransform(Theme.Scale, Theme.Scale);
        // Draw must be set before Render runs. It draws in design units local to the button.
        Draw(g, hover);
        g.Restore(saved);
        // The highlight is drawn in parent coordinates after the restore, with at most 19 of 255
        // alpha in a warm tint.
        if (light > 0) using (GraphicsPath path = Theme.Shape(Left + 1, Top + 1,
            Width - 2, Height - 2, Theme.Px(8)))
        using (SolidBrush shade = new SolidBrush(Color.FromArgb((int)(light * 19), 255, 235, 188)))
            g.FillPath(shade, path);
        if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(g, Bounds, Color.White, BackColor);
    }
}
