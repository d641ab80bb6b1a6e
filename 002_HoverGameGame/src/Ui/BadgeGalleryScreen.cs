/*
 * Shows a wall of badge tiles for either the local player, built from session data, or another
 * player whose profile is fetched over HTTP from the discovery URL. _Ready builds the layout once
 * and wires the buttons. View starts a GET on the one shared HttpRequest, and OnViewed parses the
 * reply. Both paths end in Render, which sets the header count and rebuilds every tile through
 * PopulateGrid.
 */
using System;
using System.Text;
using Godot;
using HoverGame.Core.Progression;

namespace HoverGame.Game.Ui;

/// <summary>
/// The badge gallery & public profile page: shows your own badge wall, or anyone's by player id. Each tile is one
/// <see cref="Badge"/>, lit when earned (tier-coloured border) and dimmed otherwise, with "X/target" progress
/// beneath it while a ladder is still being climbed.
/// </summary>
public partial class BadgeGalleryScreen : Control
{
    /// <summary>
    /// Raised by the BACK button; the screen does not hide itself here, so the listener decides
    /// what happens next.
    /// </summary>
    [Signal] public delegate void BackRequestedEventHandler();

    private HttpRequest _get = null!;
    private LineEdit _viewId = null!;
    private Label _header = null!;
    private GridContainer _grid = null!;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Stays hidden until Open is called.
        Visible = false;

        // One HttpRequest child serves every lookup, and its completion always lands in OnViewed.
        _get = new HttpRequest();
        AddChild(_get);
        _get.RequestCompleted += OnViewed;

        var body = MenuLayout.CenteredScroll(this, 760, 10, out _);
        body.AddChild(Title("BADGES", 48, new Color(0.95f, 0.8f, 0.3f)));
        _header = Title("", 16, new Color(1, 1, 1, 0.8f));
        body.AddChild(_header);

        // Lookup row: own id (default to viewing your own badges) or another player's.
        var lookup = new HBoxContainer();
        lookup.AddThemeConstantOverride("separation", 8);
        _viewId = new LineEdit { PlaceholderText = "player id — leave blank for your own", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        lookup.AddChild(_viewId);
        var view = Button("VIEW");
        view.Pressed += View;
        lookup.AddChild(view);
        var mine = Button("MY BADGES");
        mine.Pressed += ShowMine;
        lookup.AddChild(mine);
        body.AddChild(lookup);

        body.AddChild(new HSeparator());

        // With three columns, the tiles wrap into as many rows as Badges.All needs.
        _grid = new GridContainer { Columns = 3, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _grid.AddThemeConstantOverride("h_separation", 10);
        _grid.AddThemeConstantOverride("v_separation", 10);
        body.AddChild(_grid);

        body.AddChild(new HSeparator());
        var back = Button("BACK");
        back.Pressed += () => EmitSignal(SignalName.BackRequested);
        body.AddChild(back);
    }

    /// <summary>Open on your own badges.</summary>
    public void Open()
    {
        Visible = true;
        // Clears any earlier lookup id so the field matches the own-badge view being shown.
        _viewId.Text = "";
        ShowMine();
    }

    /// <summary>
    /// Built locally from Session data with no network call, so it works without a discovery URL.
    /// </summary>
    private void ShowMine() => Render(PublicProfile.From(Session.Profile, Session.Stats, Session.Records), "Your badges");

    private void View()
    {
        string id = _viewId.Text.Trim();
        // A blank or whitespace-only id acts like MY BADGES.
        if (id.Length == 0) { ShowMine(); return; }
        // Trailing slashes are stripped so a base ending in '/' still joins cleanly with
        // "/profile/".
        string baseUrl = Session.Settings.DiscoveryUrl.TrimEnd('/');
        // Checked after trimming, so a URL made only of slashes also counts as unset.
        if (string.IsNullOrWhiteSpace(baseUrl)) { _header.Text = "Set a discovery URL in Settings."; return; }
        _header.Text = "Loading…";
        // The returned Error only says whether the request could start; the reply itself arrives
        // later in OnViewed.
        Error err = _get.Request(baseUrl + "/profile/" + id);
        if (err != Error.Ok) _header.Text = $"Request failed ({err}).";
    }

    private void OnViewed(long result, long code, string[] headers, byte[] body)
    {
        // Needs both a successful transport result and HTTP 200; a 404 gets its own message, and
        // any other code is shown as a number.
        if (result != (long)HttpRequest.Result.Success || code != 200)
        {
            _header.Text = code == 404 ? "No profile published for that id." : $"Couldn't fetch (code {code}).";
            return;
        }
        var profile = PublicProfile.FromJson(Encoding.UTF8.GetString(body));
        // A null from FromJson means the body could not be turned into a profile, and the grid is
        // left unchanged.
        if (profile is null) { _header.Text = "Bad profile data."; return; }
        Render(profile, profile.Name + "'s badges");
    }

    private void Render(PublicProfile p, string who)
    {
        int earned = Badges.EarnedCount(p);
        // For example, 4 of 12 badges earned reads "Your badges — 4 / 12 earned".
        _header.Text = $"{who} — {earned} / {Badges.All.Count} earned";
        PopulateGrid(_grid, p);
    }

    /// <summary>
    /// Fills a grid with a tile per badge. Public and static, taking the grid rather than reading fields.
    /// </summary>
    public static void PopulateGrid(GridContainer grid, PublicProfile p)
    {
        // QueueFree removes the old tiles at the end of the frame, so for that frame they sit
        // beside the newly added ones.
        foreach (Node child in grid.GetChildren()) child.QueueFree();
        foreach (Badge b in Badges.All) grid.AddChild(Tile(b, p));
    }

    private static Control Tile(Badge b, PublicProfile p)
    {
        // Decides the background, border, text colours and status line of the whole tile.
        bool have = b.IsEarned(p);
        Color ring = TierColor(b.Tier);
        var panel = new PanelContainer { CustomMinimumSize = new Vector2(230, 0) };
        var style = new StyleBoxFlat
        {
            BgColor = have ? new Color(0.16f, 0.18f, 0.21f) : new Color(0.12f, 0.13f, 0.15f),
            BorderColor = have ? ring : new Color(0.3f, 0.33f, 0.37f),
            ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 10, ContentMarginBottom = 10,
        };
        // An earned tile gets a 2-pixel border in its tier colour; an unearned one gets a 1-pixel
        // grey border.
        style.SetBorderWidthAll(have ? 2 : 1);
        style.SetCornerRadiusAll(10);
        panel.AddThemeStyleboxOverride("panel", style);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 4);
        panel.AddChild(col);

        var name = new Label { Text = b.Name, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        name.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(18));
        name.AddThemeColorOverride("font_color", have ? ring : new Color(0.7f, 0.72f, 0.75f));
        col.AddChild(name);

        var tier = new Label
        {
            Text = b.Tier + (b.Kind == BadgeKind.Milestone ? " · milestone" : ""),
        };
        tier.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(12));
        // Keeps the tier colour at 70% alpha even on unearned tiles, so the tier stays readable
        // while locked.
        tier.AddThemeColorOverride("font_color", new Color(ring.R, ring.G, ring.B, 0.7f));
        col.AddChild(tier);

