using System.Text.Encodings.Web;
using System.Text.Json;

namespace Cytaren.Ops;

public sealed class KeyPos
{
    public double A;          // object-space coordinate of the joint plane
    /// <summary>
    /// S0 and S1 are not object-space like A; convert before mixing.
    /// </summary>
    public double S0, S1;     // tab interval along n1, in the world coords it was measured in
    public bool TabOnNeg;     // tab on -n0 (else +n0)
    public double MeanChord;  // metres along n2
    public bool Made;         // a tab was actually cut here
}
