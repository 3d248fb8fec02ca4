/*
 * Reads a character level from a screen corner by checking fixed pixel patterns and then running
 * Windows OCR on cleaned-up crops. FromCorner first tries the cell at its usual place 41 pixels
 * above the bottom. If that fails, it searches for the cell at several scales and resizes it to
 * 60×23. Decode checks the cell's marker pixels, sorts the number as two or three digits, and
 * calls Consensus, which runs Text at three brightness thresholds and needs two agreeing reads.
 * Every method returns 0 when no level can be read.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

internal static class Reader
{
    /// <summary>
    /// TryCreateFromUserProfileLanguages returns null when no profile language is supported for
    /// recognition, which makes Text return an empty string.
    /// </summary>
    static readonly OcrEngine engine = OcrEngine.TryCreateFromUserProfileLanguages();
    public static string Text(Bitmap image, Rectangle region, int scale, int threshold)
    {
        if (engine == null) return "";
        using (var work = new Bitmap(region.Width * scale, region.Height * scale))
        {
            using (var g = Graphics.FromImage(work))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, new Rectangle(0, 0, work.Width, work.Height), region, GraphicsUnit.Pixel);
            }
            var data = work.LockBits(new Rectangle(Point.Empty, work.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            var pixels = new byte[data.Stride * data.Height]; Marshal.Copy(data.Scan0, pixels, 0, pixels.Length); work.UnlockBits(data);
            // Each pixel's darkest channel is thresholded so bright glyphs turn black on white.
            // Alpha bytes are left untouched.
            for (int i = 0; i < pixels.Length; i += 4) { byte v = (byte)(Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2])) >= threshold ? 0 : 255); pixels[i] = pixels[i + 1] = pixels[i + 2] = v; }
            using (var software = SoftwareBitmap.CreateCopyFromBuffer(pixels.AsBuffer(), BitmapPixelFormat.Bgra8, work.Width, work.Height))
                return engine.RecognizeAsync(software).AsTask().GetAwaiter().GetResult().Text.Replace(" ", "");
        }
    }

    /// <summary>
    /// Points in the 60×23 cell that should be bright, with gaps listing points that should be
    /// dark. Locate scales both sets and matches them against the image.
    /// </summary>
    static readonly Point[] strokes = {
        new Point(9, 9), new Point(9, 11), new Point(9, 13), new Point(9, 15), new Point(9, 17), new Point(11, 17), new Point(13, 17),
        new Point(15, 10), new Point(16, 12), new Point(17, 15), new Point(18, 16), new Point(20, 10), new Point(19, 13),
        new Point(23, 17), new Point(23, 18) };
    static readonly Point[] gaps = {
        new Point(6, 11), new Point(7, 15), new Point(12, 10), new Point(12, 13), new Point(12, 15),
        new Point(17, 10), new Point(18, 11), new Point(22, 12), new Point(23, 15), new Point(26, 17),
        new Point(11, 20), new Point(19, 20) };

    public static int Level(Bitmap image) { return Decode(image, false); }

    static int Decode(Bitmap image, bool resampled)
    {
        // A 23-pixel-high image is already the cell. Anything else is read with the cell 41 pixels
        // above its bottom edge.
        int offset = image.Height == 23 ? 0 : image.Height - 41;
        if (offset < 0 || image.Width < 60) return 0;
        int marks = 0;
        foreach (var p in new[] { new Point(9, 9), new Point(9, 12), new Point(9, 16), new Point(12, 17), new Point(17, 16), new Point(23, 17), new Point(23, 18) })
        {
            Color mark = image.GetPixel(p.X, offset + p.Y);
            if (Math.Min(mark.R, Math.Min(mark.G, mark.B)) > 125) marks++;
        }
        // At least 6 of the 7 marker points must be bright before any digits are read.
        if (marks < 6) return 0;
        int tens = 0, ones = 0, third = 0, punctuation = 0;
        // Counts bright pixels in three 10-pixel digit columns, and near-black pixels in the third
        // column. Fewer than 3 bright pixels there means a two-digit level.
        for (int x = 28; x < 58; x++)
            for (int y = 4; y <= 18; y++)
            {
                Color p = image.GetPixel(x, offset + y);
                int bright = Math.Min(p.R, Math.Min(p.G, p.B));
                if (x >= 48 && Math.Max(p.R, Math.Max(p.G, p.B)) < 12) punctuation++;
                if (bright < 125) continue;
                if (x < 38) tens++; else if (x < 48) ones++; else third++;
            }
        if (tens < 8 || ones < 8) return 0;
        bool twoDigits = third < 3;
        if (twoDigits && punctuation > 30) return 0;
        if (!twoDigits)
        {
            // Three-digit levels are read directly. A result of -1 (conflicting reads) ends the
            // whole decode as 0.
            int recovered = Consensus(image, new Rectangle(26, offset, 34, 23), 3);
            if (recovered != 0) return Math.Max(0, recovered);
        }
        int digitWidth = twoDigits ? 20 : 30;
        foreach (int spacing in new[] { 0, 2 })
        using (var padded = new Bitmap(10 + digitWidth * 2 + spacing, 23))
        {
            using (var g = Graphics.FromImage(padded))
            {
                g.Clear(Color.Black);
                // The digit strip is drawn twice side by side, so the recognizer should return the
                // digits twice. Consensus then checks that both halves match.
                for (int i = 0; i < 2; i++) g.DrawImage(image, new Rectangle(5 + i * (digitWidth + spacing), 0, digitWidth, 23), new Rectangle(28, offset, digitWidth, 23), GraphicsUnit.Pixel);
            }
            // Extra scales are tried only for resampled two-digit cells. The first non-zero
            // result, including a conflict, ends the search.
            foreach (int scale in resampled && twoDigits ? new[] { 4, 3, 5 } : new[] { 4 })
            {
                int candidate = Consensus(padded, new Rectangle(Point.Empty, padded.Size), twoDigits ? 4 : 6, scale);
                if (candidate != 0) return Math.Max(0, candidate);
            }
        }
        return 0;
    }


    static int Consensus(Bitmap image, Rectangle box, int length, int scale = 4)
    {
        int value = 0, consensus = 0;
        foreach (int threshold in new[] { 125, 150, 170 })
        {
            string digits = Text(image, box, scale, threshold);
            // A length of 3 expects three plain digits. Longer lengths expect a repeat, so "2727"
            // becomes 27, while "2728" is skipped.
            if (digits.Length != length || digits[0] == '0') continue;
            if (length != 3) { string half = digits.Substring(0, length / 2); if (half != digits.Substring(length / 2)) continue; digits = half; }
            if (!int.TryParse(digits, out int candidate) || candidate < 10 || candidate > 300) continue;
            // Two reads that disagree return -1. At least two of the three thresholds must agree
            // on the same value for it to be accepted.
            if (value != 0 && value != candidate) return -1;
            value = candidate; consensus++;
        }
        return consensus >= 2 ? value : 0;
    }

    static int[] Offsets(Point[] mask, double scale, int width)
    {
        // Turns each point's scaled centre into a flat row-major index. At scale 1.5, point (9,9)
        // maps to 14·width+14.
        return Array.ConvertAll(mask, p => (int)((p.Y + .5) * scale) * width + (int)((p.X + .5) * scale));
    }

    static Rectangle Locate(Bitmap area)
    {
        int width = area.Width, height = area.Height;
        var light = new byte[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++) { Color c = area.GetPixel(x, y); light[y * width + x] = Math.Min(c.R, Math.Min(c.G, c.B)); }
        int best = 0; Rectangle bestBox = Rectangle.Empty;
        // Scales are tried in this fixed order. Only a strictly higher score replaces the best, so
        // earlier scales win ties.
        foreach (double scale in new[] { 1.0, 1.25, 1.5, 1.75, 2.0, 0.8, 0.9, 1.1, 1.2, 1.3, 1.4, 1.6, 1.8 })
        {
            int cellWidth = (int)Math.Round(60 * scale), cellHeight = (int)Math.Round(23 * scale);
            int[] stroke = Offsets(strokes, scale, width), gap = Offsets(gaps, scale, width);
            for (int dy = 0; dy <= height - cellHeight; dy++)
            {
                // Only the first 25 horizontal offsets are tried, so the cell must start near the
                // left edge.
                for (int dx = 0; dx <= Math.Min(24, width - cellWidth); dx++)
                {
                    int index = dy * width + dx;
                    // Two stroke points act as a quick reject before full scoring, and at least 12
                    // of the 15 stroke points must exceed 115.
                    if (light[index + stroke[1]] < 105 || light[index + stroke[13]] < 105) continue;
                    int sum = 0, bright = 0;
                    foreach (int offset in stroke) { int v = light[index + offset]; sum += v; if (v > 115) bright++; }
                    if (bright < 12) continue;
                    int empty = 0;
                    foreach (int offset in gap) empty += light[index + offset];
                    // Mean stroke brightness minus mean gap brightness, using integer division. A
                    // match needs at least 68.
                    int score = sum / stroke.Length - empty / gap.Length;
                    if (score >= 68 && score > best) { best = score; bestBox = new Rectangle(dx, dy, cellWidth, cellHeight); }
                }
            }
        }
        return bestBox;
    }

    public static int FromCorner(Bitmap area)
    {
        if (area.Width < 60 || area.Height < 41) return 0;
        int direct = Level(area);
        if (direct != 0) return direct;
        Rectangle box = Locate(area);
        // The default position was already tried by Level, so finding it again means nothing new
        // was found.
        if (box.IsEmpty || box == new Rectangle(0, area.Height - 41, 60, 23)) return 0;
        using (var normal = new Bitmap(60, 23))
        {
            using (var g = Graphics.FromImage(normal))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(area, new Rectangle(0, 0, 60, 23), box, GraphicsUnit.Pixel);
            }
            // Resampled to 60×23, so Decode reads it with offset 0 and can try the extra OCR
            // scales.
            return Decode(normal, true);
        }
    }
}
