using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using Ca = Cytaren.Core;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;

namespace ScaleCut.App;

public partial class StudioWindow : Window
{
    /// <summary>
    /// Draws the object's cutting planes as sheets across it, and each planted seam as a band
    /// along its path.
    /// </summary>
    private void AddPlanes(Model3DGroup g, ObjectPlan plan, ObjectInfo info, double S, double[] mn, double[] mx)
    {
        // A plane turns about the middle of its own object; others follow along.
        double ox = (info.Mn[0] + info.Mx[0]) / 2, oy = (info.Mn[1] + info.Mx[1]) / 2, oz = info.Mn[2];
        int sel = planesList?.SelectedIndex ?? -1;
        // The margin is 4% of the largest extent and is added to both half-widths so the sheet
        // overhangs the object. An extent of 200 gives 8.
        double er = 0.04 * Math.Max(mx[0] - mn[0], Math.Max(mx[1] - mn[1], mx[2] - mn[2]));
        // The middle of the object, where each plane's frame is taken.
        double[] mid = { (info.Mn[0] + info.Mx[0]) / 2.0, (info.Mn[1] + info.Mx[1]) / 2.0, (info.Mn[2] + info.Mx[2]) / 2.0 };
        for (int i = 0; i < plan.Planes.Count; i++)
        {
            var s = plan.Planes[i];
            // A planted seam is its own strip, wherever it runs — no slab above the piece can show it.
            if (s.Seam != null && !(traceMode && s == traceEditing))
                g.Children.Add(BandAlong(s.Seam.Select(q => ToScene(q[0], q[1], q[2], info, S)).ToList(), true, i == sel ? Color.FromRgb(0xF9, 0x73, 0x16) : Color.FromRgb(0x25, 0x63, 0xEB)));
            // A planted seam cut on both faces is a rim, never a slab.
            if (s.Seam != null && s.SeamFace != SeamFace.Flat) continue;
            PlaneFrame f = s.Frame(mid);
            // The origin is the object's middle with the plane's own axis set to its position, so
            // the sheet is centred on the object at the cut.
            double[] org = (double[])mid.Clone(); org[s.Axis] = s.Pos;
            Point3D o = new((org[0] - ox) * S, (org[1] - oy) * S, (org[2] - oz) * S);
            double hu = er, hw = er;
            // Each half-width is the margin plus half the box extent projected onto the frame
            // axis. For U along x on a box 100 wide, hu = er + 50.
            for (int a = 0; a < 3; a++) { hu += 0.5 * Math.Abs(f.U[a]) * (mx[a] - mn[a]); hw += 0.5 * Math.Abs(f.W[a]) * (mx[a] - mn[a]); }
            var au = new Vector3D(f.U[0], f.U[1], f.U[2]) * hu;
            var av = new Vector3D(f.W[0], f.W[1], f.W[2]) * hw;
            // The selected plane is orange, fainter while its rings are shown; the others are blue.
            Color c = i == sel
                ? Color.FromArgb((byte)(ringsShown ? 36 : 115), 0xF9, 0x73, 0x16)
                : Color.FromArgb(55, 0x25, 0x63, 0xEB);
            g.Children.Add(SceneBuilder.Quad(o - au - av, o + au - av, o + au + av, o - au + av, c));
        }
    }

    /// <summary>
    /// The pieces of the current object, side by side in a row, each standing on the bed.
    /// </summary>
    private async void ShowPiecesScene(bool refit)
    {
        ObjectRow row = current;
        BuildResult res = ResultFor(row, out JobSettings settings, out _);
        if (row == null || res == null)
        { SceneVisual.Content = null; ViewHint.Text = "The pieces show here once they are cut."; return; }
        var pieces = res.Pieces.Where(p => p.Src.Id == row.Plan.ObjectId).OrderBy(p => p.Name).ToList();
        if (pieces.Count == 0)
        { SceneVisual.Content = null; ViewHint.Text = "The pieces of this object show here once they are cut."; return; }
        // Each request takes a new version. After the await, an older request sees a newer version
        // and drops its model instead of showing it.
        int ver = ++sceneVersion;
        double big = pieces.Max(p => Math.Max(p.SizeX, Math.Max(p.SizeY, p.SizeZ)));
        var (model, rmn, rmx) = await GetModel("pieces:" + row.Plan.ObjectId + ":" + res.GetHashCode(), () =>
        {
            var list = new List<SceneItem>();
            double x = 0;
            foreach (var piece in pieces)
            {
                double S = piece.S;
                // Pieces stand in a row along x, each on the bed, centred in y.
                double ox = x - piece.Mn[0] * S, oy = -piece.C[1] * S, oz = -piece.Mn[2] * S;
                foreach (var part in piece.Parts.Where(q => q.Printed))
                    list.Add(new SceneItem
                    {
                        Mesh = part.M, Extruder = PartExt(part.Src, piece.Src.Extruder),
                        Xf = v => new[] { v[0] * S + ox, v[1] * S + oy, v[2] * S + oz },
                    });
                // The next piece starts 30 further on, past this one's width.
                x += piece.SizeX + 30;
            }
            return list;
        }, Math.Max(0.5, big / 350));
        if (ver != sceneVersion) return;
        SceneVisual.Content = model;
        if (refit) FitCamera(rmn, rmx);
        ViewHint.Text = "Left-drag rotate · Right-drag pan · Wheel zoom   ·   " + pieces.Count + " pieces of " + row.Name + " as they print";
    }


