using Godot;

namespace HoverGame.Game.Ui;

/// <summary>
/// A small code-drawn glyph describing what an upgrade-constellation NODE DOES -- a telegraphed tell
/// per node, the same family language as the obstacle stingers / comet trail-shift ring /
/// weapon-impact sparks (no bitmap art in this project). <see cref="UpgradesHud"/> draws one in each
/// node's centre, tinted like its state (owned green / buyable blue / benched grey / mystery violet),
/// so a player can read a constellation's rows -- speed, handling, armour, the weapon, the trail
/// special -- at a glance, the same way the garage's "what's next" reads.
/// </summary>
public partial class NodeIcon : Control
{
    private Glyph _glyph = Glyph.None;
    private Color _tint = Colors.White;
    /// <summary>When set (the real garage node icon), it's drawn instead of the code glyph -- the simple-shapes
    /// placeholder look was overlapping in the tighter constellation layout.</summary>
    private Texture2D _tex;

    public enum Glyph
    {
        None, Speed, Thrust, Handling, Boost, Fuel, Armor, Shield, Weapon, Hazard, Cosmetic,
        Repair, Overdrive, Cleanse, Research, Generic,
    }

    public void Set(Glyph glyph, Color tint, Texture2D tex)
    {
        _glyph = glyph;
        _tint = tint;
        _tex = tex;
        QueueRedraw();
    }

    /// <summary>Which glyph summarizes an upgrade node (by its category + what it actually boosts).</summary>
    public static Glyph ForUpgrade(Core.Content.UpgradeNode n)
    {
        var e = n.Effect;
        switch (n.Category)
        {
            case "weapon":
                return Glyph.Weapon;
            case "shield":
                return Glyph.Shield;
            case "distraction":
                return Glyph.Hazard;
            case "perk":
                return e?.PerkKind switch { "overdrive" => Glyph.Overdrive, "cleanse" => Glyph.Cleanse, _ => Glyph.Repair };
            case "survival":
                if (e != null && e.FuelCapacityMul > 1.001f && e.MaxIntegrityMul <= 1.001f && e.DamageScale >= 0.999f) return Glyph.Fuel;
                return Glyph.Armor;
            case "finish":
            case "decoration":
            case "paint":
            case "decal":
            case "underglow":
                return Glyph.Cosmetic;
        }
        return DominantPerf(e);
    }

    /// <summary>Which glyph summarizes a research node (trail-power rows read as the trail special; otherwise flight-research).</summary>
    public static Glyph ForResearch(Core.Content.ResearchNode n) => n.TrailPower > 0 ? Glyph.Overdrive : Glyph.Research;

    /// <summary>Pick the glyph for the dominant compound multiplier of an ability effect (the glyph of what the node
    /// mostly buys); <see cref="Glyph.Generic"/> when nothing differs from neutral.</summary>
    private static Glyph DominantPerf(Core.Content.AbilityEffect e)
    {
        if (e == null) return Glyph.Generic;
        var best = Glyph.Generic;
        float bestDeviation = 0.005f;
        void Consider(Glyph g, float mul) { float d = Mathf.Abs(mul - 1f); if (d > bestDeviation) { bestDeviation = d; best = g; } }
        Consider(Glyph.Speed, e.MaxSpeedMul);
        Consider(Glyph.Thrust, e.ThrustMul);
        Consider(Glyph.Handling, e.SteerMul);
        Consider(Glyph.Boost, e.BoostMul);
        return best;
    }

