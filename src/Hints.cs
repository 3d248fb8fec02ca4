/*
 * Shows a hover tooltip for rectangular zones. The owner calls Begin, then calls Add once for each
 * hover zone. Track is called on each pointer move, and a true result means a repaint is needed.
 * Draw then paints the label of whichever zone holds the last tracked point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

public sealed class Hints
{
    /// <summary>
    /// Zones are keyed by bounds, so adding the same rectangle again replaces its label.
    /// </summary>
    private readonly Dictionary<Rectangle, string> zones = new Dictionary<Rectangle, string>();
    private Point pointer = new Point(-1, -1);
    public void Begin() { zones.Clear(); }
    public void Add(Rectangle bounds, string label) { zones[bounds] = label; }
    /// <summary>
    /// Returns the first zone in dictionary order that contains the point, so overlapping zones
    /// give no set winner. Rectangle.Empty means no zone, and a zero-size zone never matches
    /// anyway.
    /// </summary>
    private Rectangle Hit(Point point)
    {
        foreach (Rectangle bounds in zones.Keys)
            if (bounds.Contains(point))
                return bounds;
        return Rectangle.Empty;
    }
    public bool Track(Point point)
    {
        bool changed = Hit(point) != Hit(pointer);
        pointer = point;
        return changed;
    }
    public string Current
    {
        get
        {
            Rectangle bounds = Hit(pointer);
            return bounds.IsEmpty ? "" : zones[bounds];
        }
    }
    public void Draw(Graphics g, int width, int height)
    {
        Rectangle active = Hit(pointer);
        if (active.IsEmpty) return;
        string label = zones[active];
        int tooltipWidth = 20;
        // This is a rough width from the character count. For example, "Save" gives 20 + 4×8 = 52,
        // and each non-ASCII character adds 14.
        foreach (char character in label) tooltipWidth += character > 127 ? 14 : 8;
        // Centres the tooltip on the zone and keeps it 6 px inside the width; if the tooltip is
        // wider than that, Max pins it at x = 6.
        int x = Math.Max(6, Math.Min(width - tooltipWidth - 6,
            active.Left + (active.Width - tooltipWidth) / 2));
        // Goes below the zone when a 5 px gap, the 28 px box and a margin fit, and otherwise sits
        // 5 px above it.
        int y = active.Bottom + 38 < height ? active.Bottom + 5 : active.Top - 33;
        Theme.Box(g, x, y, tooltipWidth, 28, 7, 0xFFFFFF, Theme.Bg);
        Theme.T(g, label, x, y, tooltipWidth, 28, 14, Theme.Bg, true,
            TextFormatFlags.HorizontalCenter);
    }
}
