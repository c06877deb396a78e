/*
 * Writes a build's outputs to disk: one binary STL file per piece and a single self-contained HTML
 * assembly guide. WriteStl skips pieces without parts, gives each file a name unique within the
 * call, and shifts and scales every vertex before writing facet records. WriteHtmlGuide builds the
 * whole page in one StringBuilder from a BuildResult and the JobSettings, and copies preview
 * images into a folder beside the HTML. ConnectorText and HardwareLines supply the connector and
 * hardware lines, and every piece of text passes through H for escaping. The static AppName
 * appears in both the STL headers and the guide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Cytaren.Core;
using F = Cytaren.Formats;

namespace Cytaren.Ops;

public static class Exporter
{
    /// <summary>
    /// Invariant culture keeps decimal points and digits the same whatever the machine's locale,
    /// both in name suffixes and in the guide's formatted sizes.
    /// </summary>
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// This field is public and writable, so changing it alters every STL header and guide footer
    /// written afterwards.
    /// </summary>
    public static string AppName = "Cytaren 3D Studio";

    /// <summary>
    /// One binary STL per piece that has parts.
    /// </summary>
    public static List<string> WriteStl(IEnumerable<Piece> pieces, string dir)
    {
        Directory.CreateDirectory(dir);
        var created = new List<string>();
        // Names are compared without regard to case, so "Arm" and "arm" also receive distinct
        // suffixes.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in pieces.Where(p => p.Parts.Count > 0))
        {
            var baseName = CutPipeline.Safe(p.Name);
            var name = baseName; int u = 2;
            while (!used.Add(name)) name = baseName + "_" + u++.ToString(IC);
            var file = Path.Combine(dir, name + ".stl");
            // The STL keeps the printed parts when present, else everything.
            bool anyPrinted = p.Parts.Any(part => part.Printed);
            // If no part is flagged as printed, all parts are kept; otherwise only the flagged
            // ones are.
            var stlParts = p.Parts.Where(part => !anyPrinted || part.Printed).ToList();
            // The header count must match the records written below, one for every three entries
            // of each part's T list.
            int tris = stlParts.Sum(part => part.M.NT);
            // Each vertex has C[0] and C[1] subtracted from X and Y and Mn[2] subtracted from Z,
            // and is then multiplied by S.
            double S = p.S; var C = p.C; var Mn = p.Mn;
            // "using var" disposes the writer at the end of each loop pass, so every file is
            // closed before the next piece starts.
            using var w = new BinaryWriter(File.Create(file));
            var header = new byte[80];
            // The header is exactly 80 bytes. Longer text is cut at 80 bytes, shorter text is
            // padded with zero bytes, and non-ASCII characters become '?'.
            var hb = Encoding.ASCII.GetBytes(AppName + " - " + p.Name); Array.Copy(hb, header, Math.Min(80, hb.Length));
            // BinaryWriter writes little-endian, as the binary STL format requires, and the uint32
            // triangle count follows the header.
            w.Write(header); w.Write((uint)tris);
            foreach (var part in stlParts)
            {
                var M = part.M; var pv = M.V; var pt = M.T;
                for (int t = 0; t < pt.Count; t += 3)
                {
                    var tri = new double[3][];
                    for (int k = 0; k < 3; k++)
                    {
                        // Vertices are stored flat with three coordinates each, so vertex index 5
                        // starts at V[15].
                        int i = 3 * pt[t + k];
                        tri[k] = new[] { (pv[i] - C[0]) * S, (pv[i + 1] - C[1]) * S, (pv[i + 2] - Mn[2]) * S };
                    }
                    // The normal is computed from the transformed coordinates, so it matches the
                    // vertices actually written.
                    var n = G3.Norm(G3.Cross(G3.Sub(tri[1], tri[0]), G3.Sub(tri[2], tri[0])));
                    w.Write((float)n[0]); w.Write((float)n[1]); w.Write((float)n[2]);
                    foreach (var v in tri) { w.Write((float)v[0]); w.Write((float)v[1]); w.Write((float)v[2]); }
                    // Each 50-byte record ends with a zero attribute byte count.
                    w.Write((ushort)0);
                }
            }
            created.Add(file);
        }
        return created;
    }

    public static string WriteHtmlGuide(BuildResult res, JobSettings js, string htmlPath)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(htmlPath));
        // Dots in the guide's name become underscores, so "guide.v2.html" uses the folder
        // "guide_v2_images".
        string imgName = Path.GetFileNameWithoutExtension(htmlPath).Replace('.', '_') + "_images";
        string imgDir = Path.Combine(dir, imgName); Directory.CreateDirectory(imgDir);
        // previews are copied from the preview directory next to the HTML with relative paths
        Func<string, string> img = (file) =>
        {
            string src = Path.Combine(res.PreviewDir ?? "", file);
            // A missing preview returns null, and callers then leave out the img tag.
            if (!File.Exists(src)) return null;
            // Overwriting lets a rebuild replace stale images of the same name.
            File.Copy(src, Path.Combine(imgDir, file), true);
            return imgName + "/" + file;
        };
        var sb = new StringBuilder();
        sb.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Assembly guide - ").Append(H(Path.GetFileName(js.OutputPath))).Append("</title><style>")
          .Append("body{font:14px/1.45 'Segoe UI',system-ui,sans-serif;color:#1f2937;max-width:1100px;margin:24px auto;padding:0 16px}")
          .Append("h1{font-size:24px;margin:0 0 4px}h2{font-size:18px;margin:28px 0 8px;border-bottom:1px solid #e5e7eb;padding-bottom:4px}")
          .Append(".muted{color:#6b7280}.warn{color:#b91c1c}.grid{display:flex;flex-wrap:wrap;gap:14px}.card{border:1px solid #e5e7eb;border-radius:8px;padding:10px;width:330px;break-inside:avoid}")
          .Append(".card img{width:100%}table{border-collapse:collapse;width:100%}td,th{border-bottom:1px solid #e5e7eb;padding:5px 8px;text-align:left;vertical-align:top}")
          .Append("img.big{max-width:100%;border:1px solid #e5e7eb;border-radius:8px}@media print{h2{break-after:avoid}.card{page-break-inside:avoid}}</style></head><body>");
        // The timestamp uses local time.
        sb.Append("<h1>Assembly guide</h1><div class=\"muted\">").Append(H(Path.GetFileName(js.OutputPath))).Append(" · generated ")
          .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append(" by ").Append(H(AppName)).Append("</div>");
        sb.Append("<p><b>").Append(res.Pieces.Count).Append("</b> pieces on <b>").Append(res.Plates).Append("</b> plates · <b>")
          .Append(res.Pairs.Count).Append("</b> glue joints</p>");
        if (res.Warnings.Count > 0) { sb.Append("<ul>"); foreach (var w in res.Warnings) sb.Append("<li class=\"warn\">").Append(H(w)).Append("</li>"); sb.Append("</ul>"); }

        sb.Append("<h2>Connectors</h2><ul>");
        if (res.PinCounts.Count == 0) sb.Append("<li>none (flat glue faces)</li>");
        foreach (var kv in res.PinCounts) sb.Append("<li>").Append(H(ConnectorText(kv.Key, kv.Value))).Append("</li>");
        sb.Append("</ul>");
        if (res.Hardware.Count > 0) { sb.Append("<h2>Hardware to buy</h2><ul>"); foreach (var l in HardwareLines(res)) sb.Append("<li>").Append(H(l)).Append("</li>"); sb.Append("</ul>"); }
        if (res.Pieces.Any(pc => pc.IsCoupon)) sb.Append("<p><b>Print the fit-test coupons first.</b> Push a pin (or plug) into each coupon hole: it should slide in by hand without wobble. Too tight: raise the clearance; loose: lower it, then rebuild.</p>");

        sb.Append("<h2>Plates</h2><div class=\"grid\">");
        // Plate numbers are zero-based in the data but shown and used in image names starting from
        // 1.
        for (int p = 0; p < res.Plates; p++)
        {
            sb.Append("<div class=\"card\"><b>Plate ").Append(p + 1).Append("</b>");
            string im = img("plate_" + (p + 1) + "_iso.png"); if (im != null) sb.Append("<img src=\"").Append(im).Append("\">");
            sb.Append("<ul>");
            foreach (var pc in res.Pieces.Where(q => q.Plate == p))
                sb.Append("<li>").Append(H(pc.Name)).Append(string.Format(IC, " <span class=\"muted\">{0:F0}×{1:F0}×{2:F0} mm</span>", pc.SizeX, pc.SizeY, pc.SizeZ)).Append("</li>");
            sb.Append("</ul></div>");
        }
        sb.Append("</div>");

        // Pin sheets and fit-test coupons get no section of their own, and the remaining pieces
        // are grouped by the Id of their source.
        foreach (var grp in res.Pieces.Where(q => !q.IsPins && !q.IsCoupon).GroupBy(q => q.Src.Id))
        {
            var first = grp.First();
            sb.Append("<h2>").Append(H(first.Src.Name)).Append(" — ").Append(grp.Count()).Append(grp.Count() == 1 ? " piece" : " pieces").Append("</h2>");
            string im = img("assembly_" + CutPipeline.Safe(first.Src.Name) + ".png");
            // A single-piece group shows no assembly image, even if the file exists.
            if (im != null && grp.Count() > 1) sb.Append("<img class=\"big\" src=\"").Append(im).Append("\">");
            // A joint appears only under the source group of its A piece.
            var rows = res.Pairs.Where(q => q.A.Src.Id == grp.Key).ToList();
            if (rows.Count > 0)
            {
                sb.Append("<table><tr><th>#</th><th>Glue</th><th>to</th><th>Connectors</th><th>Face label</th></tr>");
                foreach (var m in rows)
                    sb.Append("<tr><td>").Append(m.Id).Append("</td><td>").Append(H(m.A.Name)).Append("</td><td>").Append(H(m.B.Name)).Append("</td><td>")
                      .Append(H(m.PinText)).Append(m.Pins.Any(p => p.PlugOnA || p.PlugOnB) ? " <span class=\"muted\">(plugs on " + H(m.Pins.Any(p => p.PlugOnA) ? m.A.Name : m.B.Name) + ")</span>" : "")
                      .Append("</td><td>").Append(H(m.Label ?? "")).Append("</td></tr>");
                sb.Append("</table>");
            }
        }
        // Clearances are doubled because the guide states them on the diameter, so 0.1 mm becomes
        // +0.20 mm.
        sb.Append("<h2>Tips</h2><ul><li>Dry-fit every joint before gluing; connectors do the aligning, so press the faces flat together.</li>")
          .Append("<li>Use thin glue near the painted cut edges and wipe squeeze-out immediately.</li>")
          .Append(string.Format(IC, "<li>Holes: vertical +{0:F2} mm, in vertical faces +{1:F2} mm on the diameter, {2:F1} mm deeper than needed.</li></ul>", 2 * js.ClearanceVerticalMm, 2 * js.ClearanceHorizontalMm, js.HoleExtraDepthMm));
        sb.Append("</body></html>");
        // The file is written as UTF-8 without a byte order mark, and the given path is returned
        // unchanged.
        File.WriteAllText(htmlPath, sb.ToString(), new UTF8Encoding(false)); return htmlPath;
    }

    /// <summary>
    /// Null turns into an empty string, so callers can pass optional names directly.
    /// </summary>
    static string H(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    public static string ConnectorText(Features.PinSpec s, int count)
    {
        switch (s.Kind)
        {
            // Magnet and plug lengths are half of L, so L = 6 is shown as 3 mm.
            case "Magnet": return string.Format(IC, "{0} × magnet Ø{1} × {2} mm (buy; glue one into each hole, check polarity)", count, s.D, s.L / 2);
            case "Dowel": return string.Format(IC, "{0} × steel dowel pin Ø{1} × {2} mm (buy)", count, s.D, s.L);
            case "Plug": return string.Format(IC, "{0} × plug Ø{1} × {2} mm printed on one of the two pieces (nothing to add)", count, s.D, s.L / 2);
            case "Snap": return string.Format(IC, "{0} × snap-fit pin Ø{1} × {2} mm (printed with spares; push home until the barbs catch, no glue)", count, s.D, s.L);
            case "Insert":
                // The "Insert_" prefix is removed from the label, and a null label gives an empty
                // size.
                return string.Format(IC, "{0} × {1} heat-set insert pocket, each facing a counterbored screw hole in the other piece (buy the inserts and screws listed under hardware)",
                    count, (s.Label ?? "").Replace("Insert_", ""));
            // Any other Kind, including null, is described as a printed pin.
            default: return string.Format(IC, "{0} × printed pin Ø{1} × {2} mm (printed with spares)", count, s.D, s.L);
        }
    }
    /// <summary>Hardware list: one line per item with its count.</summary>
    public static IEnumerable<string> HardwareLines(BuildResult res) =>
        res.Hardware.Select(kv => kv.Value + " × " + kv.Key);
}
