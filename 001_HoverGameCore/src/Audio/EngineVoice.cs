/*
 * Chooses the tonal palette for each craft's engine sound. For picks a base voice from the craft's
 * tuning: a named voice if one is set, otherwise one chosen from the craft's top speed. A bot
 * persona can then reshape that base into a variant voice. ByName resolves a name by checking the
 * custom voices first, then the built-in presets, and falls back to Standard. Every voice is an
 * immutable record, so these adjustments never change the shared preset instances.
 */
using System;
using System.Collections.Generic;
using HoverGame.Core.AI;
using HoverGame.Core.Content;

namespace HoverGame.Core.Audio;

/// <summary>The layered engine's tonal palette: an idle and a rev pitch, brightness, detune,
/// a noise mix, an optional pulse (throb) and the ambient <see cref="Whirr"/>. Resolved per
/// craft from the tuning and optional character modifier.
/// </summary>
public sealed record EngineVoice(
    string Name,
    float IdleHz,
    float RevHz,
    float Brightness,
    float DetuneCents,
    float NoiseMix,
    float PulseHz,
    float PulseDepth,
    float Whirr)
{
    /// <summary>The default voice.</summary>
    public static readonly EngineVoice Standard = new("Standard", 70f, 240f, 0.55f, 8f, 0.38f, 0f, 0f, 0f);
    /// <summary>Fast craft — high and slightly edgy.</summary>
    public static readonly EngineVoice Bright = new("Bright", 95f, 330f, 0.80f, 10f, 0.44f, 0f, 0f, 0.12f);
    /// <summary>A compact, throaty, strongly throbbing speedster.</summary>
    public static readonly EngineVoice Throb = new("Throb", 55f, 185f, 0.40f, 7f, 0.35f, 6f, 0.6f, 0f);
    /// <summary>Slow/armor craft — low, beating, rumbly.</summary>
    public static readonly EngineVoice Heavy = new("Heavy", 48f, 165f, 0.42f, 9f, 0.30f, 3.5f, 0.4f, 0f);
    /// <summary>A high metallic whine.</summary>
    public static readonly EngineVoice Whine = new("Whine", 115f, 380f, 0.85f, 12f, 0.40f, 0f, 0f, 0.28f);

    /// <summary>All built-in presets, for the picker / tests.</summary>
    public static readonly IReadOnlyList<EngineVoice> Presets = new[] { Standard, Bright, Throb, Heavy, Whine };

    /// <summary>
    /// Resolve a voice: a custom name (from <c>ArcadeConfig.EngineVoices</c>) wins, then a
    /// built-in preset, then Standard. Case-insensitive.
    /// </summary>
    public static EngineVoice ByName(string? name, IReadOnlyDictionary<string, EngineVoice>? custom = null)
    {
        // A null, empty or whitespace name never reaches either lookup and resolves straight to
        // Standard.
        if (!string.IsNullOrWhiteSpace(name))
        {
            // Custom voices shadow presets of the same name. Whether this lookup ignores case
            // depends on the comparer the supplied dictionary was built with.
            if (custom != null && custom.TryGetValue(name, out var mine)) return mine;
            // Preset matching is ordinal and ignores case, so "heavy" finds Heavy.
            foreach (var p in Presets)
                if (p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return p;
        }
        // Any name that matches nothing also ends up here as Standard.
        return Standard;
    }

    /// <summary>
    /// The voice for a craft: its explicit <see cref="CraftTuning.EngineVoice"/> if set, else
    /// a class word from its top speed (≥50 → Bright, ≤38 → Heavy, else Standard) — so a
    /// mix of sleds/hovers/tanks/bikes sing differently with no authored config. The bot
    /// <paramref name="character"/>, when given, then adds a small per-character accent.
    /// </summary>
    /// <param name="character">The opponent's persona (null/ignored for the player).</param>
    /// <param name="custom">Custom <c>ArcadeConfig.EngineVoices</c> resolution.</param>
    public static EngineVoice For(CraftTuning tuning, BotCharacter? character, IReadOnlyDictionary<string, EngineVoice>? custom = null)
    {
        // An explicit but unknown name resolves to Standard, not to the speed class. Without a
        // name, MaxSpeed 50 gives Bright, 38 gives Heavy and 44 gives Standard.
        var v = !string.IsNullOrWhiteSpace(tuning.EngineVoice)
            ? ByName(tuning.EngineVoice, custom)
            : tuning.MaxSpeed >= 50f ? Bright
            : tuning.MaxSpeed <= 38f ? Heavy
            : Standard;
        // The persona switch matches names exactly and is case-sensitive. Each arm builds a new
        // record with with. For example, Diesel on Standard gives IdleHz 63, RevHz 216, PulseHz
        // 3.5 and PulseDepth 0.45.
        if (character == null) return v;
        return character.Name switch
        {
            // a lower, throbbing growl.
            "Diesel" => v with { IdleHz = v.IdleHz * 0.90f, RevHz = v.RevHz * 0.90f,
                PulseHz = MaxF(v.PulseHz, 3.5f), PulseDepth = MaxF(v.PulseDepth, 0.45f) },
            // a calmer, gentler voice.
            "Sister Mercy" => v with { Brightness = v.Brightness * 0.85f, NoiseMix = v.NoiseMix * 0.85f },
            // a softer, duller voice.
            "Old Pete" => v with { Brightness = v.Brightness * 0.90f },
            // an electric whirr, a touch brighter.
            "Static" => v with { Whirr = MaxF(v.Whirr, 0.22f), Brightness = MinF(1f, v.Brightness * 1.10f) },
            // a touch higher and brighter.
            "Blaze" => v with { IdleHz = v.IdleHz * 1.08f, RevHz = v.RevHz * 1.08f, Brightness = MinF(1f, v.Brightness * 1.15f) },
            // everyone else keeps the voice of their engine type.
            _ => v,
        };
    }

    /// <summary>
    /// These act as floors and ceilings for the modifiers. Static raises Whirr to at least 0.22,
    /// and Brightness is capped at 1, which only takes effect on voices brighter than about 0.87
    /// under Blaze or 0.91 under Static.
    /// </summary>
    private static float MaxF(float a, float b) => a > b ? a : b;
    private static float MinF(float a, float b) => a < b ? a : b;
}
