/*
 * Holds the shared palette as 0xRRGGBB integers and the scale helpers between design units and
 * device pixels. It also loads two embedded font faces once, when the type is first used, and
 * provides drawing helpers for rounded shapes, rimmed surfaces, boxes and text. Callers that pass
 * design units scale the Graphics by Scale themselves.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Centralised but deliberately small palette and text utilities.
internal static class Theme
{
    public const int Bg = 0x090C11;
    public const int Card = 0x12171E;
    public const int Text = 0xECE8E1;
    public const int Gold = 0xC8A464;
    public const int Line = 0x252930;
    public const int Label = 0xB9B4AB;
    public const int Muted = 0x99A1AA;
    public const int Ink = 0x0B0D10;

    public static float Scale = 1;
    static readonly PrivateFontCollection[] families = {
        new PrivateFontCollection(), new PrivateFontCollection() };
    /// <summary>
    /// Fonts are cached per weight and pixel size and are never disposed. A size of 30 or more
    /// falls outside this array.
    /// </summary>
    static readonly Font[,] cache = new Font[2, 30];
    /// <summary>
    /// Mono's libgdiplus draws a private collection's fonts as empty boxes, so under Mono the
    /// installed family of the same name (Debian's fonts-nanum) is used, bold for the semibold face.
    /// </summary>
    static readonly bool Mono = Type.GetType("Mono.Runtime") != null;
    public static int Px(int value)
    {
        // Rounds halves away from zero. For example, 10 × 1.25 = 12.5 becomes 13.
        return (int)Math.Round(value * Scale, MidpointRounding.AwayFromZero);
    }
    /// <summary>
    /// Rounds to even by default. For example, 13 / 1.25 = 10.4 becomes 10.
    /// </summary>
    public static int Dip(int value) { return (int)Math.Round(value / Scale); }

    static Theme()
    {
        for (int weight = 0; weight < 2; weight++)
        {
            // Weight 0 reads the "regular" resource and weight 1 reads "semibold". A missing
            // resource makes the type initializer fail.
            Stream stream = typeof(Theme).Assembly.GetManifestResourceStream(weight == 0 ? "regular" : "semibold");
            using (stream)
            {
                byte[] data = new BinaryReader(stream).ReadBytes((int)stream.Length);
                // The unmanaged copy is not freed, because memory fonts read from this buffer for
                // as long as the collection is in use.
                IntPtr buffer = Marshal.AllocHGlobal(data.Length);
                Marshal.Copy(data, 0, buffer, data.Length);
                families[weight].AddMemoryFont(buffer, data.Length);
            }
        }
    }

    /// <summary>
    /// Color.FromArgb(int) takes alpha from the top byte, which is 0 for these constants, so the
    /// alpha is forced to 255.
    /// </summary>
    public static Color C(int n) { return Color.FromArgb(255, Color.FromArgb(n)); }

    /// <summary>
    /// Builds a rounded rectangle with corner radius r. Each corner arc has diameter 2r, so w and h
    /// should be at least 2r.
    /// </summary>
    public static GraphicsPath Shape(int x, int y, int w, int h, int r)
    {
        GraphicsPath p = new GraphicsPath();
        int d = r * 2;
        p.AddArc(x, y, d, d, 180, 90);
        p.AddArc(x + w - d, y, d, d, 270, 90);
        p.AddArc(x + w - d, y + h - d, d, d, 0, 90);
        p.AddArc(x, y + h - d, d, d, 90, 90);
        p.CloseFigure();
        return p;
    }

    // A one-pixel rim around the body; the optional footer fills the bottom band.
    public static void Surface(Graphics g, int width, int height, int radius,
        int fill, int footer = 0)
    {
        GraphicsState saved = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        // Fills the full outline in the rim colour first. The body inset by one pixel then leaves
        // a one-pixel rim showing.
        using (SolidBrush rim = new SolidBrush(C(0x424B59)))
        using (GraphicsPath outer = Shape(0, 0, width, height, radius))
            g.FillPath(rim, outer);
        using (GraphicsPath inner = Shape(1, 1, width - 2, height - 2, radius - 1))
        using (SolidBrush body = new SolidBrush(C(fill)))
        {
            g.FillPath(body, inner);
            if (footer != 0)
            {
                // The clip covers the bottom 55 pixels. Filling the inner path again keeps the
                // footer's rounded bottom corners.
                g.SetClip(new Rectangle(1, height - 56, width - 2, 55),
                    CombineMode.Intersect);
                using (SolidBrush brush = new SolidBrush(C(footer)))
                    g.FillPath(brush, inner);
            }
        }
        // Restoring also clears the footer clip and the smoothing modes set above.
        g.Restore(saved);
    }

    /// <summary>
    /// Leaves the AntiAlias smoothing mode set on the caller's Graphics.
    /// </summary>
    public static void Box(Graphics g, int x, int y, int w, int h, int r, int fill, int border)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Shrinks the shape by one pixel so the one-pixel border stroke stays inside w × h.
        using (GraphicsPath path = Shape(x, y, w - 1, h - 1, r))
        using (SolidBrush brush = new SolidBrush(C(fill)))
        using (Pen pen = new Pen(C(border)))
        { g.FillPath(brush, path); g.DrawPath(pen, path); }
    }

    public static void T(Graphics g, string text, int x, int y, int w, int h,
        int size, int color, bool bold = false, TextFormatFlags align = TextFormatFlags.Default)
    {
        // Weight comes from picking the semibold family, so the style stays Regular. Pixel units
        // make size a pixel height under the current transform.
        Font font = cache[bold ? 1 : 0, size] ??
            (cache[bold ? 1 : 0, size] = Mono ? new Font(families[bold ? 1 : 0].Families[0].Name, size,
            bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel) : new Font(families[bold ? 1 : 0].Families[0], size,
            FontStyle.Regular, GraphicsUnit.Pixel));
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        using (SolidBrush brush = new SolidBrush(C(color)))
        using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
        {
            // Only exact Right or HorizontalCenter values are recognised. Any other flag, or any
            // combination of flags, gives left alignment.
            format.Alignment = align == TextFormatFlags.Right ? StringAlignment.Far
                : (align == TextFormatFlags.HorizontalCenter ? StringAlignment.Center : StringAlignment.Near);
            format.LineAlignment = StringAlignment.Center;
            format.FormatFlags = StringFormatFlags.NoWrap;
            format.Trimming = StringTrimming.EllipsisCharacter;
            g.DrawString(text, font, brush, new RectangleF(x, y, w, h), format);
        }
    }

    // A thumb-tack vector.
    public static void Pin(Graphics g, int x, int y)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (Pen pen = new Pen(C(Gold), 1.7f))
        {
            // The 250° arc leaves an opening at the bottom where the two point lines meet.
            g.DrawArc(pen, x - 8, y - 9, 16, 16, 145, 250);
            g.DrawLines(pen, new[] { new Point(x - 7, y + 3), new Point(x, y + 11),
                new Point(x + 7, y + 3) });
            g.DrawEllipse(pen, x - 3, y - 4, 6, 6);
        }
    }

    public static void Rule(Graphics g, int x, int y, int w)
    {
        using (Pen pen = new Pen(C(Line))) g.DrawLine(pen, x, y, x + w, y);
    }
}
