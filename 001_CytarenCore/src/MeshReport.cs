using System.Globalization;

namespace Cytaren.Core;

// Diagnostics of a mesh: counts of each kind of defect and a one-line summary.
public sealed class MeshReport
{
    public int Triangles;
    public int Vertices;
    public int UnweldedVertices;
    public int Degenerate;
    public int DuplicateFaces;
    public int OpenEdges;           // directed edges without an opposite – i.e., holes
    public int HoleLoops;           // connected loops of such edges
    public int NonManifoldEdges;    // edges shared by more than two faces
    public int FlippedEdges;        // edges shared by two faces wound the same way
    public int Shells;
    public int InsideOutShells;     // outward shells wound inward
    public int Voids;

    /// <summary>
    /// UnweldedVertices and Voids are not part of Clean, so a mesh with either can still be clean.
    /// </summary>
    public bool Clean => OpenEdges == 0 && NonManifoldEdges == 0 && FlippedEdges == 0 && InsideOutShells == 0 && Degenerate == 0 && DuplicateFaces == 0;

    public Dictionary<int, MeshProblem> Problems = new();

    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    public string Text
    {
        get
        {
            // Example: "1,234 triangles, 1 shell: 6 open edges in 1 hole". The invariant culture
            // always uses a comma as the thousands separator.
            var issues = new List<string>();
            if (OpenEdges > 0) issues.Add(OpenEdges.ToString("N0", IC) + " open edges in " + HoleLoops.ToString("N0", IC) + (HoleLoops == 1 ? " hole" : " holes"));
            if (UnweldedVertices > 0) issues.Add(UnweldedVertices.ToString("N0", IC) + " unwelded seam vertices");
            if (NonManifoldEdges > 0) issues.Add(NonManifoldEdges.ToString("N0", IC) + " edges on 3+ faces");
            if (FlippedEdges > 0) issues.Add(FlippedEdges.ToString("N0", IC) + " edges between faces wound opposite ways");
            // InsideOutShells and Voids are printed without N0, so they get no separator.
            if (InsideOutShells > 0) issues.Add(InsideOutShells + " inside-out shell" + (InsideOutShells == 1 ? "" : "s"));
            if (Degenerate > 0) issues.Add(Degenerate.ToString("N0", IC) + " collapsed triangles");
            if (DuplicateFaces > 0) issues.Add(DuplicateFaces.ToString("N0", IC) + " doubled faces");
            string head = string.Format(IC, "{0:N0} triangles, {1:N0} shell{2}", Triangles, Shells, Shells == 1 ? "" : "s");
            if (Voids > 0) head += string.Format(IC, " ({0} inner void{1})", Voids, Voids == 1 ? "" : "s");
            return head + ": " + (issues.Count == 0 ? "clean" : string.Join(", ", issues));
        }
    }
}
