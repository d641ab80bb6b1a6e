/*
 * Shows one of three dependency graphs (tracks, upgrades or research) in a shared DependencyGraph,
 * with an inspector for whichever node the player clicks. Each Open method sets the mode, resets
 * the side panels and rebuilds the graph through the matching Build*Nodes method. That method also
 * refills the prerequisite map that Closure walks to highlight a node's requirements. Clicks
 * arrive through OnNodeActivated: in track mode it opens the track preview panel, whose choices
 * leave through signals; otherwise it fills the info panel, whose action button buys an upgrade or
 * starts research, saves the profile and rebuilds the graph. Player state is read from and written
 * to Session.Profile throughout.
 */
using System.Collections.Generic;
using System.Text;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Progression;

namespace HoverGame.Game.Ui;

/// <summary>
/// The graph-first progression screen: the tracks the player can fly
/// (from the MENU) or the upgrade web (from the GARAGE). Built in code
/// like the other screens.
/// </summary>
public partial class GraphScreen : Control
{
    /// <summary>
    /// Raised by the BACK button; the screen does not hide itself, so the listener decides what to
    /// show next.
    /// </summary>
    [Signal]
    public delegate void BackRequestedEventHandler();

    /// <summary>A track picked from its preview panel as the menu track.</summary>
    [Signal]
    public delegate void TrackChosenEventHandler(string id);

    /// <summary>A track picked from its preview panel to race right away.</summary>
    [Signal]
    public delegate void RaceRequestedEventHandler(string id);

    /// <summary>
    /// Selects which catalog the graph shows and how OnNodeActivated and OnInfoAction treat a
    /// clicked id; set only by the Open methods.
    /// </summary>
    private enum Mode
    {
        Track,
        Upgrades,
        Research,
    }

    private Label _title;
    /// <summary>
    /// Research-only row, made visible by OpenResearch and hidden by the other Open methods.
    /// </summary>
    private Godot.HBoxContainer _capacityRow;
    private Label _capacityLabel;
    private Button _capacityBtn;
    /// <summary>
    /// Replaced on every OpenUpgrades and OpenResearch; on a load failure it falls back to an empty
    /// catalog, so lookups return null rather than throwing.
    /// </summary>
    private UpgradeCatalog _catalog = new UpgradeCatalog();
    private ResearchCatalog _research = ResearchCatalog.Empty;
    /// <summary>
    /// Maps each node id of the current mode to the ids it requires. Every Build*Nodes call clears
    /// and refills it, so Closure only ever follows edges of the graph on screen.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<string>> _reqs = new Dictionary<string, IReadOnlyList<string>>();
    private DependencyGraph _graph;
    private TrackPreviewPanel _preview;
    private Mode _mode = Mode.Track;

    private PanelContainer _info;
    private Label _infoTitle;
    private Label _infoBody;
    private Button _infoAction;
    /// <summary>
    /// Id shown in the info panel; empty until the first upgrade or research node is inspected,
    /// which OnInfoAction uses to do nothing.
    /// </summary>
    private string _infoId = "";

    // The inspected node: upgrades as a 3D model of themselves, with the flat
    // glyph art as the fallback for anything that has no part to show.
    private SubViewportContainer _previewBox;
    private SubViewport _previewVp;
    private Node3D _previewPivot;
    private Camera3D _previewCam;
    private HoverGame.Game.Visuals.CraftVisual _previewPart;
    private NodeIcon _iconBox;

