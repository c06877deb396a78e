/*
 * Draws one plate of an ArrangeProject as a WPF element and lets the user select, drag, nudge and
 * turn the items on it. OnRender calls Layout first, which sets the scale and the ox/oy offsets.
 * P, R, MatrixOf, ToPlate and HitTest all read those values, so input is mapped through the
 * geometry of the last render. The items drawn come from ToDraw, which swaps in proposed poses
 * while a preview targets this plate. Design shapes are built from rings of coordinates and cached
 * per Design until ForgetShapes clears them. The input handlers write item X, Y and Angle and the
 * plate's tower position directly, raise EditStarting/EditEnded around those writes, and raise
 * SelectionChanged when the selection is touched.
 */
using Cytaren.Ops.Arrange;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PlateFit.App
{
    /// A plate, drawn: the bed, the keep-outs, the load line and the prime tower, and every object
    /// on that plate as its real footprint (the outer edge plus one shape per material).
    ///
    /// Drag an object to move it; scroll over one to turn it.
    public sealed class PlateCanvas : FrameworkElement
    {
        /// <summary>
        /// Every static pen and brush is frozen, which makes it read-only and lets every render
        /// share it without change tracking; ThumbPen strokes thumbnail outlines.
        /// </summary>
        static readonly Pen ThumbPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(150, 40, 46, 56))), 0.8));
        /// <summary>
        /// HaloBrush and HaloPen paint the measured-support halo that lies under each object.
        /// </summary>
        static readonly Brush HaloBrush = Frozen(new SolidColorBrush(Color.FromArgb(70, 250, 204, 21)));
        static readonly Pen HaloPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(170, 250, 204, 21))), 1));

        static readonly Brush BedBrush = Frozen(new SolidColorBrush(Color.FromRgb(46, 50, 58)));
        static readonly Pen GridPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(62, 67, 77))), 1));
        static readonly Brush ObjectFill = Frozen(new SolidColorBrush(Color.FromRgb(96, 102, 112)));
        static readonly Pen OutlinePen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromArgb(200, 255, 255, 255))), 1.1));
        /// <summary>
        /// SelectPen marks selected items and the tower while it is dragged; ErrorPen and WarnPen
        /// stroke flagged items by severity.
        /// </summary>
        static readonly Pen SelectPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(45, 212, 191))), 2.6));
        static readonly Pen ErrorPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(239, 68, 68))), 2.6));
        static readonly Pen WarnPen = Frozen(new Pen(Frozen(new SolidColorBrush(Color.FromRgb(245, 158, 11))), 2.2));
        /// <summary>
        /// StripBrush fills the nozzle-only strips; KeepOutBrush fills both the keep-out areas and
        /// the load line.
        /// </summary>
        static readonly Brush StripBrush = Frozen(Hatch(Color.FromArgb(70, 120, 190, 255), Color.FromArgb(28, 120, 190, 255)));
        static readonly Brush KeepOutBrush = Frozen(Hatch(Color.FromArgb(150, 230, 90, 80), Color.FromArgb(50, 230, 90, 80)));
        static readonly Brush TowerBrush = Frozen(new SolidColorBrush(Color.FromRgb(222, 224, 230)));
        static readonly Brush TowerBrimBrush = Frozen(new SolidColorBrush(Color.FromArgb(110, 222, 224, 230)));
        static readonly Typeface Face = new Typeface("Segoe UI");

        /// <summary>
        /// Freezes the object and returns the same instance, so a freezable can be built and frozen
        /// inside a field initializer.
        /// </summary>
        static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

        /// Crossed lines over a faint fill — the keep-out / restricted-area treatment.
        static Brush Hatch(Color line, Color fill)
        {
            // One 10 by 10 tile: a fill square with a single diagonal from its bottom-left to its
            // top-right corner. With an absolute viewport and tile mode, the tile repeats every 10
            // units whatever the size of the rectangle, so the stripes keep their spacing and do
            // not stretch.
            var g = new DrawingGroup();
            g.Children.Add(new GeometryDrawing(new SolidColorBrush(fill), null,
                new RectangleGeometry(new Rect(0, 0, 10, 10))));
            g.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(line), 2.2),
                new LineGeometry(new Point(0, 10), new Point(10, 0))));
            return new DrawingBrush(g) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 10, 10),
                ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None };
        }

        /// <summary>
        /// While this is null, OnRender draws only the transparent background and every input
        /// handler returns at once.
        /// </summary>
        public ArrangeProject Project;
        /// <summary>
        /// Proposed poses per item. They are used only while PreviewPlate equals PlateId (see
        /// Previewing).
        /// </summary>
        public Dictionary<Item, Pose> Preview;
        public int PreviewPlate;
        /// <summary>
        /// During a preview, an on-plate item with no entry in Preview is drawn only if this
        /// returns true; when it is null, every such item is drawn.
        /// </summary>
        public Func<Item, bool> PreviewStays;
        /// <summary>
        /// During a preview, PreviewTower replaces the tower as a ghost and PreviewTowerPending
        /// hides the tower entirely.
        /// </summary>
        public Box? PreviewTower;
        public bool PreviewTowerPending;

        /// <summary>
        /// Chooses which items count as on the plate (OnPlate) and which plate record supplies the
        /// tower and the name.
        /// </summary>
        public int PlateId = 1;
        public readonly HashSet<Item> Selection = new HashSet<Item>();
        /// <summary>
        /// Outline colour for unselected items outside a preview: Error gives the red pen and any
        /// other severity gives the amber pen.
        /// </summary>
        public Dictionary<Item, Severity> Flags = new Dictionary<Item, Severity>();
        public bool ShowLabels = true;
        public bool ShowLoadLine = true;

        /// <summary>
        /// Thumbnails keyed by Design. A design whose outline has empty bounds is cached as null,
        /// so it is not rebuilt on every call.
        /// </summary>
        readonly Dictionary<Design, ImageSource> thumbs = new Dictionary<Design, ImageSource>();

        bool Previewing => Preview != null && PreviewPlate == PlateId;

        /// What is drawn: the plate's objects where they stand, or, over a preview, the objects
        /// it leaves alone plus every placed pose it proposes.
        List<Drawn> ToDraw()
        {
            var list = new List<Drawn>();
            bool pv = Previewing;
            // Outside a preview every placed item is kept at its stored pose. During a preview, an
            // item is kept only if Preview has no entry for it and PreviewStays allows it.
            foreach (var it in OnPlate)
                if (!pv || (!Preview.ContainsKey(it) && (PreviewStays == null || PreviewStays(it))))
                    list.Add(new Drawn { It = it, X = it.X, Y = it.Y, Angle = it.Angle });
            // Each preview entry that is placed and has a design is then added at its proposed
            // pose. An entry that is not placed is drawn nowhere, because the first loop has
            // already skipped it.
            if (pv)
                foreach (var kv in Preview)
                    if (kv.Value.Placed && kv.Key.Design != null)
                        list.Add(new Drawn { It = kv.Key, X = kv.Value.X, Y = kv.Value.Y, Angle = kv.Value.Angle });
            return list;
        }

        /// A design's shape as a small picture, drawn the way it is drawn on the plate: the
        /// outer outline first, the paint above it. Cached.
        public ImageSource Thumb(Design d, double px)
        {
            // Returns null without caching when there is no design, or no project to look up
            // filament colours.
            if (d == null || Project == null) return null;
            // The cache key is the design alone, so the px of the first call fixes the image size
            // for later calls.
            if (thumbs.TryGetValue(d, out var done)) return done;

            var g3 = Outline(d);
            var raw = g3.Bounds;
            if (raw.IsEmpty || raw.Width <= 0 || raw.Height <= 0) { thumbs[d] = null; return null; }

            // The scale fits the longer side into px−2 pixels. For example, a 40×20 mm outline at
            // px 34 gives s = 32/40 = 0.8, which makes a 32×16 pixel shape.
            double s = (px - 2) / Math.Max(raw.Width, raw.Height);
            // The negative y scale flips plate y-up into image y-down, and the offsets centre the
            // shape. In the example above, the left edge lands at x 1 and the highest edge
            // (raw.Bottom) at y (34−16)/2 = 9.
            var fit = new MatrixTransform(new Matrix(s, 0, 0, -s,
                (px - raw.Width * s) / 2 - raw.Left * s,
                (px - raw.Height * s) / 2 + raw.Bottom * s));
            fit.Freeze();

            var img = new DrawingGroup();
            using (var dc = img.Open())
            {
                // The transparent square stretches the drawing's bounds to the full px box, so the
                // image comes out square with the shape centred instead of cropped to the shape.
                dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, px, px));

                // The cached geometry is frozen, so each layer draws a clone that carries the fit
                // transform.
                var outline = g3.Clone(); outline.Transform = fit;
                dc.DrawGeometry(ObjectFill, null, outline);

                // Same stacking as on the plate: grey fill, then filament colours, then top paint,
                // then the outline stroked last.
                foreach (var (f, ring) in ColorGeoms(d))
                { var c = ring.Clone(); c.Transform = fit; dc.DrawGeometry(ColorOf(Project, f), null, c); }
                foreach (var (f, ring) in PaintGeoms(d))
                { var c = ring.Clone(); c.Transform = fit; dc.DrawGeometry(ColorOf(Project, f), null, c); }
                dc.DrawGeometry(null, ThumbPen, outline);
            }
            img.Freeze();
            done = new DrawingImage(img); done.Freeze();
            return thumbs[d] = done;
        }

        /// <summary>
        /// EditStarting is raised before item or tower values are changed and EditEnded after; a
        /// drag raises them only once it has really moved.
        /// </summary>
        public event Action EditStarting;
        public event Action EditEnded;
        public event Action SelectionChanged;

        /// <summary>
        /// The geometry caches hold frozen shapes in design millimetres, keyed by Design (and by
        /// angle key for halos). Each draw places them with a transform, so moving an item or
        /// resizing the control needs no rebuild.
        /// </summary>
        readonly Dictionary<Design, System.Windows.Media.Geometry> outlineCache = new Dictionary<Design, System.Windows.Media.Geometry>();
        readonly Dictionary<Design, List<Tuple<int, System.Windows.Media.Geometry>>> colorCache = new Dictionary<Design, List<Tuple<int, System.Windows.Media.Geometry>>>();
        readonly Dictionary<Tuple<Design, int>, System.Windows.Media.Geometry> haloCache = new Dictionary<Tuple<Design, int>, System.Windows.Media.Geometry>();
        readonly Dictionary<Design, List<Tuple<int, System.Windows.Media.Geometry>>> paintCache = new Dictionary<Design, List<Tuple<int, System.Windows.Media.Geometry>>>();
        /// <summary>
        /// Screen pixels per millimetre, set by Layout.
        /// </summary>
        double scale = 1.0;

        public PlateCanvas()
        {
            // Focusable lets the mouse-down handler take focus, so the arrow keys, R, Ctrl+A and
            // Escape reach OnKeyDown. ClipToBounds stops items dragged past the control from
            // painting outside it.
            Focusable = true;
            FocusVisualStyle = null;
            ClipToBounds = true;
        }

        /// <summary>
        /// The caches are keyed by Design object, so a design whose rings or colours change in
        /// place keeps its old shapes until this is called.
        /// </summary>
        public void ForgetShapes() { outlineCache.Clear(); colorCache.Clear(); haloCache.Clear(); paintCache.Clear(); thumbs.Clear(); }

        // The bed, as it is drawn: millimetres to screen pixels, y up in plate space.
        void Layout()
        {
            // Runs at the start of every render, before anything is mapped to the screen.
            if (Project == null) return;
            var bed = Project.Printer.Bed;
            // There is a 28-pixel margin on every side, and 18 more pixels are kept below the bed
            // for the plate mark. Example: an 800×600 control and a 256×256 bed give sx ≈ 2.91 and
            // sy ≈ 2.05, so scale ≈ 2.05, ox ≈ 137 and oy ≈ 28.
            const double margin = 28;
            double sx = (ActualWidth - 2 * margin) / bed.W;
            double sy = (ActualHeight - 2 * margin - 18) / bed.H;
            // The 0.05 floor keeps the scale positive when the control is tiny or has no size yet
            // (sx would then be negative), so ToPlate never divides by zero.
            scale = Math.Max(0.05, Math.Min(sx, sy));
            ox = (ActualWidth - bed.W * scale) / 2;
            oy = (ActualHeight - 18 - bed.H * scale) / 2;
        }

        /// <summary>
        /// Plate millimetres to screen: bed.X0 lands at ox and the bed's top edge Y1 at oy, with y
        /// flipped so plate y grows upward.
        /// </summary>
        Point P(double x, double y)
        {
            var bed = Project.Printer.Bed;
            return new Point(ox + (x - bed.X0) * scale, oy + (bed.Y1 - y) * scale);
        }

        /// <summary>
        /// A box's screen top-left is its plate corner (X0, Y1).
        /// </summary>
        Rect R(Box b) => new Rect(P(b.X0, b.Y1), P(b.X1, b.Y0));

        /// <summary>
        /// The inverse of P. It relies on the scale and offsets of the last Layout; before the
        /// first render, those are 1 and 0.
        /// </summary>
        public Point ToPlate(Point s)
        {
            var bed = Project.Printer.Bed;
            return new Point(bed.X0 + (s.X - ox) / scale, bed.Y1 - (s.Y - oy) / scale);
        }

        // One transform per shape, reused: outline and all three paint layers share it.
        Matrix MatrixOf(double x, double y, double angle)
        {
            // Rotates by the angle (radians, counter-clockwise on screen) and then applies P's
            // scale and flip. A point (u, v) of the design lands at P(x + u·cos − v·sin, y + u·sin
            // + v·cos); HitTest applies the inverse rotation.
            var bed = Project.Printer.Bed;
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Matrix(scale * c, -scale * s,
                              -scale * s, -scale * c,
                              ox + (x - bed.X0) * scale,
                              oy + (bed.Y1 - y) * scale);
        }

        Matrix MatrixOf(Item it) => MatrixOf(it.X, it.Y, it.Angle);

        /// Rings of x, y pairs as one filled shape: the outline and every paint layer are
        /// built from these.
        static Geometry Build(List<double[]> rings)
        {
            // Even-odd filling makes inner rings cut holes out of the rings around them.
            var g = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var c = g.Open())
            {
                foreach (var ring in rings)
                {
                    // A ring with fewer than six numbers has fewer than three points and is
                    // skipped.
                    if (ring.Length < 6) continue;
                    c.BeginFigure(new Point(ring[0], ring[1]), true, true);
                    var pts = new List<Point>(ring.Length / 2);
                    // The i + 1 bound drops a trailing odd number instead of reading past the end
                    // of the array.
                    for (int i = 2; i + 1 < ring.Length; i += 2) pts.Add(new Point(ring[i], ring[i + 1]));
                    c.PolyLineTo(pts, true, true);
                }
            }
            g.Freeze();
            return g;
        }

        Geometry Outline(Design d)
            => outlineCache.TryGetValue(d, out var g) ? g : outlineCache[d] = Build(d.Outline);

        /// The colours, one shape each, the design's first filament first so the others lie
        /// above it. They carry no outline of their own: the object's edge is drawn once, by
        /// the shape.
        List<Tuple<int, Geometry>> ColorGeoms(Design d)
        {
            if (colorCache.TryGetValue(d, out var cached)) return cached;

            // A design with no filaments treats filament 1 as the first. Example: keys {3, 1, 2}
            // with first filament 2 are drawn in the order 2, 1, 3.
            int first = d.Filaments.Length > 0 ? d.Filaments[0] : 1;
            return colorCache[d] = d.ByFilament
                .OrderBy(k => k.Key == first ? 0 : 1).ThenBy(k => k.Key)
                .Select(kv => Tuple.Create(kv.Key, Build(kv.Value)))
                .ToList();
        }

        List<Tuple<int, Geometry>> PaintGeoms(Design d)
        {
            if (paintCache.TryGetValue(d, out var cached)) return cached;
            // One shape per material, in filament order.
            return paintCache[d] = d.TopPaint.OrderBy(k => k.Key)
                .Select(kv => Tuple.Create(kv.Key, Build(kv.Value))).ToList();
        }

        static Brush ColorOf(ArrangeProject p, int filament)
        {
            // An unknown filament falls back to #808080, and a colour string that ColorConverter
            // rejects falls back to Brushes.Gray. A new frozen brush is made on every call.
            var f = p.FilamentById(filament);
            try { var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(f != null ? f.Color : "#808080")); b.Freeze(); return b; }
            catch (Exception) { return Brushes.Gray; }
        }

        /// <summary>
        /// Kept in Project.Items order, so later items are drawn over earlier ones; HitTest walks
        /// this list in reverse to find the topmost item first.
        /// </summary>
        public IEnumerable<Item> OnPlate
            => Project == null ? Enumerable.Empty<Item>() : Project.Items.Where(i => i.Plate == PlateId && i.Placed);

        /// Where the tower stands, when a layout has put it there, and the space its brim
        /// takes. Absent when it was never needed.
        public Box? TowerBody(out double brim)
        {
            brim = 0;
            var pi = Project?.PlateById(PlateId);
            // A NaN TowerX means the plate has no tower position.
            if (pi == null || double.IsNaN(pi.TowerX)) return null;
            var items = OnPlate.ToList();
            // Distinct filaments across the plate's items decide, through TowerEstimate.Needed,
            // whether a tower exists at all.
            int colors = items.SelectMany(i => i.Filaments).Distinct().Count();
            if (!TowerEstimate.Needed(Project.Tower, colors)) return null;

            // The tower estimate uses the tallest item's height, or 0 on an empty plate.
            double ih = items.Count == 0 ? 0 : items.Max(i => i.Design.Height);
            var est = TowerEstimate.Size(Project.Tower, Project.Filaments,
                                         Project.Printer.Nozzles.Count, colors, ih);
            // est[0] is the width and est[1] the depth; a width that is not positive means no
            // tower.
            if (est[0] <= 0) return null;
            brim = TowerEstimate.Brim(Project.Tower, ih);
            // TowerX and TowerY are the box's low corner, and the box extends toward +x and +y.
            return new Box(pi.TowerX, pi.TowerY, pi.TowerX + est[0], pi.TowerY + est[1]);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill covers the whole control, so WPF hit-testing delivers mouse
            // events over empty areas too.
            dc.DrawRectangle(Brushes.Transparent, null,
                new Rect(0, 0, ActualWidth, ActualHeight));
            if (Project == null) return;
            Layout();

            var pr = Project.Printer;
            var bed = pr.Bed;

            // The bed.
            dc.DrawRoundedRectangle(BedBrush, null, R(bed), 6, 6);
            // Grid lines fall at every multiple of 50 mm inside the bed. The 1e-9 tolerance keeps
            // a line that sits exactly on the far edge. For example, a bed from −5 to 250 gets
            // lines at 0, 50, …, 250.
            for (double x = Math.Ceiling(bed.X0 / 50) * 50; x <= bed.X1 + 1e-9; x += 50)
                dc.DrawLine(GridPen, P(x, bed.Y0), P(x, bed.Y1));
            for (double y = Math.Ceiling(bed.Y0 / 50) * 50; y <= bed.Y1 + 1e-9; y += 50)
                dc.DrawLine(GridPen, P(bed.X0, y), P(bed.X1, y));

            // A shared plate shows each nozzle's half and the strips nothing may cross.
            if (pr.MultiNozzle)
            {
                // For each nozzle and each side outside the shared band, the strip is the part of
                // that side the nozzle reaches. It is drawn only if it is wider and deeper than
                // 0.01 mm and no other nozzle's reach overlaps it.
                var shared = pr.Shared;
                foreach (var n in pr.Nozzles)
                    foreach (var half in new[] { new Box(bed.X0, bed.Y0, shared.X0, bed.Y1),
                                                 new Box(shared.X1, bed.Y0, bed.X1, bed.Y1) })
                    {
                        var only = half.Intersect(n.Reach);
                        if (only.W <= 0.01 || only.H <= 0.01) continue;
                        if (pr.Nozzles.Any(o => o != n && o.Reach.Overlaps(only))) continue;
                        var r = R(only);
                        dc.DrawRectangle(StripBrush, null, r);
                        // The label is shown only on strips wider than 14 pixels. It is rotated
                        // −90° about the strip's centre, so it runs along the strip's height.
                        if (r.Width > 14)
                        {
                            var ft = Text($"{n.Name} nozzle only", 10.5, Color.FromArgb(200, 200, 225, 255));
                            dc.PushTransform(new RotateTransform(-90, r.X + r.Width / 2, r.Y + r.Height / 2));
                            dc.DrawText(ft, new Point(r.X + r.Width / 2 - ft.Width / 2, r.Y + r.Height / 2 - ft.Height / 2));
                            dc.Pop();
                        }
                    }
            }

            foreach (var ko in pr.KeepOuts)
            {
                var r = R(ko.Area);
                dc.DrawRectangle(KeepOutBrush, null, r);
            }

            // The load line uses the keep-out hatch; its label is drawn only when it fits inside
            // the width.
            if (ShowLoadLine && pr.LoadLine.HasValue)
            {
                var r = R(pr.LoadLine.Value);
                dc.DrawRectangle(KeepOutBrush, null, r);
                var ft = Text("load line", 9.5, Color.FromArgb(220, 255, 210, 200));
                if (ft.Width < r.Width) dc.DrawText(ft, new Point(r.X + (r.Width - ft.Width) / 2, r.Y + (r.Height - ft.Height) / 2));
            }

            // The prime tower: where this layout put it, plus its brim;
            // or where the layout would put it, as a ghost over a preview.
            double brim; var tower = TowerBody(out brim);
            // During a preview, a pending tower is hidden and a proposed tower replaces the
            // current one as a ghost. The brim still comes from TowerBody.
            bool towerGhost = false;
            if (Previewing)
            {
                if (PreviewTowerPending) tower = null;
                else if (PreviewTower.HasValue) { tower = PreviewTower; towerGhost = true; }
            }
            if (tower != null)
            {
                var plate = Project.PlateById(PlateId);
                // The dashed rectangle is TowerReal shifted to TowerX/TowerY. It is drawn only for
                // the real tower, never for a ghost.
                if (!towerGhost && plate != null && plate.TowerReal.HasValue)
                {
                    // Where it stands today, before this layout moves it.
                    dc.DrawRectangle(null, new Pen(new SolidColorBrush(Color.FromArgb(200, 222, 224, 230)), 1) { DashStyle = DashStyles.Dash },
                        R(plate.TowerReal.Value.Offset(plate.TowerX, plate.TowerY)));
                }
                // The translucent brim is drawn first, then the solid body over it, outlined only
                // while the tower is being dragged.
                dc.DrawRectangle(TowerBrimBrush, null, R(tower.Value.Inflate(brim)));
                dc.DrawRectangle(TowerBrush, draggingTower ? SelectPen : null, R(tower.Value));
                var tt = Text("prime tower", 10, Color.FromRgb(90, 96, 106));
                var rr = R(tower.Value);
                // The label needs 4 pixels of room to spare inside the body.
                if (tt.Width < rr.Width - 4)
                    dc.DrawText(tt, new Point(rr.X + (rr.Width - tt.Width) / 2, rr.Y + (rr.Height - tt.Height) / 2));
            }

            var shown = ToDraw();
            bool pv = Previewing;

            // Where a design's measured support reaches at its current angle: a soft warm
            // halo under the object.
            foreach (var dd in shown)
            {
                var it = dd.It;
                // A halo is drawn only when the design has measured rings under the angle's
                // SupportProbe key. All halos are drawn before any object, so every object lies
                // above every halo.
                if (it.Design.Measured == null
                    || !it.Design.Measured.TryGetValue(SupportProbe.Key(dd.Angle), out var rings)) continue;
                // Halo shapes are cached per design and angle key, because the rings differ by
                // angle.
                var key = Tuple.Create(it.Design, SupportProbe.Key(dd.Angle));
                if (!haloCache.TryGetValue(key, out var g))
                    haloCache[key] = g = Build(rings);
                // This matrix only scales, flips and moves: the rings are looked up by angle and
                // placed as they are at the item's position, with no rotation applied.
                var m = new Matrix(scale, 0, 0, -scale,
                                   ox + (dd.X - bed.X0) * scale,
                                   oy + (bed.Y1 - dd.Y) * scale);
                var gg = g.Clone(); gg.Transform = new MatrixTransform(m);
                dc.DrawGeometry(HaloBrush, HaloPen, gg);
            }

            foreach (var dd in shown)
            {
                var it = dd.It;
                // One frozen transform is shared by the outline and every colour and paint clone
                // of this item.
                var tf = new MatrixTransform(MatrixOf(dd.X, dd.Y, dd.Angle));
                tf.Freeze();

                var outline = Outline(it.Design).Clone();
                outline.Transform = tf;
                // The grey fill goes under the colours, so any part of the footprint that no
                // colour covers still shows.
                dc.DrawGeometry(ObjectFill, null, outline);

                foreach (var (f, ring) in ColorGeoms(it.Design))
                {
                    var g = ring.Clone(); g.Transform = tf;
                    dc.DrawGeometry(ColorOf(Project, f), null, g);
                }
                foreach (var (f, ring) in PaintGeoms(it.Design))
                {
                    var g = ring.Clone(); g.Transform = tf;
                    dc.DrawGeometry(ColorOf(Project, f), null, g);
                }

                // During a preview every outline uses the plain pen; otherwise selection outranks
                // flags, and flags outrank the plain pen.
                Pen pen = pv ? OutlinePen
                    : Selection.Contains(it) ? SelectPen
                    : Flags.TryGetValue(it, out var sv) ? (sv == Severity.Error ? ErrorPen : WarnPen)
                    : OutlinePen;
                // The outline is stroked after all the fills, so the edge stays visible over the
                // colours.
                dc.DrawGeometry(null, pen, outline);

                // The lock badge is a dark disc at the item's position. When both locks are set,
                // the position-lock glyph is the one shown.
                if (it.LockPosition || it.LockRotation)
                {
                    var mp = P(dd.X, dd.Y);
                    var pin = Text(it.LockPosition ? "\uE72E" : "\uE7AD", 12, Colors.White,
                        new Typeface("Segoe Fluent Icons, Segoe MDL2 Assets"));
                    dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(200, 20, 24, 30)), null, mp, 10, 10);
                    dc.DrawText(pin, new Point(mp.X - pin.Width / 2, mp.Y - pin.Height / 2));
                }
            }

            // A mark, not a heading: which plate this is, how many objects it holds and the
            // size of the bed they are arranged on.
            var pi = Project.PlateById(PlateId);
            // Placeholder {6} follows the object count. Example: plate 2 named "Left" with 3
            // objects on a 256×256 bed reads "Plate 2 (Left) · 3 objects · 256 × 256 mm". The
            // count is of drawn items, preview poses included.
            var mark = string.Format(CultureInfo.InvariantCulture,
                "Plate {0}{1}   ·   {2} object{3}{6}   ·   {4:0} × {5:0} mm",
                PlateId, pi != null && pi.Name.Length > 0 ? " (" + pi.Name + ")" : "",
                shown.Count, shown.Count == 1 ? "" : "s", bed.W, bed.H,
                pv ? ", the best layout so far" : "");
            var tl = Text(mark, 12, Color.FromRgb(74, 82, 96));
            // Drawn 6 pixels below the bed, inside the 18 pixels that Layout keeps free.
            dc.DrawText(tl, new Point(ox, oy + bed.H * scale + 6));
        }

        /// <summary>
        /// The pose for one frame. During a preview it may differ from the item's stored pose.
        /// </summary>
        struct Drawn { public Item It; public double X, Y, Angle; }

        /// <summary>
        /// PixelsPerDip comes from the element's current DPI, so the text is laid out for the
        /// monitor it is on.
        /// </summary>
        FormattedText Text(string s, double size, Color c, Typeface face = null)
            => new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                face ?? Face, size, new SolidColorBrush(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);

        public Item HitTest(Point screen)
        {
            // Tests stored poses only, even while a preview shows other positions, and checks
            // against each design's outline alone.
            if (Project == null) return null;
            var p = ToPlate(screen);
            foreach (var it in OnPlate.Reverse())
            {
                // Where the point is, in the object's own terms.
                double c = Math.Cos(it.Angle), s = Math.Sin(it.Angle);
                double dx = p.X - it.X, dy = p.Y - it.Y;
                // Inverse rotation into the design's own frame. At 90°, a point 10 mm to the right
                // of the centre (dx 10, dy 0) becomes (0, −10).
                double mx = dx * c + dy * s, my = -dx * s + dy * c;
                if (Inside(it.Design.Outline, mx, my)) return it;
            }
            return null;
        }

        static bool Inside(List<double[]> rings, double x, double y)
        {
            // Even-odd ray cast: each edge crossed by a ray running right from the point flips the
            // result, summed over all rings, so points inside holes test as outside.
            bool inside = false;
            foreach (var ring in rings)
            {
                int n = ring.Length / 2;
                for (int i = 0, j = n - 1; i < n; j = i++)
                {
                    double xi = ring[2 * i], yi = ring[2 * i + 1];
                    double xj = ring[2 * j], yj = ring[2 * j + 1];
                    // The first test skips horizontal edges, so yj − yi is never zero in the
                    // division.
                    if (((yi > y) != (yj > y)) &&
                        (x < (xj - xi) * (y - yi) / (yj - yi) + xi))
                        inside = !inside;
                }
            }
            return inside;
        }

        // ---------------- interaction ----------------

        double ox, oy;
        /// <summary>
        /// dragging moves the selection and draggingTower moves the tower. dragMoved becomes true
        /// after the 3-pixel threshold. dragFrom is the screen point where the press began,
        /// towerStart the tower's plate position then, and dragStart each selected item's position
        /// then.
        /// </summary>
        bool dragging;
        bool dragMoved;
        bool draggingTower;
        Point dragFrom;
        Point towerStart;
        Dictionary<Item, Point> dragStart = new Dictionary<Item, Point>();

        /// Is `screen` on the prime tower or its brim, on this plate?
        bool OnTower(Point screen)
        {
            // The tower and its brim together make the grab area.
            double brim; var tower = TowerBody(out brim);
            if (tower == null) return false;
            // The point becomes a 1e-6 mm box and is tested with Overlaps against the tower
            // inflated by its brim.
            var p = ToPlate(screen);
            // Over the brim counts: it is part of the tower's footprint.
            return tower.Value.Inflate(brim).Overlaps(new Box(p.X, p.Y, p.X + 1e-6, p.Y + 1e-6));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // Taking focus on every press routes the following key strokes to this canvas.
            Focus();
            if (Project == null) return;
            var m = e.GetPosition(this);
            var hit = HitTest(m);
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            // Items win over the tower: the tower is grabbed only when no item is under the
            // pointer.
            if (hit == null && OnTower(m))
            {
                draggingTower = true; dragFrom = m; dragMoved = false;
                var pi = Project.PlateById(PlateId);
                towerStart = new Point(pi.TowerX, pi.TowerY);
                CaptureMouse();
                return;
            }
            if (hit == null)
            {
                // A plain click on empty space clears the selection; a Ctrl-click there leaves it
                // as it is.
                if (!ctrl && Selection.Count > 0) { Selection.Clear(); SelectionChanged?.Invoke(); InvalidateVisual(); }
                return;
            }

            // Ctrl toggles the item. A plain click on an unselected item makes it the only
            // selection. A plain click on an already selected item keeps the whole selection, so a
            // group can be dragged together.
            if (ctrl)
            {
                if (Selection.Contains(hit)) Selection.Remove(hit); else Selection.Add(hit);
            }
            else if (!Selection.Contains(hit))
            {
                Selection.Clear(); Selection.Add(hit);
            }
            // Raised on every press on an item, even when the selection ends up the same.
            SelectionChanged?.Invoke();

            dragging = true; dragMoved = false; dragFrom = m;
            // The drag moves the whole selection. After a Ctrl-click that removed the item, it
            // moves only the items still selected.
            dragStart = Selection.ToDictionary(i => i, i => new Point(i.X, i.Y));
            CaptureMouse();
            InvalidateVisual();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (Project == null) return;
            var m = e.GetPosition(this);

            // With no drag under way, the cursor only shows whether an item or the tower lies
            // under the pointer.
            if (!dragging && !draggingTower)
            {
                Cursor = (HitTest(m) != null || OnTower(m)) ? Cursors.SizeAll : Cursors.Arrow;
                return;
            }

            // Offsets are measured from the press point, not from the last move, so errors do not
            // pile up; y is negated because screen y runs down. At scale 2, a move of 10 pixels
            // right and 4 up gives dx 5 mm and dy 2 mm.
            double dx = (m.X - dragFrom.X) / scale;
            double dy = -(m.Y - dragFrom.Y) / scale;
            // Until the pointer has travelled 3 pixels (|dx| + |dy| on screen) nothing moves; once
            // past that, every move applies.
            if (!dragMoved && Math.Abs(m.X - dragFrom.X) + Math.Abs(m.Y - dragFrom.Y) < 3) return;
            // EditStarting is raised once per drag, just before the first change.
            if (!dragMoved) { dragMoved = true; EditStarting?.Invoke(); }

            if (draggingTower)
            {
                var pi = Project.PlateById(PlateId);
                // TowerMoved records that the tower was placed by hand.
                pi.TowerX = towerStart.X + dx; pi.TowerY = towerStart.Y + dy; pi.TowerMoved = true;
            }
            else
                foreach (var kv in dragStart)
                {
                    if (kv.Key.LockPosition) continue;   // pinned items do not move
                    kv.Key.X = kv.Value.X + dx;
                    kv.Key.Y = kv.Value.Y + dy;
                }
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (dragging || draggingTower)
            {
                // EditEnded is raised only if the drag moved, matching the EditStarting raised in
                // OnMouseMove; a click without movement raises neither.
                dragging = draggingTower = false;
                ReleaseMouseCapture();
                if (dragMoved) EditEnded?.Invoke();
                InvalidateVisual();
            }
        }

        /// Scroll over an object to turn it.
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            // The wheel turns things only over an item that is already selected, and then it turns
            // the whole selection.
            if (Project == null || Selection.Count == 0) return;
            var hit = HitTest(e.GetPosition(this));
            if (hit == null || !Selection.Contains(hit)) return;

            // Shift gives 1° steps and otherwise 15°. A forward wheel (positive Delta) raises the
            // angle, which is counter-clockwise on screen.
            double step = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? 1 : 15;
            double deg = e.Delta > 0 ? step : -step;
            Turn(deg);
            // Marking the event handled keeps the wheel from scrolling a parent as well.
            e.Handled = true;
        }

        public void Turn(double degrees)
        {
            // Items with LockRotation are skipped; if none are left, no events are raised.
            var turn = Selection.Where(i => !i.LockRotation).ToList();
            if (turn.Count == 0) return;
            EditStarting?.Invoke();
            foreach (var it in turn)
            {
                double a = it.Angle + degrees * Math.PI / 180;
                // The angle is kept in [0, 2π). For example, 0.1 rad turned by −15° gives −0.1618,
                // which becomes 6.1214.
                a %= 2 * Math.PI;
                if (a < 0) a += 2 * Math.PI;
                it.Angle = a;
            }
            EditEnded?.Invoke();
            InvalidateVisual();
        }

        /// A nudge, for the arrow keys, in millimetres.
        public void Nudge(double dx, double dy)
        {
            // Items with LockPosition are skipped. The offsets are in plate millimetres, with +y
            // pointing up on screen.
            var move = Selection.Where(i => !i.LockPosition).ToList();
            if (move.Count == 0) return;
            EditStarting?.Invoke();
            foreach (var it in move) { it.X += dx; it.Y += dy; }
            EditEnded?.Invoke();
            InvalidateVisual();
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (Project == null) return;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // Arrows move 1 mm, or 5 mm with Shift. R turns by 15°, and Shift+R turns back by 15°.
            double step = shift ? 5 : 1;
            switch (e.Key)
            {
                case Key.Left: Nudge(-step, 0); e.Handled = true; break;
                case Key.Right: Nudge(step, 0); e.Handled = true; break;
                case Key.Up: Nudge(0, step); e.Handled = true; break;
                case Key.Down: Nudge(0, -step); e.Handled = true; break;
                case Key.R: Turn(shift ? -15 : 15); e.Handled = true; break;
                // Ctrl+A selects every placed item on this plate.
                case Key.A when (Keyboard.Modifiers & ModifierKeys.Control) != 0:
                    Selection.Clear();
                    foreach (var it in OnPlate) Selection.Add(it);
                    SelectionChanged?.Invoke(); InvalidateVisual(); e.Handled = true; break;
                // Escape clears the selection.
                case Key.Escape:
                    Selection.Clear();
                    SelectionChanged?.Invoke(); InvalidateVisual(); e.Handled = true; break;
            }
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // Layout depends on ActualWidth and ActualHeight, so any size change needs a new
            // render.
            InvalidateVisual();
        }
    }
}