    /// <summary>
    /// The pieces, where they were cut, pulled apart from one another along with their loose
    /// connectors.
    /// </summary>
    private async void ShowExplodedScene(bool refit)
    {
        ObjectRow row = current;
        BuildResult res = ResultFor(row, out JobSettings js, out _);
        if (row == null || res == null || js == null)
        { SceneVisual.Content = null; ViewHint.Text = "The pieces show here, pulled apart, once they are cut."; return; }
        // Connector and coupon pieces are left out. Loose connectors are drawn from the pairs
        // instead.
        var pieces = res.Pieces.Where(p => p.Src.Id == row.Plan.ObjectId && !p.IsPins && !p.IsCoupon).OrderBy(p => p.Name).ToList();
        if (pieces.Count == 0)
        { SceneVisual.Content = null; ViewHint.Text = "The pieces of this object show here, pulled apart, once they are cut."; return; }
        int ver = ++sceneVersion;
        string key = row.Plan.ObjectId + ":" + res.GetHashCode();
        // The meshes are rebuilt only when the object or the result changes. Otherwise only the
        // offsets are reapplied below.
        if (key != explodedKey)
        {
            ViewHint.Text = "Building 3D preview …";
            string[] colors = ws.Printer.FilamentColors;
            // The view's cell size grows with the object's printed length, never under half a millimetre.
            double cell = Math.Max(0.5, row.Info.Longest * pieces[0].S / 450);
            var built = await Task.Run(() => pieces.Select(pc =>
            {
                double S = pc.S;
                double[] R = pc.Rot; // printed -> printer orientation; null when none
                var model = SceneBuilder.Build(pc.Parts.Where(q => q.Printed).Select(part => new SceneItem
                {
                    Mesh = part.M, Extruder = PartExt(part.Src, pc.Src.Extruder),
                    Xf = v => R == null ? new[] { v[0] * S, v[1] * S, v[2] * S }
                         : new[] { (R[0] * v[0] + R[3] * v[1] + R[6] * v[2]) * S, (R[1] * v[0] + R[4] * v[1] + R[7] * v[2]) * S, (R[2] * v[0] + R[5] * v[1] + R[8] * v[2]) * S },
                }), cell, colors, out double[] mn, out double[] mx);
                return Tuple.Create(pc, model, mn, mx);
            }).ToList());
            if (ver != sceneVersion) return;
            // Where every piece sits between 0 and the exploded size, and the way it slides apart
            // — computed once, so moving the slider is a change of the offsets and no more.
            var lo = new[] { 1e30, 1e30, 1e30 };
            var hi = new[] { -1e30, -1e30, -1e30 };
            foreach (var b in built)
                for (int a = 0; a < 3; a++)
                {
                    lo[a] = Math.Min(lo[a], b.Item3[a]);
                    hi[a] = Math.Max(hi[a], b.Item4[a]);
                }
            var centreAll = new Vector3D((lo[0] + hi[0]) / 2, (lo[1] + hi[1]) / 2, (lo[2] + hi[2]) / 2);
            // Every piece stands on the bed, as it did when it was put there — not sunk to the middle.
            explodedBase = new Vector3D(-centreAll.X, -centreAll.Y, -lo[2]);
            var group = new Model3DGroup { Transform = new TranslateTransform3D(explodedBase) };
            explodedPieces.Clear(); explodedPins.Clear();
            var byPiece = new Dictionary<Piece, ExplodedItem>();
            foreach (var b in built)
            {
                var item = new ExplodedItem
                {
                    Piece = b.Item1, Mn = b.Item3, Mx = b.Item4,
                    Out = new Vector3D((b.Item3[0] + b.Item4[0]) / 2, (b.Item3[1] + b.Item4[1]) / 2, (b.Item3[2] + b.Item4[2]) / 2) - centreAll,
                };
                // The piece's group shares item.Move, so ApplyExplode moves it by setting offsets
                // with no rebuild.
                var guided = new Model3DGroup { Transform = item.Move };
                guided.Children.Add(b.Item2);
                group.Children.Add(guided);
                explodedPieces.Add(item);
                byPiece[b.Item1] = item;
            }
            // The loose connectors, each drawn where the analysis put it, pulled along with the
            // pieces it runs between and out along the same line.
            var plan = js.Objects.FirstOrDefault(o => o.ObjectId == row.Plan.ObjectId);
            if (plan != null)
                foreach (var mt in res.Pairs.Where(p => byPiece.ContainsKey(p.A) && byPiece.ContainsKey(p.B)
                    && p.Plane >= 0 && p.Plane < plan.Planes.Count))
                {
                    PlaneFrame f = plan.Planes[mt.Plane].ForCutting().Frame(row.Info);
                    double by = mt.A.S; // printed -> printer mm
                    var nrm = new Vector3D(f.N[0], f.N[1], f.N[2]);
                    // Only connectors with a plug on neither piece and a spec are drawn. They are
                    // centred on the cut point and run L along the plane normal.
                    foreach (var pin in mt.Pins.Where(p => !p.PlugOnA && !p.PlugOnB && p.Spec != null))
                    {
                        double[] pt = f.Pt(pin.U, pin.V, f.D);
                        var at = new Point3D(pt[0] * by, pt[1] * by, pt[2] * by);
                        // A loose connector moves by the mean of its two pieces' Out, so it stays
                        // between them as they part.
                        var item = new ExplodedItem { Out = (byPiece[mt.A].Out + byPiece[mt.B].Out) / 2 };
                        var guided = new Model3DGroup { Transform = item.Move };
                        guided.Children.Add(SceneBuilder.Cylinder(at - nrm * (pin.Spec.L / 2), at + nrm * (pin.Spec.L / 2), pin.Spec.D / 2, Color.FromRgb(0xF9, 0x73, 0x16)));
                        group.Children.Add(guided);
                        explodedPins.Add(item);
                    }
                }
            explodedScene = group; explodedKey = key;
        }
        if (ver != sceneVersion) return;
        // The offsets are applied before showing so the view matches the slider, including for a
        // scene taken from the cache.
        ApplyExplode();
        SceneVisual.Content = explodedScene;
        if (refit) FitExploded();
        ViewHint.Text = "Left-drag rotate · Right-drag pan · Wheel zoom   ·   " + pieces.Count + " "
            + (pieces.Count == 1 ? "piece" : "pieces") + " of " + row.Name + ", pulled apart where they join"
            + (explodedPins.Count > 0 ? "   ·   orange = connectors" : "");
    }