    public override void _Ready()
    {
        // Starts hidden; only the Open methods make the screen visible.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Visible = false;

        var bg = new ColorRect { Color = new Color(0.06f, 0.08f, 0.12f, 1f) };
        bg.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(bg);

        var vbox = new VBoxContainer();
        vbox.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        vbox.OffsetLeft = 16;
        vbox.OffsetTop = 16;
        vbox.OffsetRight = -16;
        vbox.OffsetBottom = -16;
        vbox.AddThemeConstantOverride("separation", 10);
        AddChild(vbox);

        _title = Title("MAP", 40, new Color(0.55f, 0.85f, 1f));
        vbox.AddChild(_title);
        vbox.AddChild(Title("Green = owned    Gold = available    Grey = locked", 14, new Color(1f, 1f, 1f, 0.6f)));

        _capacityRow = new Godot.HBoxContainer();
        _capacityRow.AddThemeConstantOverride("separation", 14);
        _capacityLabel = Title("", 16, new Color(0.8f, 0.9f, 1f));
        _capacityRow.AddChild(_capacityLabel);
        _capacityBtn = MakeButton("");
        _capacityBtn.Pressed += OnIncreaseCapacity;
        _capacityRow.AddChild(_capacityBtn);
        _capacityRow.Visible = false;
        vbox.AddChild(_capacityRow);

        var scroll = new ScrollContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        vbox.AddChild(scroll);
        _graph = new DependencyGraph();
        _graph.NodeActivated += OnNodeActivated;
        scroll.AddChild(_graph);

        // The BACK button sits below the scroll area, so it stays on screen however large the
        // graph grows.
        var back = MakeButton("BACK");
        back.Pressed += () => EmitSignal(SignalName.BackRequested);
        vbox.AddChild(back);

        // Added after the layout box so the preview panel draws over the graph; each of its
        // actions hides it before passing the track id on as a signal.
        _preview = new TrackPreviewPanel();
        _preview.SetAsMenuTrackRequested += id => { _preview.Visible = false; EmitSignal(SignalName.TrackChosen, id); };
        _preview.RaceNowRequested += id => { _preview.Visible = false; EmitSignal(SignalName.RaceRequested, id); };
        _preview.CloseRequested += () => _preview.Visible = false;
        AddChild(_preview);

        // Built last so the info panel is the topmost child and covers the graph's right side.
        BuildInfoPanel();
    }

