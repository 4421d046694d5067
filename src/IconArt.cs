using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace WelsaNo;

// MoCapture app icon: green rounded square + white four-arc ring + "M".
public static class IconArt
{
    const float CornerRadius = 22f;      // squircle corner radius (of 100)
    const float Radius = 40f;            // ring path centre radius (of 100)
    const float RingStroke = 6f;         // white arc stroke width (of 100)
    const float GapDegrees = 24f;        // per-arc angular gap (degrees)
    const float MStroke = 10f;           // "M" stroke width (of 100)

    /// <summary>
    /// Points are in the same 0–100 units, relative to the centre, with y pointing down.
    /// </summary>
    static readonly PointF[] Letter =
    [
        new(-20f, 20f), new(-20f, -20f), new(0f, 3f),
        new(20f, -20f), new(20f, 20f),
    ];

    /// <summary>
    /// This is the distance from the centre to a corner point (±20, ±20), the letter's farthest
    /// extent.
    /// </summary>
    static readonly float LetterRadius = MathF.Sqrt(800f); // ±20 units ⇒ ≈28.28

    public static readonly int[] IcoSizes = [16, 20, 24, 32, 48, 64, 128, 256];

    // White "M" on a green squircle, surrounded by a ring of four white arcs
    // separated by angular gaps (24° at 32px and above).
    public static Bitmap Render(int size)
    {
        // The caller owns and disposes the returned bitmap.
        Bitmap bmp = new(size, size, PixelFormat.Format32bppArgb);
        using Graphics g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.Clear(Color.Transparent);

        float s = size;
        float unit = s / 100f;
        float cx = s / 2f, cy = s / 2f;

        DrawBackground(g, s);

        // Small sizes get a minimum stroke width and wider arc gaps so the
        // ring and the letter stay readable.
        bool tiny = size <= 20;
        float ringPx = size >= 32 ? RingStroke * unit
            : size >= 24 ? 7f * unit
            : Math.Max(2f, RingStroke * unit);

        float letterPx = tiny ? Math.Max(2f, MStroke * unit) : MStroke * unit;

        float gap = size >= 32 ? GapDegrees
            : size >= 24 ? 28f
            : Math.Max(GapDegrees, MinGapDegrees(Radius * unit));
        float ls = FittedLetterScale(unit, ringPx, letterPx);

        DrawRing(g, cx, cy, Radius * unit, ringPx, gap);
        DrawLetter(g, cx, cy, unit * ls, letterPx);
        return bmp;
    }

    static void DrawBackground(Graphics g, float s)
    {
        using GraphicsPath path = RoundedRect(new RectangleF(0, 0, s, s), s * CornerRadius / 100f);

        // Base fill 90° (top→bottom) ramp: #3DDC97 → #17A86F.
        using (LinearGradientBrush baseFill = new(
            new RectangleF(0, -1, s, s + 2), Color.FromArgb(0xFF, 0x3D, 0xDC, 0x97), Color.FromArgb(0xFF, 0x17, 0xA8, 0x6F), 90f))
        {
            // The gradient rectangle extends one pixel past each edge, and flipping instead of
            // tiling keeps edge pixels from taking the opposite end colour.
            baseFill.WrapMode = WrapMode.TileFlipXY;

            g.FillPath(baseFill, path);
        }

        // Clip the specular highlight inside the rounded-corner path,
        // restoring the previous clip afterwards.
        var saved = g.Clip;
        g.SetClip(path);

        // Specular top highlight 90° ramp: #FFFFFF@≈0.15→#FFFFFF@0 over the top 55%.
        using (LinearGradientBrush spec = new(
            new RectangleF(0, -1, s, s * 0.55f + 1), Color.FromArgb(38, 0xFF, 0xFF, 0xFF), Color.FromArgb(0, 0xFF, 0xFF, 0xFF), 90f))
        {
            spec.WrapMode = WrapMode.TileFlipXY;
            g.FillRectangle(spec, 0, 0, s, s * 0.55f);
        }
        // The caller's clip is restored so later drawing is not confined to the squircle.
        g.Clip = saved;
    }