    /// <summary>Pulls the pieces of the exploded view as far apart as the slider says.</summary>
    private void ApplyExplode()
    {
        // With the slider at 100, every item moves ExplodeMost times its Out, and at 50 it moves
        // half that.
        double amt = ExplodeSlider.Value / 100 * ExplodeMost;
        foreach (var item in explodedPieces.Concat(explodedPins))
        {
            item.Move.OffsetX = item.Out.X * amt;
            item.Move.OffsetY = item.Out.Y * amt;
            item.Move.OffsetZ = item.Out.Z * amt;
        }
    }


    /// <summary>Fits the camera to the pieces where they have been moved to.</summary>
    private void FitExploded()
    {
        var lo = new[] { 1e30, 1e30, 1e30 };
        var hi = new[] { -1e30, -1e30, -1e30 };
        foreach (var item in explodedPieces)
        {
            // The group's base shift is added, because the offsets alone leave out the shift
            // applied to the whole group.
            var off = new[] { item.Move.OffsetX + explodedBase.X, item.Move.OffsetY + explodedBase.Y, item.Move.OffsetZ + explodedBase.Z };
            for (int a = 0; a < 3; a++)
            {
                lo[a] = Math.Min(lo[a], item.Mn[a] + off[a]);
                hi[a] = Math.Max(hi[a], item.Mx[a] + off[a]);
            }
        }
        FitCamera(lo, hi);
        dist *= ExplodeMost; // room for the pieces to be pulled further apart
        UpdateCamera();
    }