    private void BuildInfoPanel()
    {
        _info = new PanelContainer { Visible = false };
        // Anchored to the right middle: offsets give a panel 360 px wide and 300 px tall, 24 px in
        // from the right edge.
        _info.SetAnchorsPreset(LayoutPreset.CenterRight);
        _info.OffsetRight = -24;
        _info.OffsetLeft = -384;
        _info.OffsetTop = -150;
        _info.OffsetBottom = 150;

        var box = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddThemeConstantOverride("separation", 10);
        var margin = new MarginContainer();
        foreach (string m in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
            margin.AddThemeConstantOverride(m, 16);
        margin.AddChild(box);
        _info.AddChild(margin);

        _infoTitle = Title("", 24, Colors.White);
        box.AddChild(_infoTitle);

        _previewBox = new SubViewportContainer
        {
            Stretch = true,
            CustomMinimumSize = new Vector2(0, 180),
            Visible = false,
        };
        // OwnWorld3D keeps the part preview in its own scene, apart from any 3D world elsewhere;
        // UpdateMode.Always re-renders it every frame so the spinning part animates.
        _previewVp = new SubViewport
        {
            Size = new Vector2I(340, 180),
            OwnWorld3D = true,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
        };
        _previewBox.AddChild(_previewVp);
        _previewVp.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.08f, 0.1f, 0.14f),
                AmbientLightColor = new Color(0.5f, 0.55f, 0.65f),
                AmbientLightEnergy = 1f,
            },
        });
        _previewVp.AddChild(new DirectionalLight3D
        {
            RotationDegrees = new Vector3(-50, -40, 0),
        });
        // Camera and pivot stay fixed children; UpdatePartPreview only swaps the part under the
        // pivot and moves the camera to fit it.
        _previewCam = new Camera3D { Fov = 40 };
        _previewVp.AddChild(_previewCam);
        _previewPivot = new Node3D();
        _previewVp.AddChild(_previewPivot);
        box.AddChild(_previewBox);

        // Glyph fallback, shown only when no 3D part could be built for the inspected node.
        _iconBox = new NodeIcon { CustomMinimumSize = new Vector2(0f, 150f), Visible = false };
        box.AddChild(_iconBox);

        _infoBody = new Label { AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsVertical = SizeFlags.ExpandFill };
        _infoBody.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(14));
        box.AddChild(_infoBody);

        _infoAction = MakeButton("");
        _infoAction.Pressed += OnInfoAction;
        box.AddChild(_infoAction);

        var close = MakeButton("CLOSE");
        // Closing drops the 3D part, hides the glyph and clears the highlight, so the graph
        // returns to its unhighlighted look.
        close.Pressed += () =>
        {
            _info.Visible = false;
            UpdatePartPreview(null);
            _iconBox.Visible = false;
            _graph.Highlight(System.Array.Empty<string>());
        };
        box.AddChild(close);

        AddChild(_info);
    }

    public void OpenTracks()
    {
        _title.Text = "TRACK MAP";
        _mode = Mode.Track;
        _preview.Visible = false;
        _info.Visible = false;
        _capacityRow.Visible = false;
        // Rebuilding the nodes also resets _reqs to track prerequisites before any node can be
        // clicked.
        _graph.SetGraph(BuildTrackNodes());
        Visible = true;
    }

    public void OpenUpgrades()
    {
        // A content load failure leaves an empty tech tree instead of aborting the screen.
        try { _catalog = GameContent.LoadUpgrades(); } catch (ContentLoadException) { _catalog = new UpgradeCatalog(); }
        _title.Text = "TECH TREE";
        _mode = Mode.Upgrades;
        _preview.Visible = false;
        _info.Visible = false;
        _capacityRow.Visible = false;
        _graph.SetGraph(BuildUpgradeNodes());
        Visible = true;
    }

    public void OpenResearch()
    {
        // The upgrade catalog is loaded here too so RequirementSummary can turn upgrade ids in
        // research gates into display names.
        _catalog = SafeUpgrades();
        _research = GameContent.LoadResearch();
        _title.Text = "RESEARCH";
        _mode = Mode.Research;
        _preview.Visible = false;
        _info.Visible = false;
        // Only research mode shows the capacity row, and it is refreshed before the graph so its
        // numbers match the profile.
        _capacityRow.Visible = true;
        RefreshCapacity();
        _graph.SetGraph(BuildResearchNodes());
        Visible = true;
    }

    /// <summary>
    /// Shows the current capacity and running count; the button is disabled when capacity has
    /// reached the maximum or ResearchRules says the increase is not allowed now. For example,
    /// capacity 2 with 1 running reads "Research capacity: 2 · 1 running".
    /// </summary>
    private void RefreshCapacity()
    {
        PlayerProfile p = Session.Profile;
        _capacityLabel.Text = $"Research capacity: {p.ResearchCapacity}   ·   {p.ActiveResearchCount} running";
        bool maxed = p.ResearchCapacity >= ResearchRules.MaxResearchCapacity;
        _capacityBtn.Text = maxed
            ? "capacity maxed"
            : $"Increase +1  ({ResearchRules.ResearchCapacityCost(p)} coins)";
        _capacityBtn.Disabled = maxed || !ResearchRules.CanIncreaseResearchCapacity(p);
    }

    private void OnIncreaseCapacity()
    {
        // The profile is saved and the row redrawn only when the increase succeeds; a refused
        // attempt changes nothing on screen.
        if (ResearchRules.TryIncreaseResearchCapacity(Session.Profile))
        {
            Session.SaveProfile();
            RefreshCapacity();
        }
    }

    /// <summary>
    /// Same fallback as OpenUpgrades: an unreadable upgrade file yields an empty catalog.
    /// </summary>
    private static UpgradeCatalog SafeUpgrades()
    {
        try { return GameContent.LoadUpgrades(); } catch (ContentLoadException) { return new UpgradeCatalog(); }
    }

    /// <summary>Open the track map with that track's preview panel hot.</summary>
    public void PreviewTrack(string id)
    {
        // The Open call must come first: it sets the mode and fills _reqs that OnNodeActivated
        // depends on.
        OpenTracks();
        OnNodeActivated(id);
    }

    /// <summary>Open the upgrade tree and inspect one node (verification hook).</summary>
    public void PreviewUpgrade(string id)
    {
        OpenUpgrades();
        OnNodeActivated(id);
    }

    /// <summary>Open research and inspect one topic (verification hook).</summary>
    public void PreviewResearch(string id)
    {
        OpenResearch();
        OnNodeActivated(id);
    }

    /// <summary>
    /// Dispatches on _mode. Tracks open the preview panel and return early, so the track map never
    /// highlights; upgrades and research fill the info panel and then highlight the node plus its
    /// transitive requirements.
    /// </summary>
    private void OnNodeActivated(string id)
    {
        switch (_mode)
        {
            case Mode.Track:
                TrackData td;
                try
                {
                    td = GameContent.LoadTrack(id);
                }
                catch (ContentLoadException)
                {
                    // A track that fails to load opens nothing and leaves the previous view as it
                    // was.
                    return;
                }
                UnlockState state = UnlockRules.Evaluate(td, Session.Profile);
                // The best race time is passed as null when the player has no record for this
                // track.
                _preview.Open(
                    td,
                    state,
                    Session.Records.TryGetBestRace(id, out double best) ? (double?)best : null,
                    LockHint(td, state));
                return;
            case Mode.Upgrades:
                ShowUpgradeInfo(id);
                break;
            case Mode.Research:
                ShowResearchInfo(id);
                break;
        }
        _graph.Highlight(Closure(id));
    }

    /// <summary>The node and everything it (transitively) requires.</summary>
    private List<string> Closure(string id)
    {
        var result = new List<string> { id };
        var seen = new HashSet<string> { id };
        var stack = new Stack<string>();
        stack.Push(id);
        while (stack.Count > 0)
        {
            string cur = stack.Pop();
            if (!_reqs.TryGetValue(cur, out IReadOnlyList<string> req))
                continue;
            foreach (string r in req)
                if (seen.Add(r))
                {
                    result.Add(r);
                    stack.Push(r);
                }
        }
        return result;
    }

    /// <summary>
    /// An id not in the catalog returns at once, leaving whatever the info panel showed before.
    /// </summary>
    private void ShowUpgradeInfo(string id)
    {
        UpgradeNode node = _catalog.ById(id);
        if (node == null)
            return;
        _infoId = id;
        _infoTitle.Text = node.DisplayName;
        bool owned = Session.Profile.HasUpgrade(id);
        bool avail = UpgradeRules.PrerequisitesMet(node, Session.Profile);
        var body = new StringBuilder();
        body.Append(node.Description).Append("\n\n");
        // A cost of zero or less is shown as free, matching the "GET (FREE)" button text below.
        body.Append("Cost:  ").Append(node.Cost <= 0 ? "free" : $"{node.Cost} coins").Append('\n');
        if (!string.IsNullOrEmpty(node.Manufacturer))
            body.Append("Maker:  ").Append(node.Manufacturer).Append('\n');
        string effect = EffectSummary(node);
        if (effect.Length > 0)
            body.Append("Effect:  ").Append(effect).Append('\n');
        string need = RequirementSummary(node.RequiredUpgrades, node.Requirements);
        if (need.Length > 0)
            body.Append("Requires:  ").Append(need).Append('\n');
        // Owned wins over available, so an owned upgrade never reads as purchasable even if its
        // prerequisites are met.
        body.Append('\n').Append(owned ? "Owned." : avail ? "Available." : "Locked — requirements not met.");
        _infoBody.Text = body.ToString();

        bool affordable = Session.Profile.Coins >= node.Cost;
        _infoAction.Text = owned ? "OWNED" : node.Cost <= 0 ? "GET (FREE)" : $"BUY ({node.Cost})";
        // Buying needs all three: not yet owned, prerequisites met, and coins at least the cost;
        // e.g. cost 120 with 100 coins keeps the button disabled.
        _infoAction.Disabled = owned || !avail || !affordable;
        _info.Visible = true;
        var state = owned ? DependencyGraph.NodeState.Owned
            : avail ? DependencyGraph.NodeState.Available
            : DependencyGraph.NodeState.Locked;
        ShowNodeVisual(node, null, state);
    }

    /// <summary>Build the inspected node as its actual part, or drop the view.</summary>
    private void UpdatePartPreview(UpgradeNode node)
    {
        if (_previewPart != null)
        {
            _previewPart.QueueFree();
            _previewPart = null;
        }
        var visual = node == null
            ? null
            : HoverGame.Game.Visuals.CraftVisual.BuildPartPreview(
                node,
                Session.Settings.VfxQuality,
                new Color(0.62f, 0.67f, 0.74f),
                node.Manufacturer);
        if (visual == null)
        {
            _previewBox.Visible = false;
            return;
        }
        _previewPart = visual;
        _previewPivot.AddChild(visual);
        float extent = visual.PartExtent();
        // Camera distance scales with the part's size so any part fills the view; an extent of 2
        // puts the camera at (2.2, 1.8, 4.0) looking at the origin.
        _previewCam.LookAtFromPosition(new Vector3(extent * 1.1f, extent * 0.9f, extent * 2.0f), Vector3.Zero, Vector3.Up);
        _previewBox.Visible = true;
    }

    /// <summary>
    /// Spins the part at 0.7 radians per second, but only while one exists, so the pivot stays
    /// still when the glyph is showing.
    /// </summary>
    public override void _Process(double delta)
    {
        if (_previewPart != null)
            _previewPivot.RotateY((float)delta * 0.7f);
    }

    /// <summary>
    /// Render the inspected node as its part, falling back to the glyph
    /// and its authored art when it has none.
    /// </summary>
    private void ShowNodeVisual(UpgradeNode upgrade, ResearchNode research, DependencyGraph.NodeState state)
    {
        // Research nodes pass a null upgrade, which clears any old part and always falls through
        // to the glyph.
        UpdatePartPreview(upgrade);
        if (_previewBox.Visible)
        {
            _iconBox.Visible = false;
            return;
        }
        NodeIcon.Glyph glyph;
        string art;
        if (upgrade != null)
        {
            glyph = NodeIcon.ForUpgrade(upgrade);
            art = upgrade.Icon;
        }
        else if (research != null)
        {
            glyph = NodeIcon.ForResearch(research);
            art = research.Icon;
        }
        else
        {
            _iconBox.Visible = false;
            return;
        }
        // The glyph is tinted by node state; the authored art is optional and may be null when no
        // file is found.
        _iconBox.Set(glyph, StateTint(state), LoadIcon(art));
        _iconBox.Visible = true;
    }

    /// <summary>
    /// Owned is green, Available uses the theme gold, and every other state falls to grey, matching
    /// the legend under the title.
    /// </summary>
    private static Color StateTint(DependencyGraph.NodeState state) => state switch
    {
        DependencyGraph.NodeState.Owned => new Color(0.3f, 0.85f, 0.45f),
        DependencyGraph.NodeState.Available => UiTheme.Gold,
        _ => new Color(0.55f, 0.58f, 0.64f),
    };

    /// <summary>A node's authored art, tried in each format the builders write.</summary>
    private static Texture2D LoadIcon(string id)
    {
        // An empty or null icon id means no authored art.
        if (string.IsNullOrEmpty(id))
            return null;
        // Formats are tried in order svg, png, webp; the first file that exists is loaded, so an
        // svg wins over a png with the same id.
        foreach (string ext in new[] { "svg", "png", "webp" })
        {
            string path = "res://content/icons/" + id + "." + ext;
            if (ResourceLoader.Exists(path))
                return ResourceLoader.Load<Texture2D>(path);
        }
        return null;
    }

    private void ShowResearchInfo(string id)
    {
        ResearchNode node = _research.ById(id);
        if (node == null)
            return;
        _infoId = id;
        _infoTitle.Text = node.DisplayName;
        // Timed research needs a free slot, but instant research counts as slot-free whatever the
        // capacity: with capacity 2 and 2 running, only instant topics stay startable.
        UnlockState state = ResearchRules.Evaluate(node, Session.Profile);
        bool inProgress = ResearchRules.IsInProgress(node, Session.Profile);
        bool timed = !ResearchRules.IsInstant(node);
        bool slotFree = !timed || Session.Profile.ActiveResearchCount < Session.Profile.ResearchCapacity;

        var body = new StringBuilder();
        body.Append(node.Description).Append("\n\n");
        body.Append("Cost:  ").Append(node.Cost <= 0 ? "free" : $"{node.Cost} coins").Append('\n');
        // Research has no direct upgrade list, so only its unlock gate is summarised.
        string need = RequirementSummary(System.Array.Empty<string>(), node.Requirements);
        if (need.Length > 0)
            body.Append("Requires:  ").Append(need).Append('\n');
        if (timed)
            body.Append("Completes:  after ").Append((int)node.Amount).Append(' ').Append(ModeUnit(node.CompletionKind)).Append(" of play\n");
        string status;
        if (state == UnlockState.Unlocked)
            status = "Researched.";
        else if (inProgress)
        {
            // The fraction is rounded to a whole percent, so 0.456 shows as 46%.
            int pct = (int)System.Math.Round(ResearchRules.ProgressFraction(node, Session.Profile) * 100);
            status = $"Researching…  {pct}%   ({(int)Session.Profile.ResearchProgress(node.Id)} / {(int)node.Amount} {ModeUnit(node.CompletionKind)})";
        }
        else if (state == UnlockState.Purchasable)
            status = !timed ? "Available to research." : slotFree ? "Available — research to begin." : "No free research slot — increase capacity or finish a project first.";
        else
            status = "Locked — requirements not met.";
        body.Append('\n').Append(status);
        _infoBody.Text = body.ToString();

        // The button shows the same precedence as the status text: researched, then in progress,
        // then startable only if purchasable and a slot is free.
        if (state == UnlockState.Unlocked)
        {
            _infoAction.Text = "RESEARCHED";
            _infoAction.Disabled = true;
        }
        else if (inProgress)
        {
            _infoAction.Text = "RESEARCHING…";
            _infoAction.Disabled = true;
        }
        else
        {
            _infoAction.Text = $"RESEARCH ({node.Cost})";
            _infoAction.Disabled = state != UnlockState.Purchasable || !slotFree;
        }
        _info.Visible = true;
        // An in-progress topic is tinted as available, not owned, until it completes.
        var rstate = state == UnlockState.Unlocked
            ? DependencyGraph.NodeState.Owned
            : inProgress || state == UnlockState.Purchasable
                ? DependencyGraph.NodeState.Available
                : DependencyGraph.NodeState.Locked;
        ShowNodeVisual(null, node, rstate);
    }

    /// <summary>
    /// Maps a completion kind to the unit word shown after the amount; an unknown kind yields an
    /// empty unit.
    /// </summary>
    private static string ModeUnit(string kind) => kind switch
    {
        "time" => "seconds",
        "miles" => "metres",
        "races" => "races",
        _ => "",
    };

    /// <summary>
    /// Acts on the node whose info is shown; the graph and info panel are rebuilt even when the
    /// purchase is refused, so both always mirror the profile.
    /// </summary>
    private void OnInfoAction()
    {
        if (_infoId.Length == 0)
            return;
        if (_mode == Mode.Upgrades)
        {
            if (UpgradeRules.TryPurchase(_catalog, _infoId, Session.Profile, 1))
                Session.SaveProfile();
            _graph.SetGraph(BuildUpgradeNodes());
            ShowUpgradeInfo(_infoId);
        }
        else if (_mode == Mode.Research)
        {
            if (ResearchRules.TryResearch(_research, _infoId, Session.Profile))
                Session.SaveProfile();
            _graph.SetGraph(BuildResearchNodes());
            ShowResearchInfo(_infoId);
            // Starting timed research may occupy a slot, so the capacity row is redrawn as well.
            RefreshCapacity();
        }
        // Re-highlights the inspected node's requirements on the freshly built graph.
        _graph.Highlight(Closure(_infoId));
    }

    /// <summary>Plain-English summary of an upgrade's authored effect.</summary>
    private static string EffectSummary(UpgradeNode node)
    {
        AbilityEffect e = node.Effect;
        if (e == null)
            return "";
        var parts = new List<string>();
        void Pct(string label, float mul)
        {
            if (Mathf.Abs(mul - 1f) > 0.005f)
                parts.Add($"{label} {(mul >= 1f ? "+" : "−")}{Mathf.Abs((mul - 1f) * 100f):0}%");
        }
        Pct("top speed", e.MaxSpeedMul);
        Pct("thrust", e.ThrustMul);
        Pct("handling", e.SteerMul);
        Pct("boost", e.BoostMul);
        Pct("tank", e.FuelCapacityMul);
        Pct("integrity", e.MaxIntegrityMul);
        // A damage scale of 0.75 reads "−25% damage"; values of 0.999 or more are left out.
        if (e.DamageScale < 0.999f)
            parts.Add($"−{(1f - e.DamageScale) * 100f:0}% damage");
        if (e.Range > 0f || (e.Impulse > 0f && e.ProjSpeed <= 0f))
            parts.Add("ram weapon");
        if (e.ProjSpeed > 0f)
            parts.Add(e.ReloadClass == "ammo" ? "ammo weapon" : "projectile");
        if (!string.IsNullOrEmpty(e.HazardKind) || (e.Radius > 0f && e.Range <= 0f && e.ProjSpeed <= 0f && e.Lifetime > 0f))
            parts.Add("deployable hazard");
        if (!string.IsNullOrEmpty(e.VisualId))
            parts.Add("cosmetic");
        return string.Join(", ", parts);
    }

    /// <summary>Human-readable unlock requirements (ids resolved to names).</summary>
    private string RequirementSummary(IReadOnlyList<string> requiredUpgrades, UnlockData gate)
    {
        var parts = new List<string>();
        foreach (string id in requiredUpgrades)
            parts.Add(_catalog.ById(id)?.DisplayName ?? id);
        if (gate != null)
        {
            foreach (string id in gate.RequiredUpgrades)
                parts.Add(_catalog.ById(id)?.DisplayName ?? id);
            foreach (string id in gate.RequiredResearch)
                parts.Add("research: " + (_research.ById(id)?.DisplayName ?? id));
            foreach (string a in gate.RequiredAchievements)
                parts.Add($"earn “{a}”");
            foreach (string a in gate.RequiredArtifacts)
                parts.Add($"recover the {Artifacts.NameOf(a)}");
            foreach (string car in gate.RequiredCraft)
                parts.Add($"own {car}");
            foreach (string t in gate.RequiredTracks)
                parts.Add($"finish {TrackName(t)}");
            if (gate.MinTracksCompleted > 0)
                parts.Add($"{gate.MinTracksCompleted} tracks finished");
        }
        return string.Join(", ", parts);
    }

    private static string LockHint(TrackData td, UnlockState state)
    {
        // Nothing is shown for an unlocked track or one with no unlock data, and a purchasable one
        // just shows its price.
        if (state == UnlockState.Unlocked || td.Unlock == null)
            return "";
        if (state == UnlockState.Purchasable)
            return $"Unlock for {td.Unlock.Cost} coins";
        var parts = new List<string>();
        foreach (string id in td.Unlock.RequiredTracks)
            if (!Session.Profile.HasCompleted(id))
                parts.Add($"finish {TrackName(id)}");
        foreach (string a in td.Unlock.RequiredAchievements)
            if (!Session.Profile.HasAchievement(a))
                parts.Add($"earn “{a}”");
        foreach (string a in td.Unlock.RequiredArtifacts)
            if (!Session.Profile.HasArtifact(a))
                parts.Add($"recover the {Artifacts.NameOf(a)}");
        // The coin shortfall is only mentioned when no other requirement is unmet: cost 500 with
        // 200 coins and nothing else missing gives "Locked: 500 coins (have 200)".
        if (parts.Count == 0 && td.Unlock.Cost > Session.Profile.Coins)
            parts.Add($"{td.Unlock.Cost} coins (have {Session.Profile.Coins})");
        return parts.Count == 0 ? "" : "Locked: " + string.Join(", ", parts);
    }

    /// <summary>
    /// Falls back to the raw id when the track cannot be loaded, so hint text never fails.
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

    /// <summary>
    /// Tracks that fail to load get neither a node nor a _reqs entry; edges come only from each
    /// track's required tracks, and the 0 progress value is passed for every track.
    /// </summary>
    private List<DependencyGraph.GraphNode> BuildTrackNodes()
    {
        _reqs.Clear();
        var nodes = new List<DependencyGraph.GraphNode>();
        foreach (string id in GameContent.ListTracks())
        {
            TrackData td;
            try
            {
                td = GameContent.LoadTrack(id);
            }
            catch (ContentLoadException)
            {
                continue;
            }
            DependencyGraph.NodeState state = UnlockRules.Evaluate(td, Session.Profile) switch
            {
                UnlockState.Unlocked => DependencyGraph.NodeState.Owned,
                UnlockState.Purchasable => DependencyGraph.NodeState.Available,
                _ => DependencyGraph.NodeState.Locked,
            };
            IReadOnlyList<string> req = td.Unlock?.RequiredTracks ?? System.Array.Empty<string>();
            _reqs[id] = req;
            nodes.Add(new DependencyGraph.GraphNode(id, td.DisplayName, state, req, 0f));
        }
        return nodes;
    }

    private List<DependencyGraph.GraphNode> BuildUpgradeNodes()
    {
        _reqs.Clear();
        var nodes = new List<DependencyGraph.GraphNode>();
        foreach (UpgradeNode node in _catalog.Nodes)
        {
            var state = Session.Profile.HasUpgrade(node.Id) ? DependencyGraph.NodeState.Owned
                : UpgradeRules.PrerequisitesMet(node, Session.Profile) ? DependencyGraph.NodeState.Available
                : DependencyGraph.NodeState.Locked;
            // Paid upgrades get a second label line with the price, e.g. "Booster\n150c".
            string label = node.Cost > 0 ? $"{node.DisplayName}\n{node.Cost}c" : node.DisplayName;
            _reqs[node.Id] = node.RequiredUpgrades;
            nodes.Add(new DependencyGraph.GraphNode(node.Id, label, state, node.RequiredUpgrades, 0f));
        }
        return nodes;
    }

    private List<DependencyGraph.GraphNode> BuildResearchNodes()
    {
        _reqs.Clear();
        var nodes = new List<DependencyGraph.GraphNode>();
        foreach (ResearchNode node in _research.Nodes)
        {
            DependencyGraph.NodeState state = ResearchRules.Evaluate(node, Session.Profile) switch
            {
                UnlockState.Unlocked => DependencyGraph.NodeState.Owned,
                UnlockState.Purchasable => DependencyGraph.NodeState.Available,
                _ => DependencyGraph.NodeState.Locked,
            };
            // Only research prerequisites become edges; other gate requirements appear in the info
            // text but not in the graph.
            IReadOnlyList<string> req = node.Requirements?.RequiredResearch ?? System.Array.Empty<string>();
            string label = node.Cost > 0 ? $"{node.DisplayName}\n{node.Cost}c" : node.DisplayName;
            _reqs[node.Id] = req;
            // Progress is passed only for topics currently being researched; all others get 0.
            float progress = ResearchRules.IsInProgress(node, Session.Profile)
                ? (float)ResearchRules.ProgressFraction(node, Session.Profile)
                : 0f;
            nodes.Add(new DependencyGraph.GraphNode(node.Id, label, state, req, progress));
        }
        return nodes;
    }

    /// <summary>
    /// Centred label whose font size goes through UiTheme.Scaled, so text follows the UI scale
    /// setting.
    /// </summary>
    private static Label Title(string text, int size, Color color)
    {
        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(size));
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    /// <summary>
    /// Every button shares the scaled 20-point font and a 44 px minimum height.
    /// </summary>
    private static Button MakeButton(string text)
    {
        var button = new Button { Text = text };
        button.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(20));
        button.CustomMinimumSize = new Vector2(0f, 44f);
        return button;
    }
}
