using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

/// <summary>
/// Draws the game's level cell (60×23: "Lv." in the strokes Reader checks, then the digits) and a
/// screen corner holding it, for the tests that read a level.
/// </summary>
static class Hud
{
    public static readonly Color Back = Color.FromArgb(42, 46, 54);

    public static Bitmap Cell(int level, bool marker = true)
    {
        var cell = new Bitmap(60, 23);
        using (var g = Graphics.FromImage(cell))
        using (var font = new Font("DejaVu Sans", 14, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            g.Clear(Back);
            if (marker)
            {
                g.FillRectangle(Brushes.White, 9, 9, 2, 10);
                g.FillRectangle(Brushes.White, 9, 17, 5, 2);
                for (int y = 10; y <= 16; y++)
                {
                    g.FillRectangle(Brushes.White, 15 + (y - 10) / 2, y, 2, 1);
                    g.FillRectangle(Brushes.White, 20 - (y - 10) / 3, y, 2, 1);
                }
                g.FillRectangle(Brushes.White, 22, 17, 2, 2);
            }
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.DrawString(level.ToString(), font, Brushes.White, 27, 2);
        }
        return cell;
    }

    /// <summary>
    /// A 144×82 corner, as LiveHud copies it, with the cell scaled by scale at (x, y).
    /// </summary>
    public static Bitmap Corner(Bitmap cell, double scale, int x, int y)
    {
        var corner = new Bitmap(144, 82);
        using (var g = Graphics.FromImage(corner))
        {
            g.Clear(Back);
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(cell, new Rectangle(x, y, (int)(60 * scale), (int)(23 * scale)));
        }
        return corner;
    }
}
