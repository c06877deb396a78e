// manifoldc - a STAND-IN for the Manifold library's C API (libmanifoldc), which no
// package registry here serves. It exports only the manifold_* functions that
// 001_CytarenCore/src/ToolBool.cs (Core.Solid) declares, with the same signatures,
// struct layouts (MeshOptions, ManifoldPair) and enum orders (Err, Op, Fill).
// The geometry is handed to CGAL (Debian's libcgal-dev): Polygon_mesh_processing
// corefinement for the booleans (in exact constructions: a boolean's result keeps its
// exact points for the next boolean and reports them rounded, so solids that share
// faces or edges give a closed result), a constrained Delaunay triangulation for polygons,
// edge collapse for simplify, box intersection for min gap. Level sets are meshed
// by marching tetrahedra. Every triangle keeps its provenance (run original id,
// run transform, face id) through all operations, as Manifold's MeshGL reports it.
// Written from the callers; it is not Manifold's code and does not aim to match
// Manifold beyond what Core.Solid reads back.

#include <CGAL/Exact_predicates_inexact_constructions_kernel.h>
#include <CGAL/Exact_predicates_exact_constructions_kernel.h>
#include <CGAL/Surface_mesh.h>
#include <CGAL/Polygon_mesh_processing/corefinement.h>
#include <CGAL/Constrained_Delaunay_triangulation_2.h>
#include <CGAL/Triangulation_vertex_base_with_info_2.h>
#include <CGAL/Triangulation_face_base_with_info_2.h>
#include <CGAL/Surface_mesh_simplification/edge_collapse.h>
#include <CGAL/Surface_mesh_simplification/Policies/Edge_collapse/Edge_length_stop_predicate.h>
#include <CGAL/Surface_mesh_simplification/Policies/Edge_collapse/Edge_length_cost.h>
#include <CGAL/Surface_mesh_simplification/Policies/Edge_collapse/Midpoint_placement.h>
#include <CGAL/box_intersection_d.h>
#include <CGAL/squared_distance_3.h>
#include <CGAL/intersections.h>
#include <CGAL/Side_of_triangle_mesh.h>
#include <CGAL/AABB_tree.h>
#include <CGAL/AABB_traits.h>
#include <CGAL/AABB_face_graph_triangle_primitive.h>
#include <CGAL/Polygon_mesh_processing/connected_components.h>
#include <CGAL/Polygon_mesh_processing/bbox.h>

#include <algorithm>
#include <array>
#include <atomic>
#include <cmath>
#include <cstdint>
#include <cstdlib>
#include <functional>
#include <map>
#include <new>
#include <numeric>
#include <unordered_map>
#include <vector>

#define EXPORT extern "C" __attribute__((visibility("default")))

