#!/usr/bin/env python3
"""Stand-in for Bambu Studio's command line (bambu-studio.exe, a Windows program that can't run here).

bambu-studio.exe beside this file runs it; CYTAREN_BAMBU_STUDIO points at this folder, whose resources/
is the install's preset and resource tree. It answers the two calls Cytaren makes:
  --load-settings "machine.json;process.json" --load-filaments "f1.json;..." --filament-colour "#..;..."
  --arrange 1 --ensure-on-bed [--clone-objects 1,3] [--scale s] [--rotate-x|--rotate-y deg]
  --export-3mf made.3mf --outputdir DIR model files...
      -> DIR/made.3mf, a project with the models arranged on plates, and DIR/result.json
  --slice N --outputdir DIR [--filament-map 1,2] FILE.3mf
      -> DIR/result.json (time, grams per filament) and DIR/plate_N.gcode
What it writes is computed from the input. The G-code is no real toolpath: per layer, one loop around each
object's footprint (its convex hull) that extrudes the object's share of walls and infill, tool changes
with their flush, and a prime tower.
"""
import json, math, os, struct, sys, zipfile
import xml.etree.ElementTree as ET
from xml.sax.saxutils import quoteattr

NS = "{http://schemas.microsoft.com/3dmanufacturing/core/2015/02}"
NSP = "{http://schemas.microsoft.com/3dmanufacturing/production/2015/06}"
HERE = os.path.dirname(os.path.abspath(__file__))
BOOKKEEPING = {"name", "from", "inherits", "type", "instantiation", "setting_id", "version", "is_custom_defined",
               "compatible_printers", "compatible_printers_condition", "compatible_prints", "filament_id",
               "description", "base_id", "user_id", "updated_time"}


class Refused(Exception):
    def __init__(self, code, text):
        super().__init__(text)
        self.code = code


def write_atomic(path, data):
    with open(path + ".tmp", "wb") as f:
        f.write(data)
    os.replace(path + ".tmp", path)


def answer(outdir, code, text, plates=None, plate=0):
    r = {"error_string": text, "export_time": 0, "plate_index": plate, "prepare_time": 0, "return_code": code}
    if plates is not None:
        r["sliced_plates"] = plates
    write_atomic(os.path.join(outdir, "result.json"), json.dumps(r, indent=4).encode())


# --- meshes: (vertices, triangles), triangles as (a, b, c, paint) ------------------------------------

def weld(corners):
    index, V, T = {}, [], []
    for tri in corners:
        ids = []
        for p in tri:
            p = tuple(float(c) for c in p)
            if p not in index:
                index[p] = len(V)
                V.append(p)
            ids.append(index[p])
        T.append((ids[0], ids[1], ids[2], None))
    return V, T


def read_stl(path):
    data = open(path, "rb").read()
    if len(data) >= 84 and 84 + 50 * struct.unpack_from("<I", data, 80)[0] == len(data):
        n = struct.unpack_from("<I", data, 80)[0]
        return weld([struct.unpack_from("<9f", data, 84 + 50 * i + 12)[k:k + 3] for k in (0, 3, 6)] for i in range(n))
    vs = [l.split()[1:4] for l in data.decode("ascii").splitlines() if l.strip().startswith("vertex")]
    return weld(zip(*[iter(vs)] * 3))


def read_obj(path):
    V, T = [], []
    for line in open(path, encoding="utf-8", errors="replace"):
        s = line.split()
        if s and s[0] == "v":
            V.append(tuple(float(x) for x in s[1:4]))
        elif s and s[0] == "f":
            ix = [int(w.split("/")[0]) for w in s[1:]]
            ix = [i - 1 if i > 0 else len(V) + i for i in ix]
            T += [(ix[0], ix[k], ix[k + 1], None) for k in range(1, len(ix) - 1)]
    return V, T


def read_amf(path):
    raw = open(path, "rb").read()
    if raw[:2] == b"PK":
        with zipfile.ZipFile(path) as z:
            raw = z.read(z.namelist()[0])
    V, T = [], []
    for obj in ET.fromstring(raw).iter("object"):
        base = len(V)
        V += [tuple(float(c.find(k).text) for k in "xyz") for c in obj.iter("coordinates")]
        T += [tuple(base + int(t.find(k).text) for k in ("v1", "v2", "v3")) + (None,) for t in obj.iter("triangle")]
    return V, T


