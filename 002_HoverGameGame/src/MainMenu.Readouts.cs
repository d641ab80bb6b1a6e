/*
 * Fills in the main menu's labels and buttons from the session's settings, profile and records,
 * and supplies shared widget and display-name helpers. Refresh works out the selected track's
 * unlock state and entry fee, and from them sets the race button's text and enabled state. Content
 * lookups fall back to the raw id when a track or craft fails to load. The mute toggle remembers
 * the master volume from before muting so that unmuting can restore it.
 */
using System.Linq;
using Godot;
using HoverGame.Game.Adapters;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Progression;
using HoverGame.Core.Settings;
using HoverGame.Core.Racing;
using HoverGame.Game.Ui;

namespace HoverGame.Game;

/// <summary>
/// The front door: track / craft choice, settings, play, and the achievement
/// showcase.
/// </summary>
public partial class MainMenu : Control
{
    private void Refresh()
    {
        // The race button is used as a marker that the UI has been built, so calls made before
        // then do nothing.
        if (_raceButton == null)
        {
            return;
        }
        var track = TryLoadTrack(Session.SelectedTrackId);
        // A track that fails to load is treated as unlocked and shown under its raw id, with no
        // lock hint or fee.
        var state = track == null ? UnlockState.Unlocked : UnlockRules.Evaluate(track, Session.Profile);
        var name = track?.DisplayName ?? Session.SelectedTrackId;
        _trackLabel.Text = name + (state == UnlockState.Unlocked ? "" : "  (locked)");
        _craftLabel.Text = CraftName(Session.SelectedCraftId);

        _difficulty.Text = $"Difficulty:  {Session.Settings.Difficulty}";
        _opponents.Text = $"Opponents:  {Session.Settings.BotCount}";
        _mode.Text = "Mode:  " + Session.Settings.Mode switch
        {
            RaceMode.TimeTrial => "Time Trial (ghost)",
            RaceMode.Expedition => "Expedition (escort)",
            _ => "Race",
        };
        // The opponent count and rival buttons are disabled outside Standard mode.
        _opponents.Disabled = Session.Settings.Mode != RaceMode.Standard;   // timed modes race alone
        var charSel = Session.Settings.BotCharacter;
        // "Mixed", or any name not in the roster, gets the generic tooltip.
        var blurb = charSel.Equals("Mixed", System.StringComparison.OrdinalIgnoreCase)
            ? "a varied field"
            : BotCharacter.Roster.FirstOrDefault(c => c.Name.Equals(charSel, System.StringComparison.OrdinalIgnoreCase))?.Blurb
              ?? "a varied field";
        _botCharacter.Text = "Rivals:  " + charSel;
        _botCharacter.TooltipText = blurb;
        _botCharacter.Disabled = Session.Settings.Mode != RaceMode.Standard;
        var raceRouteId = TrackRoutes.EffectiveId(Session.SelectedTrackId, Session.Settings.Direction);
        // Best times are stored per track-and-direction route, so reverse runs have their own
        // record and are marked "(rev)".
        _best.Text = Session.Records.TryGetBestRace(raceRouteId, out var bestTime)
            ? "Best  " + Hud.FormatTime(bestTime) + (Session.Settings.Direction == TrackDirection.Reverse ? " (rev)" : "")
            : "Best  —";
        _coins.Text = $"{Session.Profile.Coins}";

        // An entry fee is only computed for an unlocked track; locked and purchasable tracks are
        // charged 0 here.
        int fee = track != null && state == UnlockState.Unlocked ? EconomyRules.EntryFee(track, Session.Profile) : 0;
        bool canAfford = fee <= Session.Profile.Coins;
        // Priority: a lock hint comes first, then no text when the race is free, then the fee,
        // with the shortfall shown if the player cannot afford it.
        _lockInfo.Text = track == null ? "" : state != UnlockState.Unlocked
            ? LockHint(track, state)
            : fee <= 0 ? "" : canAfford ? $"Entry fee: {fee} coins" : $"Entry fee: {fee} coins — need {fee - Session.Profile.Coins} more (free-tier tracks are free)";
        // The null-forgiving operator is sound because a null track always yields Unlocked, so
        // Purchasable implies the track loaded.
        _raceButton.Text = state == UnlockState.Purchasable
            ? $"UNLOCK  ({track!.Unlock.Cost} coins)"
            : state is UnlockState.Locked or UnlockState.Visible ? "LOCKED" : (fee > 0 ? $"RACE  ·  fee {fee}" : "RACE");
        // A purchasable track keeps the button enabled so the press can buy it; locked or visible
        // tracks, or an unaffordable fee, disable it.
        _raceButton.Disabled = state is UnlockState.Locked or UnlockState.Visible || (fee > 0 && !canAfford);
    }

