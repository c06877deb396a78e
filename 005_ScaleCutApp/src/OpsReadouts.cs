using System;
using System.Linq;
using Cytaren.Ops;

namespace ScaleCut.App;

// Readouts the views take off the results. RingCuts marks a picked ring Cut unless the object stays joined
// around it; the cut face is the cut rings together; a piece holds its printed parts at scale S.
public static class OpsReadouts
{
    extension(RingInfo r)
    {
        public bool Blocked => r.Picked && !r.Cut;
    }

    extension(RingPlan p)
    {
        public double CutArea => p.Rings.Where(r => r.Cut).Sum(r => r.Area);
    }

    extension(Piece p)
    {
        public double VolumeCm3 => p.Parts.Where(x => x.Printed).Sum(x => Math.Abs(x.M.Volume())) * p.S * p.S * p.S / 1000;
    }
}