namespace {

typedef CGAL::Exact_predicates_inexact_constructions_kernel K;
typedef CGAL::Exact_predicates_exact_constructions_kernel EK;
typedef K::Point_3 P3;
typedef CGAL::Surface_mesh<P3> SM;
typedef SM::Face_index FI;
namespace PMP = CGAL::Polygon_mesh_processing;

// Same order as ToolBool's Err, Op and Fill.
enum Err { None, NonFinite, NotManifold, VertexOutOfBounds, PropertiesWrongLength,
           MissingPosition, MergeLengths, MergeOutOfBounds, TransformLength,
           RunIndexLength, FaceIdLength, InvalidConstruction, ResultTooLarge,
           InvalidTangents, Cancelled };
enum Op { Add, Subtract, Intersect };
enum Fill { EvenOdd, NonZero, Positive, Negative };

typedef std::array<double, 12> Tf;  // column-major 3x4
const Tf Identity = {1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0};

struct Run { uint32_t orig; Tf tf; };

// A closed triangle mesh with per-triangle provenance.
struct Manifold
{
    std::vector<double> V;          // xyz per vertex
    std::vector<uint64_t> T;        // 3 vertex indices per triangle
    std::vector<uint32_t> run;      // per triangle: index into runs
    std::vector<uint64_t> face;     // per triangle: face id in its original
    std::vector<Run> runs;
    std::vector<EK::Point_3> E;     // per vertex, the exact point a boolean made (empty: V is exact)
    int status = None;
    size_t NT() const { return T.size() / 3; }
};

struct MeshGL64
{
    uint64_t numProp = 3;
    std::vector<double> vertProps, runTransform, tangents;
    std::vector<uint64_t> triVerts, runIndex, faceID, mergeFrom, mergeTo;
    std::vector<uint32_t> runOriginalID;
};

typedef std::vector<double> Loop;  // x,y pairs
// failed: the fill rule could not be applied; the extrusion then fails too.
struct Polygons { std::vector<Loop> loops; bool failed = false; };
struct CrossSection { std::vector<Loop> loops; bool failed = false; };  // fill rule already applied
struct Box { double lo[3], hi[3]; };
typedef std::vector<Manifold> ManifoldVec;

struct MeshOptions
{
    uint64_t* runIndex; size_t runIndexLength;
    uint32_t* runOriginalId; size_t runOriginalIdLength;
    uint64_t* mergeFrom; uint64_t* mergeTo; size_t mergeLength;
    double* tangents;
};
struct ManifoldPair { Manifold* first; Manifold* second; };

std::atomic<uint32_t> nextId{1};

uint32_t Reserve(uint32_t n) { return nextId.fetch_add(n); }

template <class T> T* Make(void* mem, T&& v) { return new (mem) T(std::move(v)); }
template <class T> void Delete(void* p) { if (p) { static_cast<T*>(p)->~T(); free(p); } }

// ---------------------------------------------------------------- building

// Drop unused runs and vertices and order the triangles by run, as MeshGL reports them.
void Normalize(Manifold& m)
{
    size_t nt = m.NT();
    std::vector<size_t> order(nt);
    std::iota(order.begin(), order.end(), 0);
    std::stable_sort(order.begin(), order.end(), [&](size_t a, size_t b) { return m.run[a] < m.run[b]; });
    std::vector<int64_t> vmap(m.V.size() / 3, -1), rmap(m.runs.size(), -1);
    Manifold o;
    o.status = m.status;
    for (size_t i : order)
    {
        uint32_t r = m.run[i];
        if (rmap[r] < 0) { rmap[r] = (int64_t)o.runs.size(); o.runs.push_back(m.runs[r]); }
        for (int k = 0; k < 3; k++)
        {
            uint64_t v = m.T[3 * i + k];
            if (vmap[v] < 0)
            {
                vmap[v] = (int64_t)(o.V.size() / 3);
                o.V.insert(o.V.end(), m.V.begin() + 3 * v, m.V.begin() + 3 * v + 3);
                if (!m.E.empty()) o.E.push_back(m.E[v]);
            }
            o.T.push_back((uint64_t)vmap[v]);
        }
        o.run.push_back((uint32_t)rmap[r]);
        o.face.push_back(m.face[i]);
    }
    m = std::move(o);
}

// Pairs the half-edges of one edge (a < b) that several faces share, by the faces'
// order around the edge: each face pairs with its neighbour across the solid between them.
bool PairAround(const Manifold& m, uint64_t a, uint64_t b, const std::vector<uint64_t>& hs, std::vector<uint64_t>& twin)
{
    auto P = [&](uint64_t v) { return std::array<double, 3>{m.V[3 * v], m.V[3 * v + 1], m.V[3 * v + 2]}; };
    auto pa = P(a), pb = P(b);
    double e[3] = {pb[0] - pa[0], pb[1] - pa[1], pb[2] - pa[2]};
    double el = std::sqrt(e[0] * e[0] + e[1] * e[1] + e[2] * e[2]);
    if (!(el > 0)) return false;
    for (double& x : e) x /= el;
    double u[3] = {0, 0, 0};
    u[std::fabs(e[0]) < 0.9 ? 0 : 1] = 1;
    double d = u[0] * e[0] + u[1] * e[1] + u[2] * e[2];
    for (int k = 0; k < 3; k++) u[k] -= d * e[k];
    double w[3] = {e[1] * u[2] - e[2] * u[1], e[2] * u[0] - e[0] * u[2], e[0] * u[1] - e[1] * u[0]};
    std::vector<std::pair<double, uint64_t>> around;
    for (uint64_t h : hs)
    {
        uint64_t t = h / 3, c = m.T[3 * t + (h % 3 + 2) % 3];
        auto pc = P(c);
        double q[3] = {pc[0] - pa[0], pc[1] - pa[1], pc[2] - pa[2]};
        around.push_back({std::atan2(q[0] * w[0] + q[1] * w[1] + q[2] * w[2], q[0] * u[0] + q[1] * u[1] + q[2] * u[2]), h});
    }
    std::sort(around.begin(), around.end());
    // A face running b->a has the solid on its counter-clockwise side, so it pairs with the next
    // face, which must run a->b.
    size_t n = around.size();
    for (size_t i = 0; i < n; i++)
    {
        uint64_t h = around[i].second;
        if (m.T[h] != b) continue;
        uint64_t g = around[(i + 1) % n].second;
        if (m.T[g] != a) return false;
        twin[h] = g; twin[g] = h;
    }
    return true;
}

// Every directed edge must appear once, with its reverse once (or, with around, as
// often as its reverse, paired by PairAround). A vertex whose triangles form more than
// one fan is split into one vertex per fan. Triangles with a repeated corner are dropped
// first; they enclose nothing.
int CheckAndSplit(Manifold& m, bool around = false)
{
    size_t keep = 0;
    for (size_t t = 0; t < m.NT(); t++)
    {
        uint64_t a = m.T[3 * t], b = m.T[3 * t + 1], c = m.T[3 * t + 2];
        if (a == b || b == c || c == a) continue;
        std::copy(m.T.begin() + 3 * t, m.T.begin() + 3 * t + 3, m.T.begin() + 3 * keep);
        m.run[keep] = m.run[t]; m.face[keep] = m.face[t];
        keep++;
    }
    m.T.resize(3 * keep); m.run.resize(keep); m.face.resize(keep);
    size_t nt = m.NT(), nv = m.V.size() / 3;
    // Half-edge h runs from corner h to the next corner of its triangle.
    auto to = [&](uint64_t h) { return m.T[3 * (h / 3) + (h % 3 + 1) % 3]; };
    std::unordered_map<uint64_t, std::vector<uint64_t>> edge;  // undirected edge -> its half-edges
    edge.reserve(nt * 2);
    for (uint64_t h = 0; h < 3 * nt; h++)
    {
        uint64_t a = m.T[h], b = to(h);
        edge[std::min(a, b) * (uint64_t)nv + std::max(a, b)].push_back(h);
    }
    std::vector<uint64_t> twin(3 * nt, UINT64_MAX);
    for (auto& e : edge)
    {
        auto& hs = e.second;
        if (hs.size() == 2 && m.T[hs[0]] == to(hs[1]) && m.T[hs[1]] == to(hs[0]))
        {
            twin[hs[0]] = hs[1]; twin[hs[1]] = hs[0];
            continue;
        }
        if (!around || hs.size() % 2) return NotManifold;
        if (!PairAround(m, e.first / nv, e.first % nv, hs, twin)) return NotManifold;
    }
    std::vector<char> seen(nt * 3, 0), vseen(nv, 0);
    for (size_t c0 = 0; c0 < nt * 3; c0++)
    {
        if (seen[c0]) continue;
        uint64_t v = m.T[c0], nvid = v;
        if (vseen[v])
        {
            nvid = m.V.size() / 3;
            m.V.insert(m.V.end(), {m.V[3 * v], m.V[3 * v + 1], m.V[3 * v + 2]});
            if (!m.E.empty()) m.E.push_back(m.E[v]);
        }
        vseen[v] = 1;
        // Walk the fan: the next corner at v is where the twin of the half-edge entering v starts.
        for (uint64_t c = c0; !seen[c];)
        {
            seen[c] = 1;
            m.T[c] = nvid;
            c = twin[3 * (c / 3) + (c % 3 + 2) % 3];
        }
    }
    return None;
}

// Triangles with one run: the shape is its own original.
Manifold FromTris(std::vector<double> V, std::vector<uint64_t> T)
{
    Manifold m;
    m.V = std::move(V); m.T = std::move(T);
    size_t nt = m.NT();
    m.run.assign(nt, 0);
    m.face.resize(nt);
    std::iota(m.face.begin(), m.face.end(), 0);
    m.runs.push_back({Reserve(1), Identity});
    m.status = CheckAndSplit(m);
    if (m.status != None) { Manifold e; e.status = m.status; return e; }
    Normalize(m);
    return m;
}

// ---------------------------------------------------------------- CGAL bridge

SM::Property_map<FI, uint64_t> Prov(SM& tm) { return tm.property_map<FI, uint64_t>("f:prov").first; }

// Carries the provenance index of each face to its pieces and copies.
struct ProvVisitor : PMP::Corefinement::Default_visitor<SM>
{
    uint64_t pending = 0;
    void before_subface_creations(FI f, SM& tm) { pending = Prov(tm)[f]; }
    void after_subface_created(FI f, SM& tm) { Prov(tm)[f] = pending; }
    void after_face_copy(FI fo, const SM& src, FI fn, SM& tgt)
    {
        Prov(tgt)[fn] = Prov(const_cast<SM&>(src))[fo];
    }
};

// The faces get provenance indices base + triangle index.
SM ToSM(const Manifold& m, uint64_t base)
{
    SM tm;
    auto prov = tm.add_property_map<FI, uint64_t>("f:prov", 0).first;
    std::vector<SM::Vertex_index> vs;
    for (size_t i = 0; i < m.V.size(); i += 3) vs.push_back(tm.add_vertex(P3(m.V[i], m.V[i + 1], m.V[i + 2])));
    for (size_t t = 0; t < m.NT(); t++)
    {
        FI f = tm.add_face(vs[m.T[3 * t]], vs[m.T[3 * t + 1]], vs[m.T[3 * t + 2]]);
        if (f == SM::null_face()) throw std::runtime_error("face");
        prov[f] = base + t;
    }
    return tm;
}

// The points in exact form (E, or else the points), for the corefinement: its new points
// are not rounded, so faces that lie on the other solid's surface stay on it.
SM::Property_map<SM::Vertex_index, EK::Point_3> Exact(SM& tm, const std::vector<EK::Point_3>& E = {})
{
    auto e = tm.add_property_map<SM::Vertex_index, EK::Point_3>("v:exact").first;
    for (auto v : tm.vertices()) e[v] = E.empty() ? EK::Point_3(tm.point(v).x(), tm.point(v).y(), tm.point(v).z()) : E[v.idx()];
    return e;
}

// The points set to the exact ones, rounded.
void Round(SM& tm)
{
    auto e = tm.property_map<SM::Vertex_index, EK::Point_3>("v:exact").first;
    for (auto v : tm.vertices()) tm.point(v) = P3(CGAL::to_double(e[v].x()), CGAL::to_double(e[v].y()), CGAL::to_double(e[v].z()));
}

struct ProvEntry { uint32_t run; uint64_t face; };

// Back from CGAL: prov indices pick each face's run and face id from the table.
Manifold FromSM(SM& tm, const std::vector<ProvEntry>& table, const std::vector<Run>& runs)
{
    Manifold m;
    m.runs = runs;
    auto prov = Prov(tm);
    auto exact = tm.property_map<SM::Vertex_index, EK::Point_3>("v:exact");
    std::vector<int64_t> vmap(tm.number_of_vertices() + tm.number_of_removed_vertices(), -1);
    for (auto v : tm.vertices())
    {
        vmap[v.idx()] = (int64_t)(m.V.size() / 3);
        const P3& p = tm.point(v);
        m.V.insert(m.V.end(), {p.x(), p.y(), p.z()});
        if (exact.second) m.E.push_back(exact.first[v]);
    }
    for (FI f : tm.faces())
    {
        auto h = tm.halfedge(f);
        auto h0 = h;
        int n = 0;
        do { m.T.push_back((uint64_t)vmap[tm.target(h).idx()]); h = tm.next(h); n++; } while (h != h0);
        if (n != 3) throw std::runtime_error("not a triangle");
        auto& e = table.at(prov[f]);
        m.run.push_back(e.run);
        m.face.push_back(e.face);
    }
    m.status = CheckAndSplit(m);
    if (m.status != None) { Manifold e; e.status = m.status; return e; }
    Normalize(m);
    return m;
}

// The runs of both inputs in one table, equal runs shared; the provenance
// table lists a's triangles then b's.
void JoinProvenance(const Manifold& a, const Manifold& b, std::vector<Run>& runs, std::vector<ProvEntry>& table)
{
    runs.clear(); table.clear();
    for (const Manifold* m : {&a, &b})
    {
        std::vector<uint32_t> rmap;
        for (auto& r : m->runs)
        {
            size_t i = 0;
            while (i < runs.size() && !(runs[i].orig == r.orig && runs[i].tf == r.tf)) i++;
            if (i == runs.size()) runs.push_back(r);
            rmap.push_back((uint32_t)i);
        }
        for (size_t t = 0; t < m->NT(); t++) table.push_back({rmap[m->run[t]], m->face[t]});
    }
}

// When CGAL cannot give the result as a manifold surface (the solids touch along an
// edge or at a point): corefine, keep each patch by where it lies in the other solid,
// and let CheckAndSplit pair the shared edges by their faces' order around them.
Manifold BooleanByPatches(const Manifold& a, const Manifold& b, int op, const std::vector<ProvEntry>& table,
                          const std::vector<Run>& runs)
{
    SM A = ToSM(a, 0), B = ToSM(b, a.NT());
    auto ecA = A.add_property_map<SM::Edge_index, bool>("e:cut", false).first;
    auto ecB = B.add_property_map<SM::Edge_index, bool>("e:cut", false).first;
    ProvVisitor vis;
    PMP::corefine(A, B, CGAL::parameters::visitor(vis).edge_is_constrained_map(ecA).throw_on_self_intersection(true).vertex_point_map(Exact(A, a.E)),
                  CGAL::parameters::edge_is_constrained_map(ecB).throw_on_self_intersection(true).vertex_point_map(Exact(B, b.E)));
    Round(A); Round(B);
    Manifold m;
    m.runs = runs;
    std::map<EK::Point_3, uint64_t> vid;
    auto keepFaces = [&](SM& tm, decltype(ecA) ec, SM& other, bool first) {
        auto exact = tm.property_map<SM::Vertex_index, EK::Point_3>("v:exact").first;
        auto patch = tm.add_property_map<FI, std::size_t>("f:patch", 0).first;
        std::size_t np = PMP::connected_components(tm, patch, CGAL::parameters::edge_is_constrained_map(ec));
        std::vector<int> keep(np, -1);  // per patch: -1 unknown, 0 drop, 1 keep, 2 keep reversed
        CGAL::Side_of_triangle_mesh<SM, K> side(other);
        typedef CGAL::AABB_face_graph_triangle_primitive<SM> Prim;
        CGAL::AABB_tree<CGAL::AABB_traits<K, Prim>> tree(faces(other).first, faces(other).second, other);
        auto bb = PMP::bbox(other);
        double eps = 1e-10 * std::sqrt((bb.xmax() - bb.xmin()) * (bb.xmax() - bb.xmin()) + (bb.ymax() - bb.ymin()) * (bb.ymax() - bb.ymin())
                                       + (bb.zmax() - bb.zmin()) * (bb.zmax() - bb.zmin()));
        auto prov = Prov(tm);
        for (FI f : tm.faces())
        {
            auto h = tm.halfedge(f);
            P3 p0 = tm.point(tm.source(h)), p1 = tm.point(tm.target(h)), p2 = tm.point(tm.target(tm.next(h)));
            int& k = keep[patch[f]];
            if (k < 0)
            {
                P3 c = CGAL::centroid(p0, p1, p2);
                auto near = tree.closest_point_and_primitive(c);
                if (CGAL::squared_distance(c, near.first) <= eps * eps)
                {
                    // On the other surface: A's copy of a shared face is kept once, where the normals
                    // agree (oppose, for a difference); B's copies go.
                    auto g = other.halfedge(near.second);
                    bool same = CGAL::normal(p0, p1, p2) * CGAL::normal(other.point(other.source(g)), other.point(other.target(g)),
                                                                         other.point(other.target(other.next(g)))) > 0;
                    k = first && (op == Subtract ? !same : same) ? 1 : 0;
                }
                else
                {
                    bool in = side(c) == CGAL::ON_BOUNDED_SIDE;
                    k = op == Add ? !in : op == Intersect ? in : first ? !in : (in ? 2 : 0);
                }
            }
            if (k == 0) continue;
            uint64_t tri[3];
            P3 ps[3] = {p0, p1, p2};
            SM::Vertex_index vs[3] = {tm.source(h), tm.target(h), tm.target(tm.next(h))};
            for (int i = 0; i < 3; i++)
            {
                auto r = vid.emplace(exact[vs[i]], m.V.size() / 3);
                if (r.second) { m.V.insert(m.V.end(), {ps[i].x(), ps[i].y(), ps[i].z()}); m.E.push_back(exact[vs[i]]); }
                tri[i] = r.first->second;
            }
            if (k == 2) std::swap(tri[1], tri[2]);
            m.T.insert(m.T.end(), tri, tri + 3);
            auto& e = table.at(prov[f]);
            m.run.push_back(e.run);
            m.face.push_back(e.face);
        }
    };
    keepFaces(A, ecA, B, true);
    keepFaces(B, ecB, A, false);
    m.status = CheckAndSplit(m, true);
    if (m.status != None) { Manifold e; e.status = m.status; return e; }
    Normalize(m);
    return m;
}

Manifold Boolean(const Manifold& a, const Manifold& b, int op)
{
    if (a.status != None) return a;
    if (b.status != None) return b;
    if (a.NT() == 0 || b.NT() == 0)
    {
        if (op == Add) return a.NT() == 0 ? b : a;
        if (op == Subtract) return a;
        return Manifold();
    }
    std::vector<Run> runs;
    std::vector<ProvEntry> table;
    JoinProvenance(a, b, runs, table);
    try
    {
        SM A = ToSM(a, 0), B = ToSM(b, a.NT()), out;
        out.add_property_map<FI, uint64_t>("f:prov", 0);
        ProvVisitor vis;
        auto np1 = CGAL::parameters::visitor(vis).throw_on_self_intersection(true).vertex_point_map(Exact(A, a.E));
        auto np2 = CGAL::parameters::throw_on_self_intersection(true).vertex_point_map(Exact(B, b.E));
        auto npo = CGAL::parameters::vertex_point_map(Exact(out));
        bool ok = op == Add ? PMP::corefine_and_compute_union(A, B, out, np1, np2, npo)
                : op == Subtract ? PMP::corefine_and_compute_difference(A, B, out, np1, np2, npo)
                : PMP::corefine_and_compute_intersection(A, B, out, np1, np2, npo);
        if (!ok) return BooleanByPatches(a, b, op, table, runs);
        Round(out);
        return FromSM(out, table, runs);
    }
    catch (...) { Manifold e; e.status = InvalidConstruction; return e; }
}

// A boolean's result as reported: its points rounded and merged where they meet, and the
// triangles that rounding flattened dropped (a repeated corner, or two on the same corners).
// Left as it is where that does not close.
Manifold Rounded(const Manifold& in)
{
    Manifold m = in;
    m.E.clear();
    std::map<std::array<double, 3>, uint64_t> first;
    for (auto& v : m.T) v = first.emplace(std::array<double, 3>{m.V[3 * v], m.V[3 * v + 1], m.V[3 * v + 2]}, v).first->second;
    std::map<std::array<uint64_t, 3>, size_t> pair;  // sorted corners -> an unpaired triangle on them
    for (size_t t = 0; t < m.NT(); t++)
    {
        std::array<uint64_t, 3> c = {m.T[3 * t], m.T[3 * t + 1], m.T[3 * t + 2]};
        std::sort(c.begin(), c.end());
        auto r = pair.emplace(c, t);
        if (r.second) continue;
        // Both get a repeated corner, so CheckAndSplit drops them.
        for (size_t u : {t, r.first->second}) m.T[3 * u + 1] = m.T[3 * u + 2] = m.T[3 * u];
        pair.erase(r.first);
    }
    if (CheckAndSplit(m) != None) return in;
    Normalize(m);
    return m;
}

// ---------------------------------------------------------------- measures

double Volume(const Manifold& m)
{
    double v = 0;
    for (size_t t = 0; t < m.NT(); t++)
    {
        const double* a = &m.V[3 * m.T[3 * t]], *b = &m.V[3 * m.T[3 * t + 1]], *c = &m.V[3 * m.T[3 * t + 2]];
        v += a[0] * (b[1] * c[2] - b[2] * c[1]) - a[1] * (b[0] * c[2] - b[2] * c[0]) + a[2] * (b[0] * c[1] - b[1] * c[0]);
    }
    return v / 6;
}

double Area(const Manifold& m)
{
    double s = 0;
    for (size_t t = 0; t < m.NT(); t++)
    {
        const double* a = &m.V[3 * m.T[3 * t]], *b = &m.V[3 * m.T[3 * t + 1]], *c = &m.V[3 * m.T[3 * t + 2]];
        double u[3] = {b[0] - a[0], b[1] - a[1], b[2] - a[2]}, w[3] = {c[0] - a[0], c[1] - a[1], c[2] - a[2]};
        double x = u[1] * w[2] - u[2] * w[1], y = u[2] * w[0] - u[0] * w[2], z = u[0] * w[1] - u[1] * w[0];
        s += std::sqrt(x * x + y * y + z * z) / 2;
    }
    return s;
}

// ---------------------------------------------------------------- transforms

// a then b: b * a for column-major 3x4 affine maps.
Tf Compose(const Tf& b, const Tf& a)
{
    Tf r;
    for (int col = 0; col < 4; col++)
        for (int k = 0; k < 3; k++)
        {
            double s = 0;
            for (int j = 0; j < 3; j++) s += b[3 * j + k] * a[3 * col + j];
            r[3 * col + k] = s + (col == 3 ? b[9 + k] : 0);
        }
    return r;
}

Manifold Transform(const Manifold& in, const Tf& M)
{
    Manifold m = in;
    for (size_t i = 0; i < m.V.size(); i += 3)
    {
        double x = m.V[i], y = m.V[i + 1], z = m.V[i + 2];
        for (int k = 0; k < 3; k++) m.V[i + k] = M[k] * x + M[3 + k] * y + M[6 + k] * z + M[9 + k];
    }
    for (auto& r : m.runs) r.tf = Compose(M, r.tf);
    EK::Aff_transformation_3 A(M[0], M[3], M[6], M[9], M[1], M[4], M[7], M[10], M[2], M[5], M[8], M[11]);
    for (auto& p : m.E) p = A.transform(p);
    double det = M[0] * (M[4] * M[8] - M[7] * M[5]) - M[3] * (M[1] * M[8] - M[7] * M[2]) + M[6] * (M[1] * M[5] - M[4] * M[2]);
    if (det < 0)
        for (size_t t = 0; t < m.NT(); t++) std::swap(m.T[3 * t + 1], m.T[3 * t + 2]);
    return m;
}

// ---------------------------------------------------------------- polygons

typedef CGAL::Triangulation_vertex_base_with_info_2<int64_t, K> Vb2;
typedef CGAL::Constrained_triangulation_face_base_2<K> Cfb2;
typedef CGAL::Triangulation_face_base_with_info_2<int, K, Cfb2> Fb2;
typedef CGAL::Triangulation_data_structure_2<Vb2, Fb2> Tds2;
typedef CGAL::Constrained_Delaunay_triangulation_2<K, Tds2, CGAL::Exact_predicates_tag> CDT;

// Winding number of a point about all loops, with the edges bucketed in y bands.
struct Winding
{
    struct E { double ax, ay, bx, by; };
    std::vector<std::vector<E>> bands;
    double y0 = 0, h = 1;
    explicit Winding(const std::vector<Loop>& loops)
    {
        std::vector<E> es;
        double lo = 1e300, hi = -1e300;
        for (auto& l : loops)
            for (size_t i = 0, n = l.size() / 2; i < n; i++)
            {
                size_t j = (i + 1) % n;
                es.push_back({l[2 * i], l[2 * i + 1], l[2 * j], l[2 * j + 1]});
                lo = std::min(lo, l[2 * i + 1]); hi = std::max(hi, l[2 * i + 1]);
            }
        size_t nb = std::max<size_t>(1, (size_t)std::sqrt((double)es.size()));
        bands.resize(nb);
        y0 = lo; h = std::max((hi - lo) / nb, 1e-300);
        for (auto& e : es)
        {
            size_t b0 = Band(std::min(e.ay, e.by)), b1 = Band(std::max(e.ay, e.by));
            for (size_t b = b0; b <= b1; b++) bands[b].push_back(e);
        }
    }
    size_t Band(double y) const
    {
        double b = std::floor((y - y0) / h);
        return b < 0 ? 0 : std::min((size_t)b, bands.size() - 1);
    }
    int At(double x, double y) const
    {
        int w = 0;
        for (auto& e : bands[Band(y)])
        {
            double side = (e.bx - e.ax) * (y - e.ay) - (x - e.ax) * (e.by - e.ay);
            if (e.ay <= y && e.by > y && side > 0) w++;
            else if (e.by <= y && e.ay > y && side < 0) w--;
        }
        return w;
    }
};

// Triangulate the loops with every edge as a constraint; info 1 marks faces inside by the fill rule.
void Classify(const std::vector<Loop>& loops, int fill, CDT& cdt)
{
    for (auto& l : loops)
    {
        size_t n = l.size() / 2;
        if (n < 3) continue;
        std::vector<CDT::Vertex_handle> vh;
        for (size_t i = 0; i < n; i++) vh.push_back(cdt.insert(K::Point_2(l[2 * i], l[2 * i + 1])));
        for (size_t i = 0; i < n; i++)
            if (vh[i] != vh[(i + 1) % n]) cdt.insert_constraint(vh[i], vh[(i + 1) % n]);
    }
    Winding w(loops);
    for (auto f = cdt.all_faces_begin(); f != cdt.all_faces_end(); ++f)
    {
        f->info() = 0;
        if (cdt.is_infinite(f)) continue;
        auto c = CGAL::centroid(cdt.triangle(f));
        int n = w.At(c.x(), c.y());
        bool in = fill == EvenOdd ? (n & 1) != 0 : fill == NonZero ? n != 0 : fill == Positive ? n > 0 : n < 0;
        f->info() = in ? 1 : 0;
    }
}

bool Inside(const CDT& cdt, CDT::Face_handle f) { return !cdt.is_infinite(f) && f->info() == 1; }

// The region's boundary as loops: outer ones counter-clockwise, holes clockwise.
std::vector<Loop> Boundary(const CDT& cdt)
{
    std::multimap<CDT::Vertex_handle, CDT::Vertex_handle> next;
    for (auto f = cdt.finite_faces_begin(); f != cdt.finite_faces_end(); ++f)
        if (f->info() == 1)
            for (int i = 0; i < 3; i++)
                if (!Inside(cdt, f->neighbor(i)))
                    next.emplace(f->vertex(CDT::ccw(i)), f->vertex(CDT::cw(i)));
    std::vector<Loop> loops;
    while (!next.empty())
    {
        Loop l;
        auto start = next.begin()->first, v = start;
        do
        {
            auto it = next.find(v);
            if (it == next.end()) break;
            l.push_back(v->point().x()); l.push_back(v->point().y());
            v = it->second;
            next.erase(it);
        } while (v != start);
        if (l.size() >= 6) loops.push_back(std::move(l));
    }
    return loops;
}

// A straight prism over the polygons' region (positive winding), from z=0 to z=h.
// Where inside faces meet at a vertex only (a pinch), each fan gets its own vertex.
Manifold Extrude(const Polygons& p, double h)
{
    if (h <= 0) return Manifold();
    CDT cdt;
    Classify(p.loops, Positive, cdt);
    std::map<std::pair<CDT::Face_handle, int>, size_t> corner;  // corner of an inside face -> fan
    std::vector<size_t> parent;
    std::function<size_t(size_t)> find = [&](size_t x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; };
    for (auto f = cdt.finite_faces_begin(); f != cdt.finite_faces_end(); ++f)
        if (f->info() == 1)
            for (int i = 0; i < 3; i++) { corner[{f, i}] = parent.size(); parent.push_back(parent.size()); }
    for (auto& c : corner)
    {
        auto f = c.first.first;
        int i = c.first.second;
        for (int e : {CDT::ccw(i), CDT::cw(i)})
        {
            auto g = f->neighbor(e);
            if (Inside(cdt, g)) parent[find(c.second)] = find(corner.at({g, g->index(f->vertex(i))}));
        }
    }
    std::vector<double> V;
    std::vector<uint64_t> T;
    std::map<size_t, uint64_t> fanVert;  // fan -> bottom vertex; top is the next one
    auto vert = [&](CDT::Face_handle f, int i) {
        auto it = fanVert.emplace(find(corner.at({f, i})), V.size() / 3);
        if (it.second)
        {
            auto& q = f->vertex(i)->point();
            V.insert(V.end(), {q.x(), q.y(), 0.0, q.x(), q.y(), h});
        }
        return it.first->second;
    };
    for (auto f = cdt.finite_faces_begin(); f != cdt.finite_faces_end(); ++f)
    {
        if (f->info() != 1) continue;
        uint64_t a = vert(f, 0), b = vert(f, 1), c = vert(f, 2);
        T.insert(T.end(), {a, c, b, a + 1, b + 1, c + 1});
        for (int i = 0; i < 3; i++)
            if (!Inside(cdt, f->neighbor(i)))
            {
                uint64_t s = vert(f, CDT::ccw(i)), e = vert(f, CDT::cw(i));
                T.insert(T.end(), {s, e, e + 1, s, e + 1, s + 1});
            }
    }
    if (T.empty()) return Manifold();
    return FromTris(std::move(V), std::move(T));
}

// ---------------------------------------------------------------- level set

// Marching tetrahedra over the grid; values above level are inside. Grid points
// on the box's faces count as outside, so the surface closes within the box.
Manifold LevelSet(double (*sdf)(double, double, double, void*), const Box& box, double edge, double level, void* ctx)
{
    if (!(edge > 0)) return Manifold();
    int64_t n[3];
    double d[3];
    for (int k = 0; k < 3; k++)
    {
        n[k] = std::max<int64_t>(1, (int64_t)std::ceil((box.hi[k] - box.lo[k]) / edge));
        d[k] = (box.hi[k] - box.lo[k]) / n[k];
    }
    int64_t sx = n[0] + 1, sy = n[1] + 1, sz = n[2] + 1;
    auto id = [&](int64_t i, int64_t j, int64_t k) { return (i * sy + j) * sz + k; };
    auto pos = [&](int64_t g, int a) {
        int64_t i = g / (sy * sz), j = (g / sz) % sy, k = g % sz;
        int64_t c = a == 0 ? i : a == 1 ? j : k;
        return box.lo[a] + c * d[a];
    };
    std::vector<double> val(sx * sy * sz);
    for (int64_t i = 0; i < sx; i++)
        for (int64_t j = 0; j < sy; j++)
            for (int64_t k = 0; k < sz; k++)
            {
                int64_t g = id(i, j, k);
                double v = sdf(pos(g, 0), pos(g, 1), pos(g, 2), ctx);
                bool face = i == 0 || j == 0 || k == 0 || i == n[0] || j == n[1] || k == n[2];
                val[g] = face ? std::min(v, level) : v;
            }
    std::vector<double> V;
    std::vector<uint64_t> T;
    std::unordered_map<uint64_t, uint64_t> ev;
    uint64_t total = (uint64_t)(sx * sy * sz);
    auto vert = [&](int64_t gi, int64_t go) -> uint64_t {  // point on the edge from inside gi to outside go
        uint64_t key = std::min(gi, go) * total + std::max(gi, go);
        auto it = ev.find(key);
        if (it != ev.end()) return it->second;
        double t = (val[gi] - level) / (val[gi] - val[go]);
        t = std::min(std::max(t, 1e-3), 1 - 1e-3);
        uint64_t v = V.size() / 3;
        for (int a = 0; a < 3; a++) V.push_back(pos(gi, a) + t * (pos(go, a) - pos(gi, a)));
        ev.emplace(key, v);
        return v;
    };
    auto emit = [&](uint64_t a, uint64_t b, uint64_t c, const double* dir) {
        const double* A = &V[3 * a], *B = &V[3 * b], *C = &V[3 * c];
        double u[3] = {B[0] - A[0], B[1] - A[1], B[2] - A[2]}, w[3] = {C[0] - A[0], C[1] - A[1], C[2] - A[2]};
        double nx = u[1] * w[2] - u[2] * w[1], ny = u[2] * w[0] - u[0] * w[2], nz = u[0] * w[1] - u[1] * w[0];
        if (nx * dir[0] + ny * dir[1] + nz * dir[2] >= 0) T.insert(T.end(), {a, b, c});
        else T.insert(T.end(), {a, c, b});
    };
    // The six tetrahedra of a cube around its 0-7 diagonal (corner bits x,y,z).
    static const int tets[6][4] = {{0, 1, 3, 7}, {0, 3, 2, 7}, {0, 2, 6, 7}, {0, 6, 4, 7}, {0, 4, 5, 7}, {0, 5, 1, 7}};
    for (int64_t i = 0; i < sx - 1; i++)
        for (int64_t j = 0; j < sy - 1; j++)
            for (int64_t k = 0; k < sz - 1; k++)
            {
                int64_t c[8];
                for (int b = 0; b < 8; b++) c[b] = id(i + (b & 1), j + ((b >> 1) & 1), k + ((b >> 2) & 1));
                for (auto& tt : tets)
                {
                    int64_t in[4], out[4];
                    int ni = 0, no = 0;
                    for (int q = 0; q < 4; q++)
                        (val[c[tt[q]]] > level ? in[ni++] : out[no++]) = c[tt[q]];
                    if (ni == 0 || no == 0) continue;
                    double dir[3] = {0, 0, 0};  // from the inside corners toward the outside ones
                    for (int a = 0; a < 3; a++)
                    {
                        for (int q = 0; q < no; q++) dir[a] += pos(out[q], a) / no;
                        for (int q = 0; q < ni; q++) dir[a] -= pos(in[q], a) / ni;
                    }
                    if (ni == 1) emit(vert(in[0], out[0]), vert(in[0], out[1]), vert(in[0], out[2]), dir);
                    else if (no == 1) emit(vert(in[0], out[0]), vert(in[1], out[0]), vert(in[2], out[0]), dir);
                    else
                    {
                        uint64_t p0 = vert(in[0], out[0]), p1 = vert(in[0], out[1]), p2 = vert(in[1], out[1]), p3 = vert(in[1], out[0]);
                        emit(p0, p1, p2, dir);
                        emit(p0, p2, p3, dir);
                    }
                }
            }
    if (T.empty()) return Manifold();
    return FromTris(std::move(V), std::move(T));
}

// ---------------------------------------------------------------- pieces

std::vector<Manifold> Decompose(const Manifold& m)
{
    size_t nv = m.V.size() / 3, nt = m.NT();
    std::vector<size_t> parent(nv);
    std::iota(parent.begin(), parent.end(), 0);
    std::function<size_t(size_t)> find = [&](size_t x) { while (parent[x] != x) x = parent[x] = parent[parent[x]]; return x; };
    for (size_t t = 0; t < nt; t++)
        for (int k = 1; k < 3; k++) parent[find(m.T[3 * t + k])] = find(m.T[3 * t]);
    std::map<size_t, size_t> comp;  // root -> piece, in order of first triangle
    std::vector<Manifold> pieces;
    for (size_t t = 0; t < nt; t++)
    {
        size_t r = find(m.T[3 * t]);
        auto it = comp.find(r);
        if (it == comp.end())
        {
            it = comp.emplace(r, pieces.size()).first;
            Manifold p;
            p.V = m.V; p.E = m.E; p.runs = m.runs;
            pieces.push_back(std::move(p));
        }
        Manifold& p = pieces[it->second];
        p.T.insert(p.T.end(), m.T.begin() + 3 * t, m.T.begin() + 3 * t + 3);
        p.run.push_back(m.run[t]);
        p.face.push_back(m.face[t]);
    }
    for (auto& p : pieces) Normalize(p);
    return pieces;
}

Manifold Cube(double x, double y, double z, bool center)
{
    if (x <= 0 || y <= 0 || z <= 0) return Manifold();
    std::vector<double> V;
    for (int b = 0; b < 8; b++)
        V.insert(V.end(), {(b & 1) * x - (center ? x / 2 : 0), ((b >> 1) & 1) * y - (center ? y / 2 : 0),
                           ((b >> 2) & 1) * z - (center ? z / 2 : 0)});
    std::vector<uint64_t> T = {0, 2, 3, 0, 3, 1,  4, 5, 7, 4, 7, 6,  0, 1, 5, 0, 5, 4,
                               2, 6, 7, 2, 7, 3,  0, 4, 6, 0, 6, 2,  1, 3, 7, 1, 7, 5};
    return FromTris(std::move(V), std::move(T));
}

Manifold Cylinder(double h, double r0, double r1, int seg, bool center)
{
    if (h <= 0 || r0 < 0 || r1 < 0 || (r0 <= 0 && r1 <= 0)) return Manifold();
    if (seg < 3) seg = 36;
    double z0 = center ? -h / 2 : 0, z1 = z0 + h;
    std::vector<double> V;
    std::vector<uint64_t> T;
    // Ring vertices (or an apex where a radius is 0), then the two cap centres.
    auto ring = [&](double r, double z) -> uint64_t {
        uint64_t s = V.size() / 3;
        if (r <= 0) { V.insert(V.end(), {0.0, 0.0, z}); return s; }
        for (int i = 0; i < seg; i++)
        {
            double a = 2 * M_PI * i / seg;
            V.insert(V.end(), {r * std::cos(a), r * std::sin(a), z});
        }
        return s;
    };
    uint64_t b = ring(r0, z0), t = ring(r1, z1);
    auto bi = [&](int i) { return r0 <= 0 ? b : b + (uint64_t)(i % seg); };
    auto ti = [&](int i) { return r1 <= 0 ? t : t + (uint64_t)(i % seg); };
    for (int i = 0; i < seg; i++)
    {
        if (r0 > 0) T.insert(T.end(), {bi(i), bi(i + 1), ti(i + 1)});
        if (r1 > 0) T.insert(T.end(), {bi(i), ti(i + 1), ti(i)});
    }
    // Caps as fans around their first vertex.
    if (r0 > 0) for (int i = 1; i + 1 < seg; i++) T.insert(T.end(), {b, b + i + 1, b + i});
    if (r1 > 0) for (int i = 1; i + 1 < seg; i++) T.insert(T.end(), {t, t + i, t + i + 1});
    return FromTris(std::move(V), std::move(T));
}

// ---------------------------------------------------------------- min gap

double MinGap(const Manifold& a, const Manifold& b, double search)
{
    if (a.NT() == 0 || b.NT() == 0) return search;
    typedef CGAL::Box_intersection_d::Box_with_info_d<double, 3, size_t> BoxT;
    auto tri = [](const Manifold& m, size_t t) {
        auto p = [&](int k) { const double* v = &m.V[3 * m.T[3 * t + k]]; return P3(v[0], v[1], v[2]); };
        return K::Triangle_3(p(0), p(1), p(2));
    };
    auto boxes = [&](const Manifold& m, double grow) {
        std::vector<BoxT> bs;
        for (size_t t = 0; t < m.NT(); t++)
        {
            auto bb = tri(m, t).bbox();
            double lo[3] = {bb.xmin() - grow, bb.ymin() - grow, bb.zmin() - grow};
            double hi[3] = {bb.xmax() + grow, bb.ymax() + grow, bb.zmax() + grow};
            bs.emplace_back(lo, hi, t);
        }
        return bs;
    };
    auto ba = boxes(a, search), bb = boxes(b, 0);
    double best2 = search * search;
    CGAL::box_intersection_d(ba.begin(), ba.end(), bb.begin(), bb.end(), [&](const BoxT& x, const BoxT& y) {
        if (best2 == 0) return;
        auto ta = tri(a, x.info()), tb = tri(b, y.info());
        if (CGAL::do_intersect(ta, tb)) { best2 = 0; return; }
        for (int i = 0; i < 3; i++)
        {
            best2 = std::min(best2, CGAL::to_double(CGAL::squared_distance(ta.vertex(i), tb)));
            best2 = std::min(best2, CGAL::to_double(CGAL::squared_distance(tb.vertex(i), ta)));
            for (int j = 0; j < 3; j++)
                best2 = std::min(best2, CGAL::to_double(CGAL::squared_distance(
                    K::Segment_3(ta.vertex(i), ta.vertex((i + 1) % 3)), K::Segment_3(tb.vertex(j), tb.vertex((j + 1) % 3)))));
        }
    });
    return std::sqrt(best2);
}

Manifold Simplify(const Manifold& m, double tol)
{
    if (m.status != None || m.NT() == 0 || !(tol > 0)) return m;
    std::vector<ProvEntry> table;
    for (size_t t = 0; t < m.NT(); t++) table.push_back({m.run[t], m.face[t]});
    try
    {
        SM tm = ToSM(m, 0);
        namespace SMS = CGAL::Surface_mesh_simplification;
        SMS::Edge_length_stop_predicate<double> stop(tol);
        SMS::edge_collapse(tm, stop, CGAL::parameters::get_cost(SMS::Edge_length_cost<SM>())
                                         .get_placement(SMS::Midpoint_placement<SM>()));
        tm.collect_garbage();
        return FromSM(tm, table, m.runs);
    }
    catch (...) { Manifold e; e.status = InvalidConstruction; return e; }
}

// Runs f, turning an exception (a CGAL failure, no memory) into a failed solid.
template <class F> Manifold Guard(F f)
{
    try { return f(); }
    catch (...) { Manifold e; e.status = InvalidConstruction; return e; }
}

}  // namespace

