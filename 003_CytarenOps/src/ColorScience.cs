/*
 * Converts an sRGB hex colour to CIE L*a*b* under a D65 white and measures the CIEDE2000
 * difference between two such colours. DeltaE takes the three-element arrays that Lab returns.
 * Neither function keeps any state.
 */
namespace Cytaren.Ops;

/// <summary>Colour as the eye sees it: CIE L*a*b* (D65) of an sRGB "#RRGGBB" colour and the CIEDE2000 difference.</summary>
public static class ColorScience
{
    /// <summary>L*, a*, b* of an sRGB colour, "#RRGGBB" or "RRGGBB" (a trailing alpha is ignored).</summary>
    public static double[] Lab(string hex)
    {
        // Only the first six hex digits are read, so a trailing alpha pair is skipped. Fewer than
        // six digits makes Substring throw, and a non-hex digit makes Convert throw.
        var h = hex.TrimStart('#');
        var rgb = new double[3];
        for (var i = 0; i < 3; i++)
        {
            var c = Convert.ToInt32(h.Substring(2 * i, 2), 16) / 255.0;
            // Undoes the sRGB curve: low channel values are linear, higher ones follow the 2.4
            // power. For example, 0x80 (0.502) becomes about 0.216.
            rgb[i] = c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        // linear sRGB to XYZ, scaled by the D65 white
        var x = (0.4124564 * rgb[0] + 0.3575761 * rgb[1] + 0.1804375 * rgb[2]) / 0.95047;
        // Y is not divided, because the white's Y is 1; white gives x, y and z of about 1, so L*
        // is about 100 and a*, b* about 0.
        var y = 0.2126729 * rgb[0] + 0.7151522 * rgb[1] + 0.0721750 * rgb[2];
        var z = (0.0193339 * rgb[0] + 0.1191920 * rgb[1] + 0.9503041 * rgb[2]) / 1.08883;
        // The cube root holds above the threshold; below it a straight line joins it, so
        // near-black colours keep a finite slope.
        static double F(double t) => t > 216.0 / 24389 ? Math.Cbrt(t) : (24389.0 / 27 * t + 16) / 116;
        double fx = F(x), fy = F(y), fz = F(z);
        return [116 * fy - 16, 500 * (fx - fy), 200 * (fy - fz)];
    }

    /// <summary>CIEDE2000 colour difference of two L*a*b* colours.</summary>
    public static double DeltaE(double[] p, double[] q)
    {
        double L1 = p[0], a1 = p[1], b1 = p[2], L2 = q[0], a2 = q[1], b2 = q[2];
        var cMean = (Math.Sqrt(a1 * a1 + b1 * b1) + Math.Sqrt(a2 * a2 + b2 * b2)) / 2;
        var c7 = Math.Pow(cMean, 7);
        var g = 0.5 * (1 - Math.Sqrt(c7 / (c7 + Math.Pow(25, 7))));
        double a1p = (1 + g) * a1, a2p = (1 + g) * a2;
        double c1p = Math.Sqrt(a1p * a1p + b1 * b1), c2p = Math.Sqrt(a2p * a2p + b2 * b2);
        double Hue(double b, double a) { var h = Math.Atan2(b, a) * 180 / Math.PI; return h < 0 ? h + 360 : h; }
        // A colour with no chroma gets hue 0, and a pair where either colour lacks chroma gets no
        // hue difference.
        double h1p = c1p == 0 ? 0 : Hue(b1, a1p), h2p = c2p == 0 ? 0 : Hue(b2, a2p);
        var dL = L2 - L1;
        var dC = c2p - c1p;
        var dh = c1p * c2p == 0 ? 0 : h2p - h1p;
        // Wraps the hue step into -180..180: hues 350 and 10 give -340, which becomes 20.
        if (dh > 180) dh -= 360; else if (dh < -180) dh += 360;
        var dH = 2 * Math.Sqrt(c1p * c2p) * Math.Sin(dh * Math.PI / 360);
        var lMean = (L1 + L2) / 2;
        var cpMean = (c1p + c2p) / 2;
        var hMean = h1p + h2p;
        // With both colours chromatic, the hues are averaged along the shorter arc, so 350 and 10
        // give 0, not 180. Otherwise the plain sum is used, which is the one chromatic hue.
        if (c1p * c2p != 0)
            hMean = Math.Abs(h1p - h2p) <= 180 ? hMean / 2 : (hMean < 360 ? (hMean + 360) / 2 : (hMean - 360) / 2);
        double Rad(double deg) => deg * Math.PI / 180;
        var t = 1 - 0.17 * Math.Cos(Rad(hMean - 30)) + 0.24 * Math.Cos(Rad(2 * hMean))
                + 0.32 * Math.Cos(Rad(3 * hMean + 6)) - 0.20 * Math.Cos(Rad(4 * hMean - 63));
        // This term peaks at 30 for a mean hue of 275° and fades within a few tens of degrees;
        // through rt it couples the chroma and hue differences there.
        var dTheta = 30 * Math.Exp(-Math.Pow((hMean - 275) / 25, 2));
        var cp7 = Math.Pow(cpMean, 7);
        var rc = 2 * Math.Sqrt(cp7 / (cp7 + Math.Pow(25, 7)));
        var l50 = (lMean - 50) * (lMean - 50);
        var sl = 1 + 0.015 * l50 / Math.Sqrt(20 + l50);
        var sc = 1 + 0.045 * cpMean;
        var sh = 1 + 0.015 * cpMean * t;
        var rt = -Math.Sin(Rad(2 * dTheta)) * rc;
        double tl = dL / sl, tc = dC / sc, th = dH / sh;
        // Equal inputs give 0.
        return Math.Sqrt(tl * tl + tc * tc + th * th + rt * tc * th);
    }
}
