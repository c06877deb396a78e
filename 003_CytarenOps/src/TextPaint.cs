/*
 * paints a line of text onto one object of a .3mf project in a single filament. Run checks the
 * job, outlines the glyphs once, loads the project and picks the target object, then gathers its
 * normal parts with their world transforms. Place uses their shared bounding box to turn a side or
 * a point into an anchor, a direction into the model and an up vector. TextPaint.Apply paints each
 * part's world copy; the changed paint strings, mirrored back for mirrored parts, go into
 * MeshEdits that ProjectRewrite writes, and the plate pictures are then redrawn.
 */
using System.Globalization;
using Clipper2Lib;
using Cytaren.Core;
using Cytaren.Formats;

namespace Cytaren.Ops;

/// <summary>
/// text painted onto a model from one side or a point, in one filament, at a height
/// </summary>
public sealed class TextPaintJob
{
  public string InputPath { get; set; } = "";
  public string OutputPath { get; set; } = "";
  public string Text { get; set; } = "";
  public string Font { get; set; } = "Arial";
  public double HeightMm { get; set; } = 8;
  public int Filament { get; set; } = 2;
  public bool Bold { get; set; }
  /// <summary>
  /// when At is set, Side is ignored and Dir must also be given.
  /// </summary>
  public double[] At { get; set; }                    //with these the text has no side
  public double[] Dir { get; set; }
  public double[] Up { get; set; }                    //which way along the model is up in the text
  /// <summary>
  /// used only with exactly two values: [0] moves along the text's right, [1] along its up.
  /// </summary>
  public double[] Offset { get; set; }                //nudge along/across, measured after everything else
  public string Object { get; set; } = "";
  public string Side { get; set; } = "front";
}

public sealed class TextPaintRun
{
  public string OutputPath;
  public string ObjectName;
  public int Painted;
  /// <summary>
  /// set from the last part that Apply ran on, whether or not that part took any paint.
  /// </summary>
  public double WidthMm, HeightMm;  //the ink's own size, not the style's nominal one
  public List<string> Warnings = new List<string>();
}

public static class TextPaintPipeline
{
  private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

  public static TextPaintRun Run(TextPaintJob job, Action<string> log = null,
                                 CancellationToken ct = default)
  {
    log ??= _ => { };
    string input = Path.GetFullPath(job.InputPath);
    if (!File.Exists(input)) throw new FileNotFoundException("not found: " + input);
    if (string.IsNullOrWhiteSpace(job.Text)) throw new ArgumentException("no text to paint");
    // written as a negation so that NaN is refused too.
    if (!(job.HeightMm > 0)) throw new ArgumentException("the text height must be above 0 mm");
    if (job.Filament < 1 || job.Filament > 16) throw new ArgumentException("filaments are numbered 1 to 16");
    if (!input.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase))
      throw new ArgumentException("text paint needs a .3mf project");

    TextPaintRun run = new TextPaintRun
    {
      OutputPath = string.IsNullOrWhiteSpace(job.OutputPath)
        ? Path.Combine(Path.GetDirectoryName(input), Path.GetFileNameWithoutExtension(input) + " (text).3mf")
        : Path.GetFullPath(job.OutputPath)
    };
    // a literal backslash-n typed in the text becomes a real line break.
    PathsD glyphs = TextPaint.Outline(job.Text.Replace("\\n", "\n"), job.Font, job.HeightMm, job.Bold);
    PaintRefs.Reset();

