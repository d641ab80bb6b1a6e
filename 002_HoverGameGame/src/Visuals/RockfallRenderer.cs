using System.Collections.Generic;
using Godot;
using HoverGame.Core.Racing;

namespace HoverGame.Game.Visuals;

/// The south-dam eruption rockfall. Every FallingRock that is still in flight is a boulder mid-air:
/// one MeshInstance3D per rock, repositioned each Sync, holding its rock-chosen yaw.
/// Once it settles, it stops being an instance and becomes real, static world. Its spent body folds
/// into ONE of three MultiMeshInstance3Ds keyed by variant, so a hundred resting boulders cost three
/// batched draws, not a hundred scene instances. Each landed boulder sits where it hit, keeps its
/// rock-chosen yaw, and carries a slight per-rock tonal jitter through MultiMesh per-instance colour,
/// so the pile doesn't read as a stamp.
///
/// Settled rocks are no longer in-flight instances, so their warning glow goes quiet by design.
public sealed partial class RockfallRenderer : Node3D {
	private readonly Dictionary<int, MeshInstance3D> _active = new();

	/// Last-synced settled set. A landing is an incremental event, so the three MultiMeshes rebuild ONLY
	/// when the settled-id set actually changes. The per-frame transform writes stay confined to the
	/// in-flight instances above, at their natural near-zero cost.
	private readonly HashSet<int> _prevSettled = new();

	/// The three variant piles, one MultiMeshInstance3D each. They are built lazily on the first Sync
	/// (not in _Ready, which may not have run when Sync first runs) and cached across ticks, so there is
	/// no per-frame allocation. They are built from the three real boulder GLBs. A variant whose GLB
	/// doesn't import uses the fallback sphere instead.
	private MultiMeshInstance3D[] _settledMmi;

	/// The fallback sphere, used by in-flight rocks and settled piles whose boulder GLB didn't import.
	private readonly SphereMesh _fallback = new() { Radius = 1f, Height = 2f, RadialSegments = 10, Rings = 6 };

	private const int VariantCount = 3;
	private static readonly Color Rock = new(0.36f, 0.32f, 0.29f, 1f);
	private static readonly Color Basalt = new(0.26f, 0.21f, 0.18f, 1f);
	private static readonly Color Warn = new(1f, 0.45f, 0.2f, 1f);
	private Mesh[] _boulders; // the three real boulder GLBs; null slot = that variant falls back to the sphere

	public void Sync(IReadOnlyList<FallingRock> rocks) {
		EnsureSettledNodes();
		var liveIds = new HashSet<int>();
		var settledNow = new HashSet<int>();

		foreach (FallingRock r in rocks) {
			liveIds.Add(r.Id);
			if (r.Settled) { settledNow.Add(r.Id); continue; }

			// In-flight: the per-rock instance. Created on first sight, repositioned and re-tinted each Sync.
			if (!_active.TryGetValue(r.Id, out MeshInstance3D node)) {
				node = new MeshInstance3D {
					Mesh = MeshFor(r.Id),
					MaterialOverride = new StandardMaterial3D { AlbedoColor = Rock, Roughness = 1f },
					Rotation = new Vector3(0f, RockYaw(r.Id), 0f) // steady bearing — see RockYaw
				};
				AddChild(node);
				_active[r.Id] = node;
			}
			node.Position = new Vector3(r.Position.X, r.Position.Y, r.Position.Z);
			node.Scale = Vector3.One * r.Radius;
			var mat = node.MaterialOverride as StandardMaterial3D;
			if (mat != null) {
				// Telegraphing = warning glow over slightly translucent rock; flight = plain opaque rock.
				bool warn = r.Telegraphing;
				mat.EmissionEnabled = warn;
				if (warn) mat.Emission = Warn;
				mat.AlbedoColor = warn ? new Color(Rock.R, Rock.G, Rock.B, 0.85f) : Rock;
				mat.Transparency = warn ? BaseMaterial3D.TransparencyEnum.Alpha : BaseMaterial3D.TransparencyEnum.Disabled;
			}
		}

		// Instances that despawned or that have now landed. A Settled rock reaching here is in its landing
		// frame: remove the instance FIRST, then the rebuild below bakes its final pose.
		var gone = new List<int>();
		foreach (int id in _active.Keys)
			if (!liveIds.Contains(id) || settledNow.Contains(id)) gone.Add(id);
		foreach (int id in gone) { _active[id].QueueFree(); _active.Remove(id); }

		if (!settledNow.SetEquals(_prevSettled)) {
			RebuildSettled(rocks, settledNow);
			_prevSettled.Clear();
			foreach (int id in settledNow) _prevSettled.Add(id);
		}
	}