// ==================================================================== C API

EXPORT size_t manifold_manifold_size() { return sizeof(Manifold); }
EXPORT void* manifold_alloc_manifold() { return malloc(sizeof(Manifold)); }
EXPORT void* manifold_alloc_manifold_vec() { return malloc(sizeof(ManifoldVec)); }
EXPORT void* manifold_alloc_meshgl64() { return malloc(sizeof(MeshGL64)); }
EXPORT void* manifold_alloc_simple_polygon() { return malloc(sizeof(Loop)); }
EXPORT void* manifold_alloc_polygons() { return malloc(sizeof(Polygons)); }
EXPORT void* manifold_alloc_cross_section() { return malloc(sizeof(CrossSection)); }
EXPORT void* manifold_alloc_box() { return malloc(sizeof(Box)); }
EXPORT void manifold_delete_manifold(void* m) { Delete<Manifold>(m); }
EXPORT void manifold_delete_manifold_vec(void* m) { Delete<ManifoldVec>(m); }
EXPORT void manifold_delete_meshgl64(void* m) { Delete<MeshGL64>(m); }
EXPORT void manifold_delete_simple_polygon(void* m) { Delete<Loop>(m); }
EXPORT void manifold_delete_polygons(void* m) { Delete<Polygons>(m); }
EXPORT void manifold_delete_cross_section(void* m) { Delete<CrossSection>(m); }
EXPORT void manifold_delete_box(void* m) { Delete<Box>(m); }

