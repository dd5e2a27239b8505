using System;
using System.Globalization;

/// <summary>A point in screen or sheet pixels.</summary>
internal struct PointD {
    public double X, Y;
    public static readonly PointD Zero = new PointD(0, 0);
    /// <summary>No position yet; it is never the Same as any point, itself included.</summary>
    public static readonly PointD NaN = new PointD(double.NaN, double.NaN);

    public PointD(double x, double y) { X = x; Y = y; }

    /// <summary>Exactly the same position. NaN never matches.</summary>
    public bool Same(PointD o) => X == o.X && Y == o.Y;

    public override string ToString() =>
        X.ToString("0.#", CultureInfo.InvariantCulture) + "," + Y.ToString("0.#", CultureInfo.InvariantCulture);
}

/// <summary>A width and height in pixels.</summary>
internal struct SizeD {
    public double W, H;
    public SizeD(double w, double h) { W = w; H = h; }
}

/// <summary>A rectangle; Right and Bottom are exclusive, as in System.Drawing.</summary>
internal struct RectD {
    public double X, Y, W, H;

    public RectD(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }

    public static RectD FromLTRB(double l, double t, double r, double b) => new RectD(l, t, r - l, b - t);

    public double Left => X;
    public double Top => Y;
    public double Right => X + W;
    public double Bottom => Y + H;
    public double MidX => X + W / 2;
    public double MidY => Y + H / 2;

    public bool Contains(PointD p) => p.X >= Left && p.X < Right && p.Y >= Top && p.Y < Bottom;

    public bool Intersects(RectD r) => r.Left < Right && Left < r.Right && r.Top < Bottom && Top < r.Bottom;

    /// <summary>Moves each side in by dx or dy; negative values grow the rectangle.</summary>
    public RectD Inset(double dx, double dy) => new RectD(X + dx, Y + dy, W - 2 * dx, H - 2 * dy);
}
