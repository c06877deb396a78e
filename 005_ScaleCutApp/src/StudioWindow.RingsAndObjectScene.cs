/*
 * Shows the cut rings of the selected plane, as tubes in the 3D view and as clickable numbered
 * chips, and lets the user pick which rings that plane cuts. It also builds the 3D preview of one
 * object over the plate. ShowRings reads the shared fields rings, current, currentStep and
 * traceMode and fills Overlay.Rings and RingVisual. ToggleRing, SetAllRings and CutSuggestedRings
 * all go through SetPickedRings, which stores the pick, saves an undo checkpoint and redraws.
 * UpdateScene picks a scene by the view toggles, and ShowObjectScene gets its mesh from GetModel,
 * a cache of up to eight built models.
 */
using System.Collections;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
    /// <summary>
    /// Rebuilds the ring overlay from scratch on each call, clearing the rings, the hover and the
    /// tubes before adding new ones; when the shown/hidden state flips, it also re-renders the
    /// scene without moving the camera.
    /// </summary>
    void ShowRings()
    {
        if (Overlay == null || ringsPanel == null) return;
        // plan is null unless we are in step 2, the model view is on and tracing is off;
        // everything below treats a null plan as "nothing to show".
        var plan = rings != null && current != null && currentStep == 2
                   && ViewModel.IsChecked == true && !traceMode ? rings : null;
        // Blocked rings are drawn too, in their own colour
        Overlay.MarksShown = currentStep == 2 && ViewModel.IsChecked == true;
        // Minor rings are left out of the tubes, the chips and every count.
        var shown = plan != null ? plan.Rings.Where(r => !r.Minor).ToList() : new List<RingInfo>();
        int idx = planesList != null ? planesList.SelectedIndex : -1;
        var plane = plan != null && idx >= 0 && idx < current.Plan.Planes.Count
                    ? current.Plan.Planes[idx]
                    : null;
        // A lone ring that is already cut is hidden, but a lone uncut ring stays, so its chip and
        // the "goes through nothing" message still show.
        if (plane == null || (shown.Count < 2 && shown.All(r => r.Cut))) shown.Clear();     // only one ring: nothing to choose
        Overlay.Rings.Clear(); Overlay.Hover = -1;
        RingVisual.Content = null;
        ringsPanel.Visibility = shown.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (shown.Count > 0) {
            var info = current.Info;
            double S = CutPipeline.ScaleFor(ws, job, current.Plan);
            var group = new Model3DGroup();
            // Example: Longest 200 and S 1 give 0.6 mm; Longest 50 gives 0.15, which is raised to
            // 0.3.
            double tube = Math.Max(0.3, 0.003 * info.Longest * S);     // 0.3 % of the object, never thinner than 0.3 mm
            // The plane's normal orients every tube.
            double[] N = plane.Frame(info).N;
            foreach (var rg in shown) {
                // Each loop's Xyz is flat x,y,z triples, so point q sits at 3q; integer division
                // drops any trailing values that don't make a full triple.
                var view = new RingView {
                    Index = rg.Index, Cut = rg.Cut, Blocked = rg.Blocked, Suggested = rings.AlsoCut.Contains(rg.Index),
                    Center = ToScene(rg.Center[0], rg.Center[1], rg.Center[2], info, S),
                    Loops = rg.Loops.Select(l => { var xyz = l.Xyz;
                                                   return Enumerable.Range(0, xyz.Length / 3)
                                                       .Select(q => ToScene(xyz[3*q], xyz[3*q+1], xyz[3*q+2], info, S)).ToArray(); }).ToArray()
                };
                Overlay.Rings.Add(view);
                foreach (var loop in view.Loops)
                    group.Children.Add(SceneBuilder.Tube(loop, new Vector3D(N[0], N[1], N[2]), tube, CutOverlay.ColorOf(view)));
            }
            // Freezing locks the finished group, so it can no longer change once it is handed to
            // the visual.
            group.Freeze(); RingVisual.Content = group;
            // One chip per ring, numbered from 1 and coloured the same as in the 3D view
            ringChips.Children.Clear();
            foreach (var rg in shown) {
                // Reuses the view built above so that the chip gets the same colour as the tube.
                var rv = Overlay.Rings.First(v => v.Index == rg.Index);
                // ri is a per-ring local, so each handler below captures its own ring's index and
                // not a shared loop variable.
                int ri = rg.Index; var col = CutOverlay.ColorOf(rv);
                // Only cut, blocked or suggested rings get a coloured chip; the area is scaled by
                // S² into mm² for the tooltip.
                var ch = new Button { Style = St("Chip"), Content = (rg.Index + 1).ToString(IC), MinWidth = 30,
                    Tag = "ring" + rg.Index, Background = rg.Cut || rg.Blocked || rv.Suggested ? new SolidColorBrush(col) : Th.B("Surface"),
                    Foreground = rg.Cut || rg.Blocked || rv.Suggested ? Brushes.White : Th.B("Ink"),
                    ToolTip = string.Format(IC, "Ring {0}: {1:N0} mm² · {2}", rg.Index + 1, rg.Area * S * S,
                                            rg.Blocked ? "picked, but the object stays joined around it" : rg.Cut ? "cut here" : "stays whole") };
                ch.Click += (s, e) => ToggleRing(ri);
                // Hover -1 means no ring is highlighted; the overlay is repainted on every change.
                ch.MouseEnter += (s, e) => { Overlay.Hover = ri; Overlay.InvalidateVisual(); };
                ch.MouseLeave += (s, e) => { Overlay.Hover = -1; Overlay.InvalidateVisual(); };
                ringChips.Children.Add(ch);
            }
            // The hint says what is actually wrong, instead of a bare "can't cut"
            int n = shown.Count(r => r.Cut); var stuck = shown.Where(r => r.Blocked).ToList();
            var asked = shown.Where(r => rings.AlsoCut.Contains(r.Index)).ToList();
            if (stuck.Count > 0)
                ringsText.Text = RingWords(stuck) + " can't be cut: the object stays joined "
                    + (asked.Count > 0 ? "through " + RingWords(asked).ToLowerInvariant() + "." : "around " + (stuck.Count == 1 ? "it." : "them."));
            else if (shown.Count == 1) ringsText.Text = "This cut goes through nothing: its one ring is left whole.";
            else if (n == shown.Count) ringsText.Text = "This cut goes through all " + shown.Count + " rings.";
            else ringsText.Text = n == 0 ? "No ring is picked, so this cut does nothing yet."
                                         : string.Format(IC, "This cut goes through {0} of the {1} rings.", n, shown.Count);
            ringsText.Foreground = stuck.Count > 0 ? Th.B("Bad") : Th.B("InkSoft");
            // The "cut too" button is hidden when there are no suggestions, whatever its label
            // says.
            alsoCutButton.Visibility = asked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            alsoCutButton.Content = "Cut " + RingWords(asked).ToLowerInvariant() + " too";
        }
        Overlay.InvalidateVisual();
        bool show = shown.Count > 0;
        // UpdateScene is run only when the shown state actually changes, because ShowObjectScene
        // reads ringsShown to pick its hint text.
        if (show != ringsShown) { ringsShown = show; if (ViewModel.IsChecked == true) UpdateScene(refit: false); }
    }

    // "Ring 2", "Rings 2 and 4", "Rings 2, 4 and 5" (1-based, editor-facing)
    static string RingWords(List<RingInfo> list)
    {
        // An empty list gives an empty string; for three or more names, all but the last are
        // joined with commas and the last with "and".
        var names = list.Select(r => (r.Index + 1).ToString(IC)).ToList();
        if (names.Count == 0) return "";
        return (names.Count == 1 ? "Ring " : "Rings ")
               + (names.Count == 1 ? names[0] : string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1]);
    }

    /// <summary>
    /// Replaces the verdict pills with one main pill, where blocked rings win over "cuts nothing"
    /// and over the count; if rings is null the panel is left empty and statsDetail is not changed.
    /// </summary>
    void ShowPickedRingStats(double S)
    {
        verdictPanel.Children.Clear();
        if (rings == null) return;
        var real = rings.Rings.Where(r => !r.Minor).ToList();
        int n = real.Count(r => r.Cut), stuck = real.Count(r => r.Blocked);
        if (stuck > 0) verdictPanel.Children.Add(Pill(stuck == 1 ? "A picked ring can't be cut" : stuck + " picked rings can't be cut", "bad"));
        else if (n == 0) verdictPanel.Children.Add(Pill("Cuts nothing", "warn"));
        else verdictPanel.Children.Add(Pill(string.Format(IC, "Cuts {0} of {1} rings", n, real.Count), "good"));
        // The note about a ring reaching past the face is shown only when something is actually
        // cut.
        if (rings.Moved > 0 && n > 0) verdictPanel.Children.Add(Pill("A whole ring reaches past this face, so that piece can't lie flat on it", "info"));
        if (job.KeyConnector) verdictPanel.Children.Add(Pill("Sliding keys are skipped on this cut: use pins", "warn"));
        statsDetail.Text = RingStats(S);
    }

    /// <summary>
    /// Needs rings to be non-null; its only caller checks this first.
    /// </summary>
    string RingStats(double S)
    {
        int n = rings.Rings.Count(r => r.Cut && !r.Minor);
        // A box is min x,y,z followed by max x,y,z; example: [0,0,0,10,20,5] with S 2 gives
        // "20×40×10".
        string Size(double[] d) => d == null ? "nothing" : string.Format(IC, "{0:F0}×{1:F0}×{2:F0}", (d[3]-d[0])*S, (d[4]-d[1])*S, (d[5]-d[2])*S);
        return string.Format(IC, "Cut face {0:N0} mm² in {1} ring{2}. Sides {3} and {4} mm.",
                             rings.CutArea * S * S, n, n == 1 ? "" : "s", Size(rings.NegBox), Size(rings.PosBox));
    }

    // Replaces the picked set of the current plane from a list of rings
    void SetPickedRings(IEnumerable<RingInfo> picked, string what)
    {
        int idx = planesList.SelectedIndex;
        // The pick is stored on the plane selected in planesList, so nothing happens without a
        // valid selection.
        if (rings == null || current == null || idx < 0 || idx >= current.Plan.Planes.Count) return;
        var plan = current.Plan;
        var plane = plan.Planes[idx];
        var all = rings.Rings.Where(r => !r.Minor).ToList();
        var chosen = picked.ToList();
        plane.Rings = RingList(chosen, rings);
        CutsChanged(plan);
        // Refreshes only the edited plane's row.
        FillPlaneRow(planeRows[idx], plan, current.Info, CutPipeline.ScaleFor(ws, job, plan), idx);
        // The label is the kind plus the undo count, for example "ring3".
        Checkpoint(what + undo.Count);
        // Cut is set equal to Picked here, so the ShowRings call below already shows the new pick;
        // minor rings are not touched.
        foreach (var r in all) { r.Picked = chosen.Contains(r); r.Cut = r.Picked; }
        // Each new pick clears the suggestion list.
        rings.AlsoCut.Clear();                                   // the new pick supersedes a suggestion
        ShowRings(); ScheduleStats();
        StatusText.Text = chosen.Count == all.Count ? "This cut goes through all " + all.Count + " rings."
                          : string.Format(IC, "This cut goes through {0} of the {1} rings.", chosen.Count, all.Count);
    }

    /// <summary>
    /// Builds the whole new pick set with one ring flipped; an unknown index or a minor ring is
    /// ignored.
    /// </summary>
    void ToggleRing(int index)
    {
        if (rings == null) return;
        var real = rings.Rings.Where(r => !r.Minor).ToList();
        var ring = real.FirstOrDefault(r => r.Index == index);
        if (ring == null) return;
        // Example: rings 1 and 3 picked, toggling 2 gives {1, 2, 3}; toggling 3 instead gives {1}.
        SetPickedRings(real.Where(r => ReferenceEquals(r, ring) ? !r.Picked : r.Picked), "ring");
    }

    void SetAllRings(bool on)
    {
        if (rings == null) return;
        // Off picks nothing, so the plane then cuts no ring.
        SetPickedRings(on ? rings.Rings.Where(r => !r.Minor) : Enumerable.Empty<RingInfo>(), "rings");
    }

    // Cut the suggested rings too, on top of the picked ones
    void CutSuggestedRings()
    {
        if (rings == null) return;
        // The union of the current picks and the suggested rings.
        SetPickedRings(rings.Rings.Where(r => !r.Minor && (r.Picked || rings.AlsoCut.Contains(r.Index))), "rings");
    }

    // --- 3D preview: scene and cached builds ---

    // A part's filament number; 1 when none is found
    static int PartExt(SrcPart part, string objectExtruder)
    {
        // The part's own "extruder" wins; 0 or none follows the object's.
        int n = int.TryParse(part?.Get("extruder"), NumberStyles.Integer, IC, out int own) && own > 0 ? own
              : int.TryParse(objectExtruder, NumberStyles.Integer, IC, out int obj) ? obj : 0;
        // Examples: part "2" gives 2; part "0" with object "3" gives 3; both missing gives 1, and
        // so does an object value of "-1".
        return n > 0 ? n : 1;
    }

    // Gallery shows the plates, Assembly the assembly guide. Neither mode is a 3D view of the cut workspace,
    // so both hide its controls.
    void ViewMode_Changed(object sender, RoutedEventArgs e)
    {
        // Change events can fire before the window has loaded or its controls exist.
        if (!IsLoaded || GalleryView == null) return;
        bool gallery = ViewGallery.IsChecked == true, assembly = ViewAssembly.IsChecked == true;
        GalleryView.Visibility = gallery ? Visibility.Visible : Visibility.Collapsed;
        AssemblyView.Visibility = assembly ? Visibility.Visible : Visibility.Collapsed;
        PlateCombo.Visibility = ViewPlate.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ExplodeBar.Visibility = ViewExploded.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // The camera and hint bars are useless without a workspace or outside a 3D view.
        CameraBar.Visibility = gallery || assembly || ws == null ? Visibility.Collapsed : Visibility.Visible;
        HintBar.Visibility = gallery || assembly || ws == null ? Visibility.Collapsed : Visibility.Visible;
        // Leaving the model view turns off drawing and tracing, which only work there.
        if (ViewModel.IsChecked != true) { SetDrawMode(false); SetTraceMode(false); }
        ShowRings();
        if ((gallery || assembly) && lastResult == null) StatusText.Text = "Run Preview to see plates and the assembly guide.";
        UpdateScene(refit: true); UpdateStale(); ScheduleLive();
    }

    /// <summary>
    /// A different plate matters only while the plate view is active.
    /// </summary>
    void PlateCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    { if (IsLoaded && ViewPlate.IsChecked == true) UpdateScene(refit: true); }

    void ResetView_Click(object sender, RoutedEventArgs e) { UpdateScene(refit: true); }

    void CameraPreset_Click(object sender, RoutedEventArgs e)
    {
        var tag = (sender as FrameworkElement)?.Tag as string;
        switch (tag)
        {
            case "top": yaw = -90; pitch = 89; break;
            case "front": yaw = -90; pitch = 5; break;
            case "side": yaw = 0; pitch = 5; break;
            // Any other tag, including a missing one, falls back to the iso angle.
            default: yaw = -55; pitch = 26; break;     // iso
        }
        UpdateCamera();
    }

    /// <summary>
    /// The order of checks decides which view wins if several toggles are on, and UpdateHandle runs
    /// on every path that has a workspace.
    /// </summary>
    void UpdateScene(bool refit)
    {
        if (ViewModel == null) return;
        if (ws == null) { SceneVisual.Content = null; UpdateHandle(); return; }
        if (ViewGallery.IsChecked == true || ViewAssembly.IsChecked == true) { UpdateHandle(); return; }   // the gallery/guide owns the canvas
        if (ViewPlate.IsChecked == true) ShowPlateScene(refit);
        else if (ViewExploded.IsChecked == true) ShowExplodedScene(refit);
        else if (ViewPieces.IsChecked == true) ShowPiecesScene(refit);
        else ShowObjectScene(refit);
        UpdateHandle();
    }

    /// <summary>
    /// Works as a least-recently-used cache: a hit moves its key to the end of modelOrder. A miss
    /// builds the model on the thread pool, where the items delegate is also invoked, and returns
    /// the model with its min and max bounds.
    /// </summary>
    async Task<Tuple<Model3DGroup, double[], double[]>> GetModel(string key, Func<List<SceneItem>> items, double cell)
    {
        if (modelCache.TryGetValue(key, out var hit)) { modelOrder.Remove(key); modelOrder.Add(key); return hit; }
        ViewHint.Text = "Building 3D preview …";
        // The colours are read once on the calling thread and passed into the build.
        string[] colors = ws.Printer.FilamentColors;
        hit = await Task.Run(() =>
            { var built = SceneBuilder.Build(items.Invoke(), cell, colors, out var mn, out var mx);
              return Tuple.Create(built, mn, mx); });
        modelCache[key] = hit;
        modelOrder.Remove(key); modelOrder.Add(key);
        // Example: adding a ninth key drops modelOrder[0], the least recently used entry.
        while (modelOrder.Count > 8) { modelCache.Remove(modelOrder[0]); modelOrder.RemoveAt(0); }
        ViewHint.Text = ViewHintText;
        return hit;
    }

    void ClearModelCache(Func<string, bool> which = null)
    {
        // A null filter clears everything; the keys are copied with ToList first, because removing
        // while enumerating the dictionary would throw.
        foreach (var k in modelCache.Keys.Where(k => which == null || which(k)).ToList()) { modelCache.Remove(k); modelOrder.Remove(k); }
    }

    // One object in place over the plate square, with its cut planes
    async void ShowObjectScene(bool refit)
    {
        var row = current; if (row == null) { SceneVisual.Content = null; return; }
        // Each call takes a new version number, so a build that finishes late can tell that a
        // newer one has started.
        int ver = ++sceneVersion;
        var plan = row.Plan; var info = row.Info;
        var so = ws.Object(plan.ObjectId);
        // Local copies let the build delegate, which runs on a worker thread, use a fixed
        // workspace.
        var ws_ = ws;
        double S = CutPipeline.ScaleFor(ws, job, plan);
        // Centres the object in x and y and puts its lowest point at z 0; example: Mn (10,0,5), Mx
        // (30,20,45), S 1 maps (30,20,45) to (10,10,40).
        double cx = (info.Mn[0] + info.Mx[0]) / 2, cy = (info.Mn[1] + info.Mx[1]) / 2, z0 = info.Mn[2];
        Func<Component, int> ext = c => { so.Parts.TryGetValue(c.ObjectId, out var pr); return PartExt(pr, so.Extruder); };
        // The key includes S to five decimals, so a new scale builds a new model instead of
        // reusing a stale one.
        string key = "obj:" + plan.ObjectId + "@" + S.ToString("F5", IC);
        var cached = await GetModel(key,
            () => so.Comps.Select(c => new SceneItem { Mesh = ws_.PartMesh(c), Extruder = ext(c),
                Xf = v => new[] { (v[0] - cx) * S, (v[1] - cy) * S, (v[2] - z0) * S } }).ToList(),
            Math.Max(0.5, info.Longest * S / 450));
        // Drops the result if a newer build started or the selected row changed during the await.
        if (ver != sceneVersion || row != current) return;            // a newer build already owns the canvas

        var global = new Model3DGroup();
        global.Children.Add(cached.Item1);
        // The plate square is the usable bed area, centred at the origin and drawn just below z 0
        // so that it sits under the object.
        double W = job.UsableX1 - job.UsableX0, H = job.UsableY1 - job.UsableY0;
        global.Children.Add(SceneBuilder.Rect(-W/2, -H/2, W/2, H/2, -1.5, Color.FromArgb(80, 120, 130, 150)));
        global.Children.Add(SceneBuilder.Outline(-W/2, -H/2, W/2, H/2, -1.2, Math.Max(1, W / 200),
                                                 Color.FromArgb(200, 90, 100, 120)));
        AddPlanes(global, plan, info, S, cached.Item2, cached.Item3);

        SceneVisual.Content = global;
        if (refit) FitCamera(cached.Item2, cached.Item3);
        // The + suffixes bind tighter than ?:, so the grip and plate notes are added only to the
        // plain view hint.
        ViewHint.Text = traceMode ? (trace != null && trace.Closed ? TraceEditHintText : TraceHintText)
                        : drawMode ? DrawHintText : ringsShown ? RingHintText : faceMode ? FaceHintText : ViewHintText
                          + (Overlay.Grip != null ? "   ·   drag the round grip to move the cut" : "")
                          + string.Format(IC, "   ·   gray square = one plate ({0:F0} × {1:F0} mm)", W, H);
    }
}