EXPORT MeshGL64* manifold_meshgl64(void* mem, const double* vertProps, size_t nVerts, size_t nProps,
                                   const uint64_t* triVerts, size_t nTris)
{
    MeshGL64 g;
    g.numProp = nProps;
    g.vertProps.assign(vertProps, vertProps + nVerts * nProps);
    g.triVerts.assign(triVerts, triVerts + nTris * 3);
    return Make(mem, std::move(g));
}

EXPORT MeshGL64* manifold_meshgl64_w_options(void* mem, const double* vertProps, size_t nVerts, size_t nProps,
                                             const uint64_t* triVerts, size_t nTris, const MeshOptions* o)
{
    MeshGL64* g = manifold_meshgl64(mem, vertProps, nVerts, nProps, triVerts, nTris);
    if (o->runIndex) g->runIndex.assign(o->runIndex, o->runIndex + o->runIndexLength);
    if (o->runOriginalId) g->runOriginalID.assign(o->runOriginalId, o->runOriginalId + o->runOriginalIdLength);
    if (o->mergeFrom) g->mergeFrom.assign(o->mergeFrom, o->mergeFrom + o->mergeLength);
    if (o->mergeTo) g->mergeTo.assign(o->mergeTo, o->mergeTo + o->mergeLength);
    if (o->tangents) g->tangents.assign(o->tangents, o->tangents + nTris * 3 * 4);
    return g;
}