    private void ExplodeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while the window is still loading, before any exploded scene
        // exists.
        if (IsLoaded && (ViewExploded.IsChecked ?? false) && explodedScene != null) ApplyExplode();
    }


    /// <summary>What one plate will print, as it will stand on the bed.</summary>
    private async void ShowPlateScene(bool refit)
    {
        if (lastResult == null || lastJob == null) { SceneVisual.Content = null; ViewHint.Text = "Run Preview to see the plates."; return; }
        int pi = PlateCombo.SelectedIndex;
        if (pi < 0 || pi >= lastResult.Plates) { SceneVisual.Content = null; return; }
        int ver = ++sceneVersion;
        JobSettings js = lastJob;
        BuildResult res = lastResult;
        var pieces = res.Pieces.Where(p => p.Plate == pi).ToList();
        int pcols = Packer.ColumnCount(res.Plates);
        // Plates sit in a grid of pcols columns spaced 1.2 bed sizes apart, and each vertex has
        // this plate's cell subtracted. For example, plate 5 with 3 columns is column 2, row 1, so
        // pox = 2.4 × BedW and poy = −1.2 × BedD.
        double pox = pi % pcols * js.BedW * 1.2, poy = -(pi / pcols) * js.BedD * 1.2;
        var (model, mn, mx) = await GetModel("plate:" + pi + ":" + res.GetHashCode(), () =>
        {
            var list = new List<SceneItem>();
            foreach (var pc in pieces)
            {
                double S = pc.S, ang = pc.Angle * Math.PI / 180, cs = Math.Cos(ang), sn = Math.Sin(ang);
                // After centring on C, this lift puts the piece's lowest point at z = 0, since
                // (Mn[2] − C[2]) × S + tz is 0.
                double tz = S * (pc.C[2] - pc.Mn[2]);
                var keep = pc;
                foreach (var part in pc.Parts.Where(o => o.Printed))
                    list.Add(new SceneItem
                    {
                        Mesh = part.M, Extruder = PartExt(part.Src, pc.Src.Extruder),
                        Xf = v =>
                        {
                            double x = (v[0] - keep.C[0]) * S, y = (v[1] - keep.C[1]) * S, z = (v[2] - keep.C[2]) * S;
                            // Each vertex is centred on C, scaled, turned about z by Angle, then
                            // moved to Tx, Ty in that order.
                            return new[] { x * cs - y * sn + keep.Tx - pox, x * sn + y * cs + keep.Ty - poy, z + tz };
                        },
                    });
            }
            return list;
        }, 0.9);
        if (ver != sceneVersion) return;
        var g = new Model3DGroup();
        g.Children.Add(model);
        // The bed sits at −1.5, the outline at −1.2, keep-outs at −1.1 and the tower at −1. They
        // stack in a fixed order just under the pieces at z = 0.
        g.Children.Add(SceneBuilder.Rect(0, 0, js.BedW, js.BedD, -1.5, Color.FromArgb(255, 205, 210, 218)));
        g.Children.Add(SceneBuilder.Outline(js.UsableX0, js.UsableY0, js.UsableX1, js.UsableY1, -1.2, 2, Color.FromArgb(255, 0x64, 0x6E, 0x80)));
        // The prime tower, where this plate printed it.
        int[] tower = res.Towers.Count > pi ? res.Towers[pi] : null;
        if (tower != null && tower[0] >= 0)
            g.Children.Add(SceneBuilder.Rect(tower[0], tower[1], tower[0] + js.TowerW, tower[1] + js.TowerD, -1, Color.FromArgb(255, 0x96, 0xA0, 0xB4)));
        int koCount = 0;
        if (js.KeepOuts != null)
            foreach (var ko in js.KeepOuts.Where(b => b != null && b.Length >= 4))
            {
                g.Children.Add(SceneBuilder.Rect(ko[0], ko[1], ko[2], ko[3], -1.1, Color.FromArgb(255, 232, 150, 150)));
                koCount++;
            }
        SceneVisual.Content = g;
        // The height is at least 80 so a flat plate still leaves the camera room above the bed.
        if (refit) FitCamera([0, 0, 0], [js.BedW, js.BedD, Math.Max(80, mx[2])]);
        ViewHint.Text = "Left-drag rotate · Right-drag pan · Wheel zoom   ·   plate " + (pi + 1) + ": " + string.Join(", ", pieces.Select(p => Names.Short(p.Name)))
                        + (tower != null && tower[0] >= 0 ? "   ·   dark square = prime tower" : "")
                        + (koCount > 0 ? "   ·   red = kept clear for the printer" : "");
    }

    private void FitCamera(double[] mn, double[] mx)
    {
        // Empty bounds, with mn still above mx, leave the camera where it is.
        if (mn == null || mn[0] > mx[0]) return;
        target = new Point3D((mn[0] + mx[0]) / 2, (mn[1] + mx[1]) / 2, (mn[2] + mx[2]) / 2);
        double span = Math.Sqrt((mx[0] - mn[0]) * (mx[0] - mn[0]) + (mx[1] - mn[1]) * (mx[1] - mn[1]) + (mx[2] - mn[2]) * (mx[2] - mn[2]));
        // The distance is 1.55 times the box diagonal, never under 60. A 100 mm cube has a
        // diagonal of about 173, giving a distance of about 268.
        dist = Math.Max(60, span * 1.55);
        UpdateCamera();
    }

    private void UpdateCamera()
    {
        double azim = yaw * Math.PI / 180, elev = pitch * Math.PI / 180;
        // Yaw turns about z and pitch lifts from the xy plane, so yaw 0 and pitch 0 look from +x
        // toward the target.
        Vector3D look = new(Math.Cos(elev) * Math.Cos(azim), Math.Cos(elev) * Math.Sin(azim), Math.Sin(elev));
        Point3D pos = target + look * dist;
        Camera.Position = pos;
        Camera.LookDirection = target - pos;
        // Straight down or up, the world up is ambiguous — use the other pair of axes instead.
        Camera.UpDirection = pitch > 88 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
        // Close in on a part: stop it passing through the near plane. Far out for the bed.
        Camera.NearPlaneDistance = Math.Max(1, dist / 300);
        Camera.FarPlaneDistance = dist * 30;
        Overlay.InvalidateVisual();
    }

    // -------- mouse -----------------------------------------------------------------------

    private void View_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Capturing the mouse lets the release arrive even when it happens outside the view.
        ViewHost.CaptureMouse();
        PressAt(e.GetPosition(ViewHost), e.ChangedButton);
    }

    private async void View_MouseUp(object sender, MouseButtonEventArgs e)
    {
        ViewHost.ReleaseMouseCapture();
        // Holding Shift turns off squaring for a drawn cut.
        await ReleaseAt(e.GetPosition(ViewHost), e.ChangedButton, (Keyboard.Modifiers & ModifierKeys.Shift) == 0);
    }

    private void View_MouseMove(object sender, MouseEventArgs e) => MoveTo(e.GetPosition(ViewHost));

    /// <summary>Acts on a mouse press, the same way for the real cursor and a synthesized one.</summary>
    private void PressAt(Point p, MouseButton button)
    {
        if (drawMode && button == MouseButton.Left)
        {
            // A stroke starts with both ends at the press point.
            Overlay.StrokeA = Overlay.StrokeB = p;
            Overlay.InvalidateVisual();
            return;
        }
        if (traceMode && button == MouseButton.Left) { TracePress(p); return; }
        // A grip only takes the press if the plane drag starts. Otherwise the press falls through
        // to rotate or pan.
        if (button == MouseButton.Left && !faceMode && Overlay.GripAt(p) && StartPlaneDrag(p)) return;
        dragButton = button;
        lastMouse = pressPoint = p;
        pressMoved = false;
    }

    /// <summary>Acts on a mouse release: ends a drag, finishes a drawn cut or counts as a click.</summary>
    private async Task ReleaseAt(Point p, MouseButton button, bool square)
    {
        // An active plane drag ends on any button release.
        if (planeDragging) { EndPlaneDrag(); return; }
        bool click = dragButton == MouseButton.Left && !pressMoved;
        bool rightClick = dragButton == MouseButton.Right && !pressMoved;
        // The drag is cleared before any await, so moves during the await no longer rotate or pan.
        dragButton = null;
        if (faceMode)
        {
            if (click) await CutAlongFace(p);
            return;
        }
        if (traceMode)
        {
            if (button == MouseButton.Left) TraceRelease();
            else if (rightClick) TraceRightClick(p);
            return;
        }
        if (Overlay.StrokeA.HasValue && button == MouseButton.Left)
        {
            Point from = Overlay.StrokeA.Value;
            // The stroke is cleared before awaiting the cut, so a later release cannot finish it
            // again.
            Overlay.StrokeA = Overlay.StrokeB = null;
            Overlay.InvalidateVisual();
            await AddDrawnCut(from, p, square);
            return;
        }
        if (click) ClickView(p);
    }

    private void ClickView(Point p)
    {
        int ring = Overlay.RingAt(p);
        if (ring >= 0) ToggleRing(ring);
    }

    private void View_MouseLeave(object sender, MouseEventArgs e)
    {
        // Nothing is highlighted, so the redraw is skipped.
        if (Overlay.Hover < 0 && !Overlay.GripHot) return;
        Overlay.Hover = -1;
        Overlay.GripHot = false;
        Overlay.InvalidateVisual();
    }
}