        var desc = new Label { Text = b.Description, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        desc.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(13));
        desc.AddThemeColorOverride("font_color", new Color(1, 1, 1, have ? 0.8f : 0.5f));
        col.AddChild(desc);

        // A progress bar needs a tracked Progress, a positive Target and an unearned badge. Any
        // other case falls through to the "✓ Earned" or "Locked" label.
        if (b.Progress is not null && b.Target > 0 && !have)
        {
            // Not earned yet but progress is tracked - show progress instead of "Locked".
            col.AddChild(UiTheme.GoalProgress(b.Current(p), b.Target, ring));
        }
        else
        {
            var state = new Label { Text = have ? "✓ Earned" : "Locked" };
            state.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(14));
            state.AddThemeColorOverride("font_color", have ? new Color(0.6f, 1f, 0.7f) : new Color(0.6f, 0.62f, 0.66f));
            col.AddChild(state);
        }

        return panel;
    }

    /// <summary>Ring colour per tier - bronze, silver, gold, platinum.</summary>
    public static Color TierColor(BadgeTier t) => t switch
    {
        BadgeTier.Bronze => new Color(0.8f, 0.52f, 0.3f),
        BadgeTier.Silver => new Color(0.78f, 0.81f, 0.85f),
        BadgeTier.Gold => new Color(0.95f, 0.8f, 0.3f),
        BadgeTier.Platinum => new Color(0.62f, 0.86f, 0.96f),
        _ => Colors.White,
    };

    /// <summary>
    /// Builds the centred heading labels, with their size passed through UiTheme.Scaled.
    /// </summary>
    private static Label Title(string text, int size, Color color)
    {
        var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(size));
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    /// <summary>
    /// Every button on the screen shares the scaled font size 20 and a minimum height of 44.
    /// </summary>
    private static Button Button(string text)
    {
        var b = new Button { Text = text };
        b.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(20));
        b.CustomMinimumSize = new Vector2(0, 44);
        return b;
    }
}