EXPORT uint32_t manifold_reserve_ids(uint32_t n) { return Reserve(n); }

EXPORT void manifold_meshgl64_set_face_id(MeshGL64* m, const uint64_t* faceId, size_t n)
{
    m->faceID.assign(faceId, faceId + n);
}

// Vertices at the same position are listed to be merged into the first of them.
EXPORT MeshGL64* manifold_meshgl64_merge(void* mem, const MeshGL64* m)
{
    MeshGL64 g = *m;
    size_t nv = g.numProp ? g.vertProps.size() / g.numProp : 0;
    std::vector<size_t> to(nv);
    std::iota(to.begin(), to.end(), 0);
    for (size_t i = 0; i < g.mergeFrom.size() && i < g.mergeTo.size(); i++)
        if (g.mergeFrom[i] < nv && g.mergeTo[i] < nv) to[g.mergeFrom[i]] = g.mergeTo[i];
    if (g.numProp >= 3)
    {
        std::map<std::array<double, 3>, size_t> first;
        for (size_t v = 0; v < nv; v++)
        {
            std::array<double, 3> p = {g.vertProps[v * g.numProp], g.vertProps[v * g.numProp + 1], g.vertProps[v * g.numProp + 2]};
            auto r = first.emplace(p, to[v]);
            if (!r.second) to[v] = r.first->second;
        }
    }
    g.mergeFrom.clear(); g.mergeTo.clear();
    for (size_t v = 0; v < nv; v++)
        if (to[v] != v) { g.mergeFrom.push_back(v); g.mergeTo.push_back(to[v]); }
    return Make(mem, std::move(g));
}

