using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Progression;
using HoverGame.Game.Visuals;

namespace HoverGame.Game.Ui;

/// <summary>An isolated little 3D world showing the selected craft, rotating slowly under a turntable-lighting rig.
/// Rebuilt whole on a craft change (cheap — a handful of meshes).</summary>
public partial class CraftStage : SubViewportContainer
{
	private static readonly Color StockHullColor = new(0.3f, 0.7f, 1f, 1f);

	private SubViewport _vp = null!;
	private Node3D _pivot = null!; // spins; the craft mesh goes inside
	private CraftVisual? _craft;
	private float _t;

	public CraftStage(Vector2I size)
	{
		Stretch = true;
		CustomMinimumSize = size;
		MouseFilter = MouseFilterEnum.Pass;

		_vp = new SubViewport { Size = size, OwnWorld3D = true, TransparentBg = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
		AddChild(_vp);

		// Turntable lighting: a cool key, a neutral fill, an amber rim, and a faint blue under-light.
		_vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-50f, -40f, 0f), LightEnergy = 1.1f, LightColor = new Color(0.85f, 0.93f, 1f) });
		_vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-20f, 150f, 0f), LightEnergy = 0.45f });
		_vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(28f, 160f, 0f), LightEnergy = 1.5f, LightColor = UiTheme.Ember });
		_vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(60f, -20f, 0f), LightEnergy = 0.22f, LightColor = new Color(0.5f, 0.8f, 1f) });

		var cam = new Camera3D { Fov = 40f };
		_vp.AddChild(cam);
		cam.LookAtFromPosition(new Vector3(0f, 2.4f, 8f), new Vector3(0f, 0.35f, 0f), Vector3.Up);

		_pivot = new Node3D();
		_vp.AddChild(_pivot);
	}

	public void SetCraft(string craftId)
	{
		_craft?.QueueFree();
		_craft = null;

		var tuning = Session.LoadCraftOrDefault(craftId);
		UpgradeCatalog catalog;
		try { catalog = GameContent.LoadUpgrades(); }
		catch (ContentLoadException) { catalog = new UpgradeCatalog(); }
		CraftLoadout loadout = LoadoutRules.Resolve(Session.Profile, catalog, craftId, tuning);

		_craft = CraftVisual.Build(StockHullColor, tuning, Session.Settings.VfxQuality, loadout);
		_pivot.AddChild(_craft); // identity local — sits at the pivot's origin
	}

	public override void _Process(double delta)
	{
		if (!Visible) return;
		_t += (float)delta;
		if (Session.Settings.ReduceMotion) { _pivot.Position = Vector3.Zero; return; }
		_pivot.RotateY((float)delta * 0.5f);
		_pivot.Position = new Vector3(0f, Mathf.Sin(_t * 1.6f) * 0.06f, 0f);
	}
}
