using HoverGame.Core;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Progression;
using HoverGame.Core.Settings;
using HoverGame.Game.Adapters;

namespace HoverGame.Game;

/// <summary>
/// Process-lifetime game state shared across screens (in-memory by design; persists to disk on save).
/// </summary>
public static class Session
{
    private static IStorage? _storage;
    private static bool _loaded;

    public static GameSettings Settings { get; set; } = new();
    public static PlayerRecords Records { get; private set; } = new();
    public static PlayerProfile Profile { get; private set; } = new();
    public static PlayerStats Stats { get; private set; } = new();

    public static string SelectedTrackId { get; set; } = "track-01";
    public static string SelectedCraftId { get; set; } = "default";

    /// <summary>Session-only coaching seeding the unranked speed class.</summary>
    public static SpeedClass? SuggestedSpeedClass { get; set; }

    /// <summary>True while a singleplayer race should be bracketed with coaching callouts.</summary>
    public static bool TutorialActive { get; set; }

    /// <summary>Args for a host-from-lobby (Core MP): filled from the lobby, consumed by the race scene later.</summary>
    public static ServerBoot.ServerArgs? PendingHost { get; set; }

    public static IStorage Storage => _storage ??= new GodotStorage();

    /// <summary>Upgrades seam — bundled data; content that fails to load falls back to an empty catalog.</summary>
    private static UpgradeCatalog? _upgrades;

    /// <summary>Research content — hand-authored bundled data; playtest re-pricing = data PR only.</summary>
    private static ResearchCatalog? _research;

    public static UpgradeCatalog Upgrades
    {
        get
        {
            if (_upgrades is null)
            {
                try { _upgrades = GameContent.LoadUpgrades(); }
                catch (ContentLoadException) { _upgrades = new UpgradeCatalog(); }
            }
            return _upgrades;
        }
    }
    public static ResearchCatalog Research => _research ??= GameContent.LoadResearch();

    /// <summary>The fixed grand-prix field paints the player's equipped shell.</summary>
    public static CraftLoadout PlayerLoadout() => PlayerLoadout(SelectedCraftId);

    /// <summary>The paint shows for the craft being flown, not the roster default — the shop lets the
    /// player inspect any craft's parts regardless of which one is active.</summary>
    public static CraftLoadout PlayerLoadout(string craftId)
        => LoadoutRules.Resolve(Profile, Upgrades, craftId, LoadCraftOrDefault(craftId), Research);

    /// <summary>The owned decoration for the given craft, gated on the full craft impact set — see LoadoutRules.</summary>
    public static string PlayerDecoration() => LoadoutRules.DecorationVisual(Profile, Upgrades, SelectedCraftId);

    /// <summary>Logic-core loader shared by the menus and the fixed field — falls back to the bundled
    /// default when a file fails strict validation, so a bad edit can never brick the game.</summary>
    public static CraftTuning LoadCraftOrDefault(string craftId)
    {
        try { return GameContent.LoadCraft(craftId); }
        catch (ContentLoadException) { return GameContent.LoadCraft("default"); }
    }

    public static void EnsureLoaded()
    {
        if (_loaded) return;
        Settings = GameSettings.Load(Storage);
        Records = PlayerRecords.Load(Storage);
        Profile = PlayerProfile.Load(Storage);
        Stats = PlayerStats.Load(Storage);
        // Credit the consumables the pre-feature field actually flew before the force-normalise
        // below can empty those slots; persist only when something changed.
        if (UpgradeRules.GrandfatherConsumables(Upgrades, Profile)) SaveProfile();
        SelectedTrackId = Settings.TrackId;
        SelectedCraftId = Settings.CraftId;
        _loaded = true;
    }

    /// <summary>Settle field consumables (race-lounge-only purchases) once, after a race leaves the
    /// field. Counts are read AT THE SOURCE by the caller — the starting allocation and ammo left in the pool — so
    /// this stays model-local and savegame-trust safe; wreck abandonments settle the flag while this finishing path
    /// runs before the post-race menu. `-1`s mean an unknown (stubbed/missing) field node: nothing consumed.</summary>
    public static void SettleConsumables(string craftId, int startingAmmo, int remainingAmmo)
    {
        if (startingAmmo < 0 || remainingAmmo < 0) return;
        int fired = startingAmmo - remainingAmmo;
        string equipped = Profile.GetEquipped(craftId, "distraction");
        // Mid-race equips are live: settle against the CURRENT equip, so a crate swap consumes the
        // stock the pilot actually fired (ConsumeStock clamps; any legacy locked stock takes the firing before
        // purchased stock).
        if (fired <= 0 || equipped.Length == 0) return;
        Profile.ConsumeStock(equipped, fired);
        SaveProfile();
    }

    public static void SaveSettings() => Session.Settings.Save(Session.Storage);
    public static void SaveRecords() => Session.Records.Save(Session.Storage);
    public static void SaveProfile() => Session.Profile.Save(Session.Storage);
    public static void SaveStats() => Session.Stats.Save(Session.Storage);
}
