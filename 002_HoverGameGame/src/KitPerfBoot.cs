using System.Text;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Game.Visuals;

namespace HoverGame.Game;

/// <summary>
/// <c>--kitperf</c>: a MEASURE-FIRST report on the ship-kit parts (ADR 0132). Some effects ARE geometry, so unlike the
/// particle budget there's no emission GPUParticles offer to chase — the cost is triangle count, draw count and
/// bounding volume, measured honestly. With no imported model this reports the PROCEDURAL-FALLBACK triangle cost of
/// each kit part (the ground truth until a Blender-authored <c>.glb</c> is imported — drop one in and these should
/// match), and notes the two that double for free as a torque couple (paired engines, paired fins). Run as
/// <c>make kitperf</c>: <c>dotnet build HoverGame.sln &amp;&amp; $GODOT_EXEC --path HoverGame --kitperf</c>.
/// </summary>
public static class KitPerfBoot
{
    private const int FieldSize = 8;   // LaunchGrid.Rows × Cols — a full start grid (ADR 0094), for the per-field total.

    public static bool Requested() => OS.GetCmdlineUserArgs().Contains("--kitperf");

    /// <summary>Each kit part, alone on the hull, and what it ADDS over the bare hull. The pair-doublers (paired
    /// engines, paired fins) are a torque couple rather than new geometry — once per side — so their added cost is
    /// one part; the cones are likewise a symmetric pair.</summary>
    private static (string Name, CraftLoadout Loadout)[] Parts() =>
    [
        ("weapon-cannon",      new CraftLoadout { Weapon     = Wpn() }),
        ("launcher-bolt",      new CraftLoadout { Projectile = Proj(0f, 0f) }),
        ("launcher-seeker",    new CraftLoadout { Projectile = Proj(2f, 0f) }),
        ("launcher-cluster",   new CraftLoadout { Projectile = Proj(0f, 5f) }),
        ("shield-emitter",     new CraftLoadout { Shield     = new ShieldEffect(0.6f, 0f, 0f) }),
        ("dispenser",          new CraftLoadout { Distraction = Distr() }),
        ("perf-intake (x2)",   new CraftLoadout { Perf = new PerfMods(1.3f, 1f, 1f, 1f) }),   // engine part
        ("perf-fin",           new CraftLoadout { Perf = new PerfMods(1f, 1f, 1.3f, 1f) }),   // handling part
        ("perf-cone (x2)",     new CraftLoadout { Perf = new PerfMods(1f, 1.3f, 1f, 1f) }),   // pace part
    ];

    /// <summary>The whole kit on one craft (every part distinct) — the representative per-hover cost (pairs rolled in
    /// once each, as the engine/fin couples are; a true four-engine would add two more engine-cores).</summary>
    private static CraftLoadout FullKit() => new()
    {
        Weapon = Wpn(), Projectile = Proj(2f, 0f), Shield = new ShieldEffect(0.6f, 0f, 0f),
        Distraction = Distr(), Perf = new PerfMods(1.3f, 1.3f, 1.3f, 1f),
    };

    public static void Run(Node host)
    {
        Session.EnsureLoaded();
        CraftTuning craft;
        try
        {
            craft = GameContent.LoadCraft("default");
        }
        catch (ContentLoadException)
        {
            GD.PrintErr("[kitperf] no 'default' craft to measure");
            host.GetTree().Quit(1);
            return;
        }

        var color = new Color(0.4f, 0.7f, 1f, 1f);
        var sb = new StringBuilder();
        sb.AppendLine("[kitperf] craft-part render cost — procedural fallback meshes (drop-in .glb should match)");
        sb.AppendLine($"          field size {FieldSize}; per-part = marginal triangles over the bare hull");

        foreach (VfxQuality q in new[] { VfxQuality.Low, VfxQuality.High })
        {
            (int hull, _) = Cost(color, craft, q, CraftLoadout.None);
            sb.AppendLine($"\n── {q} tier ──────────────────────────────");
            sb.AppendLine($"  {"hull (no kit)",-22} {hull,6} tris");
            foreach ((string name, CraftLoadout l) in Parts())
            {
                (int tris, _) = Cost(color, craft, q, l);
                sb.AppendLine($"  {name,-22} {tris - hull,6} tris");
            }

            (int full, int draws) = Cost(color, craft, q, FullKit());
            sb.AppendLine($"  {"── fully kitted",-22} {full,6} tris  ·  {draws,3} meshes (≈draws)");
            sb.AppendLine($"  {"── field total",-22} {full * FieldSize,6} tris  ·  {draws * FieldSize,3} meshes");
        }

        // An imported hull swaps the procedural body for the artist's mesh (ADR 0132) — point the same build at it to
        // see the triangle budget the .glb will spend, and read off the AABB markers (the where-did-it-come-from
        // answer: deck-top/nose/tail/flank are exactly the part-mount anchors). `--model res://...` overrides the path.
        string[] cmd = OS.GetCmdlineUserArgs();
        int modelArg = Array.IndexOf(cmd, "--model");
        if (modelArg >= 0 && modelArg + 1 < cmd.Length)
        {
            string modelPath = cmd[modelArg + 1];
            (int t, int m) = Cost(color, craft with { ModelPath = modelPath }, VfxQuality.High, FullKit());
            sb.AppendLine($"\n── imported hull ({modelPath}) ──");
            sb.AppendLine(ResourceLoader.Exists(modelPath)
                ? $"  fully kitted (High)   {t,6} tris  ·  {m,3} meshes — hull + kit built (ADR-0132)"
                : $"  (path not found — built the procedural fallback: {t} tris)");
            if (ResourceLoader.Exists(modelPath))
            {
                var markers = CraftVisual.Build(color, craft with { ModelPath = modelPath }, VfxQuality.High, CraftLoadout.None, 0f);
                Aabb a = markers.HullAabb();
                markers.QueueFree();
                sb.AppendLine($"  hull AABB  min({a.Position.X:0.00},{a.Position.Y:0.00},{a.Position.Z:0.00}) " +
                              $"max({a.End.X:0.00},{a.End.Y:0.00},{a.End.Z:0.00})  " +
                              $"size({a.Size.X:0.00},{a.Size.Y:0.00},{a.Size.Z:0.00})  " +
                              $"deck-top Y={a.End.Y:0.00} nose Z={a.End.Z:0.00} tail Z={a.Position.Z:0.00} flank X={a.End.X:0.00}");
            }
        }

        GD.Print(sb.ToString());
        host.GetTree().Quit(0);
    }

    private static (int Tris, int Draws) Cost(Color color, CraftTuning tuning, VfxQuality q, CraftLoadout loadout)
    {
        CraftVisual v = CraftVisual.Build(color, tuning, q, loadout, 0f);
        (int t, int d) = v.RenderCost();
        v.QueueFree();
        return (t, d);
    }

    private static WeaponEffect Wpn() => new(Range: 35f, ConeDegrees: 3f, Impulse: 0f,
        Cooldown: 20f, Damage: -14f, Ammo: -1);

    private static ProjectileEffect Proj(float turn, float blast) => new(40f, 3f, 2f, 16f, 3f, 6f, turn, blast, -1);

    private static DistractionEffect Distr() => new(Radius: 9f, Lifetime: 2.5f, SlowFactor: 1f,
        Cooldown: 6f, SpawnOffset: 7f, Ammo: -1);
}