EXPORT Manifold* manifold_of_meshgl64(void* mem, const MeshGL64* g)
{
    Manifold m;
    auto fail = [&](int e) { Manifold x; x.status = e; return Make(mem, std::move(x)); };
    if (g->numProp < 3) return fail(MissingPosition);
    if (g->vertProps.size() % g->numProp) return fail(PropertiesWrongLength);
    size_t nv = g->vertProps.size() / g->numProp, nt = g->triVerts.size() / 3;
    if (g->mergeFrom.size() != g->mergeTo.size()) return fail(MergeLengths);
    std::vector<uint64_t> to(nv);
    std::iota(to.begin(), to.end(), 0);
    for (size_t i = 0; i < g->mergeFrom.size(); i++)
    {
        if (g->mergeFrom[i] >= nv || g->mergeTo[i] >= nv) return fail(MergeOutOfBounds);
        to[g->mergeFrom[i]] = g->mergeTo[i];
    }
    for (size_t v = 0; v < nv; v++)
        for (int k = 0; k < 3; k++)
        {
            double x = g->vertProps[v * g->numProp + k];
            if (!std::isfinite(x)) return fail(NonFinite);
            m.V.push_back(x);
        }
    for (auto v : g->triVerts)
    {
        if (v >= nv) return fail(VertexOutOfBounds);
        m.T.push_back(to[v]);
    }
    if (!g->faceID.empty() && g->faceID.size() != nt) return fail(FaceIdLength);
    m.face = g->faceID;
    if (m.face.empty()) { m.face.resize(nt); std::iota(m.face.begin(), m.face.end(), 0); }
    m.run.assign(nt, 0);
    if (g->runOriginalID.empty()) m.runs.push_back({Reserve(1), Identity});
    else
    {
        std::vector<uint64_t> ri = g->runIndex;
        size_t nr = g->runOriginalID.size();
        if (ri.empty()) { ri.push_back(0); ri.push_back(3 * nt); }
        if (ri.size() != nr + 1 || ri.back() != 3 * nt) return fail(RunIndexLength);
        if (!g->runTransform.empty() && g->runTransform.size() != 12 * nr) return fail(TransformLength);
        for (size_t r = 0; r < nr; r++)
        {
            Tf tf = Identity;
            if (!g->runTransform.empty()) std::copy(g->runTransform.begin() + 12 * r, g->runTransform.begin() + 12 * r + 12, tf.begin());
            m.runs.push_back({g->runOriginalID[r], tf});
            for (uint64_t t = ri[r] / 3; t < ri[r + 1] / 3 && t < nt; t++) m.run[t] = (uint32_t)r;
        }
    }
    int e = CheckAndSplit(m);
    if (e != None) return fail(e);
    Normalize(m);
    return Make(mem, std::move(m));
}