def mesh_of(obj):
    m = obj.find(NS + "mesh")
    V = [(float(v.get("x")), float(v.get("y")), float(v.get("z"))) for v in m.iter(NS + "vertex")]
    T = [(int(t.get("v1")), int(t.get("v2")), int(t.get("v3")), t.get("paint_color")) for t in m.iter(NS + "triangle")]
    return V, T


def matrix(s):
    p = (s or "").split()
    return [float(x) for x in p[:12]] if len(p) >= 12 else [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0]


def apply(M, p):
    x, y, z = p
    return (x * M[0] + y * M[3] + z * M[6] + M[9], x * M[1] + y * M[4] + z * M[7] + M[10], x * M[2] + y * M[5] + z * M[8] + M[11])


def compose(A, B):
    """A then B, in the 3MF's row-vector order."""
    r = [sum(A[3 * i + k] * B[3 * k + j] for k in range(3)) for i in range(3) for j in range(3)]
    return r + list(apply(B, A[9:12]))


class Project:
    """A 3MF's objects: per build item, the parts with their meshes placed in the world."""

    def __init__(self, path):
        self.z = zipfile.ZipFile(path)
        self.files = {}
        main = self.doc("3D/3dmodel.model")
        self.objects = {o.get("id"): o for o in main.iter(NS + "object")}
        self.names = {o.get("id"): o.get("name") for o in main.iter(NS + "object")}
        self.items = [(it.get("objectid"), matrix(it.get("transform"))) for it in main.iter(NS + "item")]
        self.settings = json.loads(self.z.read("Metadata/project_settings.config")) if "Metadata/project_settings.config" in self.z.namelist() else {}
        self.config = ET.fromstring(self.z.read("Metadata/model_settings.config")) if "Metadata/model_settings.config" in self.z.namelist() else None

    def doc(self, name):
        if name not in self.files:
            self.files[name] = ET.fromstring(self.z.read(name))
        return self.files[name]

    def parts(self, obj, M, depth=0):
        """(part id, mesh, transform) of an object: its own mesh, or its components'."""
        if obj.find(NS + "mesh") is not None:
            return [(obj.get("id"), mesh_of(obj), M)]
        out = []
        for c in obj.iter(NS + "component"):
            path = (c.get(NSP + "path") or "/3D/3dmodel.model").lstrip("/")
            target = next(o for o in self.doc(path).iter(NS + "object") if o.get("id") == c.get("objectid"))
            out += self.parts(target, compose(matrix(c.get("transform")), M), depth + 1) if depth < 8 else []
        return out


def placed(parts):
    V, T = [], []
    for _, (pv, pt), M in parts:
        base = len(V)
        V += [apply(M, p) for p in pv]
        T += [(a + base, b + base, c + base, paint) for a, b, c, paint in pt]
    return V, T


def read_model(path):
    """The objects of a model file as (name, vertices, triangles)."""
    name, ext = os.path.basename(path), os.path.splitext(path)[1].lower()
    try:
        if ext == ".3mf":
            pr = Project(path)
            found = [(pr.names.get(oid) or name, *placed(pr.parts(pr.objects[oid], M))) for oid, M in pr.items]
        else:
            found = [(name, *{".stl": read_stl, ".obj": read_obj, ".amf": read_amf}[ext](path))]
        for _, V, T in found:
            if not T or any(i < 0 or i >= len(V) for t in T for i in t[:3]):
                raise ValueError("no usable triangles")
    except Exception:
        raise Refused(-6, "File " + name + " can not be parsed")
    return found


def num(v, default=0.0):
    if isinstance(v, list):
        v = v[0] if v else None
    try:
        s = str(v).strip()
        return float(s[:-1]) / 100 if s.endswith("%") else float(s)
    except (TypeError, ValueError):
        return default


def each(v, i, default):
    """Entry i of a per-filament list (the last one past its end)."""
    v = v if isinstance(v, list) else [v]
    return num(v[min(i, len(v) - 1)], default) if v else default


