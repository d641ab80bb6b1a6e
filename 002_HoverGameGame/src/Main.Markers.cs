/*
 * Drives two HUD indicators from race state through the camera: an arrow pinned to the screen edge
 * for the offscreen Teratorn with the highest telegraph value, and a reticle over the player's
 * homing-lock target. Both convert core positions with GodotConvert.ToGodot, test them against the
 * visible viewport rectangle, and hide their HUD element whenever there is nothing to show.
 */
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Game;

/// <summary>Root node: wires the deterministic core to Godot presentation.</summary>
public partial class Main : Node3D
{
    // ----- Teratorn presentation (core.simulation.TeratornSystem state → the node above) ---------------------

    /// <summary>Offscreen indicator for the most advanced telegraphing Teratorn, an arrow pinned to the screen edge.</summary>
    private void UpdateTeratornMarker()
    {
        Vector2 size = GetViewport().GetVisibleRect().Size;
        Vector2 mid = size * 0.5f;
        // Starts below any telegraph that passes the filter, so staying at -1 means no offscreen
        // candidate was found.
        float best = -1f;
        bool behind = false;
        Vector2 scr = default;
        Vector2 dir, margin;
        float e;

        foreach (TeratornState teratorn in _race.Teratorns)
        {
            if (!teratorn.Active || teratorn.Telegraph <= 0f)
                continue;
            if (teratorn.Action is TeratornAction.None or TeratornAction.Circling)
                continue;

            Vector3 pos = GodotConvert.ToGodot(teratorn.Position);
            bool isBehind = _camera.IsPositionBehind(pos);
            Vector2 projected = _camera.UnprojectPosition(pos);
            bool onScreen = !isBehind && projected.X >= 0f && projected.X <= size.X && projected.Y >= 0f && projected.Y <= size.Y;
            // Only offscreen Teratorns compete; one already visible needs no arrow.
            if (!onScreen && teratorn.Telegraph > best)
            {
                best = teratorn.Telegraph;
                behind = isBehind;
                scr = projected;
            }
        }

        if (best < 0f)
        {
            _hud.SetTeratornMarker(false, default, 0f, false);
            return;
        }

        // A point behind the camera projects mirrored through the centre, so the direction is
        // flipped to point toward it.
        dir = behind ? mid - scr : scr - mid;
        // Avoids normalizing a near-zero vector when the projection lands on the centre; the arrow
        // then points up.
        if (dir.LengthSquared() < 0.001f)
            dir = Vector2.Up;
        dir = dir.Normalized();
        margin = size * 0.5f - new Vector2(54f, 54f);
        // Scale along dir until it meets the rectangle inset 54 pixels. For example, a 1920x1080
        // view gives margin (906, 486), and dir (1, 0) gives e = min(906, 486000) = 906, placing
        // the arrow at x = 1866.
        e = Mathf.Min(margin.X / Mathf.Max(0.001f, Mathf.Abs(dir.X)), margin.Y / Mathf.Max(0.001f, Mathf.Abs(dir.Y)));
        // The quarter turn is added to the heading angle. The last flag is set once the telegraph
        // reaches 1.
        _hud.SetTeratornMarker(true, mid + dir * e, Mathf.Atan2(dir.Y, dir.X) + Mathf.Pi * 0.5f, best >= 1f);
    }

    /// <summary>Homing-lock reticle over the target the player's homing projectile would seek.</summary>
    private void UpdateLockReticle()
    {
        RaceEntrant player = _race.Player;
        CraftLoadout loadout = player.Loadout;
        Vector3 aim;
        Vector2 size, scr;

        // A projectile counts as homing only when its TurnRate is positive.
        bool primaryHoming = loadout.Projectile != null && loadout.Projectile.TurnRate > 0f;
        bool secondaryHoming = loadout.Projectile2 != null && loadout.Projectile2.TurnRate > 0f;
        if (!primaryHoming && !secondaryHoming)
        {
            _hud.SetLockReticle(false, default, false, false);
            return;
        }

        if (!_race.TryHomingLockTarget(player.Id, player.State.Position, out var target))
        {
            _hud.SetLockReticle(false, default, false, false);
            return;
        }

        aim = GodotConvert.ToGodot(target) + Vector3.Up * 0.6f;
        if (_camera.IsPositionBehind(aim))
        {
            _hud.SetLockReticle(false, default, false, false);
            return;
        }

        size = GetViewport().GetVisibleRect().Size;
        scr = _camera.UnprojectPosition(aim);
        if (scr.X < 0f || scr.X > size.X || scr.Y < 0f || scr.Y > size.Y)
        {
            _hud.SetLockReticle(false, default, false, false);
            return;
        }

        // && binds tighter than ||, so the lock is ready if either homing weapon's cooldown has
        // run out.
        bool ready = primaryHoming && player.State.WeaponCooldown <= 0f || secondaryHoming && player.State.WeaponCooldown2 <= 0f;
        _hud.SetLockReticle(true, scr, ready, !Session.Settings.ReduceMotion);
    }
}