    static void DrawRing(Graphics g, float cx, float cy, float radius, float stroke, float gapDegrees)
    {
        // Starting each arc at gap/2 centres the four gaps on 0°, 90°, 180° and 270°.
        float arc = 90f - gapDegrees; // each arc spans 90 − gap
        RectangleF bounds = new(cx - radius, cy - radius, radius * 2f, radius * 2f);
        using (Pen pen = new(Color.White, stroke))
        {
            for (int k = 0; k < 4; k++)
                g.DrawArc(pen, bounds, gapDegrees / 2f + k * 90f, arc);
        }
    }

    static void DrawLetter(Graphics g, float cx, float cy, float unit, float stroke)
    {
        PointF[] pts = new PointF[Letter.Length];
        for (int i = 0; i < Letter.Length; i++)
            pts[i] = new PointF(cx + Letter[i].X * unit, cy + Letter[i].Y * unit);

        using Pen pen = new(Color.White, stroke)
        {
            StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round,
        };
        g.DrawLines(pen, pts);
    }

    // Angular gap that leaves a chord of about 2 px between arcs: a chord of
    // length L in a circle of radius R subtends about 57.296·L/R degrees.
    // Capped at 60°; a radius under half a pixel yields 90°.
    static float MinGapDegrees(float radiusPx)
    {
        if (radiusPx < 0.5f) return 90f;
        float chordArcDeg = 2f / radiusPx * 57.295776f;
        return Math.Min(60f, chordArcDeg);
    }

    // Scale "M" (±20 units) so the glyph + stroke keep a ≥ 1px gap from the
    // ring (centre Radius, inner edge at Radius − stroke/2).
    static float FittedLetterScale(float unit, float ringPx, float letterPx)
    {
        // Available half-size for the letter. At 16px: 6.4 − 1 − 1 − 1 = 3.4, against 28.28 × 0.16
        // ≈ 4.53, giving a scale ≈ 0.75.
        float fit = Radius * unit - ringPx / 2f - letterPx / 2f - 1f;
        // The ring leaves no room, so the letter keeps the minimum half scale.
        if (fit <= 0f) return 0.5f;
        return Math.Clamp(fit / (LetterRadius * unit), 0.5f, 1f);
    }

    static GraphicsPath RoundedRect(RectangleF r, float radius)
    {
        float d = radius * 2f;
        GraphicsPath path = new();
        path.AddArc(r.X, r.Y, d, d, 180f, 90f);
        path.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
        path.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
        path.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
        path.CloseFigure();
        return path;
    }

    // Assemble a multi-size .ico from our vector-rendered PNG frames.
    public static byte[] BuildIco(params int[] sizes)
    {
        var images = new System.Collections.Generic.List<(int Size, byte[] Png)>();
        foreach (int sz in sizes)
        {
            using Bitmap bmp = Render(sz);
            using MemoryStream ms = new();
            bmp.Save(ms, ImageFormat.Png);
            images.Add((sz, ms.ToArray()));
        }

        using MemoryStream outStream = new();
        using BinaryWriter w = new(outStream, System.Text.Encoding.UTF8, leaveOpen: true);
        w.Write((ushort)0);
        w.Write((ushort)1);
        w.Write((ushort)images.Count);

        // The header is 6 bytes and each directory entry is 16, so the first image starts after
        // both; for the 8 default sizes that is 6 + 128 = 134.
        int offset = 6 + 16 * images.Count;
        foreach (var (sz, png) in images)
        {
            // The ICO width and height fields are one byte each, and 0 stands for 256.
            w.Write((byte)(sz >= 256 ? 0 : sz));
            w.Write((byte)(sz >= 256 ? 0 : sz));
            w.Write((byte)0); w.Write((byte)0);
            // Colour planes are 1, and each frame is 32 bits per pixel.
            w.Write((ushort)1); w.Write((ushort)32);
            w.Write(png.Length);
            w.Write(offset);
            offset += png.Length;
        }
        foreach (var (_, png) in images) w.Write(png);
        return outStream.ToArray();
    }

    public static Icon CreateIcon(params int[] sizes)
    {
        using MemoryStream ms = new(BuildIco(sizes));
        return new Icon(ms);
    }
}
