using System;
using System.Collections.Generic;
using System.Drawing;

/// <summary>Animation key "barrage": an image thrown on every frame,
/// e.g. {"image":"kunai.png","count":4,"trail":true,"area":[x,y,w,h],"scale":[0.5,0.9]}.</summary>
internal sealed class BarrageSpec {
    /// <summary>File name relative to the pet folder.</summary>
    public string Image;
    /// <summary>Pieces per frame.</summary>
    public int Count;
    /// <summary>Adds two fainter copies along each piece's path.</summary>
    public bool Trail;
    /// <summary>Where pieces start, in cell pixels; they head for its centre.</summary>
    public RectD Area;
    /// <summary>Range of the random factor on the image's own size.</summary>
    public double ScaleLo, ScaleHi;

    /// <summary>Null when json is not an object or names no image.</summary>
    public static BarrageSpec From(object json) {
        var d = J.Obj(json);
        string image = J.Str(d, "image");
        if (image == null) return null;
        object scale = J.Get(d, "scale");
        List<object> range = J.Arr(scale);
        double lo = J.Double(range != null && range.Count > 0 ? range[0] : scale) ?? 1;
        double hi = J.Double(range != null && range.Count > 1 ? range[1] : null) ?? lo;
        return new BarrageSpec {
            Image = image,
            Count = Math.Max(0, J.Int(J.Get(d, "count")) ?? 3),
            Trail = J.Bool(J.Get(d, "trail")) ?? false,
            Area = Rect(J.Get(d, "area")) ?? new RectD(0, 0, 192, 208),
            ScaleLo = lo, ScaleHi = hi,
        };
    }

    /// <summary>An [x,y,w,h] list, or null.</summary>
    internal static RectD? Rect(object o) {
        List<object> l = J.Arr(o);
        if (l == null || l.Count != 4) return null;
        double? x = J.Double(l[0]), y = J.Double(l[1]), w = J.Double(l[2]), h = J.Double(l[3]);
        return x == null || y == null || w == null || h == null ? (RectD?)null : new RectD(x.Value, y.Value, w.Value, h.Value);
    }
}

/// <summary>Animation key "bubble": a sleep bubble at the mouth,
/// e.g. {"at":[[96,138]],"size":34,"toward":[-0.9,0.3]}.</summary>
internal sealed class BubbleSpec {
    /// <summary>Diameter in sheet pixels.</summary>
    public double Size;
    /// <summary>The direction the bubble hangs from the mouth.</summary>
    public PointD Toward;
    readonly List<PointD> at = new List<PointD>();

    public static BubbleSpec From(object json) {
        var d = J.Obj(json);
        if (d == null) return null;
        var b = new BubbleSpec {
            Size = J.Double(J.Get(d, "size")) ?? 34,
            Toward = J.Point(J.Get(d, "toward")) ?? new PointD(-0.6, 0.4),
        };
        object raw = J.Get(d, "at");
        PointD? single = J.Point(raw);
        if (single != null) b.at.Add(single.Value);
        else foreach (object p in J.Arr(raw) ?? new List<object>()) {
            PointD? q = J.Point(p);
            if (q != null) b.at.Add(q.Value);
        }
        if (b.at.Count == 0) b.at.Add(new PointD(96, 138));
        return b;
    }

    /// <summary>The mouth in cell pixels; frames past the list reuse its last point.</summary>
    public PointD PointForFrame(int frameIndex) => at[Math.Max(0, Math.Min(at.Count - 1, frameIndex))];
}

/// <summary>Animation key "slashes": crescent sword flashes,
/// e.g. {"count":3,"size":90,"area":[x,y,w,h],"glow":"#66ccff"}.</summary>
internal sealed class SlashSpec {
    /// <summary>Flash diameter in sheet pixels.</summary>
    public double Size;
    /// <summary>Flashes per frame.</summary>
    public int Count;
    /// <summary>Where flashes land, in sheet pixels.</summary>
    public RectD Area;
    public Color Glow;

    public static SlashSpec From(object json) {
        var d = J.Obj(json);
        if (d == null) return null;
        return new SlashSpec {
            Size = J.Double(J.Get(d, "size")) ?? 90,
            Count = Math.Max(0, J.Int(J.Get(d, "count")) ?? 3),
            Area = BarrageSpec.Rect(J.Get(d, "area")) ?? new RectD(0, 0, 192, 208),
            Glow = ColorOf(J.Get(d, "glow")) ?? Color.FromArgb(0x66, 0xCC, 0xFF),
        };
    }

    /// <summary>"#rrggbb" (or a colour name), or [r,g,b] / [r,g,b,a] in 0..255.</summary>
    static Color? ColorOf(object o) {
        if (o is string s) { try { return ColorTranslator.FromHtml(s); } catch { return null; } }
        List<object> l = J.Arr(o);
        if (l == null || l.Count < 3) return null;
        Func<int, int> c = i => (int)Math.Max(0, Math.Min(255, J.Double(i < l.Count ? l[i] : null) ?? 255));
        return Color.FromArgb(c(3), c(0), c(1), c(2));
    }
}

/// <summary>Animation key "crows": a flock that bursts out when the animation starts, or trails
/// behind while the pet travels, e.g. {"mode":"burst","count":10,"size":40}.</summary>
internal sealed class CrowSpec {
    public bool Burst;
    /// <summary>Crows in a burst, or crows per second when trailing.</summary>
    public double Count;
    public double Size;
    public string ModeName => Burst ? "burst" : "trail";

    public static CrowSpec From(object json) {
        var d = J.Obj(json);
        if (d == null) return null;
        bool burst = J.Str(d, "mode") != "trail";
        return new CrowSpec {
            Burst = burst,
            Count = Math.Max(0, J.Double(J.Get(d, "count")) ?? (burst ? 10 : 4)),
            Size = J.Double(J.Get(d, "size")) ?? 40,
        };
    }
}
