/*
 * Runs the garage screen. A left column shows the craft on a turning 3D stand in its own world,
 * with its identity, traits, loadout summary and ownership or buy line. A scrolling right column
 * holds a craft switcher, equipment and appearance slots, and a shop grouped by category. Open
 * loads the catalogue and the craft list and picks a craft. Every action (switch, buy, equip,
 * move, tune, sell, paint) changes Session.Profile or Session.Settings, saves at once when the
 * rule call succeeds, then calls Refresh, which rebuilds the labels, the preview and every row
 * from the profile. _kitCraftId is the shared state that tells every method which craft's slots
 * and paint it reads or writes, and the dialogs built once in _Ready report back through the
 * pending fields and _paintingEngine, which must be set before a dialog opens.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Progression;
using HoverGame.Game.Visuals;

namespace HoverGame.Game.Ui;

/// <summary>
/// The garage — where the cash you get racing becomes a better craft. One craft is in the shop
/// at a time: its model turns on a stand beside what's bolted to it, and each fitted part shows
/// how well it suits the craft. Buying saves straight away.
/// </summary>
public partial class GarageScreen : Control
{
    /// <summary>
    /// Raised only by the BACK button. The screen does not hide itself, so the listener decides
    /// what happens next.
    /// </summary>
    [Signal] public delegate void BackRequestedEventHandler();

    /// <summary>The craft being worked on in the garage.</summary>
    private string _kitCraftId = "default";
    /// <summary>
    /// An empty catalogue until Open loads one. Open also falls back to an empty catalogue when
    /// loading throws ContentLoadException.
    /// </summary>
    private UpgradeCatalog _catalog = new();
    /// <summary>
    /// Craft ids in listing order, refilled by Open. CycleCraft walks this list with wrap-around.
    /// </summary>
    private readonly List<string> _craftIds = new();

    /// <summary>
    /// The labels and containers below are created by the Build* methods that _Ready calls, and
    /// Refresh rewrites them. The null! initialisers mean they must not be touched before _Ready
    /// has run.
    /// </summary>
    private Label _coins = null!;
    private Label _craftName = null!;
    private Label _identity = null!;
    private Label _prosCons = null!;
    private Label _loadoutImpact = null!;
    private Label _ownLine = null!;
    private Button _buyCraft = null!;
    private Label _status = null!;
    private VBoxContainer _slots = null!;
    private VBoxContainer _cosmetics = null!;
    private VBoxContainer _list = null!;
    private ScrollContainer _scroll = null!;
    private GraphScreen _techTree = null!;
    private SubViewport _viewport = null!;
    /// <summary>
    /// The model currently sitting on the stand. RebuildPreview and OnPaintPreview free it and
    /// build a new one, and it stays null until the first build.
    /// </summary>
    private CraftVisual? _preview;
    /// <summary>
    /// This pivot is what _Process turns. Models are parented to it, so the spin carries on across
    /// every rebuild of the model.
    /// </summary>
    private Node3D _previewPivot = null!;

    private ConfirmationDialog _moveConfirm = null!;
    /// <summary>
    /// The slot and part that a confirmed move will equip. RequestEquip fills them just before the
    /// move dialog opens, and DoPendingMove clears them after use.
    /// </summary>
    private string _pendingSlot = "", _pendingUpgrade = "";

    private ConfirmationDialog _sellConfirm = null!;
    /// <summary>
    /// The part to sell once the sell dialog is confirmed. DoPendingSell empties it before acting.
    /// </summary>
    private string _pendingSell = "";

    private UpgradePickerDialog _picker = null!;
    private ColorPickerDialog _paintDialog = null!;
    /// <summary>
    /// Tells OnPaintChosen and OnPaintPreview whether the shared colour dialog is painting the
    /// engines (true) or the hull (false). Each PAINT button sets it before opening the dialog.
    /// </summary>
    private bool _paintingEngine;

    /// <summary>Hull colour when no paint is set.</summary>
    private static readonly Color StockHullColor = new(0.3f, 0.7f, 1f);

    /// <summary>Slots a picker can be opened on for headless checks.</summary>
    private static readonly string[] SlotKeys =
        { "weapon", "shield", "distraction", "perk", "launcher", "decoration", "paint", "underglow", "decal" };

    /// <summary>
    /// Shop headings in display order, each matched against UpgradeNode.Category. RebuildList walks
    /// them in this order, and catalogue nodes in no listed category go under OTHER.
    /// </summary>
    private static readonly (string Category, string Title)[] BuyGroups =
    {
        ("performance", "PERFORMANCE"), ("survival", "SURVIVAL"),
        ("weapon", "WEAPONS"), ("launcher", "LAUNCHERS"), ("shield", "SHIELDS"),
        ("distraction", "DISTRACTIONS"), ("finish", "FINISHES"),
        ("underglow", "UNDERGLOW"), ("decal", "DECALS"), ("decoration", "DECORATION"),
    };

    /// <summary>Cosmetic slots (paint/underglow/decal/decoration): they get no compatibility
    /// score and live apart from the weapons.</summary>
    private static bool IsCosmetic(string slot) =>
        slot is "decoration" or "paint" or "underglow" or "decal";

    /// <summary>
    /// Builds the whole control tree once: background, both columns, the full-screen graph screen
    /// and four dialogs. All are added as children, so they go when the screen does. The screen
    /// starts hidden until Open.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Visible = false;

        var bg = new ColorRect { Color = new Color(0.06f, 0.08f, 0.12f) };
        bg.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(bg);

        var margin = new MarginContainer();
        margin.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Applies the same 18-pixel margin on all four sides.
        foreach (var m in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
        {
            margin.AddThemeConstantOverride(m, 18);
        }
        AddChild(margin);

        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 20);
        margin.AddChild(row);

        row.AddChild(BuildPreviewColumn());
        row.AddChild(BuildLoadoutColumn());

        _techTree = new GraphScreen();
        // Backing out of the graph screen only hides it, so the garage underneath is shown
        // unchanged.
        _techTree.BackRequested += () => _techTree.Visible = false;
        AddChild(_techTree);

        _moveConfirm = new ConfirmationDialog { Title = "Move part?", OkButtonText = "Move" };
        // Only OK runs the pending move. Cancelling leaves the fields until the next RequestEquip
        // overwrites them.
        _moveConfirm.Confirmed += DoPendingMove;
        AddChild(_moveConfirm);

        _sellConfirm = new ConfirmationDialog { Title = "Sell part?", OkButtonText = "Sell" };
        _sellConfirm.Confirmed += DoPendingSell;
        AddChild(_sellConfirm);

        _picker = new UpgradePickerDialog();
        // Every pick, including the empty "None" option, goes through RequestEquip, so moving a
        // part off another craft is confirmed first.
        _picker.Picked += (slot, id) => RequestEquip(slot, id);
        AddChild(_picker);

        _paintDialog = new ColorPickerDialog();
        _paintDialog.Chosen += OnPaintChosen;
        // Previewing rebuilds the model from the wheel's current values without saving, while
        // Chosen saves them.
        _paintDialog.Previewing += OnPaintPreview;
        // Cancelling reverts the live preview to the saved paintwork.
        _paintDialog.Canceled += () => RebuildPreview(KitCraft());
        AddChild(_paintDialog);
    }

    /// <summary>
    /// Builds the left column: the title, then a 360×320 SubViewport whose own 3D world holds the
    /// light, camera and turning pivot, then the craft labels and buy button that Refresh fills in.
    /// </summary>
    private Control BuildPreviewColumn()
    {
        var col = new VBoxContainer { CustomMinimumSize = new Vector2(380, 0) };
        col.AddThemeConstantOverride("separation", 8);
        col.AddChild(Title("GARAGE", 40, UiTheme.Accent));

        var viewportContainer = new SubViewportContainer { Stretch = true, CustomMinimumSize = new Vector2(360, 320) };
        // OwnWorld3D keeps the preview's nodes out of the game's main 3D world. The Always update
        // mode redraws every frame, so the spin shows even when nothing else changes.
        _viewport = new SubViewport { Size = new Vector2I(360, 320), OwnWorld3D = true, TransparentBg = false };
        _viewport.RenderTargetUpdateMode = SubViewport.UpdateMode.Always;
        viewportContainer.AddChild(_viewport);
        col.AddChild(viewportContainer);

        var env = new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.09f, 0.12f, 0.17f),
                AmbientLightColor = new Color(0.5f, 0.55f, 0.65f),
                AmbientLightEnergy = 1f,
            },
        };
        _viewport.AddChild(env);
        var sun = new DirectionalLight3D { RotationDegrees = new Vector3(-50f, -40f, 0f) };
        _viewport.AddChild(sun);
        var cam = new Camera3D { Fov = 40f };
        _viewport.AddChild(cam);
        // The camera sits 2.4 up and 6.5 back and looks at a point 0.4 above the pivot. The model
        // turning on the pivot therefore stays centred in view.
        cam.LookAtFromPosition(new Vector3(0f, 2.4f, 6.5f), new Vector3(0f, 0.4f, 0f));

        _previewPivot = new Node3D();
        _viewport.AddChild(_previewPivot);

        // These labels are created blank and get their text from Refresh.
        _craftName = Title("", 26, Colors.White);
        col.AddChild(_craftName);

        _identity = Title("", 15, new Color(0.7f, 0.85f, 1f));
        col.AddChild(_identity);

        _prosCons = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _prosCons.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(14));
        col.AddChild(_prosCons);

        // Holds the LoadoutImpact summary: the part effects added up, in accent colour.
        _loadoutImpact = new Label
        {
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _loadoutImpact.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(13));
        _loadoutImpact.AddThemeColorOverride("font_color", UiTheme.Accent);
        col.AddChild(_loadoutImpact);

        _ownLine = Title("", 16, UiTheme.Gold);
        col.AddChild(_ownLine);

        // The text, visibility and enabled state of this button are set by Refresh for each craft.
        _buyCraft = MakeButton("");
        _buyCraft.Pressed += BuyCraft;
        col.AddChild(_buyCraft);

        return col;
    }

    /// <summary>
    /// Builds the right column inside a scroll container with horizontal scrolling off, so the
    /// column only grows downward. It returns the scroll container, which is also kept in _scroll
    /// for ScrollToForTesting.
    /// </summary>
    private Control BuildLoadoutColumn()
    {
        var scroll = _scroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var col = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        col.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(col);

        _coins = Title("", 20, UiTheme.Gold);
        col.AddChild(_coins);

        // Craft switcher — arrows walk the craft list; the model turns on the stand.
        var pick = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        pick.AddThemeConstantOverride("separation", 8);
        var prev = MakeButton("◀");
        prev.CustomMinimumSize = new Vector2(54, 40);
        // −1 and +1 step backwards and forwards through _craftIds in CycleCraft, wrapping at both
        // ends.
        prev.Pressed += () => CycleCraft(-1);
        var next = MakeButton("▶");
        next.CustomMinimumSize = new Vector2(54, 40);
        next.Pressed += () => CycleCraft(+1);
        var tag = new Label { Text = "Craft", VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        tag.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(18));
        pick.AddChild(prev);
        pick.AddChild(tag);
        pick.AddChild(next);
        col.AddChild(pick);
        col.AddChild(new HSeparator());

        // Chassis fits — this craft's slots, and what each holds.
        col.AddChild(Title("LOADOUT", 20, new Color(0.7f, 0.9f, 1f)));
        // _slots takes the equipment rows and _cosmetics the appearance rows. AddSlot chooses
        // between them with IsCosmetic.
        _slots = new VBoxContainer();
        _slots.AddThemeConstantOverride("separation", 6);
        col.AddChild(_slots);
        col.AddChild(new HSeparator());

        // Cosmetics — paintwork, a hull glow, a decal, a decoration.
        col.AddChild(Title("APPEARANCE", 20, new Color(0.85f, 0.8f, 1f)));
        _cosmetics = new VBoxContainer();
        _cosmetics.AddThemeConstantOverride("separation", 6);
        col.AddChild(_cosmetics);

        // Reports the outcome of the last action. Open and CycleCraft clear it.
        _status = Title("", 14, new Color(1f, 0.7f, 0.6f));
        col.AddChild(_status);
        col.AddChild(new HSeparator());

        col.AddChild(Title("UPGRADES", 20, new Color(0.7f, 0.9f, 1f)));
        // Holds the shop rows that RebuildList builds under their group headings.
        _list = new VBoxContainer();
        _list.AddThemeConstantOverride("separation", 6);
        col.AddChild(_list);
        col.AddChild(new HSeparator());

        // The two graphs. Each opens full-screen; back out to garage.
        var upgradesBtn = MakeButton("TECH TREE");
        upgradesBtn.Pressed += () => _techTree.OpenUpgrades();
        col.AddChild(upgradesBtn);

        var researchBtn = MakeButton("RESEARCH");
        researchBtn.Pressed += () => _techTree.OpenResearch();
        col.AddChild(researchBtn);

        var back = MakeButton("BACK");
        back.Pressed += () => EmitSignal(SignalName.BackRequested);
        col.AddChild(back);

        return scroll;
    }

    /// <summary>Reload content and show the garage.</summary>
    public void Open()
    {
        // A missing or broken upgrade file leaves the shop empty rather than stopping the screen
        // from opening.
        try { _catalog = GameContent.LoadUpgrades(); }
        catch (ContentLoadException) { _catalog = new UpgradeCatalog(); }
        _craftIds.Clear();
        _craftIds.AddRange(GameContent.ListCraft());
        // Keeps the session's selected craft when it is listed. Otherwise it falls back to the
        // first listed craft, or to "default" when the list is empty.
        _kitCraftId = _craftIds.Contains(Session.SelectedCraftId) ? Session.SelectedCraftId
            : _craftIds.Count > 0 ? _craftIds[0] : "default";
        Visible = true;
        _status.Text = "";
        // Refresh draws everything for the chosen craft.
        Refresh();
    }

    public override void _Process(double delta)
    {
        // The pivot is null before _Ready, and the stand only turns while the screen is shown.
        if (Visible && _previewPivot != null)
        {
            // RotateY takes radians, so 0.6 per second gives one full turn in about 10.5 seconds
            // (2π / 0.6).
            _previewPivot.RotateY((float)delta * 0.6f);
        }
    }

    /// <summary>Load the craft being worked on, or the default model.</summary>
    private CraftTuning KitCraft() => Session.LoadCraftOrDefault(_kitCraftId);

    /// <summary>Switch between crafts. Owned ones load at once (and become what's flown);
    /// anything else is shown but the buy stands in the way.</summary>
    private void CycleCraft(int dir)
    {
        // With no craft listed there is nothing to step to, and the modulo below would divide by
        // zero.
        if (_craftIds.Count == 0)
        {
            return;
        }
        int i = _craftIds.IndexOf(_kitCraftId);
        // A craft id that is not in the list, for example "default" when it isn't listed, starts
        // the walk from index 0.
        if (i < 0)
        {
            i = 0;
        }
        // Adding Count before the modulo keeps the index non-negative. With 4 craft, i = 0 and dir
        // = −1, (0 − 1 + 4) % 4 = 3, which is the last craft.
        _kitCraftId = _craftIds[(i + dir + _craftIds.Count) % _craftIds.Count];
        _status.Text = "";
        // Only an owned craft becomes the selected one and is written to settings. A locked craft
        // is only shown, and the craft flown before stays selected.
        if (CraftUnlockRules.IsOwned(KitCraft(), Session.Profile))
        {
            Session.SelectedCraftId = _kitCraftId;
            Session.Settings = Session.Settings with { CraftId = _kitCraftId };
            Session.SaveSettings();
        }
        Refresh();
    }

    private void BuyCraft()
    {
        // TryPurchase decides whether the purchase goes through. On failure nothing is saved, and
        // Refresh just redraws the current state.
        if (CraftUnlockRules.TryPurchase(KitCraft(), Session.Profile))
        {
            Session.SaveProfile();
            // Owning it is what makes it the one to fly from now on.
            Session.SelectedCraftId = _kitCraftId;
            Session.Settings = Session.Settings with { CraftId = _kitCraftId };
            Session.SaveSettings();
        }
        Refresh();
    }

    /// <summary>
    /// Redraws everything for the craft on the stand from the profile and catalogue: labels, the
    /// buy button, the preview, the slot rows and the shop list. Every action handler calls it
    /// after changing state.
    /// </summary>
    private void Refresh()
    {
        CraftTuning craft = KitCraft();
        UnlockState state = CraftUnlockRules.Evaluate(craft, Session.Profile);
        bool owned = state == UnlockState.Unlocked;

        _coins.Text = $"Coins:  {Session.Profile.Coins}";
        _craftName.Text = craft.DisplayName;
        // Joins manufacturer and product line with a dot separator only when the line is set. For
        // example, manufacturer "M" and line "L" read "M  ·  L".
        string made = string.IsNullOrEmpty(craft.Manufacturer) ? "" : craft.Manufacturer;
        string line = string.IsNullOrEmpty(craft.ProductLine) ? "" : "  ·  " + craft.ProductLine;
        _identity.Text = (made + line).Trim();
        _prosCons.Text = ProsCons(craft);
        _loadoutImpact.Text = LoadoutImpact(craft);
        // Shows one of three states: OWNED, the cost when purchasable, or LOCKED.
        _ownLine.Text = owned ? "OWNED"
            : state == UnlockState.Purchasable ? $"{craft.Unlock.Cost} coins" : "LOCKED";

        // The buy button is hidden once the craft is owned. While the craft is locked, the button
        // shows LockHint's list of what is missing and stays disabled, so only a purchasable craft
        // can be bought.
        _buyCraft.Visible = !owned;
        if (!owned)
        {
            _buyCraft.Text = state == UnlockState.Purchasable
                ? $"BUY  ({craft.Unlock.Cost})" : LockHint(craft);
            _buyCraft.Disabled = state != UnlockState.Purchasable;
        }

        RebuildPreview(craft);
        RebuildSlots(craft, owned);
        RebuildList();
    }

    /// <summary>A craft's character on the shop card: what it's good at, what it costs you.</summary>
    private static string ProsCons(CraftTuning c)
    {
        // Writes pros with a plus sign and cons with a minus sign, one per line.
        var sb = new StringBuilder();
        foreach (var p in c.Pros)
        {
            sb.Append("＋ ").Append(p).Append('\n');
        }
        foreach (var p in c.Cons)
        {
            sb.Append("－ ").Append(p).Append('\n');
        }
        // Only what differs from stock is worth a line.
        string surv = SurvivalLine(c);
        if (surv.Length > 0)
        {
            sb.Append('\n').Append("◆ ").Append(surv);
        }
        // TrimEnd drops the last newline when there is no survival line.
        return sb.ToString().TrimEnd();
    }

    /// <summary>What this craft can endure, against stock — or "" when it's stock.</summary>
    private static string SurvivalLine(CraftTuning c)
    {
        // A craft with no survival block reads as stock.
        CraftSurvivalTuning? s = c.Survival;
        if (s == null)
        {
            return "";
        }
        var bits = new System.Collections.Generic.List<string>();
        // A damage scale within ±2% of 1 counts as stock. 0.85 gives "Armoured (−15% damage)",
        // 1.10 gives "Fragile (+10% damage)", and 1.01 adds nothing.
        if (s.DamageScale < 0.98f)
        {
            bits.Add($"Armoured (−{(1f - s.DamageScale) * 100f:0}% damage)");
        }
        else if (s.DamageScale > 1.02f)
        {
            bits.Add($"Fragile (+{(s.DamageScale - 1f) * 100f:0}% damage)");
        }
        // Fuel and integrity are shown as whole numbers whenever they are set, without any
        // comparison to stock.
        if (s.FuelCapacity is float fuel)
        {
            bits.Add($"{fuel:0} fuel tank");
        }
        if (s.MaxIntegrity is float integrity)
        {
            bits.Add($"{integrity:0} integrity");
        }
        // The burn scale uses the same ±2% band as damage.
        if (s.BurnScale < 0.98f)
        {
            bits.Add("efficient engine");
        }
        else if (s.BurnScale > 1.02f)
        {
            bits.Add("thirsty engine");
        }
        // With no bits the result is "", which ProsCons treats as stock.
        return string.Join(" · ", bits);
    }

    /// <summary>What everything bolted on, bought or equipped along the way, adds up to.</summary>
    private string LoadoutImpact(CraftTuning craft)
    {
        // Resolves the combined effect of every part the profile gives this craft. Only
        // multipliers more than 0.005 away from 1 are listed, followed by the ability slots that
        // are filled.
        CraftLoadout loadout = LoadoutRules.Resolve(Session.Profile, _catalog, _kitCraftId, craft);
        var parts = new System.Collections.Generic.List<string>();
        AddPct(parts, "Top speed", loadout.Perf.MaxSpeedMul);
        AddPct(parts, "Thrust", loadout.Perf.ThrustMul);
        AddPct(parts, "Handling", loadout.Perf.SteerMul);
        AddPct(parts, "Boost", loadout.Perf.BoostMul);
        AddPct(parts, "Tank", loadout.Survival.FuelCapacityMul);
        AddPct(parts, "Integrity", loadout.Survival.MaxIntegrityMul);
        if (Mathf.Abs(loadout.Survival.DamageScaleMul - 1f) > 0.005f)
        {
            // Damage is a multiplier on damage taken. 0.9 shows "Damage [−10%]".
            parts.Add("Damage [" + Signed((loadout.Survival.DamageScaleMul - 1f) * 100f) + "]");
        }
        if (loadout.Weapon != null) parts.Add("Weapon ✓");
        if (loadout.Projectile != null) parts.Add("Projectile ✓");
        if (loadout.Shield != null) parts.Add("Shield ✓");
        if (loadout.Distraction != null) parts.Add("Distraction ✓");
        // When nothing differs from stock, the label reads "Loadout:  stock".
        return parts.Count == 0 ? "Loadout:  stock"
            : "Loadout:   " + string.Join("    ·    ", parts);
    }

    private static void AddPct(System.Collections.Generic.List<string> parts, string label, float mul)
    {
        // The 0.005 band hides rounding noise. 1.004 is skipped, and 1.12 becomes "Top speed
        // [+12%]".
        if (Mathf.Abs(mul - 1f) > 0.005f)
        {
            parts.Add(label + " [" + Signed((mul - 1f) * 100f) + "]");
        }
    }

    /// <summary>
    /// Writes the sign by hand with the typographic minus used elsewhere on the card. 1.25 gives
    /// "+25%" and 0.8 gives "−20%", rounded to whole percent.
    /// </summary>
    private static string Signed(float pct) =>
        (pct >= 0 ? "+" : "−") + $"{Mathf.Abs(pct):0}%";

    /// <summary>
    /// Lists every unmet unlock condition in a fixed order: tracks, achievements, artifacts, then
    /// other craft. The coin cost is named only when none of those are missing. When nothing is
    /// listed, it returns plain "LOCKED".
    /// </summary>
    private string LockHint(CraftTuning craft)
    {
        UnlockData u = craft.Unlock;
        var needed = new System.Collections.Generic.List<string>();
        foreach (string track in u.RequiredTracks)
        {
            if (!Session.Profile.HasCompleted(track))
            {
                needed.Add("finish " + TrackName(track));
            }
        }
        foreach (string id in u.RequiredAchievements)
        {
            if (!Session.Profile.HasAchievement(id))
            {
                // Achievement ids are shown as they are, in curly quotes.
                needed.Add("earn “" + id + "”");
            }
        }
        foreach (string id in u.RequiredArtifacts)
        {
            if (!Session.Profile.HasArtifact(id))
            {
                needed.Add("recover the " + Artifacts.NameOf(id));
            }
        }
        foreach (string id in u.RequiredCraft)
        {
            if (!Session.Profile.OwnsCraft(id))
            {
                // Required craft are named by their id.
                needed.Add("own " + id);
            }
        }
        if (needed.Count == 0 && u.Cost > Session.Profile.Coins)
        {
            needed.Add($"{u.Cost} coins");
        }
        return needed.Count > 0 ? "Need: " + string.Join(", ", needed) : "LOCKED";
    }

    /// <summary>
    /// Uses the track's display name, or the raw id when the track can't be loaded.
    /// </summary>
    private static string TrackName(string id)
    {
        try { return GameContent.LoadTrack(id).DisplayName; }
        catch (ContentLoadException) { return id; }
    }

    private void RebuildPreview(CraftTuning craft)
    {
        // The pivot does not exist before _Ready.
        if (_previewPivot == null)
        {
            return;
        }
        // QueueFree removes the old model at the end of the frame, so the new one is added without
        // waiting.
        _preview?.QueueFree();
        CraftLoadout loadout = LoadoutRules.Resolve(Session.Profile, _catalog, _kitCraftId, craft);
        // Only the stand spins; the model itself sits still on it.
        _preview = CraftVisual.Build(StockHullColor, craft, Session.Settings.VfxQuality, loadout);
        _previewPivot.AddChild(_preview);
    }

    /// <summary>
    /// Clears both row containers, then rebuilds the rows in a fixed order: equipment rows go into
    /// _slots, and paint, underglow, decal and decoration go into _cosmetics.
    /// </summary>
    private void RebuildSlots(CraftTuning craft, bool owned)
    {
        foreach (Node child in _slots.GetChildren())
        {
            child.QueueFree();
        }
        foreach (Node child in _cosmetics.GetChildren())
        {
            child.QueueFree();
        }
        // Weapons: one base, plus a second where this craft's mounts allow it.
        AddSlot(craft, owned, "Weapon", "weapon");
        // A craft with no Mounts counts as having one weapon mount, so only a cap of 2 or more
        // adds the "weapon2" row.
        if ((craft.Mounts?.Cap("weapon") ?? 1) >= 2)
        {
            AddSlot(craft, owned, "Weapon 2", "weapon2");
        }
        AddSlot(craft, owned, "Launcher", "launcher");
        AddSlot(craft, owned, "Shield", "shield");
        AddSlot(craft, owned, "Distraction", "distraction");
        AddSlot(craft, owned, "Perk", "perk");
        // Paint is its own row — colour wheel, not a catalogue part.
        AddPaintRow(craft, owned);
        AddSlot(craft, owned, "Underglow", "underglow");
        AddSlot(craft, owned, "Decal", "decal");
        AddSlot(craft, owned, "Decoration", "decoration");
    }

    /// <summary>
    /// Builds one slot row: a label with the fitted part, its stock count, compatibility score and
    /// launcher warning, then CHANGE, plus TUNE and SELL where they apply. Nothing that changes the
    /// craft is active unless it is owned.
    /// </summary>
    private void AddSlot(CraftTuning craft, bool owned, string label, string slot)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);

        // An empty string means nothing is fitted, and every check below relies on Length > 0 for
        // that.
        string equippedId = Session.Profile.GetEquipped(_kitCraftId, slot);
        // The owned parts of the slot's category. Their count decides whether CHANGE has anything
        // to offer.
        var ownedParts = OwnedInCategory(PlayerProfile.CategoryForSlot(slot));

        string score = "";
        // Cosmetics get no score, and a fitted part missing from the catalogue gets none either.
        if (equippedId.Length > 0 && !IsCosmetic(slot))
        {
            UpgradeNode? node = _catalog.ById(equippedId);
            if (node != null)
            {
                // A factor of 0.75 shows "   75%". The part's tuned flag is passed in, so a tuned
                // part scores accordingly.
                float f = CompatibilityRules.Factor(node, craft, Session.Profile.IsTuned(_kitCraftId, equippedId));
                score = $"   {f * 100f:0}%";
            }
        }

        UpgradeNode? equippedNode = _catalog.ById(equippedId);
        // Consumables also show how many remain, for example "  ×3".
        string stock = equippedNode != null && equippedNode.Consumable
            ? $"  ×{Session.Profile.GetStock(equippedId)}" : "";
        string needs = NeedsLauncher(equippedId) ? "   ⚠ needs launcher" : "";
        var l = new Label
        {
            Text = $"{label}:  {NameOf(equippedId)}{stock}{score}{needs}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
        };
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(15));
        row.AddChild(l);

        // With no owned parts in the category, the button shows a dash and stays disabled even on
        // an owned craft.
        var change = MakeButton(ownedParts.Count == 0 ? "—" : "CHANGE");
        change.CustomMinimumSize = new Vector2(110, 38);
        change.Disabled = !owned || ownedParts.Count == 0;
        change.Pressed += () => OpenPicker(slot, label);
        row.AddChild(change);

        // Tune: reshape an off-brand part to this craft for a coin fee.
        if (owned && equippedId.Length > 0 && !IsCosmetic(slot))
        {
            UpgradeNode? node = _catalog.ById(equippedId);
            // TUNE appears only while the factor is below 1, so a part at 100% has no button. It
            // is disabled rather than hidden when coins fall short.
            if (node != null && CompatibilityRules.Factor(node, craft,
                    Session.Profile.IsTuned(_kitCraftId, equippedId)) < 1f)
            {
                int tuneCost = GarageRules.TuneCost(node);
                var tune = MakeButton($"TUNE ({tuneCost})");
                tune.CustomMinimumSize = new Vector2(130, 38);
                tune.Disabled = Session.Profile.Coins < tuneCost;
                // The id is captured when the row is built. Every change ends in Refresh, which
                // rebuilds the row, so the captured id matches what is fitted.
                tune.Pressed += () => TuneSlot(equippedId);
                row.AddChild(tune);
            }
        }

        // Sell: cashing an unwanted part straight back out, where GarageRules.CanSell allows it.
        if (owned && equippedId.Length > 0 && GarageRules.CanSell(Session.Profile, _catalog, equippedId))
        {
            // The refund on the button comes from RefundValue. The sale itself waits for the
            // confirmation dialog.
            int refund = GarageRules.RefundValue(_catalog.ById(equippedId));
            var sell = MakeButton($"SELL ({refund})");
            sell.CustomMinimumSize = new Vector2(120, 38);
            sell.Pressed += () => RequestSell(equippedId);
            row.AddChild(sell);
        }

        (IsCosmetic(slot) ? _cosmetics : _slots).AddChild(row);
    }

    private void RequestSell(string upgradeId)
    {
        _pendingSell = upgradeId;
        // A part that is no longer in the catalogue reads as a refund of 0 in the dialog.
        int refund = _catalog.ById(upgradeId) is { } n ? GarageRules.RefundValue(n) : 0;
        _sellConfirm.DialogText = $"Sell {NameOf(upgradeId)} back for {refund} coins?\n" +
                                  "It will be removed from your craft. This can't be undone.";
        _sellConfirm.PopupCentered();
    }

    private void DoPendingSell()
    {
        // Clearing the pending id before selling means a repeated confirm finds it empty and
        // returns.
        string id = _pendingSell;
        _pendingSell = "";
        if (id.Length == 0)
        {
            return;
        }
        // Sell returns the coins refunded. A result of 0 or less is treated as nothing sold, so
        // nothing is saved and no message is shown, though the screen is still redrawn.
        int refund = GarageRules.Sell(Session.Profile, _catalog, id);
        if (refund > 0)
        {
            Session.SaveProfile();
            _status.Text = $"Sold for {refund} coins.";
        }
        Refresh();
    }

    /// <summary>The paint slot, which works nothing like the equipment slots: it's a colour you
    /// choose, not a catalogue part, and opening it shows the wheel rather than a list.</summary>
    private void AddPaintRow(CraftTuning craft, bool owned)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);

        // 0 is the profile's marker for no paint set, shown as the stock hull colour.
        uint argb = Session.Profile.GetPaintColor(_kitCraftId);
        Color shown = argb != 0 ? CraftVisual.FromArgb(argb) : StockHullColor;

        // Swatch of what's on.
        var swatch = new ColorRect
        {
            Color = shown,
            CustomMinimumSize = new Vector2(24, 24),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        row.AddChild(swatch);

        // A finish key of "" means plain matt and adds nothing to the label. Any other key adds
        // its shop name in lower case, for example " · glitter".
        string finishKey = LoadoutRules.ResolveFinish(Session.Profile, _catalog, _kitCraftId);
        string finishPart = finishKey.Length == 0 ? "" : " · " + FinishLabel(finishKey).ToLower();
        var l = new Label
        {
            Text = (argb != 0 ? "Paint:  custom" : "Paint:  stock") + finishPart,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
        };
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(15));
        row.AddChild(l);

        // The second colour the finish blends with, so the wheel starts from it instead of
        // guessing one off the main colour.
        uint secArgb = finishKey == "glitter" ? Session.Profile.GetSpeckleColor(_kitCraftId)
            : finishKey == "chameleon" ? Session.Profile.GetChameleonColor2(_kitCraftId) : 0u;
        // Only glitter and chameleon carry a second colour. Any other finish, or a stored 0,
        // passes no seed.
        Color? secondarySeed = secArgb == 0 ? null : CraftVisual.FromArgb(secArgb);

        var paint = MakeButton("PAINT");
        paint.CustomMinimumSize = new Vector2(110, 38);
        paint.Disabled = !owned;
        // Clears _paintingEngine so Chosen and Previewing apply to the hull. The colour, finish
        // and seed are captured when the row is built, and Refresh rebuilds the row after every
        // change.
        paint.Pressed += () => { _paintingEngine = false; _paintDialog.Open(shown, OwnedFinishes(), finishKey, secondarySeed); };
        row.AddChild(paint);

        _cosmetics.AddChild(row);

        AddEnginePaintRow(craft, owned);
    }

    /// <summary>The engine blocks are painted separately, or left to match the hull's colour.
    /// Hidden on a craft whose engines are built into the hull.</summary>
    private void AddEnginePaintRow(CraftTuning craft, bool owned)
    {
        // Hull-embedded engines have no separate blocks, so no row is added.
        if (craft.EngineFamily == EngineFamily.Integrated)
        {
            return;
        }

        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);

        uint argb = Session.Profile.GetEnginePaintColor(_kitCraftId);
        uint hullArgb = Session.Profile.GetPaintColor(_kitCraftId);
        Color hullColor = hullArgb != 0 ? CraftVisual.FromArgb(hullArgb) : StockHullColor;
        // An engine colour of 0 means the engines follow the hull, whose own 0 means stock. The
        // swatch then shows the hull's effective colour.
        bool matching = argb == 0;
        Color shown = matching ? hullColor : CraftVisual.FromArgb(argb);

        row.AddChild(new ColorRect
        {
            Color = shown,
            CustomMinimumSize = new Vector2(24, 24),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        });

        var l = new Label
        {
            Text = matching ? "Engines:  match hull" : "Engines:  custom",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
        };
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(15));
        row.AddChild(l);

        // Copies the hull's current colour onto the engines.
        var copy = MakeButton("Copy hull →");
        copy.CustomMinimumSize = new Vector2(110, 38);
        copy.Disabled = !owned;
        // Stores the hull's effective colour as the engine colour, using the stock colour when the
        // hull is unpainted, then saves and redraws.
        copy.Pressed += () =>
        {
            Session.Profile.SetEnginePaintColor(
                _kitCraftId, CraftVisual.ToArgb(hullColor));
            Session.SaveProfile();
            Refresh();
        };
        row.AddChild(copy);

        var paint = MakeButton("PAINT");
        paint.CustomMinimumSize = new Vector2(110, 38);
        paint.Disabled = !owned;
        string resolvedEngineFinish = LoadoutRules.ResolveEngineFinish(Session.Profile, _catalog, _kitCraftId);
        // A resolved "matt" engine finish is passed as "", because the wheel's Matt entry uses the
        // empty key (see OwnedFinishes). Engines get no second-colour seed.
        string engineFinishKey = resolvedEngineFinish == "matt" ? "" : resolvedEngineFinish;
        // Sets _paintingEngine so the wheel's values go to the engine fields.
        paint.Pressed += () => { _paintingEngine = true; _paintDialog.Open(shown, OwnedFinishes(), engineFinishKey); };
        row.AddChild(paint);

        _cosmetics.AddChild(row);
    }

    /// <summary>Finishes on offer in the paint wheel: plain matt, plus every owned finish.</summary>
    private List<(string Key, string Label)> OwnedFinishes()
    {
        // Matt always comes first with the empty key. It is followed by each owned finish upgrade
        // that has a non-empty VisualId, in catalogue order.
        var list = new List<(string Key, string Label)> { ("", "Matt") };
        foreach (UpgradeNode n in _catalog.Nodes)
        {
            if (n.Category == "finish" && Session.Profile.HasUpgrade(n.Id)
                && n.Effect?.VisualId is { Length: > 0 } key)
            {
                list.Add((key, FinishLabel(key)));
            }
        }
        return list;
    }

    /// <summary>The name the shop gives a finish, falling back to a tidied key.</summary>
    private string FinishLabel(string key)
    {
        // The first finish node with this visual id wins. Its display name loses " Finish" and "
        // Flake", so "Chrome Finish" becomes "Chrome".
        foreach (UpgradeNode n in _catalog.Nodes)
        {
            if (n.Category == "finish" && n.Effect?.VisualId == key)
            {
                return n.DisplayName.Replace(" Finish", "").Replace(" Flake", "");
            }
        }
        // With no match, "" reads "Matt", and another key is capitalised, so "pearl" becomes
        // "Pearl".
        return key.Length == 0 ? "Matt" : char.ToUpper(key[0]) + key[1..];
    }

    /// <summary>One call for the whole finish: the colours and the look of it (including the
    /// second colour, which the profile keeps separately).</summary>
    private void OnPaintChosen(Color color, string finish, Color secondary, bool stock)
    {
        // Stock resets engine paint to 0 with an empty finish. A custom engine paint with the Matt
        // (empty) finish is stored as "matt", which AddEnginePaintRow turns back into "" when
        // seeding the wheel.
        if (_paintingEngine)
        {
            Session.Profile.SetEnginePaintColor(_kitCraftId, stock ? 0u : CraftVisual.ToArgb(color));
            Session.Profile.SetEnginePaintFinish(_kitCraftId, stock ? "" : (finish is { Length: > 0 } ? finish : "matt"));
        }
        else
        {
            Session.Profile.SetPaintColor(_kitCraftId, stock ? 0u : CraftVisual.ToArgb(color));
            Session.Profile.SetPaintFinish(_kitCraftId, stock ? "" : finish);
            // The second colour goes only to the field that matches the finish, and the other
            // field is set to 0. Switching from glitter to chameleon therefore clears the speckle
            // colour.
            uint secArgb = stock ? 0u : CraftVisual.ToArgb(secondary);
            Session.Profile.SetSpeckleColor(_kitCraftId, finish == "glitter" ? secArgb : 0u);
            Session.Profile.SetChameleonColor2(_kitCraftId, finish == "chameleon" ? secArgb : 0u);
        }
        // One save after all the setters, then a redraw from the profile.
        Session.SaveProfile();
        Refresh();
    }

    /// <summary>Showing the wheel whatever it's changed to, before anything is committed — so
    /// what it's doing to the finish can be seen rather than picked blind.</summary>
    private void OnPaintPreview(Color color, string finish, Color secondary)
    {
        // Builds a throwaway loadout: the resolved one with the wheel's values swapped into the
        // hull or engine fields. It is never written to the profile.
        if (_previewPivot == null)
        {
            return;
        }
        CraftTuning craft = KitCraft();
        CraftLoadout loadout = LoadoutRules.Resolve(Session.Profile, _catalog, _kitCraftId, craft);
        uint secArgb = CraftVisual.ToArgb(secondary);
        if (!_paintingEngine)
        {
            // The hull preview routes the second colour by finish in the same way OnPaintChosen
            // does.
            loadout = loadout with
            {
                PaintColor = CraftVisual.ToArgb(color),
                PaintFinish = finish,
                SpeckleColor = finish == "glitter" ? secArgb : 0,
                ChameleonColor2 = finish == "chameleon" ? secArgb : 0,
            };
        }
        else
        {
            // An empty engine finish previews as "matt", matching how OnPaintChosen stores it.
            loadout = loadout with
            {
                EnginePaintColor = CraftVisual.ToArgb(color),
                EnginePaintFinish = string.IsNullOrEmpty(finish) ? "matt" : finish,
            };
        }
        // Uses the same replace step as RebuildPreview. Cancelling the dialog calls
        // RebuildPreview, which brings back the saved look.
        _preview?.QueueFree();
        _preview = CraftVisual.Build(StockHullColor, craft, Session.Settings.VfxQuality, loadout);
        _previewPivot.AddChild(_preview);
    }

    /// <summary>Open the hull paint wheel, for headless checks.</summary>
    public void OpenPaintForTesting()
    {
        // Seeds the wheel the way the hull PAINT button does, but without a second colour, and
        // leaves _paintingEngine as it stands. The flag starts false.
        uint argb = Session.Profile.GetPaintColor(_kitCraftId);
        _paintDialog.Open(argb != 0 ? CraftVisual.FromArgb(argb) : StockHullColor,
            OwnedFinishes(), LoadoutRules.ResolveFinish(Session.Profile, _catalog, _kitCraftId));
    }

    /// <summary>Open a part picker, for headless checks.</summary>
    public void OpenPickerForTesting(string slot)
    {
        // Unknown slot names fall back to "weapon". "weapon2" is not in SlotKeys, so it falls back
        // too.
        if (!Array.Exists(SlotKeys, s => s == slot))
        {
            slot = "weapon";
        }
        OpenPicker(slot, SlotLabel(slot));
    }

    /// <summary>Scroll the loadout column, for headless checks of the buy rows.</summary>
    public void ScrollToForTesting(float frac)
    {
        // The scroll range is the bar's maximum minus the visible height. A maximum of 2000 and a
        // height of 600 give 1400, so frac 0.5 scrolls to 700. frac is clamped to 0..1, and a
        // column that fits scrolls to 0.
        double max = _scroll.GetVScrollBar()?.MaxValue ?? 0;
        int range = (int)max - (int)_scroll.Size.Y;
        _scroll.ScrollVertical = range > 0 ? (int)(Mathf.Clamp(frac, 0f, 1f) * range) : 0;
    }

    /// <summary>
    /// The same labels RebuildSlots passes to AddSlot. Unknown keys show as themselves.
    /// </summary>
    private static string SlotLabel(string slot) => slot switch
    {
        "weapon" => "Weapon", "weapon2" => "Weapon 2", "launcher" => "Launcher",
        "shield" => "Shield", "distraction" => "Distraction", "perk" => "Perk",
        "paint" => "Paint", "underglow" => "Underglow", "decal" => "Decal", "decoration" => "Decoration", _ => slot,
    };

    /// <summary>A picker open over a slot, showing what would fit it and what each thing does.
    /// Confirming goes through RequestEquip, so a part owned by another craft still asks first.</summary>
    private void OpenPicker(string slot, string label)
    {
        // Lists "None" first with an empty id, then every owned part in the slot's category in
        // catalogue order. Each option carries its detail text, a swatch on cosmetic slots, and
        // the node.
        CraftTuning craft = KitCraft();
        string current = Session.Profile.GetEquipped(_kitCraftId, slot);
        bool cosmetic = IsCosmetic(slot);
        var options = new System.Collections.Generic.List<UpgradePickerDialog.Option>
        {
            new("", "None", cosmetic ? "Leave it bare" : "Leave the slot empty", null, null),
        };
        foreach (string id in OwnedInCategory(PlayerProfile.CategoryForSlot(slot)))
        {
            var node = _catalog.ById(id);
            options.Add(new UpgradePickerDialog.Option(
                id, NameOf(id), PickerDetail(slot, id, node, craft),
                CosmeticSwatch(slot, id, node),
                node));
        }
        // current marks the part already fitted. The title reads, for example, "Fit weapon 2".
        _picker.Open(slot, "Fit " + label.ToLower(), options, current);
    }

    /// <summary>Compatibility, the fee to move it here, and the description, for the picker.</summary>
    private string PickerDetail(string slot, string id, UpgradeNode? node, CraftTuning craft)
    {
        // A part missing from the catalogue gets no detail.
        if (node == null)
        {
            return "";
        }
        // Cosmetic parts show only their description.
        if (IsCosmetic(slot))
        {
            return node.Description;
        }
        var bits = new System.Collections.Generic.List<string>();
        float f = CompatibilityRules.Factor(node, craft, Session.Profile.IsTuned(_kitCraftId, id));
        bits.Add($"{f * 100f:0}% compatible");
        // A part fitted to another craft shows the same fee RequestEquip charges: base fee plus
        // adapt fee, so 50 + 30 reads "move 80 coins".
        string? holder = Session.Profile.CraftHolding(id);
        if (holder != null && holder != _kitCraftId)
        {
            int fee = GarageRules.MoveBaseFee(node) + GarageRules.AdaptFee(node, craft, Session.Profile.IsTuned(_kitCraftId, id));
            bits.Add($"move {fee} coins");
        }
        if (node.Description.Length > 0)
        {
            bits.Add(node.Description);
        }
        return string.Join("  ·  ", bits);
    }

    /// <summary>The actual patterns, so the picker is browsed by sight not by reading names.
    /// Only cosmetic slots get a swatch.</summary>
    private static Color? CosmeticSwatch(string slot, string id, UpgradeNode? node)
    {
        // The swatch key is the effect's VisualId, or the part id when that is empty. Non-cosmetic
        // slots return null, so the picker shows no swatch.
        string key = string.IsNullOrEmpty(node?.Effect?.VisualId) ? id : node!.Effect!.VisualId;
        return slot switch
        {
            "paint" => CraftVisual.PaintSwatch(key),
            "underglow" => CraftVisual.UnderglowSwatch(key),
            "decal" => CraftVisual.DecalSwatch(key),
            "decoration" => CraftVisual.DecorationSwatch(key),
            _ => null,
        };
    }

    /// <summary>Equip, but a part owned by a different craft gets moved off it — which costs
    /// coins, so that's asked first rather than done silently.</summary>
    private void RequestEquip(string slot, string nextId)
    {
        // The empty id ("None") and parts not held by another craft are equipped straight away.
        if (nextId.Length > 0)
        {
            string? holder = Session.Profile.CraftHolding(nextId);
            if (holder != null && holder != _kitCraftId)
            {
                UpgradeNode? node = _catalog.ById(nextId);
                // A part held elsewhere but missing from the catalogue skips the move check and is
                // equipped directly.
                if (node != null)
                {
                    int fee = GarageRules.MoveBaseFee(node);
                    int adapt = GarageRules.AdaptFee(node, KitCraft(),
                        Session.Profile.IsTuned(_kitCraftId, nextId));
                    int total = fee + adapt;
                    // Checked before the dialog opens, so a move the coins can't cover is refused
                    // with the total named.
                    if (Session.Profile.Coins < total)
                    {
                        _status.Text = $"Need {total} coins to move {NameOf(nextId)} here.";
                        return;
                    }
                    // Saved for DoPendingMove. Nothing changes until the dialog's OK is pressed.
                    _pendingSlot = slot;
                    _pendingUpgrade = nextId;
                    // The breakdown is shown only when there is an adapt fee, for example "Base 50
                    // + cross-brand fit 30 = 80 coins". Otherwise only the total is shown.
                    _moveConfirm.DialogText = adapt > 0
                        ? $"Move {NameOf(nextId)} to {KitCraft().DisplayName}?\n" +
                          $"Base {fee} + cross-brand fit {adapt} = {total} coins."
                        : $"Move {NameOf(nextId)} to {KitCraft().DisplayName}?\n{total} coins.";
                    _moveConfirm.PopupCentered();
                    return;
                }
            }
        }
        ApplyEquip(slot, nextId);
    }

    private void DoPendingMove()
    {
        // Empty when no move is pending.
        if (_pendingUpgrade.Length == 0)
        {
            return;
        }
        ApplyEquip(_pendingSlot, _pendingUpgrade);
        // Both fields are cleared after use, so a later OK does nothing.
        _pendingSlot = _pendingUpgrade = "";
    }

    private void ApplyEquip(string slot, string upgradeId)
    {
        // Equip decides and applies the change. Only a success is saved, and the screen redraws
        // either way.
        if (GarageRules.Equip(Session.Profile, _catalog, KitCraft(), slot, upgradeId))
        {
            Session.SaveProfile();
        }
        Refresh();
    }

    /// <summary>Reshape a part to this craft for its coin fee. One press, the score reads 100%.</summary>
    private void TuneSlot(string upgradeId)
    {
        // A failed tune is reported as short on coins, with the part's TuneCost, or 0 if the part
        // has left the catalogue.
        if (GarageRules.Tune(Session.Profile, _catalog, KitCraft(), upgradeId))
        {
            Session.SaveProfile();
            _status.Text = "Tuned to 100% compatibility.";
        }
        else
        {
            int cost = _catalog.ById(upgradeId) is { } n ? GarageRules.TuneCost(n) : 0;
            _status.Text = $"Need {cost} coins to tune.";
        }
        Refresh();
    }

    private System.Collections.Generic.List<string> OwnedInCategory(string category)
    {
        // Owned parts in catalogue order. AddSlot's CHANGE button and the picker's options both
        // come from here, so they always agree.
        var list = new System.Collections.Generic.List<string>();
        foreach (UpgradeNode n in _catalog.Nodes)
        {
            if (n.Category == category && Session.Profile.HasUpgrade(n.Id))
            {
                list.Add(n.Id);
            }
        }
        return list;
    }

    private bool NeedsLauncher(string equippedId)
    {
        // Only ammo-class effects that name a launcher can raise the warning.
        AbilityEffect? e = _catalog.ById(equippedId)?.Effect;
        if (e == null || e.ReloadClass != "ammo" || string.IsNullOrEmpty(e.RequiresLauncher))
        {
            return false;
        }
        // Warns when that launcher is not in this craft's launcher slot, or when the profile
        // doesn't own it. For example, an ammo part needing launcher L warns while the launcher
        // slot is empty.
        return Session.Profile.GetEquipped(_kitCraftId, "launcher") != e.RequiresLauncher
            || !Session.Profile.HasUpgrade(e.RequiresLauncher);
    }

    private void RebuildList()
    {
        foreach (Node child in _list.GetChildren())
        {
            child.QueueFree();
        }

        // Grouped by what each thing is for, following the catalogue's own categories, so a
        // new upgrade lands under the right heading on its own.
        var shown = new HashSet<string>(StringComparer.Ordinal);
        // A heading is added only when its first matching node turns up, so empty categories get
        // no heading.
        foreach ((string category, string title) in BuyGroups)
        {
            bool headed = false;
            foreach (UpgradeNode n in _catalog.Nodes)
            {
                if (n.Category != category)
                {
                    continue;
                }
                if (!headed)
                {
                    _list.AddChild(GroupHeader(title));
                    headed = true;
                }
                _list.AddChild(NodeRow(n));
                // Ids are recorded so the OTHER pass can skip them.
                shown.Add(n.Id);
            }
        }

        // Anything in the catalogue outside those groups still gets a row, so nothing is left
        // without something to click.
        bool otherHeaded = false;
        foreach (UpgradeNode n in _catalog.Nodes)
        {
            if (shown.Contains(n.Id))
            {
                continue;
            }
            // The OTHER heading appears only if at least one node falls outside BuyGroups.
            if (!otherHeaded)
            {
                _list.AddChild(GroupHeader("OTHER"));
                otherHeaded = true;
            }
            _list.AddChild(NodeRow(n));
        }
    }

    private static Label GroupHeader(string text)
    {
        var label = new Label { Text = text };
        label.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(14));
        label.AddThemeColorOverride("font_color", new Color(0.55f, 0.72f, 0.95f));
        return label;
    }

    /// <summary>
    /// Builds one shop row: a wrapping description label, then one action. That action is a
    /// quantity buy for consumables, a disabled BUILDING badge while a blueprint is being
    /// engineered, a copy button once owned, or the first buy.
    /// </summary>
    private Control NodeRow(UpgradeNode node)
    {
        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);

        // Parts with no manufacturer read "universal".
        string mfr = string.IsNullOrEmpty(node.Manufacturer) ? "universal" : node.Manufacturer;
        string stock = node.Consumable ? $"  [in stock ×{Session.Profile.GetStock(node.Id)}]" : "";
        // Copies are counted only for non-consumables, and the spare tag shows from 2 copies up.
        int copies = node.Consumable ? 0 : Session.Profile.OwnedCopies(node.Id);
        string spare = copies > 1 ? $"  [owned ×{copies}]" : "";
        bool eng = !node.Consumable && UpgradeRules.RequiresEngineering(node);
        string blueprint = eng ? "  [blueprint]" : "";
        var l = new Label
        {
            Text = $"{node.DisplayName}  ({mfr}){blueprint}{stock}{spare}  —  {node.Description}",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(13));
        row.AddChild(l);

        // Prerequisites gate the first buy and consumables, but not the copy button.
        bool prereqs = UpgradeRules.PrerequisitesMet(node, Session.Profile);

        if (node.Consumable)
        {
            AddConsumableBuy(row, node, prereqs);
            return row;
        }

        bool already = Session.Profile.HasUpgrade(node.Id);
        bool canAfford = Session.Profile.Coins >= node.Cost;

        // Mid-build: the shop card stands in for the blueprint. No coin action, no duplicates to
        // buy — just how far along it is.
        if (!already && Session.Profile.IsEngineering(node.Id))
        {
            // 1 left reads "BUILDING (1 race)", and 3 left reads "BUILDING (3 races)".
            int left = Session.Profile.EngineeringRemaining(node.Id);
            var building = MakeButton($"BUILDING ({left} race{(left == 1 ? "" : "s")})");
            building.CustomMinimumSize = new Vector2(150, 36);
            building.Disabled = true;
            row.AddChild(building);
            return row;
        }

        if (already)
        {
            // Extra copies are capped at the number of craft the player owns.
            int cap = Math.Max(1, Session.Profile.OwnedCraftCount);
            // With 3 owned craft and 2 copies, another copy is offered at node.Cost. At 3 copies
            // the button reads "OWNED ×3" and is disabled. Math.Max keeps the cap at 1 or more
            // when no craft is owned.
            bool spareOk = copies < cap;
            string verb = eng ? "BUILD COPY" : "BUY COPY";
            var buyCopy = MakeButton(spareOk ? $"{verb} ({node.Cost})" : copies > 1 ? $"OWNED ×{copies}" : "OWNED");
            buyCopy.CustomMinimumSize = new Vector2(150, 36);
            buyCopy.Disabled = !spareOk || !canAfford;
            if (spareOk)
            {
                // The handler is attached only while a copy can still be bought.
                buyCopy.Pressed += () => BuyCopy(node.Id);
            }
            row.AddChild(buyCopy);
        }
        else
        {
            // A cost of 0 or less reads "GET (FREE)". Blueprints say ENGINEER, and everything else
            // says BUY.
            string verb = node.Cost <= 0 ? "GET (FREE)" : (eng ? $"ENGINEER ({node.Cost})" : $"BUY ({node.Cost})");
            var buy = MakeButton(verb);
            buy.CustomMinimumSize = new Vector2(130, 36);
            buy.Disabled = !prereqs || !canAfford;
            buy.Pressed += () => Buy(node.Id, 1);
            row.AddChild(buy);
        }

        return row;
    }

    /// <summary>Quantity field + buy button for a stackable part.</summary>
    private void AddConsumableBuy(HBoxContainer row, UpgradeNode node, bool prereqs)
    {
        // Stock is capped at 99 here. With 95 held, room is 4 and the spin box allows 1 to 4. At
        // 99 the box keeps a maximum of 1 but is not editable, and the button reads STOCK FULL.
        int room = UpgradeRules.MaxStock - Session.Profile.GetStock(node.Id);
        var qty = new SpinBox
        {
            MinValue = 1,
            MaxValue = Math.Max(1, room),
            Value = 1,
            CustomMinimumSize = new Vector2(84, 36),
            Editable = room > 0,
        };
        qty.GetLineEdit().AddThemeFontSizeOverride("font_size", UiTheme.Scaled(14));
        row.AddChild(qty);

        var buy = MakeButton("");
        buy.CustomMinimumSize = new Vector2(150, 36);

        // This local Refresh hides the screen's Refresh inside this method and only updates this
        // row's button as the quantity changes. The total is computed as long, so 120 × 4 = 480
        // and large costs times 99 stay exact.
        void Refresh()
        {
            int n = (int)qty.Value;
            long total = (long)node.Cost * n;
            buy.Text = room <= 0 ? "STOCK FULL" : $"BUY ×{n} ({total})";
            buy.Disabled = room <= 0 || !prereqs || Session.Profile.Coins < total;
        }

        // Runs once so the button is correct before the quantity is touched.
        Refresh();
        qty.ValueChanged += _ => Refresh();
        buy.Pressed += () => Buy(node.Id, (int)qty.Value);
        row.AddChild(buy);
    }

    private void Buy(string id, int quantity)
    {
        // quantity is 1 for normal parts and the spin box value for consumables. A failed purchase
        // changes nothing and skips the redraw.
        if (UpgradeRules.TryPurchase(_catalog, id, Session.Profile, quantity))
        {
            Session.SaveProfile();
            Refresh();
        }
    }

    private void BuyCopy(string id)
    {
        // Saves and redraws only when TryBuyCopy reports success.
        if (UpgradeRules.TryBuyCopy(_catalog, id, Session.Profile))
        {
            Session.SaveProfile();
            Refresh();
        }
    }

    /// <summary>
    /// An empty id reads "None", and an id missing from the catalogue shows as itself.
    /// </summary>
    private string NameOf(string id) =>
        string.IsNullOrEmpty(id) ? "None" : _catalog.ById(id)?.DisplayName ?? id;

    /// <summary>
    /// Creates a centred label with a scaled font size and a colour. Most of the screen's labels
    /// are built this way.
    /// </summary>
    private static Label Title(string text, int size, Color color)
    {
        var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(size));
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    /// <summary>
    /// All buttons share a scaled font size of 18 and a 40-pixel minimum height, which callers then
    /// widen with their own minimum size.
    /// </summary>
    private static Button MakeButton(string text)
    {
        var b = new Button { Text = text };
        b.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(18));
        b.CustomMinimumSize = new Vector2(0, 40);
        return b;
    }
}