	/// Clear and repopulate the three variant MultiMeshes from the settled set. Called only on an id-set
	/// change. A landing is rare, so this is the only allocating path and it's off the per-frame hot loop.
	private void RebuildSettled(IReadOnlyList<FallingRock> rocks, HashSet<int> settled) {
		var byVariant = new List<FallingRock>[VariantCount];
		for (int v = 0; v < VariantCount; v++) byVariant[v] = new List<FallingRock>();
		foreach (FallingRock r in rocks)
			if (settled.Contains(r.Id)) byVariant[VariantOf(r.Id)].Add(r);

		for (int v = 0; v < VariantCount; v++) {
			MultiMesh mm = _settledMmi[v].Multimesh;
			List<FallingRock> group = byVariant[v];
			mm.InstanceCount = group.Count; // clears and resizes in one call
			for (int i = 0; i < group.Count; i++) {
				FallingRock r = group[i];
				// Bake scale INTO the basis. The yaw is the same rock-chosen scatter the flying instance
				// wore, so the boulder lands pointing the way it fell rather than snapping to identity.
				Basis basis = new Basis(Vector3.Up, RockYaw(r.Id)).Scaled(Vector3.One * r.Radius);
				mm.SetInstanceTransform(i, new Transform3D(basis, new Vector3(r.Position.X, r.Position.Y, r.Position.Z)));
				mm.SetInstanceColor(i, JitterTone(r.Id));
			}
		}
	}

	private void EnsureSettledNodes() {
		if (_settledMmi != null) return;
		if (_boulders == null) { _boulders = new Mesh[VariantCount]; for (int i = 0; i < VariantCount; i++) _boulders[i] = LoadBoulder(i + 1); }
		_settledMmi = new MultiMeshInstance3D[VariantCount];
		for (int v = 0; v < VariantCount; v++) {
			var mmi = new MultiMeshInstance3D {
				// Each pile reuses its variant boulder as the shared base mesh. A MultiMesh stamps its one
				// Mesh into every instance, so the variety between rocks comes from the three piles.
				// VertexColorUseAsAlbedo is what lets the per-instance jitter multiply the basalt albedo.
				Multimesh = new MultiMesh {
					TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
					UseColors = true,
					Mesh = _boulders[v] ?? _fallback
				},
				MaterialOverride = new StandardMaterial3D { AlbedoColor = Basalt, Roughness = 1f, VertexColorUseAsAlbedo = true }
			};
			AddChild(mmi);
			_settledMmi[v] = mmi;
		}
	}

	/// Which boulder a rock wears: its id mapped mod VariantCount, never negative. It uses the id rather
	/// than the rock's radius, so a rock's variant never changes and the pile doesn't reshuffle.
	private static int VariantOf(int id) => ((id % VariantCount) + VariantCount) % VariantCount;

	/// A rock's yaw, shared by its flying instance and its settled pile entry, so it lands facing the way
	/// it fell. It comes from a Fibonacci hash of the id: deterministic and evenly spread.
	private static float RockYaw(int id) => (float)(unchecked((uint)id * 2654435761u) % 360u) * Mathf.Pi / 180f;

	/// Per-instance tone, a small lift around the base that lets the light catch individual faces.
	/// It multiplies the basalt albedo in the shader, hence its coupling to
	/// StandardMaterial3D.VertexColorUseAsAlbedo.
	private static Color JitterTone(int id) {
		float t = (float)(unchecked((uint)id * 2654435761u) % 1000u) / 1000f;
		float v = 0.82f + 0.4f * t; // 0.82–1.22
		return new Color(v * 1.06f, v, v * 0.92f, 1f); // a whisper warm - the field's ember cast
	}

	private Mesh MeshFor(int id) {
		// In-flight path can wake before any MultiMesh was built; still return the real variant boulder.
		if (_boulders == null) {
			_boulders = new Mesh[VariantCount];
			for (int i = 0; i < VariantCount; i++) _boulders[i] = LoadBoulder(i + 1);
		}
		return _boulders[VariantOf(id)] ?? _fallback;
	}

	/// Pull the single-mesh boulder out of its GLB wrapper. The scene root may be a bare MeshInstance3D
	/// or a plain Node wrapping one. The MultiMesh wants the BARE Mesh, so walk the instance to its first
	/// real, meshed node and keep only the .mesh; the wrapper, its transform and its material all go.
	/// The nodes never enter the tree, so _Ready never runs.
	private static Mesh LoadBoulder(int n) {
		string path = $"res://assets/props/eruption-boulder-{n}.glb";
		if (!ResourceLoader.Exists(path)) return null;
		PackedScene ps = ResourceLoader.Load<PackedScene>(path);
		Node root = ps?.Instantiate();
		if (root == null) return null;
		Mesh m = FindMesh(root)?.Mesh;
		root.QueueFree(); // never entered the tree; freed at the end of the frame - no leak
		return m;
	}

	private static MeshInstance3D FindMesh(Node node) {
		if (node is MeshInstance3D mi && mi.Mesh != null) return mi;
		foreach (Node child in node.GetChildren()) {
			MeshInstance3D found = FindMesh(child);
			if (found != null) return found;
		}
		return null;
	}
}
