using HoverGame.Core.Simulation;

namespace HoverGame.Core.Racing;

/// <summary>
/// v0.212 The Escort shared survival rules: screech body-block near the leader, teratorn-on-the-ward
/// threat, the player victory/failure states, and the ward-wreck predicate. Pure and deterministic.
/// </summary>
public static class EscortRules
{
    /// <summary>Beyond this distance from the leader the ward counts as needing help (v0.212).</summary>
    public const float HelpDistance = 110f;
    /// <summary>Below this integrity fraction the ward counts as badly damaged for help prompting.</summary>
    public const float HelpIntegrityFraction = 0.35f;
    /// <summary>Horizontal radius around the leader within which the body-block applies (metres).</summary>
    public const float BodyBlockRadius = 14f;
    /// <summary>Peak speed reduction on a fully body-blocked ward (0.6 at the leader's position,
    /// fading to zero at 14m).</summary>
    public const float MaxBodyBlock = 0.6f;

    /// <summary>v0.212 body-block factor in [1 - MaxBodyBlock, 1]: strongest when the ward sits right at
    /// the leader, 1 at or beyond <see cref="BodyBlockRadius"/>. Pure.</summary>
    public static float BodyBlockFactor(System.Numerics.Vector3 leaderPosition, System.Numerics.Vector3 wardPosition)
    {
        var d = leaderPosition - wardPosition;
        d.Y = 0f;
        var len = d.Length();
        if (len >= BodyBlockRadius) return 1f;
        var t = 1f - (len / BodyBlockRadius);
        return 1f - (MaxBodyBlock * t);
    }

    /// <summary>v0.212 distilled threat on the escorted ward in [0,1]: the strongest of the teratorn's
    /// zones near the ward's position, critical ward integrity, and the ward trailing far behind the
    /// leader; 0 when calm. Pure.</summary>
    public static float WardThreat(in Simulation.TeratornState teratorn, System.Numerics.Vector3 leaderPosition, System.Numerics.Vector3 wardPosition, float wardIntegrity, float wardMaxIntegrity)
    {
        var threat = 0f;
        if (teratorn.Active)
        {
            threat = Math.Max(threat, ZoneThreat(teratorn.Swoop, wardPosition));
            threat = Math.Max(threat, ZoneThreat(teratorn.Screech, wardPosition));
            threat = Math.Max(threat, ZoneThreat(teratorn.Sweep, wardPosition));
        }
        if (wardMaxIntegrity > 0f)
        {
            var frac = wardIntegrity / wardMaxIntegrity;
            if (frac < HelpIntegrityFraction) threat = Math.Max(threat, 1f - (frac / HelpIntegrityFraction));
        }
        // A ward trailing far behind the leader adds threat.
        var d = leaderPosition - wardPosition;
        d.Y = 0f;
        threat = Math.Max(threat, Math.Clamp((d.Length() - 55f) / 55f, 0f, 1f));
        return Math.Clamp(threat, 0f, 1f);
    }

    private static float ZoneThreat(TeratornZone zone, System.Numerics.Vector3 point)
    {
        if (!zone.Live) return 0f;
        var d = zone.Center - point;
        d.Y = 0f;
        var reach = Math.Max(1f, zone.Radius * 2f);
        return Math.Clamp(1f - (d.Length() / reach), 0f, 1f);
    }

    /// <summary>v0.212 failure, victory, or continuation; checked wreck-first.</summary>
    public static EscortStatus Evaluate(bool playerFinished, bool wardFinished, bool wardWrecked)
    {
        if (wardWrecked) return EscortStatus.Failed;
        return playerFinished & wardFinished ? EscortStatus.Succeeded : EscortStatus.Ongoing;
    }

    /// <summary>v0.212 the escorted ward is dead once it has survival data and its integrity reached zero.</summary>
    public static bool WardWreckedNow(RaceEntrant ward)
    {
        return ward.EffectiveSurvival is not null && ward.State.Integrity <= 0f;
    }

    /// <summary>v0.212 true when the escortee wants help: far back or critically damaged.</summary>
    public static bool WardNeedsHelp(System.Numerics.Vector3 leaderPosition, RaceEntrant ward)
    {
        var d = leaderPosition - ward.State.Position;
        d.Y = 0f;
        if (d.Length() > HelpDistance) return true;
        var survival = ward.EffectiveSurvival;
        return survival is not null && survival.MaxIntegrity > 0f && ward.State.Integrity < survival.MaxIntegrity * HelpIntegrityFraction;
    }
}