    public override void _Draw()
    {
        if (_glyph == Glyph.None && _tex == null) return;
        var c = Size * 0.5f;
        var r = Mathf.Min(Size.X, Size.Y) * 0.34f;
        if (r <= 1f) return;
        if (_tex != null)
        {
            float s = r * 2f;
            DrawTextureRect(_tex, new Rect2(c - new Vector2(s, s) * 0.5f, new Vector2(s, s)), false, _tint);
            return;
        }
        float w = Mathf.Max(2.5f, r * 0.16f);
        Color col = _tint;
        Vector2 P(float px, float py) => c + new Vector2(px, py) * r;
        void Line(params Vector2[] pts) => DrawPolyline(pts, col, w, true);
        void Closed(params Vector2[] pts) { var q = new Vector2[pts.Length + 1]; pts.CopyTo(q, 0); q[pts.Length] = pts[0]; DrawPolyline(q, col, w, true); }

        switch (_glyph)
        {
            case Glyph.Speed: // three chevrons marching forward -- "more top speed"
                for (int i = 0; i < 3; i++)
                {
                    float yy = -0.6f + i * 0.45f;
                    Line(P(yy, -0.45f), P(yy + 0.35f, 0f), P(yy, 0.45f));
                }
                break;
            case Glyph.Thrust: // a forward-pointing arrow wedge (the hull hot-swaps) -- more engine/thrust
                DrawColoredPolygon(new[] { P(0f, -0.85f), P(0.42f, 0.05f), P(0.22f, 0.55f), P(0f, 0.3f), P(-0.22f, 0.55f), P(-0.42f, 0.05f) }, col);
                break;
            case Glyph.Handling: // a steering wheel: ring + hub + 3 spokes -- more steer authority
                DrawArc(c, r * 0.82f, 0f, Mathf.Tau, 40, col, w, true);
                DrawCircle(c, r * 0.16f, col);
                Line(c, P(0f, -0.82f)); Line(c, P(0.71f, 0.41f)); Line(c, P(-0.71f, 0.41f));
                break;
            case Glyph.Boost: // a double forward chevron -- the boost meter (and its top-up on a kill)
                for (int i = 0; i < 2; i++) { float yy = -0.12f + i * 0.5f; Line(P(-0.5f, yy), P(0f, yy - 0.45f), P(0.5f, yy)); }
                break;
            case Glyph.Fuel: // a fuel drop -- the fuel tank (and its rolling-pickup magnet)
                DrawCircle(P(0f, 0.2f), r * 0.55f, col);
                DrawColoredPolygon(new[] { P(-0.32f, -0.02f), P(0.32f, -0.02f), P(0f, -0.9f) }, col);
                break;
            case Glyph.Armor: // a solid shield -- tougher hull (more seconds before crash-out)
                DrawColoredPolygon(new[] { P(0f, -0.85f), P(0.72f, -0.5f), P(0.72f, 0.15f), P(0f, 0.9f), P(-0.72f, 0.15f), P(-0.72f, -0.5f) }, col);
                break;
            case Glyph.Shield: // a shield outline with a heading chevron -- the shield bubble (one-hit save)
                Closed(P(0f, -0.85f), P(0.72f, -0.5f), P(0.72f, 0.15f), P(0f, 0.9f), P(-0.72f, 0.15f), P(-0.72f, -0.5f));
                DrawArc(c + new Vector2(0f, r * 0.1f), r * 0.4f, 3.6128316f, 5.811947f, 16, col, w * 0.8f, true);
                break;
            case Glyph.Weapon: // a target: ring + crosshair -- increase weapon damage
                DrawArc(c, r * 0.7f, 0f, Mathf.Tau, 32, col, w, true);
                Line(P(0f, -1f), P(0f, -0.45f)); Line(P(0f, 0.45f), P(0f, 1f));
                Line(P(-1f, 0f), P(-0.45f, 0f)); Line(P(0.45f, 0f), P(1f, 0f));
                DrawCircle(c, w * 0.6f, col);
                break;
            case Glyph.Hazard: // a warning triangle with a bang -- the stinger distraction upgrade
                Closed(P(0f, -0.8f), P(0.82f, 0.62f), P(-0.82f, 0.62f));
                Line(P(0f, -0.32f), P(0f, 0.2f));
                DrawCircle(P(0f, 0.42f), w * 0.62f, col);
                break;
            case Glyph.Cosmetic: // a diamond gem -- cars / paints / co-pilots / underglow
                Closed(P(0f, -0.72f), P(0.7f, -0.12f), P(0f, 0.85f), P(-0.7f, -0.12f));
                DrawLine(P(-0.7f, -0.12f), P(0.7f, -0.12f), col, w * 0.7f, true);
                DrawLine(P(0f, -0.72f), P(0f, -0.12f), col, w * 0.7f, true);
                break;
            case Glyph.Repair: // a repair wrench / cross -- the repair station
                DrawRect(new Rect2(c.X - r * 0.22f, c.Y - r * 0.78f, r * 0.44f, r * 1.56f), col);
                DrawRect(new Rect2(c.X - r * 0.78f, c.Y - r * 0.22f, r * 1.56f, r * 0.44f), col);
                break;
            case Glyph.Overdrive: // a lightning bolt -- the active ability
                DrawColoredPolygon(new[] { P(0.22f, -0.85f), P(-0.42f, 0.12f), P(0.03f, 0.12f), P(-0.18f, 0.85f), P(0.46f, -0.16f), P(0.04f, -0.16f) }, col);
                break;
            case Glyph.Cleanse: // a spark-burst star -- the cleanse pulse
                DrawColoredPolygon(new[] { P(0f, -0.85f), P(0.18f, -0.18f), P(0.85f, 0f), P(0.18f, 0.18f), P(0f, 0.85f), P(-0.18f, 0.18f), P(-0.85f, 0f), P(-0.18f, -0.18f) }, col);
                DrawCircle(P(0.58f, -0.58f), w * 0.5f, col);
                DrawCircle(P(-0.55f, 0.55f), w * 0.42f, col);
                break;
            case Glyph.Research: // a flask -- the flight-research tree
                Line(P(-0.18f, -0.8f), P(-0.18f, -0.2f)); Line(P(0.18f, -0.8f), P(0.18f, -0.2f)); Line(P(-0.32f, -0.8f), P(0.32f, -0.8f));
                Line(P(-0.18f, -0.2f), P(-0.62f, 0.7f), P(0.62f, 0.7f), P(0.18f, -0.2f));
                DrawLine(P(-0.45f, 0.32f), P(0.45f, 0.32f), col, w * 0.8f, true);
                DrawCircle(P(-0.12f, 0.5f), w * 0.5f, col);
                break;
            default: // a small hex
                Vector2 P6(int k) { float a = k * (Mathf.Pi / 3f) - Mathf.Pi / 2f; return P(0.82f * Mathf.Cos(a), 0.82f * Mathf.Sin(a)); }
                Closed(P6(0), P6(1), P6(2), P6(3), P6(4), P6(5));
                DrawArc(c, r * 0.3f, 0f, Mathf.Tau, 20, col, w, true);
                break;
        }
    }
}