def bed_of(settings):
    pts = [tuple(float(c) for c in s.split("x")) for s in settings.get("printable_area", []) if "x" in s]
    pts = pts or [(0, 0), (256, 256)]
    return min(p[0] for p in pts), min(p[1] for p in pts), max(p[0] for p in pts), max(p[1] for p in pts)


def plate_origin(i, plates, bed):
    cols = max(1, math.ceil(math.sqrt(plates) - 1e-9))
    return (i % cols) * bed[2] * 1.2, -(i // cols) * bed[3] * 1.2


# --- import ----------------------------------------------------------------------------------------

def rgb(hexcolor):
    h = hexcolor.lstrip("#")
    return [int(h[k:k + 2], 16) / 255 for k in (0, 2, 4)]


def flush_volume(src, dst, measured):
    """mm3 to flush src out for dst: the measured pair, else more the lighter dst is than src."""
    if (src.upper(), dst.upper()) in measured:
        return measured[(src.upper(), dst.upper())]
    a, b = rgb(src), rgb(dst)
    lum = lambda c: 0.299 * c[0] + 0.587 * c[1] + 0.114 * c[2]
    return round(107 + 500 * max(0.0, lum(b) - lum(a)) + 150 * math.dist(a, b) / math.sqrt(3))


def project_settings(machine, process, filaments, colors, plates):
    s = {"from": "project", "name": "project_settings", "version": "02.00.00.00"}
    for preset in (machine, process):
        s.update({k: v for k, v in preset.items() if k not in BOOKKEEPING})
    for k in sorted({k for f in filaments for k in f if k not in BOOKKEEPING}):
        s[k] = [(f[k][0] if isinstance(f[k], list) and f[k] else f[k]) if k in f else "" for f in filaments]
    n = len(filaments)
    measured = {}
    table = os.path.join(HERE, "resources", "flush", "flush_data_dual_standard.txt")
    for line in open(table) if os.path.exists(table) else []:
        f = line.split()
        if len(f) == 3:
            measured[(f[0].upper(), f[1].upper())] = int(f[2])
    matrix_ = [str(0 if i == j else flush_volume(colors[i], colors[j], measured)) for i in range(n) for j in range(n)]
    s.update({
        "printer_settings_id": machine.get("name", ""), "print_settings_id": process.get("name", ""),
        "filament_settings_id": [f.get("name", "") for f in filaments], "filament_ids": [f.get("filament_id", "") for f in filaments],
        "filament_colour": colors, "filament_map": ["1"] * n, "filament_map_mode": "Auto For Flush",
        "filament_self_index": [str(i + 1) for i in range(n)],
        "flush_volumes_matrix": matrix_ * max(1, len(s.get("nozzle_diameter", ["0.4"]))), "flush_multiplier": ["1"],
        "wipe_tower_x": [fmt(num(process.get("wipe_tower_x"), 165))] * plates,
        "wipe_tower_y": [fmt(num(process.get("wipe_tower_y"), 215))] * plates,
    })
    return s


def turn(V, axis, deg):
    c, s = math.cos(math.radians(deg)), math.sin(math.radians(deg))
    if axis == "x":
        return [(x, y * c - z * s, y * s + z * c) for x, y, z in V]
    return [(x * c + z * s, y, -x * s + z * c) for x, y, z in V]


def arrange(sizes, bed, gap, keepouts):
    """Rows from the front left around the keep-outs, a new plate when one is full, then each plate's block
    moved to the bed's centre where that keeps it clear. Returns (plate, centre x, centre y) per size."""
    def hit(k, x, y, w, d):
        return x < k[2] + gap and k[0] - gap < x + w and y < k[3] + gap and k[1] - gap < y + d

    def clear(x, y, w, d):
        return not any(hit(k, x, y, w, d) for k in keepouts)
    at, plate, x, y, row = {}, 0, bed[0], bed[1], 0.0
    for i in sorted(range(len(sizes)), key=lambda i: -sizes[i][1]):
        w, d = sizes[i]
        first = plate
        while plate - first < 2:
            if x > bed[0] and x + w > bed[2]:
                x, y, row = bed[0], y + row + gap, 0.0
            if y > bed[1] and y + d > bed[3]:
                plate, x, y, row = plate + 1, bed[0], bed[1], 0.0
            if clear(x, y, w, d) or w > bed[2] - bed[0] or d > bed[3] - bed[1]:
                break
            x = max(k[2] + gap for k in keepouts if hit(k, x, y, w, d))
        at[i] = (plate, x, y)
        x, row = x + w + gap, max(row, d)
    for p in set(q for q, _, _ in at.values()):
        mine = [i for i in at if at[i][0] == p]
        dx = (bed[0] + bed[2] - min(at[i][1] for i in mine) - max(at[i][1] + sizes[i][0] for i in mine)) / 2
        dy = (bed[1] + bed[3] - min(at[i][2] for i in mine) - max(at[i][2] + sizes[i][1] for i in mine)) / 2
        for sx, sy in ((dx, dy), (dx, 0), (0, dy)):
            if all(clear(at[i][1] + sx, at[i][2] + sy, *sizes[i]) for i in mine):
                for i in mine:
                    at[i] = (p, at[i][1] + sx, at[i][2] + sy)
                break
    return [(at[i][0], at[i][1] + w / 2, at[i][2] + d / 2) for i, (w, d) in enumerate(sizes)]


def fmt(v):
    return "%.9g" % (0.0 if abs(v) < 1e-12 else v)


def model_xml(body):
    return ('<?xml version="1.0" encoding="UTF-8"?>\n<model unit="millimeter" xml:lang="en-US"'
            ' xmlns="http://schemas.microsoft.com/3dmanufacturing/core/2015/02"'
            ' xmlns:BambuStudio="http://schemas.bambulab.com/package/2021"'
            ' xmlns:p="http://schemas.microsoft.com/3dmanufacturing/production/2015/06" requiredextensions="p">\n'
            ' <metadata name="Application">BambuStudio-stand-in</metadata>\n'
            ' <metadata name="BambuStudio:3mfVersion">1</metadata>\n' + body + '</model>\n')


def uuid(n, kind):
    return "%08x-%04x-4000-8000-000000000000" % (n, kind)


def do_import(o, outdir):
    machine_f, process_f = o["load-settings"].split(";")
    machine, process = json.load(open(machine_f)), json.load(open(process_f))
    filaments = [json.load(open(f)) for f in o["load-filaments"].split(";") if f]
    colors = o.get("filament-colour", "").split(";")
    colors = [colors[i] if i < len(colors) and colors[i] else "#FFFFFF" for i in range(len(filaments))]
    names = {machine.get("name"), machine.get("inherits")} - {None, ""}
    for p in [process] + filaments:
        ok = p.get("compatible_printers") or []
        if ok and not names & set(ok):
            raise Refused(-17, "The preset " + p.get("name", "") + " is not compatible with " + machine.get("name", "") + ".")

    objects = []   # name, vertices centred on their box, size, copies
    copies = [int(c) for c in o.get("clone-objects", "").split(",") if c.strip()]
    for f in o["files"]:
        found = read_model(f)
        for name, V, T in found:
            s = float(o.get("scale", 1))
            V = [(x * s, y * s, z * s) for x, y, z in V]
            for axis in "xy":
                if "rotate-" + axis in o:
                    V = turn(V, axis, float(o["rotate-" + axis]))
            lo = [min(p[k] for p in V) for k in range(3)]
            hi = [max(p[k] for p in V) for k in range(3)]
            mid = [(lo[k] + hi[k]) / 2 for k in range(3)]
            V = [(x - mid[0], y - mid[1], z - mid[2]) for x, y, z in V]
            n = copies[len(objects)] if len(objects) < len(copies) else 1
            objects.append({"name": name, "V": V, "T": T, "size": [hi[k] - lo[k] for k in range(3)], "copies": max(1, n)})

    bed = bed_of(machine)
    inst = [(i, k) for i, ob in enumerate(objects) for k in range(ob["copies"])]
    keepouts = [bed_of({"printable_area": machine["bed_exclude_area"]})] if len(machine.get("bed_exclude_area", [])) >= 3 else []
    if num(process.get("enable_prime_tower"), 0) > 0 and len(filaments) > 1:
        tx, ty, tw = num(process.get("wipe_tower_x"), 165), num(process.get("wipe_tower_y"), 215), num(process.get("prime_tower_width"), 35)
        keepouts.append((tx, ty, tx + tw, ty + tw))
    spots = arrange([objects[i]["size"][:2] for i, _ in inst], bed, 6.0, keepouts)
    plates = 1 + max(p for p, _, _ in spots)

    files = {}
    resources, build, cfg_objects = [], [], []
    on_plate = {p: [] for p in range(plates)}
    for i, ob in enumerate(objects):
        mesh_id, obj_id = 2 * i + 1, 2 * i + 2
        vs = "".join('     <vertex x="%s" y="%s" z="%s"/>\n' % tuple(map(fmt, p)) for p in ob["V"])
        ts = "".join('     <triangle v1="%d" v2="%d" v3="%d"%s/>\n' % (a, b, c, ' paint_color="%s"' % paint if paint else "")
                     for a, b, c, paint in ob["T"])
        files["3D/Objects/object_%d.model" % mesh_id] = model_xml(
            ' <resources>\n  <object id="%d" p:UUID="%s" type="model">\n   <mesh>\n    <vertices>\n%s    </vertices>\n'
            '    <triangles>\n%s    </triangles>\n   </mesh>\n  </object>\n </resources>\n <build/>\n' % (mesh_id, uuid(mesh_id, 1), vs, ts))
        resources.append('  <object id="%d" p:UUID="%s" type="model">\n   <components>\n    <component p:path="/3D/Objects/object_%d.model"'
                         ' objectid="%d" p:UUID="%s" transform="1 0 0 0 1 0 0 0 1 0 0 0"/>\n   </components>\n  </object>\n'
                         % (obj_id, uuid(obj_id, 0), mesh_id, mesh_id, uuid(mesh_id, 2)))
        for k in range(ob["copies"]):
            p, x, y = spots[inst.index((i, k))]
            ox, oy = plate_origin(p, plates, bed)
            build.append('  <item objectid="%d" p:UUID="%s" transform="1 0 0 0 1 0 0 0 1 %s %s %s" printable="1"/>\n'
                         % (obj_id, uuid(obj_id, 3 + k), fmt(ox + x), fmt(oy + y), fmt(ob["size"][2] / 2)))
            on_plate[p].append((obj_id, k))
        name = quoteattr(ob["name"])
        cfg_objects.append('  <object id="%d">\n    <metadata key="name" value=%s/>\n    <metadata key="extruder" value="1"/>\n'
                           '    <part id="%d" subtype="normal_part">\n      <metadata key="name" value=%s/>\n'
                           '      <metadata key="matrix" value="1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1"/>\n'
                           '      <metadata key="source_file" value=%s/>\n    </part>\n  </object>\n' % (obj_id, name, mesh_id, name, name))
    files["3D/3dmodel.model"] = model_xml(" <resources>\n" + "".join(resources) + " </resources>\n <build>\n" + "".join(build) + " </build>\n")
    cfg_plates = []
    for p in range(plates):
        cfg_plates.append('  <plate>\n    <metadata key="plater_id" value="%d"/>\n    <metadata key="plater_name" value=""/>\n'
                          '    <metadata key="locked" value="false"/>\n    <metadata key="filament_map_mode" value="Auto For Flush"/>\n'
                          '    <metadata key="filament_maps" value="%s"/>\n' % (p + 1, " ".join(["1"] * len(filaments)))
                          + "".join('    <model_instance>\n      <metadata key="object_id" value="%d"/>\n'
                                    '      <metadata key="instance_id" value="%d"/>\n      <metadata key="identify_id" value="%d"/>\n'
                                    '    </model_instance>\n' % (oid, k, 100 * oid + k) for oid, k in on_plate[p])
                          + "  </plate>\n")
    files["Metadata/model_settings.config"] = '<?xml version="1.0" encoding="UTF-8"?>\n<config>\n' + "".join(cfg_objects) + "".join(cfg_plates) + "</config>\n"
    files["Metadata/project_settings.config"] = json.dumps(project_settings(machine, process, filaments, colors, plates), indent=4) + "\n"
    files["[Content_Types].xml"] = ('<?xml version="1.0" encoding="UTF-8"?>\n<Types xmlns="http://schemas.openxmlformats.org/package/2006/content-types">\n'
                                    ' <Default Extension="rels" ContentType="application/vnd.openxmlformats-package.relationships+xml"/>\n'
                                    ' <Default Extension="model" ContentType="application/vnd.ms-package.3dmanufacturing-3dmodel+xml"/>\n</Types>\n')
    rel = ' <Relationship Target="/%s" Id="rel-%d" Type="http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel"/>\n'
    rels = '<?xml version="1.0" encoding="UTF-8"?>\n<Relationships xmlns="http://schemas.openxmlformats.org/package/2006/relationships">\n%s</Relationships>\n'
    files["_rels/.rels"] = rels % (rel % ("3D/3dmodel.model", 1))
    files["3D/_rels/3dmodel.model.rels"] = rels % "".join(rel % (f, i + 1) for i, f in enumerate(f for f in files if f.startswith("3D/Objects/")))

    target = os.path.join(outdir, o["export-3mf"])
    with zipfile.ZipFile(target + ".tmp", "w", zipfile.ZIP_DEFLATED) as z:
        for name, text in files.items():
            z.writestr(name, text)
    os.replace(target + ".tmp", target)
    answer(outdir, 0, "Success.")


# --- slice -----------------------------------------------------------------------------------------

def hull(points):
    pts = sorted(set((round(x, 3), round(y, 3)) for x, y in points))
    if len(pts) < 3:
        return pts
    cross = lambda o, a, b: (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0])
    lower, upper = [], []
    for p in pts:
        while len(lower) >= 2 and cross(lower[-2], lower[-1], p) <= 0:
            lower.pop()
        lower.append(p)
    for p in reversed(pts):
        while len(upper) >= 2 and cross(upper[-2], upper[-1], p) <= 0:
            upper.pop()
        upper.append(p)
    return lower[:-1] + upper[:-1]


