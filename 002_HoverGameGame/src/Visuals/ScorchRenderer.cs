using System.Collections.Generic;
using Godot;

namespace HoverGame.Game.Visuals;

/// Dark char marks the eruption burns into the terrain where a fireball current struck.
///
/// Decals project DOWN onto whatever is beneath a mark, so it does not matter that the dam slopes.
/// Each mark simply darkens the ground its own column is over.
///
/// THE CAP. Decals are texture-sampled, so their cost is raster work, not only draw calls. The oldest
/// live mark is therefore retired the moment a new one would exceed MaxMarks, and it FADES rather than
/// popping. The cap counts live (non-retiring) marks, not nodes. Otherwise a steady stream would find
/// nothing to recycle while every old burn was still on its fade.
public sealed partial class ScorchRenderer : Node3D {
	private readonly List<Mark> _marks = new();
	/// Live marks are capped here; _Process frees retired ones once they have faded.
	private const int MaxMarks = 14;
	private const float FadeOutSeconds = 2.5f;

	public void AddScorch(Vector3 ground) {
		int live = 0;
		for (int i = 0; i < _marks.Count; i++) if (!_marks[i].Retiring) live++;
		for (int i = 0; i < _marks.Count && live >= MaxMarks; i++)
			if (!_marks[i].Retiring) { _marks[i].Retiring = true; live--; }

		// 6-9.6m wide at random, over a Soft sprite rather than a hard disc. A hard disc reads as a thrown
		// ring, and the sprite's radial falloff lands as scorch on its own.
		float half = 3f + GD.Randf() * 1.8f;
		var decal = new Decal {
			Size = new Vector3(half * 2f, 5f, half * 2f), // tall enough to catch the ground dropped where the dam's rising edge crosses it
			TextureAlbedo = ParticleSprite.Soft,
			Modulate = new Color(0.03f, 0.03f, 0.04f, 0.9f),
			AlbedoMix = 1f, // char, not a blend onto whatever the terrain texture is
			UpperFade = 0.4f, LowerFade = 0.4f,
			Position = ground + Vector3.Up * 2f,
			RotationDegrees = new Vector3(0f, GD.Randf() * 360f, 0f), // every mark lands at a different angle
		};
		AddChild(decal);
		_marks.Add(new Mark { Node = decal, Peak = 0.9f });
	}

	public override void _Process(double delta) {
		if (_marks.Count == 0) return;
		float dt = (float)delta;
		for (int i = _marks.Count - 1; i >= 0; i--) {
			Mark m = _marks[i];
			if (!m.Retiring) continue;
			m.Fade -= dt / FadeOutSeconds;
			if (m.Fade <= 0f) { m.Node.QueueFree(); _marks.RemoveAt(i); continue; }
			Color c = m.Node.Modulate; c.A = m.Peak * m.Fade;
			m.Node.Modulate = c;
		}
	}

	private sealed class Mark { public Decal Node; public float Peak; public bool Retiring; public float Fade = 1f; }
}
