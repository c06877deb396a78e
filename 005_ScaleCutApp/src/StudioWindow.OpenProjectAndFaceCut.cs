/*
 * Opens a project or model into the window, brings the current job in line with it, and lays a
 * selected cut onto a clicked model face. OpenProjectPath sends model files to OpenModels and
 * otherwise runs LoadWorkspace under RunBusy. LoadWorkspace replaces the shared ws field, drops
 * caches and runs, then builds a fresh job or carries an older saved job forward before syncing
 * objects and resetting history. CutAlongFace reads ws, current and the planesList selection,
 * builds per-part trees off the UI thread, and checks after that await that the selection is
 * unchanged before editing the plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using Cytaren.Core;
using Cytaren.Formats;
using Cytaren.Ops;

namespace ScaleCut.App
{
	public partial class StudioWindow
	{
		/* Opens a project; a model is made into one first. freshJob starts a new job on it, asked means
		   the user was already offered to save the work. */
		private async Task<bool> OpenProjectPath(string path, bool freshJob, bool asked = false)
		{
			// Model files take the import route and return its result; no save offer is made here.
			if (ModelImport.NeedsImport(path)) return await OpenModels(new[] { path });
			// Only a fresh job replaces the current one, so only then can declining the save offer
			// stop the open.
			if (freshJob && !asked && !OfferToSave("opening another project")) return false;
			bool opened = false;
			// Objects are read as placed for a new job or when the current job already uses them
			// that way; opened stays false unless LoadWorkspace finishes.
			await RunBusy("Open project", async ct => opened = await LoadWorkspace(path, freshJob || job.ObjectsAsPlaced, freshJob));
			return opened;
		}

		/* Reads the project in the background and brings the current job in line with it. */
		private async Task<bool> LoadWorkspace(string path, bool placed, bool freshJob)
		{
			StatusText.Text = "Opening " + ShownName(path) + " …";
			// Workspace.Open runs on the thread pool; an exception from it reaches the caller
			// before ws is touched.
			Workspace w = await Task.Run(() => Workspace.Open(path, LogAsync, placed));

			// The old project is forgotten only when its root differs, compared without case, so
			// reopening the same folder keeps it.
			if (ws != null && !string.Equals(ws.Root, w.Root, StringComparison.OrdinalIgnoreCase))
			{
				Project.Forget(ws.Root);
			}
			ws = w;
			// Cached models and earlier runs belong to the replaced workspace.
			ClearModelCache(null);
			ForgetRuns();

			if (freshJob)
			{
				JobSettings fresh = NewJob();
				fresh.SourcePath = w.SourcePath;
				fresh.ApplyPrinter(w.Printer);
				fresh.ObjectsAsPlaced = true;
				fresh.Import = ModelImport.Origin(w.SourcePath);
				// With an import the name comes from its first model in the shown folder;
				// otherwise a source at C:\p\gear.3mf gives C:\p\gear_scaled_cut.3mf.
				fresh.OutputPath = fresh.Import != null
					? Path.Combine(ShownFolder(w.SourcePath), Path.GetFileNameWithoutExtension(fresh.Import.Models[0]) + "_scaled_cut.3mf")
					: Path.Combine(Path.GetDirectoryName(w.SourcePath), Path.GetFileNameWithoutExtension(w.SourcePath) + "_scaled_cut.3mf");
				job = fresh;
				AddRecent(w.SourcePath);
			}
			else if (!job.ObjectsAsPlaced)
			{
				// If the workspace cannot adopt placed objects, the log names up to four turned
				// objects, or a mirrored part when none are turned.
				if (w.AdoptAsPlaced())
				{
					job.ObjectsAsPlaced = true;
				}
				else
				{
					List<string> turned = w.Objects
						.Where(o => w.IsTurned(o.Id))
						.Select(o => Names.Short(o.Name))
						.Take(4)
						.ToList();
					LogAsync("This job was saved before version 3.4.0"
						+ (turned.Count > 0 ? ", and the project has " + string.Join(", ", turned) + " turned" : ", and the project has a mirrored part")
						+ ". Its cuts stay where they were made, on the objects as they were read then. To cut them the way Bambu Studio shows them, open the project again (File > Open project or model) and start a new job.");
				}
			}
			else if (job.KeepOuts == null)
			{
				// A job with no keep-out areas takes them from the preset named by the job, or
				// else from the project's printer.
				PrinterPreset preset = PrinterPreset.All.FirstOrDefault(p => p.Name == job.PrinterName);
				IEnumerable<double[]> keepOuts;
				if (preset == null)
				{
					keepOuts = w.Printer.KeepOuts;
				}
				else
				{
					keepOuts = preset.KeepOuts.AsEnumerable();
				}
				// Each box is cloned so the job does not share arrays with the preset or printer.
				job.KeepOuts = keepOuts.Select(b => (double[])b.Clone()).ToList();
				if (job.KeepOuts.Count > 0)
				{
					LogAsync("This job was saved before version 3.1: pieces now also stay off the areas the printer keeps clear (" + job.KeepOuts.Count + ").");
				}
			}

			// Once set, the flag keeps this notice from repeating on later opens.
			if (!job.FullProjectRules)
			{
				job.FullProjectRules = true;
				LogAsync("This job was saved before version 3.3.1: the prime tower now takes the room it really needs, pieces with supports get more room, and each object keeps its own settings.");
			}

			job.SourcePath = w.SourcePath;
			// Objects are synced to the new workspace before rebinding the views, and history is
			// reset so undo cannot reach the previous project.
			job.SyncObjects(w);
			RebindAll(false, 0, 0);
			ResetHistory();

			// Usable sizes come from the job's bounds: X0 10 and X1 246 show as 236.
			Status(string.Format(IC, "{0}: {1} objects · {2} · usable {3:F0} × {4:F0} × {5:F0} mm",
				ShownName(path),
				w.Objects.Count,
				string.IsNullOrEmpty(w.Printer.Preset) ? "unknown printer" : w.Printer.Preset,
				job.UsableX1 - job.UsableX0,
				job.UsableY1 - job.UsableY0,
				job.MaxHeight));

			if (!w.Printer.HasSettings)
			{
				Status(Path.GetFileName(path) + " was not saved by Bambu Studio: pick the printer on the Print step, and on the Export step a Bambu Studio project to take the print settings from.");
			}
			return true;
		}

		private async Task WriteStlFiles(BuildResult res, string dir, CancellationToken ct)
		{
			StatusText.Text = "Writing STL files …";
			// The token only stops the task from starting; WriteStl itself is not given it.
			List<string> files = await Task.Run(() => Exporter.WriteStl(res.Pieces, dir), ct);
			Status("Wrote " + files.Count + " STL files to " + dir);
		}

		/* One tree per part of the object, with the mesh it is built over. */
		private static List<Tuple<TriBvh, Mesh>> FaceTargets(Workspace w, SrcObject so)
		{
			// Runs on a background thread from CutAlongFace; one tree per component, paired with
			// its mesh.
			return so.Comps.Select(c => { Mesh m = w.PartMesh(c); return Tuple.Create(new TriBvh(m), m); }).ToList();
		}

		/* Lays the selected cut on the model face under the clicked point. */
		private async Task CutAlongFace(Point p)
		{
			ObjectRow row = current;
			int cutIndex = planesList.SelectedIndex;
			// Without a valid row, workspace and cut, face mode is left and nothing changes.
			if (row == null || ws == null || cutIndex < 0 || cutIndex >= row.Plan.Planes.Count)
			{
				SetFaceMode(false);
				return;
			}

			Workspace w = ws;
			var so = w.Object(row.Plan.ObjectId);
			ObjectInfo info = row.Info;
			ObjectPlan plan = row.Plan;
			double scale = CutPipeline.ScaleFor(w, job, plan);
			// Written negated so a NaN scale also stops here.
			if (!(scale >= 0.01))
			{
				SetFaceMode(false);
				return;
			}

			ViewRay view = CurrentView;
			// The eye is moved into object coordinates so the ray meets the part meshes where they
			// lie.
			double[] origin = ToObject(view.Eye, info, scale);
			Vector3D through = view.Through(p);
			through.Normalize();
			double[] direction = new double[] { through.X, through.Y, through.Z };

			List<Tuple<TriBvh, Mesh>> targets;
			try
			{
				targets = await Task.Run(() => FaceTargets(w, so));
			}
			catch (Exception ex)
			{
				App.LogError(ex);
				SetFaceMode(false);
				return;
			}

			/* The selection changed while the meshes were prepared. */
			if (row != current || cutIndex != planesList.SelectedIndex || ws != w)
			{
				// Face mode stays on, so the user can click again.
				return;
			}

			double best = double.MaxValue;
			Mesh hitMesh = null;
			int hitTri = -1;
			double distance = 0;
			foreach (Tuple<TriBvh, Mesh> target in targets)
			{
				// The limit is the nearest hit so far, or 1e30 before any, so later parts report
				// only nearer faces.
				int tri = target.Item1.Raycast(origin, direction, best < double.MaxValue ? best : 1e30, out distance, null);
				if (tri >= 0 && distance < best)
				{
					best = distance;
					hitMesh = target.Item2;
					hitTri = tri;
				}
			}

			if (hitMesh == null)
			{
				StatusText.Text = "That spot shows no model. Click a flat face of it.";
				return;
			}

			Mesh mesh = hitMesh;
			// T holds three vertex indices per triangle and V three coordinates per vertex, so
			// each index times 3 is an offset into V.
			int a = 3 * mesh.T[3 * hitTri];
			int b = 3 * mesh.T[3 * hitTri + 1];
			int c = 3 * mesh.T[3 * hitTri + 2];
			double[] edge1 = new double[] { mesh.V[b] - mesh.V[a], mesh.V[b + 1] - mesh.V[a + 1], mesh.V[b + 2] - mesh.V[a + 2] };
			double[] edge2 = new double[] { mesh.V[c] - mesh.V[a], mesh.V[c + 1] - mesh.V[a + 1], mesh.V[c + 2] - mesh.V[a + 2] };
			// The cross product of two edges is normal to the face; it is zero for a degenerate
			// triangle.
			double[] normal = G3.Cross(edge1, edge2);
			double length = Math.Sqrt(G3.Dot(normal, normal));
			if (length <= 0)
			{
				StatusText.Text = "That face is too small to tell which way it lies. Click beside it.";
				return;
			}
			normal = G3.Mul(normal, 1 / length);

			PlaneSpec cut = plan.Planes[cutIndex];
			// Picks the largest normal component, ties going to the lower axis: normal (0.2, 0.9,
			// 0.39) gives axis 1.
			int axis = Math.Abs(normal[0]) >= Math.Abs(normal[1]) && Math.Abs(normal[0]) >= Math.Abs(normal[2])
				? 0
				: Math.Abs(normal[1]) >= Math.Abs(normal[2]) ? 1 : 2;
			double[] centre = new double[]
			{
				(info.Mn[0] + info.Mx[0]) / 2,
				(info.Mn[1] + info.Mx[1]) / 2,
				(info.Mn[2] + info.Mx[2]) / 2
			};
			double[] faceCentre = new double[]
			{
				(mesh.V[a] + mesh.V[b] + mesh.V[c]) / 3,
				(mesh.V[a + 1] + mesh.V[b + 1] + mesh.V[c + 1]) / 3,
				(mesh.V[a + 2] + mesh.V[b + 2] + mesh.V[c + 2]) / 3
			};

			string how;
			// A face whose normal is within about 10° of an axis gets a straight cut through the
			// face centroid; Pos 30, Mn 10 and scale 2 show as 40.00 mm.
			if (Math.Abs(normal[axis]) >= 0.985)
			{
				cut.Axis = axis;
				cut.Pos = faceCentre[axis];
				cut.TiltA = 0;
				cut.TiltB = 0;
				how = string.Format(IC, "across {0} at {1:0.00} mm", "XYZ"[axis], (cut.Pos - info.Mn[axis]) * scale);
			}
			else
			{
				// Otherwise the plane is built from the normal and face centroid, with the box
				// centre also passed in; tilts are rounded to two decimals.
				PlaneSpec facePlane = PlaneSpec.Through(normal, faceCentre, centre);
				cut.Axis = facePlane.Axis;
				cut.Pos = facePlane.Pos;
				cut.TiltA = Math.Round(facePlane.TiltA, 2);
				cut.TiltB = Math.Round(facePlane.TiltB, 2);
				how = string.Format(IC, "across {0}, tilted {1:0.#}° and {2:0.#}°", cut.AxisName, cut.TiltA, cut.TiltB);
			}

			// Rings made for the old position are dropped, then the plan change is recorded, an
			// undo checkpoint is saved and the panel and scale results refresh.
			cut.Rings = null;
			SetFaceMode(false);
			CutsChanged(plan);
			Checkpoint("face-click");
			ringsMoved = cut;
			ringsWereAll = true;
			ForgetRings();
			RefreshCutsPanel(cutIndex);
			UpdateScaleResults();
			StatusText.Text = "Cut " + (cutIndex + 1) + " lies on that face: " + how + ".";
		}
	}
}
