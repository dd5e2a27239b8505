using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using SixLabors.ImageSharp.PixelFormats;

/// <summary>A decoded image: 32-bit pixels, row by row with no padding, in the order B,G,R,A
/// with straight alpha (the Format32bppArgb LockBits layout).</summary>
internal sealed class RawImage {
    public readonly int Width, Height;
    public readonly byte[] Pixels;

    /// <summary>A fully transparent image.</summary>
    public RawImage(int width, int height) {
        Width = width; Height = height;
        Pixels = new byte[width * height * 4];
    }

    /// <summary>Decodes a file, or returns null when it cannot be read or decoded. The bytes are
    /// read first, so the file is not left locked.</summary>
    public static RawImage Load(string path) {
        byte[] data;
        try { data = File.ReadAllBytes(path); } catch { return null; }
        return FromBytes(data);
    }

    /// <summary>Decodes PNG, JPEG, GIF (first frame), TIFF, BMP or WebP bytes; null on failure.
    /// The format is taken from the content: WebP goes to ImageSharp, the rest to GDI+.</summary>
    public static RawImage FromBytes(byte[] data) {
        if (data == null) return null;
        try {
            if (IsWebP(data))
                using (var img = SixLabors.ImageSharp.Image.Load<Bgra32>(data)) {
                    var raw = new RawImage(img.Width, img.Height);
                    img.CopyPixelDataTo(new Span<byte>(raw.Pixels));
                    return raw;
                }
            using (var stream = new MemoryStream(data))
            using (var bmp = new Bitmap(stream))
                return FromBitmap(bmp);
        } catch { return null; }
    }

    static bool IsWebP(byte[] d) =>
        d.Length >= 12 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F'
        && d[8] == 'W' && d[9] == 'E' && d[10] == 'B' && d[11] == 'P';

    /// <summary>A copy of the bitmap's pixels.</summary>
    public static RawImage FromBitmap(Bitmap bmp) {
        var raw = new RawImage(bmp.Width, bmp.Height);
        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try {
            for (int y = 0; y < raw.Height; y++)
                Marshal.Copy(bd.Scan0 + y * bd.Stride, raw.Pixels, y * raw.Width * 4, raw.Width * 4);
        } finally { bmp.UnlockBits(bd); }
        return raw;
    }

    /// <summary>A new Format32bppArgb bitmap of r, pixel for pixel; throws if r leaves the image.</summary>
    public Bitmap Crop(Rectangle r) {
        if (!new Rectangle(0, 0, Width, Height).Contains(r) || r.Width <= 0 || r.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(r), $"{r} is outside the {Width}×{Height} image");
        var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format32bppArgb);
        BitmapData bd = bmp.LockBits(new Rectangle(0, 0, r.Width, r.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try {
            for (int y = 0; y < r.Height; y++)
                Marshal.Copy(Pixels, ((r.Y + y) * Width + r.X) * 4, bd.Scan0 + y * bd.Stride, r.Width * 4);
        } finally { bmp.UnlockBits(bd); }
        return bmp;
    }

    public Bitmap ToBitmap() => Crop(new Rectangle(0, 0, Width, Height));

    /// <summary>True if any pixel of r (clipped to the image) has alpha above threshold.</summary>
    public bool HasVisiblePixels(Rectangle r, int threshold) {
        r.Intersect(new Rectangle(0, 0, Width, Height));
        for (int y = r.Top; y < r.Bottom; y++)
            for (int x = r.Left; x < r.Right; x++)
                if (Pixels[(y * Width + x) * 4 + 3] > threshold) return true;
        return false;
    }

    public int AlphaAt(int x, int y) => Pixels[(y * Width + x) * 4 + 3];

    /// <summary>Writes an RGBA PNG, replacing any existing file.</summary>
    public void WritePng(string path) {
        using (Bitmap bmp = ToBitmap()) bmp.Save(path, ImageFormat.Png);
    }
}

/// <summary>One decoded sheet file plus its alpha plane, which outlives the pixels.</summary>
internal sealed class SpriteSheet {
    public readonly int Width, Height;
    /// <summary>Alpha per pixel, index y*Width+x. Stays valid after Raw is cleared.</summary>
    public readonly byte[] Alpha;
    /// <summary>The full pixels; PetPack clears this once the frames are cut.</summary>
    public RawImage Raw;

    SpriteSheet(RawImage raw) {
        Raw = raw; Width = raw.Width; Height = raw.Height;
        Alpha = new byte[Width * Height];
        for (int i = 0; i < Alpha.Length; i++) Alpha[i] = raw.Pixels[i * 4 + 3];
    }

    /// <summary>Decodes a sheet like RawImage.Load; null when the file cannot be read.</summary>
    public static SpriteSheet Load(string path) {
        RawImage raw = RawImage.Load(path);
        return raw == null ? null : new SpriteSheet(raw);
    }

    /// <summary>True if any alpha in r (clipped to the sheet) is above threshold.</summary>
    public bool HasContent(Rectangle r, int threshold) {
        r.Intersect(new Rectangle(0, 0, Width, Height));
        for (int y = r.Top; y < r.Bottom; y++)
            for (int x = r.Left; x < r.Right; x++)
                if (Alpha[y * Width + x] > threshold) return true;
        return false;
    }

    /// <summary>An independent copy of r; needs Raw.</summary>
    public Bitmap Cell(Rectangle r) => Raw.Crop(r);
}

/// <summary>One cell of a sheet. Equality is by reference (RenderAnimatedPreview's Distinct).</summary>
internal sealed class SpriteFrame {
    public readonly Bitmap Image;
    public readonly SpriteSheet Sheet;
    public readonly Rectangle Rect;
    Bitmap scaled;
    bool scaledPixelated;

    public SpriteFrame(Bitmap image, SpriteSheet sheet, Rectangle rect) {
        Image = image; Sheet = sheet; Rect = rect;
    }

    /// <summary>Alpha 0..255 at a point given as fractions 0..1 of the frame; 0 outside it.</summary>
    public int AlphaAt(double fx, double fy) {
        if (!(fx >= 0 && fx < 1 && fy >= 0 && fy < 1)) return 0;
        int x = Rect.X + Math.Min(Rect.Width - 1, (int)(fx * Rect.Width));
        int y = Rect.Y + Math.Min(Rect.Height - 1, (int)(fy * Rect.Height));
        return Sheet.Alpha[y * Sheet.Width + x];
    }

    /// <summary>The frame at exactly width×height, nearest-neighbour when pixelated. The last
    /// result is cached and owned by the frame, so callers must not dispose it.</summary>
    public Bitmap Scaled(int width, int height, bool pixelated) {
        if (width <= 0 || height <= 0) return null;
        if (scaled != null && scaled.Width == width && scaled.Height == height && scaledPixelated == pixelated) return scaled;
        var bmp = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(bmp)) {
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.InterpolationMode = pixelated ? System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor
                                            : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = pixelated ? System.Drawing.Drawing2D.PixelOffsetMode.Half
                                          : System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.DrawImage(Image, new Rectangle(0, 0, width, height), 0, 0, Image.Width, Image.Height, GraphicsUnit.Pixel);
        }
        scaled?.Dispose();
        scaled = bmp; scaledPixelated = pixelated;
        return scaled;
    }
}
