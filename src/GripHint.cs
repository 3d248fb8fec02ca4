/*
 * Draws a speech-bubble hint that sits beside an edge control and points at it with a tail. It is
 * a top-level window that is never activated. The owner calls Place repeatedly with a millisecond
 * clock. Place keeps the bubble bobbing horizontally, redraws its bitmap only when the tail side
 * changes, and pushes a new layered frame only when that frame would differ. BeginFade starts a
 * 260 ms eased fade-out. The Place call that reaches the end of the fade hides the window through
 * HideHint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public sealed class GripHint : Control
{
    public const int OuterGap = 16;
    const int FadeMs = 260;

    readonly LayerBuffer layer = new LayerBuffer();
    bool tailLeft;
    /// <summary>
    /// A value of -1 means no fade is running, and any other value is the clock time at which the
    /// fade began.
    /// </summary>
    long start = -1;
    [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr hwnd, int command);

    public Bitmap Surface { get; private set; }
    public byte Alpha { get; private set; }
    public bool Fading { get { return start >= 0; } }

    public GripHint()
    {
        Visible = false;
        SetTopLevel(true);
        SetStyle(ControlStyles.Selectable, false);
        AccessibleName = "손잡이를 끌어 위치 이동";
        Size = new Size(Theme.Px(188), Theme.Px(46));
    }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            p.Style = unchecked((int)0x80000000);
            // Transparent lets clicks pass through the hint.
            p.ExStyle = PanelWindow.NoActivate | PanelWindow.Layered | PanelWindow.ToolWindow | PanelWindow.Transparent | PanelWindow.Topmost;
            return p;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { layer.Dispose(); if (Surface != null) Surface.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Draws at four times the final pixel size in a 188×46 design space, then downsamples for
    /// smooth edges. The caller owns the returned bitmap.
    /// </summary>
    Bitmap Render(bool pointLeft)
    {
        PixelFormat format = PixelFormat.Format32bppPArgb;
        Bitmap small = new Bitmap(Width, Height, format);
        using (Bitmap buffer = new Bitmap(Width * 4, Height * 4, format))
        using (Graphics g = Graphics.FromImage(buffer))
        using (GraphicsPath path = new GraphicsPath())
        using (Pen border = new Pen(Theme.C(Theme.Bg), 1.6f))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.ScaleTransform(buffer.Width / 188f, buffer.Height / 46f);
            path.AddArc(2, 2, 24, 24, 180, 90);
            // The right side bulges out to x = 186 between y = 15 and y = 31, forming a tail
            // centred at y = 23.
            path.AddArc(152, 2, 24, 24, 270, 90);
            path.AddLine(176, 14, 176, 15);
            path.AddBezier(176, 15, 176, 18, 186, 21, 186, 23);
            path.AddBezier(186, 23, 186, 25, 176, 28, 176, 31);
            path.AddArc(152, 20, 24, 24, 0, 90);
            path.AddArc(2, 20, 24, 24, 90, 90);
            path.CloseFigure();
            if (pointLeft)
            using (Matrix mirror = new Matrix(-1, 0, 0, 1, 188, 0)) path.Transform(mirror);
            border.LineJoin = LineJoin.Round;
            g.FillPath(Brushes.White, path);
            g.DrawPath(border, path);
            // Shifts the text box right when the tail is on the left, so the text clears it.
            Theme.T(g, "이 손잡이를 끌어 옮기세요", pointLeft ? 12 : 2, 0, 174, 46,
                14, Theme.Bg, true, TextFormatFlags.HorizontalCenter);
            using (Graphics output = Graphics.FromImage(small))
            {
                output.InterpolationMode = InterpolationMode.HighQualityBicubic;
                output.PixelOffsetMode = PixelOffsetMode.Half;
                output.DrawImage(buffer, new Rectangle(0, 0, Width, Height),
                    0, 0, buffer.Width, buffer.Height, GraphicsUnit.Pixel);
            }
        }
        return small;
    }

    void Present(Point at, byte alpha)
    {
        layer.Render(this, delegate(Graphics g) { g.DrawImageUnscaled(Surface, Point.Empty); }, alpha);
        Alpha = alpha;
    }
    public void HideHint()
    {
        start = -1;
        Alpha = 0;
        if (Visible) ShowWindow(Handle, 0); // keep the surface available for a quick return
    }
    /// <summary>
    /// Only a visible hint starts a fade, and calling this again does not restart a fade that is
    /// running.
    /// </summary>
    public void BeginFade(long now) { if (Visible && !Fading) start = now; }

    public void Place(Control edge, bool onLeft, long now)
    {
        // The fade phase runs from 0 to 1 over FadeMs and stays 0 when no fade is running.
        double phase = Fading ? Math.Min(1, (now - start) / (double)FadeMs) : 0;
        if (phase >= 1) { HideHint(); return; }
        // A hint to the left of the edge points its tail right, toward the edge, and a hint to the
        // right points it left.
        bool desired = !onLeft;
        bool changed = Surface == null || desired != tailLeft;
        if (changed)
        {
            if (Surface != null) Surface.Dispose();
            tailLeft = desired;
            Surface = Render(tailLeft);
        }
        // Oscillates between 7 and 13 design pixels with a period of about 2.26 s.
        int gap = Theme.Px(10 + (int)Math.Round(3 * Math.Sin(now / 360.0)));
        Point at = new Point(onLeft ? edge.Left - gap - Width : edge.Right + gap,
            edge.Top + (edge.Height - Height) / 2);
        // Uses a smoothstep ease-out. At phase 0.5 the value is 255 × 0.5, which rounds to 128.
        byte alpha = (byte)Math.Round(255 * (1 - phase * phase * (3 - 2 * phase)));
        if (Location != at) Location = at;
        // Location is set before Present, so the layered frame is drawn at the new position.
        if (changed || !Visible || Alpha != alpha) Present(at, alpha);
        if (!Visible) ShowWindow(Handle, 4);
    }
}