def paint_states(code):
    """The leaf states of a triangle's paint (the slicer's split tree, read from its end)."""
    states, i = [], len(code) - 1
    while i >= 0:
        n = int(code[i], 16)
        i -= 1
        if n & 3:
            continue
        if n & 12 == 12:
            states.append(int(code[i], 16) + 3 if i >= 0 else 3)
            i -= 1
        else:
            states.append(n >> 2)
    return states or [0]


def do_slice(o, outdir):
    plate = int(o["slice"])
    pr = Project(o["files"][-1])
    s = pr.settings
    nfil = max(1, len(s.get("filament_colour", [])))
    plates = {}   # plate id -> {(object id, instance): identify id}
    part_meta, obj_extruder = {}, {}
    if pr.config is not None:
        for ob in pr.config.iter("object"):
            meta = {m.get("key"): m.get("value") for m in ob.findall("metadata")}
            obj_extruder[ob.get("id")] = int(num(meta.get("extruder"), 1)) or 1
            for part in ob.findall("part"):
                pm = {m.get("key"): m.get("value") for m in part.findall("metadata")}
                part_meta[(ob.get("id"), part.get("id"))] = (part.get("subtype") or "normal_part", int(num(pm.get("extruder"), 0)))
        for pl in pr.config.iter("plate"):
            meta = {m.get("key"): m.get("value") for m in pl.findall("metadata")}
            mine = plates.setdefault(int(num(meta.get("plater_id"), 0)), {})
            for mi in pl.findall("model_instance"):
                mm = {m.get("key"): m.get("value") for m in mi.findall("metadata")}
                mine[(mm.get("object_id"), int(num(mm.get("instance_id"), 0)))] = mm.get("identify_id")
    bed = bed_of(s)
    ox, oy = plate_origin(plate - 1, max(1, len(plates)), bed)
    lh = num(s.get("layer_height"), 0.2) or 0.2
    nozzle = num(s.get("nozzle_diameter"), 0.4)
    walls = num(s.get("wall_loops"), 2) * nozzle * 1.05
    infill = num(s.get("sparse_infill_density"), 0.15)
    dia = s.get("filament_diameter", ["1.75"])
    dens = s.get("filament_density", ["1.24"])
    area = [math.pi * each(dia, f, 1.75) ** 2 / 4 for f in range(nfil)]

    # per instance on the plate: label, footprint hull, height, printed volume per filament (0-based)
    work, seen = [], {}
    for oid, M in pr.items:
        k = seen[oid] = seen.get(oid, -1) + 1
        if plates and (oid, k) not in plates.get(plate, {}):
            continue
        if not plates and plate != 1:
            continue
        label = (plates.get(plate, {}).get((oid, k)) if plates else None) or str(len(work) + 1)
        base = obj_extruder.get(oid, 1)
        pts, zmax, vol, surf, shell_area = [], 0.0, 0.0, 0.0, {}
        for part_id, (V, T), PM in pr.parts(pr.objects[oid], M):
            subtype, own = part_meta.get((oid, part_id), ("normal_part", 0))
            if subtype != "normal_part":
                continue
            W = [apply(PM, p) for p in V]
            W = [(x - ox, y - oy, z) for x, y, z in W]
            pts += [(x, y) for x, y, _ in W]
            zmax = max([zmax] + [p[2] for p in W])
            for a, b, c, paint in T:
                pa, pb, pc = W[a], W[b], W[c]
                vol += (pa[0] * (pb[1] * pc[2] - pb[2] * pc[1]) - pa[1] * (pb[0] * pc[2] - pb[2] * pc[0])
                        + pa[2] * (pb[0] * pc[1] - pb[1] * pc[0])) / 6
                u = [pb[i] - pa[i] for i in range(3)]
                v = [pc[i] - pa[i] for i in range(3)]
                ta = math.dist((0, 0, 0), (u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0])) / 2
                surf += ta
                leaves = paint_states(paint) if paint else [0]
                for st in leaves:
                    f = (st if st > 0 else own or base) - 1
                    shell_area[f] = shell_area.get(f, 0.0) + ta / len(leaves)
        if not pts:
            continue
        vol = abs(vol)
        shell = min(vol, surf * walls)
        by_fil = {f: shell * a / surf for f, a in shell_area.items()} if surf > 0 else {}
        by_fil[base - 1] = by_fil.get(base - 1, 0.0) + (vol - shell) * infill
        box = (min(p[0] for p in pts), min(p[1] for p in pts), max(p[0] for p in pts), max(p[1] for p in pts))
        if box[0] < bed[0] - 0.01 or box[1] < bed[1] - 0.01 or box[2] > bed[2] + 0.01 or box[3] > bed[3] + 0.01:
            raise Refused(-104, "Some objects are outside the printable area of plate %d" % plate)
        work.append({"label": label, "hull": hull(pts), "layers": max(1, math.ceil(zmax / lh - 1e-6)),
                     "fil": {min(f, nfil - 1): v for f, v in by_fil.items() if v > 0}})
    if not work:
        raise Refused(-100, "Nothing to be sliced on plate %d: it holds no object" % plate)

    used = sorted({f for w in work for f in w["fil"]})
    layers = max(w["layers"] for w in work)
    tower = num(s.get("enable_prime_tower"), 0) > 0 and len(used) > 1
    tx = each(s.get("wipe_tower_x", ["165"]), plate - 1, 165)
    ty = each(s.get("wipe_tower_y", ["215"]), plate - 1, 215)
    tw = num(s.get("prime_tower_width"), 35)
    fmap = o.get("filament-map") or ",".join(str(int(num(v, 1))) for v in s.get("filament_map", [])) or ",".join(["1"] * nfil)
    flush = s.get("flush_volumes_matrix", [])
    mult = num(s.get("flush_multiplier"), 1)
    mm = {f: 0.0 for f in range(nfil)}   # filament pushed, per filament
    g = ["; HEADER_BLOCK_START", "; generated by the Bambu Studio stand-in (stubs/slicer)", "; total layer number: %d" % layers,
         "; HEADER_BLOCK_END", "; filament_map = " + fmap,
         "; filament_density: " + ",".join(str(each(dens, f, 1.24)) for f in range(nfil)),
         "; filament_diameter: " + ",".join(str(each(dia, f, 1.75)) for f in range(nfil)), "M83"]

    def loop(pts, e_mm, f):
        if len(pts) < 2 or e_mm <= 0:
            return
        ring = pts + pts[:1]
        length = sum(math.dist(ring[i], ring[i + 1]) for i in range(len(pts))) or 1
        g.append("G1 X%.3f Y%.3f F12000" % ring[0])
        for i in range(len(pts)):
            e = e_mm * math.dist(ring[i], ring[i + 1]) / length
            g.append("G1 X%.3f Y%.3f E%.5f" % (ring[i + 1][0], ring[i + 1][1], e))
        mm[f] += e_mm

    # the tower rises to the last layer that changes filament
    sets = [sorted({f for w in work if layer < w["layers"] for f in w["fil"]}) for layer in range(layers)]
    top = max([L for L in range(layers) if len(sets[L]) > 1 or (L and sets[L] != sets[L - 1])], default=-1)
    tool, changes = used[0], 0
    g += ["M620 S%dA" % tool, "T%d" % tool, "M621 S%dA" % tool]
    for layer in range(layers):
        z = (layer + 1) * lh
        g += ["; CHANGE_LAYER", "; Z_HEIGHT: %.3f" % z, "G1 Z%.3f F1200" % z]
        todo, changed = sorted(sets[layer], key=lambda f: (f != tool, f)), False
        for f in todo:
            if f != tool:
                changes += 1
                changed = True
                purge = num(flush[tool * nfil + f], 300) * mult if tool * nfil + f < len(flush) else 300
                g += ["; CP TOOLCHANGE START", "M620 S%dA" % f, "T%d" % f, "; FLUSH_START", "G1 E%.5f F300" % (purge / area[f]),
                      "; FLUSH_END", "M621 S%dA" % f, "; CP TOOLCHANGE END"]
                mm[f] += purge / area[f]
                tool = f
                if tower:
                    g.append("; FEATURE: Prime tower")
                    prime = each(s.get("filament_prime_volume", ["45"]), f, 45) + 4 * tw * nozzle * 1.05 * lh
                    loop([(tx, ty), (tx + tw, ty), (tx + tw, ty + tw), (tx, ty + tw)], prime / area[f], f)
            for w in work:
                if layer < w["layers"] and f in w["fil"]:
                    g += ["; start printing object, unique label id: " + w["label"], "; FEATURE: Outer wall"]
                    loop(w["hull"], w["fil"][f] / w["layers"] / area[f], f)
                    g.append("; stop printing object, unique label id: " + w["label"])
        if tower and not changed and layer <= top:
            g.append("; FEATURE: Prime tower")   # a layer without a change still builds the tower up
            loop([(tx, ty), (tx + tw, ty), (tx + tw, ty + tw), (tx, ty + tw)], 4 * tw * nozzle * 1.05 * lh / area[tool], tool)
    g += ["; EXECUTABLE_BLOCK_END", ""]
    write_atomic(os.path.join(outdir, "plate_%d.gcode" % plate), "\n".join(g).encode())

    # prints run at about half the filament's top volumetric speed; each change loads and unloads
    seconds = sum(mm[f] * area[f] / (0.5 * each(s.get("filament_max_volumetric_speed", ["12"]), f, 12)) for f in mm)
    seconds += layers * 2 + changes * (num(s.get("machine_load_filament_time"), 15) + num(s.get("machine_unload_filament_time"), 15))
    ids = s.get("filament_ids", [])
    fils = [{"id": f + 1, "filament_id": ids[f] if f < len(ids) else "", "total_used_m": round(mm[f] / 1000, 3),
             "total_used_g": round(mm[f] * area[f] * each(dens, f, 1.24) / 1000, 3)} for f in sorted(mm) if mm[f] > 0]
    answer(outdir, 0, "Success.", [{"id": plate, "total_predication": round(seconds), "warning_message": "", "filaments": fils}], plate)


def main(argv):
    o, files, i = {"files": []}, [], 0
    while i < len(argv):
        a = argv[i]
        if a == "--ensure-on-bed":
            o["ensure-on-bed"] = True
        elif a.startswith("--"):
            o[a[2:]] = argv[i + 1]
            i += 1
        else:
            o["files"].append(a)
        i += 1
    outdir = o.get("outputdir", os.getcwd())
    os.makedirs(outdir, exist_ok=True)
    try:
        do_slice(o, outdir) if "slice" in o else do_import(o, outdir)
    except Refused as r:
        answer(outdir, r.code, str(r))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