EXPORT MeshGL64* manifold_get_meshgl64(void* mem, const Manifold* m)
{
    Manifold rounded;
    if (!m->E.empty()) m = &(rounded = Rounded(*m));
    MeshGL64 g;
    g.vertProps = m->V;
    g.triVerts = m->T;
    g.faceID = m->face;
    // Triangles are kept ordered by run, so each run is one range.
    for (size_t t = 0; t < m->NT(); t++)
        if (t == 0 || m->run[t] != m->run[t - 1])
        {
            g.runIndex.push_back(3 * t);
            const Run& r = m->runs[m->run[t]];
            g.runOriginalID.push_back(r.orig);
            g.runTransform.insert(g.runTransform.end(), r.tf.begin(), r.tf.end());
        }
    g.runIndex.push_back(3 * m->NT());
    return Make(mem, std::move(g));
}

EXPORT size_t manifold_meshgl64_num_prop(const MeshGL64* m) { return m->numProp; }
EXPORT size_t manifold_meshgl64_vert_properties_length(const MeshGL64* m) { return m->vertProps.size(); }
EXPORT size_t manifold_meshgl64_tri_length(const MeshGL64* m) { return m->triVerts.size(); }
EXPORT size_t manifold_meshgl64_run_index_length(const MeshGL64* m) { return m->runIndex.size(); }
EXPORT size_t manifold_meshgl64_run_original_id_length(const MeshGL64* m) { return m->runOriginalID.size(); }
EXPORT size_t manifold_meshgl64_run_transform_length(const MeshGL64* m) { return m->runTransform.size(); }
EXPORT size_t manifold_meshgl64_face_id_length(const MeshGL64* m) { return m->faceID.size(); }
EXPORT double* manifold_meshgl64_vert_properties(double* mem, const MeshGL64* m) { return std::copy(m->vertProps.begin(), m->vertProps.end(), mem), mem; }
EXPORT uint64_t* manifold_meshgl64_tri_verts(uint64_t* mem, const MeshGL64* m) { return std::copy(m->triVerts.begin(), m->triVerts.end(), mem), mem; }
EXPORT uint64_t* manifold_meshgl64_run_index(uint64_t* mem, const MeshGL64* m) { return std::copy(m->runIndex.begin(), m->runIndex.end(), mem), mem; }
EXPORT uint32_t* manifold_meshgl64_run_original_id(uint32_t* mem, const MeshGL64* m) { return std::copy(m->runOriginalID.begin(), m->runOriginalID.end(), mem), mem; }
EXPORT double* manifold_meshgl64_run_transform(double* mem, const MeshGL64* m) { return std::copy(m->runTransform.begin(), m->runTransform.end(), mem), mem; }
EXPORT uint64_t* manifold_meshgl64_face_id(uint64_t* mem, const MeshGL64* m) { return std::copy(m->faceID.begin(), m->faceID.end(), mem), mem; }

EXPORT int manifold_status(const Manifold* m) { return m->status; }
EXPORT int manifold_is_empty(const Manifold* m) { return m->NT() == 0; }
EXPORT int manifold_original_id(const Manifold* m) { return m->runs.size() == 1 && m->runs[0].tf == Identity ? (int)m->runs[0].orig : -1; }

// A new original id for the whole solid; face ids become the triangle indices.
EXPORT Manifold* manifold_as_original(void* mem, const Manifold* m)
{
    Manifold o = *m;
    if (o.status == None && o.NT() > 0)
    {
        o.runs.assign(1, {Reserve(1), Identity});
        o.run.assign(o.NT(), 0);
        std::iota(o.face.begin(), o.face.end(), 0);
    }
    return Make(mem, std::move(o));
}

EXPORT size_t manifold_num_tri(const Manifold* m) { return m->NT(); }
EXPORT double manifold_volume(const Manifold* m) { return Volume(*m); }
EXPORT double manifold_surface_area(const Manifold* m) { return Area(*m); }
EXPORT int manifold_genus(const Manifold* m)
{
    // Euler characteristic V - E + F with E = 3F/2 on a closed mesh.
    int64_t chi = (int64_t)(m->V.size() / 3) - (int64_t)(3 * m->NT() / 2) + (int64_t)m->NT();
    return (int)(1 - chi / 2);
}
EXPORT double manifold_min_gap(const Manifold* m, const Manifold* other, double searchLength)
{
    try { return MinGap(*m, *other, searchLength); }
    catch (...) { return std::nan(""); }
}

