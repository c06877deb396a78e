using System.Drawing;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Cytaren.Core;

namespace Cytaren.Ops;

public static class PaintPipeline
{
    static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    /// <summary>Run a paint job for real.</summary>
    public static PaintResult Run(PaintJob job, Action<string> log = null, Action<double, string> progress = null,
                                  CancellationToken ct = default)
    {
        log ??= Log.Write;
        var p  = progress ?? ((_, _) => { });

        var issues = job.Validate();
        if (issues.Count > 0)
            throw new InvalidOperationException("job is not runnable: " + string.Join("; ", issues));

        // ---- scheme resolution: a per-job recolor is this run's only ----
        var sc = Scheme.Get(job.Scheme);
        foreach (var kv in job.Colors)
        {
            // Slot returns a 1-based position, hence the -1.
            int k = sc.Slot(kv.Key) - 1;
            sc.Slots[k].Color = Cytaren.Formats.FilamentLibrary.Normalize(kv.Value);
        }
        if (job.SlotTemplate is not null)
            foreach (var x in sc.Slots) x.Template = job.SlotTemplate.Value;
        // A per-job vendor/filament choice applies to every slot -- the
        // printer fakes one material per color anyway
        if (!string.IsNullOrEmpty(job.SlotPresetId))
            foreach (var x in sc.Slots) x.PresetId = job.SlotPresetId;
        if (!string.IsNullOrEmpty(job.SlotFilamentId))
            foreach (var x in sc.Slots) x.FilamentId = job.SlotFilamentId;
        // Validation runs after every override, so a bad recolor, template or preset id stops the
        // run before any file is touched.
        var problems = sc.Validate();
        if (problems.Count > 0)
            throw new InvalidOperationException($"scheme '{sc.Name}' is not usable: " + string.Join("; ", problems));

        var result = new PaintResult { Scheme = sc, AreaBySlot = new double[sc.Count] };

        p(0.02, "Opening project");
        var ws = Workspace.Open(job.SourcePath, log);
        string stage = ws.Root;                       // the project as found
        var objects = job.Objects.Where(o => o.Include).ToList();
        if (objects.Count == 0) throw new InvalidOperationException("no objects selected");

        // caches: meshes and fields are the expensive part; they are keyed on
        // what went in and never change once written
        string cacheDir = string.IsNullOrEmpty(job.CacheDir)
            ? Path.Combine(Workspace.CacheFolder, "paint_" + Key(job.SourcePath))
            : job.CacheDir;
        Directory.CreateDirectory(cacheDir);

        var paint  = new Dictionary<string, string[]>();   // objectid -> per-triangle paint codes
        var meshes = new Dictionary<string, SurfaceMesh>();
        // Reading objects takes the progress band 0.05-0.65 split evenly: with 3 objects each gets
        // 0.20, and the second starts at 0.25.
        double span = 0.60 / objects.Count;

        foreach (var po in objects)
        {
            ct.ThrowIfCancellationRequested();
            double t0 = 0.05 + span * objects.IndexOf(po);
            log($"=== object {po.ObjectId} ===");
            p(t0, $"Reading object {po.ObjectId}");

            var so = ws.Objects.FirstOrDefault(x => x.Id == po.ObjectId)
                     ?? throw new InvalidOperationException($"object {po.ObjectId} is not in this project");
            // A part counts as real when its subtype is missing or "normal_part", or when it is
            // not in Parts at all.
            int realParts = so.Comps.Count(c =>
                !so.Parts.TryGetValue(c.ObjectId, out var q) || string.IsNullOrEmpty(q.Subtype) || q.Subtype == "normal_part");
            if (realParts > 1)
            {
                so.Parts.TryGetValue(so.Comps[0].ObjectId, out var first);
                string msg = $"{so.Name ?? ("object " + so.Id)} has {realParts} parts: only its first part" +
                             (first?.Get("name") != null ? $" ({first.Get("name")})" : "") +
                             " is repainted from the shape - the others keep their colors " +
                             "(Keep the designer's paint recolors every part)";
                result.Warnings.Add(msg);
                log("  note: " + msg);
            }
            var mesh = LoadSurface(ws, so, po, cacheDir, job.UseCache, job.LegacyFloatTransform, job.BakePlacement, log);
            // Normals are computed on the placed mesh, after any mirror winding swap; cached
            // meshes come back already placed.
            mesh.ComputeNormals();
            // The recipe falls from the object to the job to the scheme. Job parameters are set
            // after the scheme's, so they are the later values for any shared key.
            var recipe = PaintRecipe.Create(po.Recipe ?? job.Recipe ?? sc.Recipe);
            recipe.Set(sc.Params);
            recipe.Set(job.Params);

            p(t0 + span * 0.25, $"Measuring relief on object {po.ObjectId}");
            var fields = LoadFields(mesh, cacheDir, po.ObjectId, recipe.Fields, job.UseCache, log);

            p(t0 + span * 0.60, $"Choosing colors for object {po.ObjectId}");
            var bytes = recipe.Compose(mesh, fields, sc, log);

            // report every face, not the top shell: an uncovered hatch here
            // was an earlier 150 mm^2, and it never showed up in the log
            var areas = new double[sc.Count + 1];
            var va = recipe.VertexAreas;
            for (int v = 0; v < mesh.NV; v++)
                areas[bytes[v]] += va != null ? va[v] : 1f;
            // AreaBySlot is 0-based: slot s is areas[s + 1].
            for (int s = 0; s < sc.Count; s++) result.AreaBySlot[s] += areas[s + 1];
            log("  area by slot: " + string.Join("  ", sc.Slots.Select((s, i) => s.Key + ":" + areas[i + 1].ToString("F0", IC))));

            p(t0 + span * 0.80, $"Encoding paint for object {po.ObjectId}");
            var soft = Core.Encode.SoftFields(fields, bytes, sc.Count, 2);
            int mixed;
            var pp = Core.Encode.Triangles(mesh, bytes, soft, sc.Count, 3, out mixed);
            // Null paint entries count as length 0.
            log($"  encoded {mesh.NT} triangles, {mixed} with sub-triangle boundaries, " +
                $"longest string {pp.Max(x => x?.Length ?? 0)} chars");

            paint[po.ObjectId]  = pp;
            meshes[po.ObjectId] = mesh;
            result.Triangles      += mesh.NT;
            result.MixedTriangles += mixed;
        }
        result.Objects = objects.Count;

        p(0.68, "Staging project");
        // Each run gets a fresh folder, removed in the finally block whatever happens.
        string work = Path.Combine(Workspace.CacheFolder, "paintstage_" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            // The whole project is copied first so files no later step rewrites still reach the
            // package. Model files are then rewritten from the source copy into this one.
            CopyTree(stage, work);

            p(0.72, "Writing paint into the model");
            // group by model file: the root model is one file, every imported
            // assembly another. Matching by object id across all of them would
            // cross wires as soon as two files reuse an id.
            foreach (var grp in objects.GroupBy(o => ModelFileOf(ws, o)))
            {
                string relFile = grp.Key;
                // Two selected objects that resolve to the same inner id in one file make
                // ToDictionary throw.
                var per = grp.ToDictionary(o => InnerIdOf(ws, o), o => paint[o.ObjectId]);
                RewriteModel(Path.Combine(stage, relFile), Path.Combine(work, relFile), per,
                    // Only the bed-origin root model is re-tiled: component assembly
                    // models carry the combined placement in their own <component>
                    // transforms and must keep their local build layout.
                    stride: relFile.EndsWith("3dmodel.model", StringComparison.OrdinalIgnoreCase) ? job.PlateStride : 0,
                    placeX: job.PlaceX, placeY: job.PlaceY, log: log);
            }
            // A plate that carries no paintable object still gets its copies
            // moved (an empty object changes nothing)
            if (job.PlateStride > 0 && !objects.Any(o =>
                    ModelFileOf(ws, o).EndsWith("3dmodel.model", StringComparison.OrdinalIgnoreCase)))
                RewriteModel(Path.Combine(stage, "3D", "3dmodel.model"),
                    Path.Combine(work, "3D", "3dmodel.model"), new(), job.PlateStride, job.PlaceX, job.PlaceY, log);

            // This runs on the already re-centered root model, so the shift adds to the new
            // position instead of being overwritten by it.
            if (job.ItemDx != 0 || job.ItemDy != 0)
                MoveItems(Path.Combine(work, "3D", "3dmodel.model"), job.ItemMoveObjectId, job.ItemDx, job.ItemDy, log);

            p(0.80, "Rewriting project settings");
            var expand = ExpandKeys(job, log);
            string psPath = Path.Combine(work, "Metadata", "project_settings.config");
            if (!File.Exists(psPath))
                throw new FileNotFoundException("project has no Metadata/project_settings.config");
            string ps = File.ReadAllText(psPath);
            // The donor merge comes before expansion, so expansion and the positional filament
            // count below work on the merged settings.
            if (!string.IsNullOrEmpty(job.DonorPath))
            {
                log("transplanting printer settings from " + Path.GetFileName(job.DonorPath));
                var pm = MachineKeys.Keys(job.ProfileDir, job.MachinePreset, log);
                ps = ProjectSettingsEditor.Merge(ReadSettings(job.DonorPath), ps, pm, expand, log);
            }
            // Each filament that washes out in others' colours borrows a color from
            // a mixing filament on the same toolhead (AMS4 preview trick)
            MixedFilaments.Resolve(sc.Slots);
            // Positional expansion needs the number of filaments already present: the job's value
            // when positive, otherwise the count of filament_colour entries.
            ps = job.Expand == ExpandMode.Positional
                 ? PaintWriter.ExpandProject(ps, sc.Slots, expand,
                       job.SourceFilaments > 0 ? job.SourceFilaments : CountFilaments(ps), log)
                 : ProjectSettingsEditor.Expand(ps, sc.Slots, expand, log);
            ps = MixedFilaments.Apply(ps, sc.Slots, log);
            File.WriteAllText(psPath, ps, new UTF8Encoding(false));

            // model_settings.config holds filament_maps: with ONE slot that list
            // is '1' and the preview draws every painted color in the same
            // filament, so the paint edit screens in PrusaSlicer never offer more
            // than one slot - slicing is unaffected, but it looks wrong. With one
            // type per slot (PaintWriter writes one faked filament per slot) maps
            // must follow: non-mixing types keep their faked slots, mixing types
            // (exclusively-mapped) ride the next slot on the same toolhead.
            string msPath = Path.Combine(work, "Metadata", "model_settings.config");
            if (File.Exists(msPath))
            {
                string ms = File.ReadAllText(msPath);
                string maps;
                if (job.FilamentMaps == FilamentMapMode.CarryOver)
                {
                    // Slot i keeps the old map at i. A slot beyond the old list takes the map of
                    // its 1-based template, else "1": old "1 2" with templates 1,1,2,2 gives "1 2
                    // 2 2". Without the key, the replace below matches nothing and maps only
                    // reaches the log.
                    var old = Regex.Match(ms, "key=\"filament_maps\" value=\"([^\"]*)\"").Groups[1].Value.Split(' ');
                    maps = string.Join(" ", sc.Slots.Select((s, i) =>
                        i < old.Length ? old[i] :
                        s.Template - 1 < old.Length && s.Template >= 1 ? old[s.Template - 1] : "1"));
                }
                else maps = string.Join(" ", sc.Slots.Select(_ => "1"));
                ms = Regex.Replace(ms, "key=\"filament_maps\" value=\"[^\"]*\"",
                                   "key=\"filament_maps\" value=\"" + maps + "\"");
                // One zero per slot, so this list matches filament_maps in length.
                ms = Regex.Replace(ms, "key=\"filament_volume_maps\" value=\"[^\"]*\"",
                                   "key=\"filament_volume_maps\" value=\"" +
                                   string.Join(" ", sc.Slots.Select(_ => "0")) + "\"");
                // Every extruder key in the file is set to 1, parts included.
                if (job.ResetObjectExtruder)
                    ms = Regex.Replace(ms, "key=\"extruder\" value=\"[0-9]+\"",
                                       "key=\"extruder\" value=\"1\"");
                File.WriteAllText(msPath, ms, new UTF8Encoding(false));
                log($"model_settings updated (filament maps {maps})");
            }
            else result.Warnings.Add("project has no model_settings.config; filament maps left alone");

            // prime tower on every plate, or the leftover ooze hits the part
            int nPlates = Math.Max(1, objects.Select(o => o.Plate).DefaultIfEmpty(1).Max());
            ApplyTower(psPath, job, nPlates, log);

            if (job.RedrawThumbnails)
            {
                p(0.88, "Redrawing thumbnails");
                Thumbnails(work, objects, meshes, paint, sc, job, log, result);
            }

            p(0.95, "Packaging");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(job.OutputPath))!);
            PaintWriter.Package(work, job.OutputPath, job.DeterministicIds);
            result.OutputPath = Path.GetFullPath(job.OutputPath);
            log($"packaged {result.OutputPath} ({(new FileInfo(result.OutputPath).Length / 1048576.0).ToString("F1", IC)} MB)");
            p(1.0, "Done");
            return result;
        }
        finally
        {
            // A failed delete is ignored, so it never hides the result or the original exception.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { /* leave it */ }
        }
    }

    /// <summary>
    /// Catalogue the project's objects for a paint job: model file and plate
    /// resolution.
    /// </summary>
    public static List<PaintObject> Discover(Workspace ws, string recipe = null)
    {
        // Plates are taken as laid along X at 1.2 bed widths (256 mm when the printer reports
        // none, giving 307.2 mm). An item at X 400 lands on plate 2, and negative X is clamped to
        // plate 1.
        double bed = 1.2 * (ws.Printer.BedW > 0 ? ws.Printer.BedW : 256);
        var loose = new List<PaintObject>();
        var instanced = new HashSet<string>(ws.Objects.SelectMany(o => o.Comps).Select(c => c.ObjectId));
        foreach (var o in ws.Objects)
        {
            // Objects referenced only as components of another object are not
            // listed on their own
            if (o.ItemM == null && instanced.Contains(o.Id)) continue;
            int plate = 1;
            if (o.ItemM != null && o.ItemM.Length >= 10 && bed > 0)
                plate = (int)Math.Floor(o.ItemM[9] / bed) + 1;
            loose.Add(new PaintObject { ObjectId = o.Id,
                ModelFile = ModelFileOf(ws, o),
                Plate = Math.Max(1, plate), Recipe = recipe });
        }
        return loose;
    }

    /// <summary>
    /// The model file that holds an object's mesh. Component objects carry
    /// their own file (imported assemblies sit in 3D/Objects/...); plain
    /// objects live in 3D/3dmodel.model.
    /// </summary>
    static string ModelFileOf(Workspace ws, PaintObject po)
    {
        // A stored ModelFile wins over looking the object up.
        if (!string.IsNullOrEmpty(po.ModelFile)) return po.ModelFile;
        var o = ws.Objects.First(x => x.Id == po.ObjectId);
        return ModelFileOf(ws, o);
    }
    static string ModelFileOf(Workspace ws, Cytaren.Formats.SrcObject so)
    {
        if (so.Comps.Count == 0) return Path.Combine("3D", "3dmodel.model");
        // Only the first component's file is used; '/' in the 3MF path becomes the local
        // separator.
        return so.Comps[0].Path.Replace('/', Path.DirectorySeparatorChar);
    }
    /// <summary>The id the resolved mesh carries (component object, or plain).</summary>
    static string InnerIdOf(Workspace ws, PaintObject po)
    {
        var o = ws.Objects.First(x => x.Id == po.ObjectId);
        return o.Comps.Count > 0 ? o.Comps[0].ObjectId : o.Id;
    }

    /// <summary>
    /// Load an object's surface, with the build-item transform applied so the
    /// fields see exactly the shape as printed. Cached on the transform too.
    /// </summary>
    static SurfaceMesh LoadSurface(Workspace ws, Cytaren.Formats.SrcObject so, PaintObject po,
                                   string cacheDir, bool useCache, bool legacyFloat, bool bakePlacement, Action<string> log)
    {
        // The mesh cache keeps both variants apart: keys depend on "legacy"
        // and "raw" - the bake-placement path must never see the raw file
        string suffix = (legacyFloat ? ".legacy" : "") + (bakePlacement ? "" : ".raw");
        // The file name holds only the object id and the two flags, nothing of the transform; a
        // changed placement is picked up only through the cache folder key when no CacheDir is
        // given.
        string meshCache = Path.Combine(cacheDir, "obj" + so.Id + suffix + ".mesh");
        if (useCache && File.Exists(meshCache))
        {
            log("  mesh from cache");
            return Cytaren.Formats.ModelXml.LoadCache(meshCache);
        }
        string relFile = ModelFileOf(ws, so);
        string abs = Path.Combine(ws.Root, relFile);
        string innerId = so.Comps.Count == 0 ? so.Id : so.Comps[0].ObjectId;

        log($"  parsing {relFile} object {innerId}");
        var surf = Cytaren.Formats.ModelXml.LoadModel(abs, innerId);
        if (surf.NT == 0) throw new InvalidOperationException($"object {so.Id}: no triangles found in {relFile}");
        // A multi-part object's build transform belongs on the component's
        // local transform (0 0 0 in Studio files): compose so the assembly
        // translation is not applied twice (pointing the tower wrong).
        double[] m = so.Comps.Count > 0 ? Compose(so.ItemM, so.Comps[0].M) : so.ItemM;
        if (m != null && bakePlacement) Apply(surf, m, legacyFloat);
        else if (!bakePlacement) log("  placement left unbaked (raw object space)");
        log($"  {surf.NV} verts, {surf.NT} tris");
        try { Cytaren.Formats.ModelXml.SaveCache(surf, meshCache); }
        catch (Exception e) { log("  (cache not written: " + e.Message + ")"); }
        return surf;
    }

    /// <summary>B o A in PrusaSlicer row-vector convention (points as row vectors).</summary>
    static double[] Compose(double[] a, double[] b)
    {
        // Either transform may be missing; with both null the result is null and nothing is baked.
        if (a == null) return b;
        if (b == null) return a;
        // The product is B*A for row vectors, i.e. p*B*A: b is applied first, then a. With b a
        // pure shift (1,0,0) and a a 90° turn about Z (a[0]=0, a[1]=1, a[3]=-1, a[4]=0), the
        // result's shift is (0,1,0), so the component offset is turned by a.
        var r = new double[12];
        // applying a first, then b: p*A*B
        for (int c = 0; c < 3; c++)
        {
            r[3 * c + 0] = b[3 * c + 0] * a[0] + b[3 * c + 1] * a[3] + b[3 * c + 2] * a[6];
            r[3 * c + 1] = b[3 * c + 0] * a[1] + b[3 * c + 1] * a[4] + b[3 * c + 2] * a[7];
            r[3 * c + 2] = b[3 * c + 0] * a[2] + b[3 * c + 1] * a[5] + b[3 * c + 2] * a[8];
        }
        for (int c = 0; c < 3; c++)
            r[9 + c] = b[9] * a[c] + b[10] * a[3 + c] + b[11] * a[6 + c] + a[9 + c];
        return r;
    }

    /// <summary>Apply the 3mf row-vector transform [R|t] in place.</summary>
    static void Apply(SurfaceMesh m, double[] M, bool legacyFloat)
    {
        // The legacy path rounds the matrix to float and accumulates in float, while the other
        // path works in double and rounds each coordinate once. The two can differ in the last
        // bits, which is why they are cached under separate names.
        if (legacyFloat)
        {
            var f = new float[12];
            for (int i = 0; i < 12; i++) f[i] = (float)M[i];
            for (int i = 0; i < m.V.Length; i += 3)
            {
                float x = m.V[i], y = m.V[i + 1], z = m.V[i + 2];
                m.V[i]     = x * f[0] + y * f[3] + z * f[6] + f[9];
                m.V[i + 1] = x * f[1] + y * f[4] + z * f[7] + f[10];
                m.V[i + 2] = x * f[2] + y * f[5] + z * f[8] + f[11];
            }
        }
        else
        {
            for (int i = 0; i < m.V.Length; i += 3)
            {
                double x = m.V[i], y = m.V[i + 1], z = m.V[i + 2];
                m.V[i]     = (float)(M[0] * x + M[3] * y + M[6] * z + M[9]);
                m.V[i + 1] = (float)(M[1] * x + M[4] * y + M[7] * z + M[10]);
                m.V[i + 2] = (float)(M[2] * x + M[5] * y + M[8] * z + M[11]);
            }
        }
        // if the transform mirrors, the winding no longer matches the normals
        double det = M[0] * (M[4] * M[8] - M[5] * M[7]) - M[1] * (M[3] * M[8] - M[5] * M[6])
                   + M[2] * (M[3] * M[7] - M[4] * M[6]);
        // A negative determinant of the 3x3 part means a mirror (a scale of -1 on X gives -1).
        // Swapping the second and third corner of every triangle restores outward winding, so
        // normals computed later still point out.
        if (det < 0)
            for (int i = 0; i < m.T.Length; i += 3)
            { int s = m.T[i + 1]; m.T[i + 1] = m.T[i + 2]; m.T[i + 2] = s; }
    }

    static SurfaceFields LoadFields(SurfaceMesh m, string cacheDir, string objId,
                                    FieldBuilder.Profile fp,
                                    bool useCache, Action<string> log)
    {
        string prof = fp == FieldBuilder.Profile.MediumRelief ? "h16" : "h15";
        // The name carries the profile and the mesh content hash, so a changed mesh never reads
        // old fields.
        string cache = Path.Combine(cacheDir, $"obj{objId}.{fp.ToString().ToLowerInvariant()}." + m.ContentHash() + ".fields");
        var fields   = SurfaceFields.Build(m);
        if (useCache && File.Exists(cache))
        {
            fields.Load(cache);
            // A cache is used only if it holds this profile's field with one value per vertex.
            if (fields.F.ContainsKey(prof) && fields.F[prof].Length == m.NV)
            { log("  fields from cache"); return fields; }
            log("  cached fields do not match this mesh; recomputing");
        }
        fields = FieldBuilder.Build(m, s => log("  " + s), fp);
        try { fields.Save(cache); } catch (Exception e) { log("  (fields not cached: " + e.Message + ")"); }
        return fields;
    }

    static string Key(string path)
    {
        var fi = new FileInfo(path);
        using var sha = SHA1.Create();
        // The hash covers the lower-cased path, size and write time, so any change in size or time
        // gives a new cache folder. The first 16 hex digits name it.
        var h = sha.ComputeHash(Encoding.UTF8.GetBytes($"{fi.FullName.ToLowerInvariant()}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}"));
        return BitConverter.ToString(h).Replace("-", "")[..16];
    }

    static void MoveItems(string modelPath, string objectId, double dx, double dy, Action<string> log)
    {
        if (!File.Exists(modelPath)) return;
        string txt = File.ReadAllText(modelPath);
        // Without an object id every item with a transform moves. With one, only items whose
        // objectid equals it exactly move, and objectid must be the item's first attribute.
        string pat = string.IsNullOrEmpty(objectId)
            ? "(<item objectid=\"[^\"]*\"[^>]*transform=\")([^\"]*)(\")"
            : "(<item objectid=\"" + Regex.Escape(objectId) + "\"[^>]*transform=\")([^\"]*)(\")";
        int moved = 0;
        txt = Regex.Replace(txt, pat, mt =>
        {
            var t = mt.Groups[2].Value.Split(' ');
            // Transforms with fewer than 12 values are left alone.
            if (t.Length < 12) return mt.Value;
            // Only the X and Y translation change; "0.######" keeps up to six decimals and drops
            // trailing zeros.
            t[9]  = (double.Parse(t[9],  IC) + dx).ToString("0.######", IC);
            t[10] = (double.Parse(t[10], IC) + dy).ToString("0.######", IC);
            moved++;
            return mt.Groups[1].Value + string.Join(" ", t) + mt.Groups[3].Value;
        });
        File.WriteAllText(modelPath, txt, new UTF8Encoding(false));
        log($"moved {moved} build item(s) by ({dx.ToString(IC)}, {dy.ToString(IC)}) mm");
    }

    static int CountFilaments(string projectSettings)
    {
        var m = Regex.Match(projectSettings, "\"filament_colour\"\\s*:\\s*\\[(.*?)\\]", RegexOptions.Singleline);
        // Each colour is one quoted string, so quotes / 2: ["#FF0000","#00FF00"] has 4 quotes,
        // giving 2. A missing list counts as 1.
        return m.Success ? Math.Max(1, Regex.Matches(m.Groups[1].Value, "\"").Count / 2) : 1;
    }

    internal static void CopyTree(string src, string dst)
    {
        // Clearing the target first keeps leftovers out. Only files are copied, so empty folders
        // do not appear.
        if (Directory.Exists(dst)) Directory.Delete(dst, true);
        foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(dst, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
    }

    /// <summary>
    /// Metadata/project_settings.config out of a donor file: a .config is
    /// JSON, a .3mf is a zip that holds one.
    /// </summary>
    static string ReadSettings(string path)
    {
        if (!path.EndsWith(".3mf", StringComparison.OrdinalIgnoreCase)) return File.ReadAllText(path);
        using var zip = ZipFile.OpenRead(path);
        var e = zip.GetEntry("Metadata/project_settings.config")
                ?? throw new InvalidDataException($"{Path.GetFileName(path)} has no project settings to donate");
        using var r = new StreamReader(e.Open());
        return r.ReadToEnd();
    }

    /// <summary>
    /// Expand keys: the vendored per-filament list, or an extracted profile's
    /// families, union'd with any per-job extras.
    /// </summary>
    static HashSet<string> ExpandKeys(PaintJob job, Action<string> log)
    {
        HashSet<string> keys;
        // A key-file path that does not exist falls back to the built-in list.
        if (!string.IsNullOrEmpty(job.ExpandKeysPath) && File.Exists(job.ExpandKeysPath))
        {
            keys = new HashSet<string>(File.ReadAllLines(job.ExpandKeysPath).Select(x => x.Trim()).Where(x => x.Length > 0));
            log($"per-filament key list: {keys.Count} keys from {Path.GetFileName(job.ExpandKeysPath)}");
        }
        else
        {
            keys = new HashSet<string>(PerFilamentKeys.Default);
            log($"per-filament key list: {keys.Count} built-in keys");
        }
        foreach (var k in job.ExtraExpandKeys ?? new()) keys.Add(k);
        return keys;
    }

    static void ApplyTower(string psPath, PaintJob job, int nPlates, Action<string> log)
        => ApplyTower(psPath, job.TowerX, job.TowerY, job.TowerWidth, nPlates, log);

    /// <summary>
    /// Tower on every plate at one point (plate-local X): without this the
    /// leftover ooze from a filament change hits the part.
    /// </summary>
    internal static void ApplyTower(string psPath, double? towerX, double? towerY,
                                    double? towerWidth, int nPlates, Action<string> log)
    {
        // A null value leaves that key untouched; each key is a full read, replace and write.
        foreach (var (sw, key) in new[] { (towerX, "wipe_tower_x"), (towerY, "wipe_tower_y") })
        {
            if (sw is not { } v) continue;
            string val = v.ToString(IC);
            string ps = File.ReadAllText(psPath);
            // This matches `"key": [` with exactly one space. When it is absent the file is
            // unchanged, but the line is still logged.
            string pat = "(\"" + key + "\": \\[)[^\\]]*(\\])";
            // Every plate gets the same value: X 165 with 3 plates writes three "165" entries.
            string lst = string.Join(",\n", Enumerable.Repeat("        \"" + val + "\"", nPlates));
            // "$" is doubled so the value can never be read as a substitution.
            ps = Regex.Replace(ps, pat, "${1}\n" + lst.Replace("$", "$$") + "\n    ${2}");
            File.WriteAllText(psPath, ps, new UTF8Encoding(false));
            log($"{key} = {val} on all {nPlates} plate(s)");
        }
        if (towerWidth is { } w)
        {
            string ps = File.ReadAllText(psPath);
            ps = Regex.Replace(ps, "(\"prime_tower_width\": )\"[^\"]*\"",
                               "${1}\"" + w.ToString(IC) + "\"");
            File.WriteAllText(psPath, ps, new UTF8Encoding(false));
            log($"prime_tower_width = {w.ToString(IC)}");
        }
    }

    static void Thumbnails(string stage, List<PaintObject> objects, Dictionary<string, SurfaceMesh> meshes,
                           Dictionary<string, string[]> paint, Scheme sc, PaintJob job, Action<string> log,
                           PaintResult res)
    {
        var pal = sc.Colors.Select(Core.SurfaceRaster.Hex).ToArray();
        foreach (var po in objects)
        {
            // A failure here becomes a warning only; packaging still goes ahead.
            try
            {
                var m = meshes[po.ObjectId];
                var pp = paint[po.ObjectId];
                var parsed = pp.Distinct().ToDictionary(x => x ?? "", x => Core.PTree.Parse(x));
                Func<int, double, double, int> col = (t, u, v) =>
                {
                    // State 0 and anything out of range are clamped to the palette, so unpainted
                    // areas draw in the first slot's colour.
                    int st = Core.PTree.StateAt(parsed[pp[t] ?? ""], u, v);
                    return pal[Math.Max(1, Math.Min(pal.Length, st)) - 1];
                };
                int done = 0;
                foreach (var (file, view, unlit) in new[]
                    {
                        ($"plate_{po.Plate}.png",       new Core.SurfaceRaster.View(job.ThumbnailMode, job.ThumbnailYaw, job.ThumbnailPitch), false),
                        ($"plate_{po.Plate}_small.png", new Core.SurfaceRaster.View(job.ThumbnailMode, job.ThumbnailYaw, job.ThumbnailPitch), false),
                        ($"plate_no_light_{po.Plate}.png", new Core.SurfaceRaster.View(job.ThumbnailMode, job.ThumbnailYaw, job.ThumbnailPitch), true),
                        ($"top_{po.Plate}.png",         new Core.SurfaceRaster.View("t", 0, 0), false)
                    })
                {
                    string path = Path.Combine(stage, "Metadata", file);
                    // Only images the project already has are redrawn, at their existing size.
                    if (!File.Exists(path)) continue;
                    int w, h;
                    // The Bitmap is disposed before saving over the same path, since
                    // System.Drawing keeps the source file open while the Bitmap lives.
                    using (var cur = new Bitmap(path)) { w = cur.Width; h = cur.Height; }
                    using var bmp = Core.SurfaceRaster.Draw(m, view, w, h, col, null, 3, null, null, transparent: true, unlit: unlit);
                    bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                    done++;
                }
                log($"thumbnails for plate {po.Plate}: {done} redrawn");
            }
            catch (Exception e) { res.Warnings.Add($"thumbnails for plate {po.Plate} not redrawn: {e.Message}"); }
        }
    }

    /// <summary>Write a model file with per-triangle paint codes injected.</summary>
    static void RewriteModel(string srcModel, string dstModel, Dictionary<string, string[]> paint,
                             double stride, double placeX, double placeY, Action<string> log)
    {
        // 1 << 22 gives 4 MiB buffers.
        using var rin = new StreamReader(srcModel, Encoding.UTF8, false, 1 << 22);
        using var rout = new StreamWriter(dstModel, false, new UTF8Encoding(false), 1 << 22);
        string line;
        string objId = null; int pi = 0;
        var written = new Dictionary<string, int>();
        var sb = new StringBuilder(256);                            // one builder, not one per triangle
        while ((line = rin.ReadLine()) != null)
        {
            // Only spaces count as indentation. Each element is expected on its own line, and a
            // tab-indented line matches none of the prefixes below.
            int i = 0; while (i < line.Length && line[i] == ' ') i++;      // element start
            if (string.CompareOrdinal(line, i, "<object ", 0, 8) == 0)
            {
                // The finished object's triangle count is recorded before switching. Objects
                // without paint get a null id, so their triangles pass through unchanged.
                if (objId != null) written[objId] = pi;
                var idm = Regex.Match(line, " id=\"([^\"]+)\"");
                objId = idm.Success && paint.ContainsKey(idm.Groups[1].Value) ? idm.Groups[1].Value : null;
                pi = 0;
            }
            if (objId != null && string.CompareOrdinal(line, i, "<triangle ", 0, 10) == 0)
            {
                var pcs = paint[objId];
                // More triangles than codes throws at once; fewer, or a painted object never met
                // in this file, throws in the final check below.
                if (pi >= pcs.Length)
                    throw new InvalidDataException($"object {objId}: model has more triangles than the paint computed for it ({pcs.Length})");
                int end = line.IndexOf(" paint_color=\"", StringComparison.Ordinal);
                // Everything from an existing paint_color attribute onward is dropped; otherwise
                // the line is cut before its closing "/>". An empty or null code therefore leaves
                // the triangle with no paint at all.
                string head = end >= 0 ? line[..end] : line[..line.LastIndexOf("/>", StringComparison.Ordinal)];
                sb.Clear().Append(head);
                if (!string.IsNullOrEmpty(pcs[pi])) sb.Append(" paint_color=\"").Append(pcs[pi]).Append('"');
                sb.Append("/>");
                rout.Write(sb.ToString());
                rout.Write('\n');
                pi++;
            }
            else
            {
                // Plate placement: copies were cloned along X in multiples of
                // one plate, so shifting X by k*dx moves a copy by whole
                // plates - other plates' shape, and a model the slicer rejects
                // outright. Re-center each copy on its own plate instead.
                if (stride > 0 && string.CompareOrdinal(line, i, "<item ", 0, 6) == 0)
                {
                    int plate = 0;
                    line = Regex.Replace(line, "(transform=\")([^\"]*)(\")", mt =>
                    {
                        var t = mt.Groups[2].Value.Split(' ');
                        double px = double.Parse(t[9], IC);
                        // With stride 307.2, X 400 gives plate 1, so X becomes 307.2 + placeX and
                        // Y becomes placeY. Z, rotation and scale stay as they are.
                        plate = (int)Math.Floor(px / stride);
                        t[9] = (plate * stride + placeX).ToString("0.######", IC);
                        t[10] = placeY.ToString("0.######", IC);
                        return mt.Groups[1].Value + string.Join(" ", t) + mt.Groups[3].Value;
                    });
                    log($"  plate {plate + 1}: centered at plate-local ({placeX.ToString(IC)}, {placeY.ToString(IC)}) mm");
                }
                rout.Write(line); rout.Write('\n');
            }
        }
        // The last object has no following <object> line to record its count.
        if (objId != null) written[objId] = pi;

        foreach (var kv in paint)
        {
            // A mismatch throws after the output is partly written; that file sits in the staging
            // folder Run deletes.
            if (!written.TryGetValue(kv.Key, out int n) || n != kv.Value.Length)
                throw new InvalidDataException($"object {kv.Key}: wrote {(written.ContainsKey(kv.Key) ? written[kv.Key] : 0)} triangles, expected {kv.Value.Length}");
            log($"object {kv.Key}: {n} triangles repainted");
        }
    }
}