    private static string LockHint(TrackData td, UnlockState state)
    {
        UnlockData u = td.Unlock;
        if (state == UnlockState.Purchasable)
        {
            return $"Unlock for {u.Cost} coins";
        }
        // Only requirements the profile has not met yet are listed.
        var parts = new System.Collections.Generic.List<string>();
        foreach (var t in u.RequiredTracks)
        {
            if (!Session.Profile.HasCompleted(t))
            {
                parts.Add("finish " + TrackName(t));
            }
        }
        foreach (var a in u.RequiredAchievements)
        {
            if (!Session.Profile.HasAchievement(a))
            {
                parts.Add("earn “" + AchievementName(a) + "”");
            }
        }
        // The coin shortfall is mentioned only when every track and achievement requirement is
        // met.
        if (parts.Count == 0 && u.Cost > Session.Profile.Coins)
        {
            parts.Add($"{u.Cost} coins (have {Session.Profile.Coins})");
        }
        return parts.Count == 0 ? "" : "Locked: " + string.Join(", ", parts);
    }

    private static string FormatPlaytime(double seconds)
    {
        // Fractional seconds are truncated; for example, 3725 seconds gives h=1 and m=2, shown as
        // "1h 2m", and 59 seconds shows as "0m".
        int s = (int)seconds;
        int h = s / 3600, m = (s % 3600) / 60;
        return h > 0 ? $"{h}h {m}m" : $"{m}m";
    }

    private static string ColorblindName(ColorblindMode mode) => mode switch
    {
        ColorblindMode.Protanopia => "Protanopia",
        ColorblindMode.Deuteranopia => "Deuteranopia",
        ColorblindMode.Tritanopia => "Tritanopia",
        _ => "Off",
    };

    /// <summary>
    /// Like CraftName below, a content load failure falls back to the id instead of throwing into
    /// the UI.
    /// </summary>
    private static string TrackName(string id)
    {
        try
        {
            return GameContent.LoadTrack(id).DisplayName;
        }
        catch (ContentLoadException)
        {
            return id;
        }
    }

    private static TrackData? TryLoadTrack(string id)
    {
        try
        {
            return GameContent.LoadTrack(id);
        }
        catch (ContentLoadException)
        {
            return null;
        }
    }

    private static string AchievementName(string id) => Achievements.ById(id)?.Name ?? id;

    private static string CraftName(string id)
    {
        try
        {
            return GameContent.LoadCraft(id).DisplayName;
        }
        catch (ContentLoadException)
        {
            return id;
        }
    }

    private static Label Title(string text, int size, Color color)
    {
        var l = new Label
        {
            Text = text,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(size));
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    private Button MenuButton(string text)
    {
        // Every menu button plays the "ui" click on press, so the handlers wired elsewhere do not
        // play it themselves.
        var b = new Button { Text = text };
        b.AddThemeFontSizeOverride("font_size", Ui.UiTheme.Scaled(24));
        b.CustomMinimumSize = new Vector2(0f, 44f);
        b.Pressed += () => _audio.PlayOneShot("ui");
        return b;
    }

    private void ApplyVolumes()
    {
        // The mute icon is resynced after every volume change, so muting through the settings
        // sliders also updates it.
        _audio.SetVolumes(Session.Settings.MasterVolume, Session.Settings.MusicVolume, Session.Settings.SfxVolume, 0.90f);
        RefreshMuteButton();
    }

    /// <summary>Mute / unmute. Remembers the prior level so un-muting restores it.</summary>
    private void ToggleMute()
    {
        _audio.PlayOneShot("ui");
        float next;
        // A master volume at or below 0.001 counts as muted, the same threshold RefreshMuteButton
        // uses.
        if (Session.Settings.MasterVolume <= 0.001f)
        {
            // If no earlier level was remembered, unmuting restores 0.8.
            next = _preMuteVolume > 0.001f ? _preMuteVolume : 0.8f;
        }
        else
        {
            // Example: muting at 0.6 stores 0.6, and the next toggle restores 0.6.
            _preMuteVolume = Session.Settings.MasterVolume;
            next = 0f;
        }
        Session.Settings = Session.Settings with { MasterVolume = next };
        Session.SaveSettings();
        ApplyVolumes();
        RefreshSettings();
    }

    private void RefreshMuteButton()
    {
        if (_muteBtn == null)
        {
            return;
        }
        bool muted = Session.Settings.MasterVolume <= 0.001f;
        _muteBtn.Icon = Icon(muted ? "sound-off" : "sound-on");
        _muteBtn.TooltipText = muted ? "Muted — tap for sound" : "Sound on — tap to mute";
    }
}