EXPORT Manifold* manifold_empty(void* mem) { return Make(mem, Manifold()); }
EXPORT Manifold* manifold_cube(void* mem, double x, double y, double z, int center) { return Make(mem, Cube(x, y, z, center != 0)); }
EXPORT Manifold* manifold_cylinder(void* mem, double height, double r0, double r1, int segments, int center)
{
    return Make(mem, Cylinder(height, r0, r1, segments, center != 0));
}

// A straight prism; slices, twist and the top scale are not supported by this stand-in beyond 0, 0 and 1.
EXPORT Manifold* manifold_extrude(void* mem, const Polygons* p, double height, int slices, double twist, double sx, double sy)
{
    (void)slices; (void)twist; (void)sx; (void)sy;
    return Make(mem, Guard([&] {
        if (p->failed) throw std::runtime_error("cross section");
        return Extrude(*p, height);
    }));
}

EXPORT Manifold* manifold_level_set_seq(void* mem, double (*sdf)(double, double, double, void*), const Box* box,
                                        double edge, double level, double tolerance, void* ctx)
{
    (void)tolerance;
    return Make(mem, Guard([&] { return LevelSet(sdf, *box, edge, level, ctx); }));
}

EXPORT Box* manifold_box(void* mem, double x1, double y1, double z1, double x2, double y2, double z2)
{
    return Make(mem, Box{{std::min(x1, x2), std::min(y1, y2), std::min(z1, z2)}, {std::max(x1, x2), std::max(y1, y2), std::max(z1, z2)}});
}

EXPORT Loop* manifold_simple_polygon(void* mem, const double* xy, size_t length) { return Make(mem, Loop(xy, xy + 2 * length)); }

EXPORT Polygons* manifold_polygons(void* mem, Loop* const* simple, size_t length)
{
    Polygons p;
    for (size_t i = 0; i < length; i++) p.loops.push_back(*simple[i]);
    return Make(mem, std::move(p));
}

// The fill rule is applied here: the section keeps the region's clean outline.
EXPORT CrossSection* manifold_cross_section_of_polygons(void* mem, const Polygons* p, int fill)
{
    CrossSection cs;
    try
    {
        CDT cdt;
        Classify(p->loops, fill, cdt);
        cs.loops = Boundary(cdt);
    }
    catch (...) { cs.loops.clear(); cs.failed = true; }
    return Make(mem, std::move(cs));
}

EXPORT Polygons* manifold_cross_section_to_polygons(void* mem, const CrossSection* cs) { return Make(mem, Polygons{cs->loops, cs->failed}); }

EXPORT Manifold* manifold_boolean(void* mem, const Manifold* a, const Manifold* b, int op) { return Make(mem, Boolean(*a, *b, op)); }
EXPORT ManifoldVec* manifold_manifold_empty_vec(void* mem) { return Make(mem, ManifoldVec()); }
EXPORT void manifold_manifold_vec_push_back(ManifoldVec* vec, const Manifold* m) { vec->push_back(*m); }
EXPORT size_t manifold_manifold_vec_length(const ManifoldVec* vec) { return vec->size(); }
EXPORT Manifold* manifold_manifold_vec_get(void* mem, const ManifoldVec* vec, size_t idx) { return Make(mem, Manifold((*vec)[idx])); }

// Add and Intersect fold over all; Subtract takes the rest from the first.
EXPORT Manifold* manifold_batch_boolean(void* mem, const ManifoldVec* vec, int op)
{
    if (vec->empty()) return Make(mem, Manifold());
    Manifold r = (*vec)[0];
    if (op == Subtract && vec->size() > 1)
    {
        Manifold rest = (*vec)[1];
        for (size_t i = 2; i < vec->size(); i++) rest = Boolean(rest, (*vec)[i], Add);
        return Make(mem, Boolean(r, rest, Subtract));
    }
    for (size_t i = 1; i < vec->size(); i++) r = Boolean(r, (*vec)[i], op);
    return Make(mem, std::move(r));
}

EXPORT ManifoldVec* manifold_decompose(void* mem, const Manifold* m) { return Make(mem, Decompose(*m)); }

EXPORT Manifold* manifold_transform(void* mem, const Manifold* m, double x1, double y1, double z1, double x2, double y2,
                                    double z2, double x3, double y3, double z3, double x4, double y4, double z4)
{
    return Make(mem, Transform(*m, Tf{x1, y1, z1, x2, y2, z2, x3, y3, z3, x4, y4, z4}));
}

EXPORT Manifold* manifold_translate(void* mem, const Manifold* m, double x, double y, double z)
{
    return Make(mem, Transform(*m, Tf{1, 0, 0, 0, 1, 0, 0, 0, 1, x, y, z}));
}

EXPORT Manifold* manifold_simplify(void* mem, const Manifold* m, double tolerance) { return Make(mem, Simplify(*m, tolerance)); }

// First the part on the normal's side of the plane n.x = offset (n normalised), then the rest.
EXPORT ManifoldPair manifold_split_by_plane(void* memFirst, void* memSecond, const Manifold* m,
                                            double nx, double ny, double nz, double offset)
{
    double len = std::sqrt(nx * nx + ny * ny + nz * nz);
    if (m->NT() == 0 || m->status != None || !(len > 0))
        return {Make(memFirst, Manifold(*m)), Make(memSecond, Manifold())};
    nx /= len; ny /= len; nz /= len;
    // A box covering the half space over the solid: one face on the plane, the rest far out.
    double lo[3] = {1e300, 1e300, 1e300}, hi[3] = {-1e300, -1e300, -1e300};
    for (size_t i = 0; i < m->V.size(); i++) { lo[i % 3] = std::min(lo[i % 3], m->V[i]); hi[i % 3] = std::max(hi[i % 3], m->V[i]); }
    double c[3] = {(lo[0] + hi[0]) / 2, (lo[1] + hi[1]) / 2, (lo[2] + hi[2]) / 2};
    double R = std::sqrt((hi[0] - lo[0]) * (hi[0] - lo[0]) + (hi[1] - lo[1]) * (hi[1] - lo[1]) + (hi[2] - lo[2]) * (hi[2] - lo[2]))
               + std::fabs(offset - (nx * c[0] + ny * c[1] + nz * c[2])) + 1;
    // An orthonormal frame u, w, n with n as the box's z.
    double u[3] = {0, 0, 0};
    if (std::fabs(nx) < 0.9) u[0] = 1; else u[1] = 1;
    double dot = u[0] * nx + u[1] * ny + u[2] * nz;
    for (int k = 0; k < 3; k++) u[k] -= dot * (k == 0 ? nx : k == 1 ? ny : nz);
    double ul = std::sqrt(u[0] * u[0] + u[1] * u[1] + u[2] * u[2]);
    for (double& x : u) x /= ul;
    double n[3] = {nx, ny, nz};
    double w[3] = {n[1] * u[2] - n[2] * u[1], n[2] * u[0] - n[0] * u[2], n[0] * u[1] - n[1] * u[0]};
    double cdot = nx * c[0] + ny * c[1] + nz * c[2];
    double o[3];  // the box's corner: centre projected onto the plane, moved by -R along u and w
    for (int k = 0; k < 3; k++) o[k] = c[k] + (offset - cdot) * n[k] - R * u[k] - R * w[k];
    Manifold half = Transform(Cube(2 * R, 2 * R, 2 * R, false),
                              Tf{u[0], u[1], u[2], w[0], w[1], w[2], n[0], n[1], n[2], o[0], o[1], o[2]});
    // Exact on axis-aligned planes: the plane face sits at the offset itself.
    if (std::fabs(nx) == 1 || std::fabs(ny) == 1 || std::fabs(nz) == 1)
    {
        int a = std::fabs(nx) == 1 ? 0 : std::fabs(ny) == 1 ? 1 : 2;
        double s = n[a];
        for (size_t i = a; i < half.V.size(); i += 3)
            if (std::fabs(half.V[i] - s * offset) < 1e-6 * R) half.V[i] = s * offset;
    }
    return {Make(memFirst, Boolean(*m, half, Intersect)), Make(memSecond, Boolean(*m, half, Subtract))};
}
