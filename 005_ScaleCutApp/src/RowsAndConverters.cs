/*
 * Builds the row objects and binding helpers a WPF view shows for a cutting job. ObjectRow writes
 * its Include flag straight through to the ObjectPlan it wraps and reports the change through a
 * shared static hook. Its size, fit and status badge stay stale until Refresh is called with the
 * workspace and job settings. PieceRow only formats a finished Piece, and PlaneRow, SliceRow and
 * Choice hold display text. EnumBoolConverter ties a checkable control to one enum value, and
 * FiniteNumberRule stops NaN and infinities from reaching a bound number.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Colors = System.Windows.Media.Colors;
using Cytaren.Ops;
using Cytaren.Formats;

namespace ScaleCut.App
{
    static class Th
    {
        // Resolves a theme brush resource.
        public static Brush B(string key)
        {
            // Application.Current must exist, and FindResource throws when the key is not found;
            // the cast also throws if the resource is not a Brush.
            return (Brush)Application.Current.FindResource(key);
        }
    }

    // One object with its cut plan.
    public class ObjectRow : RowBase
    {
        public ObjectPlan Plan;
        public ObjectInfo Info;

        /// <summary>
        /// Static, so one handler serves every ObjectRow in the app.
        /// </summary>
        public static Action<ObjectRow> IncludeChanged;

        public bool Include
        {
            get { return Plan.Include; }
            set
            {
                // Setting the same value again raises nothing and does not fire IncludeChanged.
                if (Plan.Include != value)
                {
                    Plan.Include = value;
                    Raise("Include");
                    if (IncludeChanged != null) { IncludeChanged(this); }
                }
            }
        }

        public string Name { get { return Names.Short(Info.Name); } }
        public string SizeText { get; private set; }

        public string Status { get; private set; }
        public Brush StatusFg { get; private set; }
        public Brush StatusBg { get; private set; }

        /// <summary>
        /// Only Refresh sets this, so it reads false until the first Refresh.
        /// </summary>
        public bool Fits { get; private set; }

        public void Refresh(Workspace ws, JobSettings js)
        {
            var c = System.Globalization.CultureInfo.InvariantCulture;
            double scale = CutPipeline.ScaleFor(ws, js, Plan);
            // sz holds the X, Y and Z extents at this scale, shown as mm.
            double[] sz = Info.SizeAt(scale);
            SizeText = string.Format(c, "{0:F0} × {1:F0} × {2:F0} mm", sz[0], sz[1], sz[2]);
            double ux = js.UsableX1 - js.UsableX0, uy = js.UsableY1 - js.UsableY0;
            // Long side is checked against the long side of the usable area and short against
            // short, so a part turned 90° still counts. For example, a 200×100 part on a 120×220
            // area fits because 200 ≤ 220 and 100 ≤ 120.
            Fits = sz[2] <= js.MaxHeight
                && Math.Max(sz[0], sz[1]) <= Math.Max(ux, uy)
                && Math.Min(sz[0], sz[1]) <= Math.Min(ux, uy);

            int planes = Plan.Planes.Count;
            // Any cut plane takes priority over the fit result; two planes with mates shows "2
            // cuts · locked".
            if (planes > 0)
            {
                Status = planes + (planes == 1 ? " cut" : " cuts")
                    + (Plan.Mates != null && Plan.Mates.Count > 0 ? " · locked" : "");
                StatusFg = Th.B("Accent"); StatusBg = Th.B("AccentSoft");
            }
            else if (Fits)
            {
                Status = "fits"; StatusFg = Th.B("Good"); StatusBg = Th.B("GoodSoft");
            }
            else
            {
                Status = "needs cuts"; StatusFg = Th.B("Warn"); StatusBg = Th.B("WarnSoft");
            }
            // Raised only after every value is set; Fits itself is never raised.
            Raise("SizeText"); Raise("Status"); Raise("StatusFg"); Raise("StatusBg"); Raise("Name");
        }
    }

    // One piece as it finally sits in the job: mm, plate, connectors, supports, orientation.
    public class PieceRow
    {
        public Piece Piece { get; set; }

        /// <summary>
        /// Piece.Plate counts from zero, so plate 0 shows as 1.
        /// </summary>
        public int Plate { get { return Piece.Plate + 1; } }
        public string Name { get { return Names.Short(Piece.Name); } }
        public string SizeText
        {
            get
            {
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F0}×{1:F0}×{2:F0}",
                    Piece.SizeX, Piece.SizeY, Piece.SizeZ);
            }
        }
        public string Connectors
        {
            get
            {
                if (Piece.IsPins) { return "pins"; }
                if (Piece.IsCoupon) { return "fit test"; }
                // Cases are checked in order: pins, fit test, keys with no holes or plugs, then
                // holes. Holes 3, Plugs 0, Keys 2 gives "3 holes, 2 keys", and all zero gives "0
                // holes".
                if (Keys > 0 && Piece.Holes == 0 && Piece.Plugs == 0) { return Keys + (Keys == 1 ? " key" : " keys"); }
                return Piece.Holes + " holes" + (Piece.Plugs > 0 ? ", " + Piece.Plugs + " plugs" : "")
                    + (Keys > 0 ? ", " + Keys + " keys" : "");
            }
        }
        public string Supports { get { return Piece.SupportSetting; } }
        public string Orientation { get { return Piece.OrientNote; } }
        /// <summary>
        /// Set by the caller rather than read from Piece.
        /// </summary>
        public int Keys { get; set; }
    }

    public class PlaneRow : RowBase
    {
        string title, detail;
        int index;
        /// <summary>
        /// Number is derived from index, so its change is raised too; index 0 shows "1".
        /// </summary>
        public int Index { get { return index; } set { index = value; Raise("Index"); Raise("Number"); } }
        public string Number { get { return (index + 1).ToString(CultureInfo.InvariantCulture); } }
        public string Title { get { return title; } set { title = value; Raise("Title"); } }
        public string Detail { get { return detail; } set { detail = value; Raise("Detail"); } }
    }

    // What the slicer is saying about each plate, one row per plate.
    public class SliceRow
    {
        public int Plate { get; set; }
        public string Status { get; set; }
        public string Hours { get; set; }
        public string Grams { get; set; }
        public int Tries { get; set; }
        public string Message { get; set; }
    }

    public class Choice
    {
        public object Value { get; set; }
        public string Text { get; set; }
        public string Hint { get; set; }
        public Choice(object v, string t, string h = null) { Value = v; Text = t; Hint = h; }
        public override string ToString() { return Text; }
    }

    public class EnumBoolConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null bound value always reads as false.
            return value != null && value.Equals(parameter);
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // An unchecked control returns DoNothing, so the source changes only when a control
            // becomes checked.
            return (value is bool && (bool)value) ? parameter : System.Windows.Data.Binding.DoNothing;
        }
    }

    // Commits a line edit only when it holds a finite number.
    public sealed class FiniteNumberRule : System.Windows.Controls.ValidationRule
    {
        public static readonly FiniteNumberRule Instance = new FiniteNumberRule();

        public FiniteNumberRule()
        {
            // Runs after conversion, so Validate sees a double or float rather than the typed
            // text.
            ValidationStep = System.Windows.Controls.ValidationStep.ConvertedProposedValue;
        }

        public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Values of any other type pass; only NaN and infinities fail.
            if (value is double && !double.IsFinite((double)value))
            {
                return new System.Windows.Controls.ValidationResult(false, "Type a number");
            }
            if (value is float && !float.IsFinite((float)value))
            {
                return new System.Windows.Controls.ValidationResult(false, "Type a number");
            }
            return System.Windows.Controls.ValidationResult.ValidResult;
        }
    }
}
