using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using Cytaren.Ops;

namespace ScaleCut.App
{
    public partial class StudioWindow
    {
        // Fit buttons per line-up, shown in the order of the list.
        readonly List<RadioButton[]> fitChoices = new List<RadioButton[]>();
        readonly List<TextBlock> fitHints = new List<TextBlock>();
        int hold = -1;
        readonly List<ConnectorType> connectorOrder = new List<ConnectorType>();
        readonly Dictionary<ConnectorType, RadioButton> connectorCard = new Dictionary<ConnectorType, RadioButton>();
        readonly Dictionary<ConnectorType, Border> connectorPill = new Dictionary<ConnectorType, Border>();
        int traceDrag = -1;

        // The flat room a connector needs around its centre: half its hole with clearance (wider for a teardrop hole),
        // plus the minimum wall. Pins count by the smallest pin of the kit.
        double ConnectorRoom()
        {
            double hole;
            switch (job.Connector)
            {
                case ConnectorType.PrintedPins: case ConnectorType.SnapFit: case ConnectorType.Plugs:
                    // Pins with a zero or negative diameter or length are ignored. With none left,
                    // no room is required.
                    var sizes = job.PinSizes.Where(p => p.D > 0 && p.L > 0).ToList();
                    if (sizes.Count == 0) return 0;
                    hole = sizes.Min(p => p.D);
                    break;
                case ConnectorType.SteelDowels: hole = job.DowelDiameterMm; break;
                case ConnectorType.Magnets: hole = job.MagnetDiameterMm; break;
                // Clearance is subtracted here because it is added back below, so the insert hole
                // is used as given.
                case ConnectorType.ScrewInserts: hole = Inserts.Find(job.InsertSize).InsertHoleMm - 2 * job.ClearanceHorizontalMm; break;
                // Zero means no room check, and callers skip the warning.
                default: return 0;
            }
            double h = hole + 2 * job.ClearanceHorizontalMm;
            // Half the width, times √2 for a teardrop. Example: hole 5, clearance 0.2 gives 5.4.
            // Round is 2.7 and teardrop is 3.82, each plus the minimum wall.
            return (job.TeardropHoles ? h / 2 * Math.Sqrt(2) : h / 2) + job.MinWallMm;
        }
    }
}