    string ser = StringPipeline.Extract(input);
    try
    {
      List<SrcObject> objs = Project.Load(ser).Where(o => o.ItemM != null).ToList();
      // this is a case-insensitive substring match and the first hit wins, so "cube" also picks
      // "Cube copy".
      SrcObject target = string.IsNullOrWhiteSpace(job.Object)
        ? objs.FirstOrDefault()
        : objs.FirstOrDefault(x => (x.Name ?? "").IndexOf(job.Object, StringComparison.OrdinalIgnoreCase) >= 0);
      if (target == null) throw new ArgumentException(string.IsNullOrWhiteSpace(job.Object)
        ? "the project has no object" : "no object is called \"" + job.Object + "\"");
      run.ObjectName = target.Name ?? target.Id;
      if (string.IsNullOrWhiteSpace(job.Object) && objs.Count > 1)
        run.Warnings.Add("the project has " + objs.Count +
                         " objects; the text went on " + run.ObjectName + " (choose one with --object)");

      // src is written back with its geometry untouched, w is the world-space copy that gets
      // painted, and M is kept for the mirror test.
      List<(Component c, Mesh src, Mesh w, double[] M)> ms = new List<(Component, Mesh, Mesh, double[])>();
      foreach (Component c in target.Comps)
      {
        target.Parts.TryGetValue(c.ObjectId, out SrcPart pt);
        // parts with a subtype other than normal_part are skipped; an empty subtype counts as
        // normal.
        if (pt != null && !string.IsNullOrEmpty(pt.Subtype) && pt.Subtype != "normal_part") continue;
        Mesh s = Project.GetMesh(ser, c);
        double[] MM = MeshInterchange.Mul(c.M, target.ItemM);
        ms.Add((c, s, s.Transformed(MM), MM));
      }
      double[] lo = { double.MaxValue, double.MaxValue, double.MaxValue };
      double[] hi = { double.MinValue, double.MinValue, double.MinValue };
      foreach (var t in ms)
      {
        t.w.BBox(out double[] a, out double[] b);
        for (int k = 0; k < 3; k++) { lo[k] = Math.Min(lo[k], a[k]); hi[k] = Math.Max(hi[k], b[k]); }
      }
      Place(job, lo, hi, out double[] anchor, out double[] dir, out double[] up);
      if (job.Offset != null && job.Offset.Length == 2)
      {
        // up loses its part along dir, so the nudge lies in the face being painted. For example,
        // with dir (0,1,0) and up (0,0,1), right = dir × up = (1,0,0), and an Offset of (5,2)
        // moves the anchor 5 mm along +x and 2 mm along +z.
        double[] upn = G3.Norm(G3.Sub(up, G3.Mul(dir, G3.Dot(up, dir))));
        double[] right = G3.Cross(dir, upn);
        anchor = G3.Add(anchor, G3.Add(G3.Mul(right, job.Offset[0]), G3.Mul(upn, job.Offset[1])));
      }
      log(string.Format(IC, "\"{0}\" in {1}{2}, {3:F1} mm high, filament {4}, on {5}",
          job.Text, job.Font, job.Bold ? " bold" : "", job.HeightMm, job.Filament, run.ObjectName));

      List<MeshEdit> upd = new List<MeshEdit>();
      foreach (var t in ms)
      {
        ct.ThrowIfCancellationRequested();
        TextPaintResult r = TextPaint.Apply(t.w, glyphs, anchor, dir, up, job.Filament, 0.1);
        // one refused part stops the whole run and nothing is written.
        if (r.Refused != null) throw new ArgumentException(r.Refused);
        run.WidthMm = r.WidthMm;
        run.HeightMm = r.HeightMm;
        // parts the text missed produce no edit.
        if (r.Painted == 0) continue;
        run.Painted += r.Painted;
        //the component may be mirrored (a negative determinant): then the strings it gained
        //name handles of the mirrored mesh and still have to be mirrored back
        bool flip = Det(t.M) < 0;
        Mesh to = new Mesh();
        to.V.AddRange(t.src.V);
        to.T.AddRange(t.src.T);
        for (int i = 0; i < t.src.NT; i++)
        {
          // a paint list shorter than the triangle count reads as null for the missing triangles.
          string was = i < t.src.P.Count ? t.src.P[i] : null, now = r.Mesh.P[i];
          // only strings this run changed are mirrored; unchanged and cleared ones stay as they
          // are.
          to.P.Add(now == was || !flip || now == null ? now : PaintGeo.Mirror(now, 6));
        }
        upd.Add(new MeshEdit
        {
          ModelFile = t.c.Path,
          MeshId = t.c.ObjectId,
          Mesh = to,
          OldTriangles = t.src.NT,

          //the paint is the only part of the mesh that changed: the geometry, the patches
          //and the userDatas came back the way they were read
          Extras = (src, i) => i < src.Count ? src[i] : null
        });
      }
      log(string.Format(IC, "  {0:F1} x {1:F1} mm of text on {2:N0} triangle(s)", run.WidthMm, run.HeightMm, run.Painted));
      // when nothing was painted, no file is written and OutputPath is cleared.
      if (run.Painted == 0) { run.Warnings.Add("the text did not land on the object - check the side or the point"); run.OutputPath = null; return run; }
      ProjectRewrite.Write(input, run.OutputPath, upd);
      log($"wrote {run.OutputPath}");
      // a failed redraw becomes a warning, because the project file has already been written.
      try { PlateThumbnails.Redraw(run.OutputPath, log); }
      catch (Exception e) { run.Warnings.Add("plate pictures not redrawn: " + e.Message); }
      return run;
    }
    finally { StringPipeline.Cleanup(ser); }
  }

  /// <summary>the anchor and the way in, from a side or a point and a direction</summary>
  private static void Place(TextPaintJob job, double[] lo, double[] hi,
                            out double[] anchor, out double[] dir, out double[] up)
  {
    // the centre of the box; each side keeps two of these and puts the third on a face.
    double x = (lo[0] + hi[0]) / 2, y = (lo[1] + hi[1]) / 2, z = (lo[2] + hi[2]) / 2;
    up = job.Up ?? new[] { 0.0, 0.0, 1.0 };
    if (job.At != null)
    {
      if (job.At.Length != 3 || job.Dir == null || job.Dir.Length != 3)
        throw new ArgumentException("a point needs x,y,z and a direction into the model (dx,dy,dz)");
      dir = G3.Norm(job.Dir);
      anchor = job.At;
      // a direction within about 26° of vertical would lie nearly along z, so the default up
      // switches to +y.
      if (job.Up == null && Math.Abs(dir[2]) > 0.9) up = new[] { 0.0, 1.0, 0.0 };
      return;
    }
    // a null Side counts as front, and the name is not case-sensitive.
    switch ((job.Side ?? "front").ToLowerInvariant())
    {
      // each side anchors on its face of the box and looks inward; front sits on the lowest y and
      // looks toward +y.
      case "front": anchor = new[] { x, lo[1], z }; dir = new[] { 0.0, 1.0, 0.0 }; break;
      case "back":  anchor = new[] { x, hi[1], z }; dir = new[] { 0.0, -1.0, 0.0 }; break;
      case "left":  anchor = new[] { lo[0], y, z }; dir = new[] { 1.0, 0.0, 0.0 }; break;
      case "right": anchor = new[] { hi[0], y, z }; dir = new[] { -1.0, 0.0, 0.0 }; break;
      // looking straight down, z cannot serve as up, so +y does unless the job gives one.
      case "top":   anchor = new[] { x, y, hi[2] }; dir = new[] { 0.0, 0.0, -1.0 }; if (job.Up == null) up = new[] { 0.0, 1.0, 0.0 }; break;
      default: throw new ArgumentException("the side is front, back, left, right or top");
    }
  }

  /// <summary>det of the top-left 3x3</summary>
  private static double Det(double[] m) =>
    m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) +
    m[2] * (m[3] * m[7] - m[4] * m[6]);
}
