/*
 * Builds and runs a full-screen profile panel. `_Ready` creates every control once in code and
 * wires the buttons to handlers, and `Open` refills the content from `Session` each time the
 * screen is shown. Two tabs share one scrolling column. The profile tab holds the editable name,
 * the stats summary, the daily and weekly challenges, per-track mastery claims, and controls for
 * publishing, looking up a player by id and fetching leaderboards. The badges tab shows a badge
 * grid for either the local player or the last profile viewed. Network calls go through two
 * `HttpRequest` nodes: one for profile lookups, handled in `OnViewed`, and one shared by the win
 * and track boards, handled in `OnBoard`. `OnBoard` reads the board-kind fields that were recorded
 * when its request was sent. Leaving the screen and starting a ghost race are reported to the
 * parent through signals rather than handled here.
 */
using System;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Discovery;
using HoverGame.Core.Progression;
using HoverGame.Game.Net;

namespace HoverGame.Game.Ui;

/// <summary>
/// Player profile: name, id, stats, achievements — publish it to the discovery service, or
/// view another player's by id.
/// </summary>
public partial class ProfileScreen : Control
{
    /// <summary>
    /// Raised by BACK only after `CommitName` has run, so the listener always sees the saved name.
    /// </summary>
    [Signal] public delegate void BackRequestedEventHandler();

    // Fires when the player taps a row on a track leaderboard to race that player's ghost.
    [Signal] public delegate void RaceGhostRequestedEventHandler(string trackId, string playerId);

    /// <summary>
    /// Used only for single-profile lookups by id; every completion goes to `OnViewed`.
    /// </summary>
    private HttpRequest _get = null!;
    /// <summary>
    /// Shared by the global win board and the per-track time board, so `OnBoard` can't tell them
    /// apart from the response and instead reads `_boardIsTrack`, `_boardWeekly` and
    /// `_boardTrackId`.
    /// </summary>
    private HttpRequest _board = null!;
    private LineEdit _name = null!;
    private LineEdit _viewId = null!;
    private Label _status = null!;
    private Label _summary = null!;
    private VBoxContainer _challenges = null!;
    private VBoxContainer _mastery = null!;
    private Label _viewResult = null!;
    private Label _boardResult = null!;
    private VBoxContainer _boardRows = null!;
    private OptionButton _boardTrack = null!;
    /// <summary>
    /// Parallel to the items of `_boardTrack`: option index i maps to the track id at index i here,
    /// so both are filled in the same loop and order.
    /// </summary>
    private string[] _boardTrackIds = Array.Empty<string>();
    private bool _boardIsTrack;          // what the displayed board is about
    private bool _boardWeekly;           // which period the displayed board is for
    private string _boardTrackId = "";   // the viewed track board's track id (so a row can race its ghost)

    // PROFILE | BADGES switch: the identity content and the earned badge gallery are separate views.
    private Button _profileTabBtn = null!;
    private Button _badgesTabBtn = null!;
    private VBoxContainer _profileTab = null!;
    private VBoxContainer _badgesTab = null!;
    private Label _badgeHeader = null!;          // "Name — 24 / 32 earned"
    private GridContainer _badgeGrid = null!;

    /// <summary>
    /// Builds the widget tree once and leaves the screen hidden; nothing is populated until `Open`
    /// runs.
    /// </summary>
    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Visible = false;

        // A Godot `HttpRequest` only works once it is in the scene tree, so each one is added as a
        // child before any request is made.
        _get = new HttpRequest();
        AddChild(_get);
        _get.RequestCompleted += OnViewed;

        _board = new HttpRequest();
        AddChild(_board);
        _board.RequestCompleted += OnBoard;

        // Centered, scrollable column so the touch hit targets never hit the screen edge.
        var root = MenuLayout.CenteredScroll(this, 460f, 10, out _);

        // ── PROFILE | BADGES tab switch ──
        var tabRow = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        tabRow.AddThemeConstantOverride("separation", 8);
        // The tab buttons call `ShowTab`, which disables the button of the visible tab so it can't
        // be pressed again.
        _profileTabBtn = Button("PROFILE");
        _profileTabBtn.Pressed += () => ShowTab(true);
        tabRow.AddChild(_profileTabBtn);
        _badgesTabBtn = Button("BADGES");
        _badgesTabBtn.Pressed += () => ShowTab(false);
        tabRow.AddChild(_badgesTabBtn);
        root.AddChild(tabRow);

        // ── PROFILE TAB: identity + achievements ──
        _profileTab = new VBoxContainer();
        _profileTab.AddThemeConstantOverride("separation", 10);
        root.AddChild(_profileTab);

        // Starts hidden so only the profile tab shows before `Open` calls `ShowTab`.
        _badgesTab = new VBoxContainer { Visible = false };
        _badgesTab.AddThemeConstantOverride("separation", 10);
        root.AddChild(_badgesTab);

        var nameRow = new HBoxContainer();
        nameRow.AddThemeConstantOverride("separation", 8);
        var nameLbl = new Label { Text = "Name", VerticalAlignment = VerticalAlignment.Center };
        nameLbl.AddThemeFontSizeOverride("font_size", 20);
        nameRow.AddChild(nameLbl);
        _name = new LineEdit { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // The name is saved on Enter and on losing focus, so an edit survives even without a
        // submit; PUBLISH and BACK also commit it.
        _name.TextSubmitted += _ => CommitName();
        _name.FocusExited += CommitName;
        nameRow.AddChild(_name);
        _profileTab.AddChild(nameRow);

        _summary = Title("", 16, new Color(1, 1, 1, 0.8f));
        _profileTab.AddChild(_summary);

        _profileTab.AddChild(new HSeparator());
        _profileTab.AddChild(Title("CHALLENGES", 20, new Color(1f, 0.85f, 0.4f)));
        _challenges = new VBoxContainer();
        _challenges.AddThemeConstantOverride("separation", 8);
        _profileTab.AddChild(_challenges);

        _profileTab.AddChild(new HSeparator());
        _profileTab.AddChild(Title("MASTERY", 20, new Color(0.7f, 0.85f, 1f)));
        _mastery = new VBoxContainer();
        _mastery.AddThemeConstantOverride("separation", 8);
        _profileTab.AddChild(_mastery);

        var copy = Button("COPY MY ID");
        // Copies the raw player id, the same string another player types into the VIEW field to
        // look this profile up.
        copy.Pressed += () => { DisplayServer.ClipboardSet(Session.Profile.PlayerId); _status.Text = "ID copied to clipboard."; };
        _profileTab.AddChild(copy);

        var pub = Button("PUBLISH MY PROFILE");
        pub.Pressed += Publish;
        _profileTab.AddChild(pub);
        _status = Title("", 15, new Color(0.7f, 0.9f, 1f));
        _profileTab.AddChild(_status);

        _profileTab.AddChild(new HSeparator());

        var viewRow = new HBoxContainer();
        viewRow.AddThemeConstantOverride("separation", 8);
        _viewId = new LineEdit { PlaceholderText = "player id", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        viewRow.AddChild(_viewId);
        var go = Button("VIEW");
        go.Pressed += View;
        viewRow.AddChild(go);
        _profileTab.AddChild(viewRow);
        _viewResult = Title("", 15, new Color(1f, 0.95f, 0.8f));
        _profileTab.AddChild(_viewResult);

        _profileTab.AddChild(new HSeparator());

        // Both boards listed together: the player-vs-player races, and each track's best times.
        var racers = new HBoxContainer();
        racers.AddChild(new Label { Text = "Global wins:", SizeFlagsHorizontal = SizeFlags.ExpandFill });
        var top = Button("ALL-TIME");
        top.Pressed += () => FetchLeaderboard(false);
        racers.AddChild(top);
        var week = Button("THIS WEEK");
        week.Pressed += () => FetchLeaderboard(true);
        racers.AddChild(week);
        _profileTab.AddChild(racers);

        var tracks = new HBoxContainer();
        tracks.AddChild(new Label { Text = "Track:" });
        _boardTrack = new OptionButton { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Track ids are read once here; labels come from `TrackName`, which falls back to the raw
        // id, so a track that fails to load still gets a selectable entry.
        var ids = GameContent.ListTracks();
        _boardTrackIds = new string[ids.Count];
        for (int i = 0; i < ids.Count; i++)
        {
            _boardTrackIds[i] = ids[i];
            _boardTrack.AddItem(TrackName(ids[i]));
        }
        tracks.AddChild(_boardTrack);
        var tBest = Button("ALL-TIME");
        tBest.Pressed += () => FetchTrackBoard(false);
        tracks.AddChild(tBest);
        var tWeek = Button("THIS WEEK");
        tWeek.Pressed += () => FetchTrackBoard(true);
        tracks.AddChild(tWeek);
        _profileTab.AddChild(tracks);

        _boardResult = Title("", 15, new Color(0.85f, 1f, 0.85f));
        _profileTab.AddChild(_boardResult);
        _boardRows = new VBoxContainer();
        _profileTab.AddChild(_boardRows);

        // ── BADGES TAB: the earned-badge gallery ──
        _badgeHeader = Title("", 16, new Color(1, 1, 1, 0.8f));
        _badgesTab.AddChild(_badgeHeader);
        // Three columns; `BadgeGalleryScreen.PopulateGrid` fills it with the badges of whichever
        // profile `RefreshBadges` was last given.
        _badgeGrid = new GridContainer { Columns = 3, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _badgeGrid.AddThemeConstantOverride("h_separation", 10);
        _badgeGrid.AddThemeConstantOverride("v_separation", 10);
        _badgesTab.AddChild(_badgeGrid);

        root.AddChild(new HSeparator());
        var back = Button("BACK");
        // Commits the name before signalling, so a typed but unsubmitted name is still saved when
        // the screen is left.
        back.Pressed += () => { CommitName(); EmitSignal(SignalName.BackRequested); };
        root.AddChild(back);
    }

    // ── tab switching (visibility of the whole view is still ShowScreen's job) ────────────

    private void ShowTab(bool profile)
    {
        // Tab panels and buttons flip together: the shown tab's button is disabled and the other's
        // is enabled.
        _profileTab.Visible = profile;
        _badgesTab.Visible = !profile;
        _profileTabBtn.Disabled = profile;
        _badgesTabBtn.Disabled = !profile;
    }

    private void RefreshBadges(PublicProfile p, string who)
    {
        // Counts earned badges against the full list, e.g. "Your badges — 3 / 10 earned"; `Open`
        // calls it for the local player and `OnViewed` for a fetched one.
        _badgeHeader.Text = $"{who} — {Badges.EarnedCount(p)} / {Badges.All.Count} earned";
        BadgeGalleryScreen.PopulateGrid(_badgeGrid, p);
    }

    public void Open()
    {
        // Clears every status line and board row and rebuilds summary, mastery and badges from
        // `Session`, so nothing from an earlier visit remains.
        Visible = true;
        ShowTab(true);                           // always lead with the profile
        _name.Text = Session.Profile.DisplayName;
        _status.Text = "";
        _viewResult.Text = "";
        _boardResult.Text = "";
        ClearBoardRows();
        RefreshSummary();
        RefreshMastery();
        RefreshBadges(PublicProfile.From(Session.Profile, Session.Stats, Session.Records),
                      "Your badges");
    }

    private void RefreshMastery()
    {
        // `QueueFree` removes the old rows at the end of the frame while new ones are added right
        // away; a claim calls this again to rebuild every row.
        foreach (Node child in _mastery.GetChildren()) child.QueueFree();
        foreach (string trackId in GameContent.ListTracks())
            _mastery.AddChild(MasteryRow(trackId));
    }

    /// <summary>
    /// Ends each row one of three ways: a gold Track Master label when maxed, a claim button when
    /// the next tier is unlocked, or otherwise a hint of how many races are still needed. The tier
    /// is shown against a fixed 5.
    /// </summary>
    private Control MasteryRow(string trackId)
    {
        var profile = Session.Profile;
        int tier = profile.MasteryTier(trackId);

        var row = new HBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        row.AddThemeConstantOverride("separation", 8);

        var name = new Label
        {
            Text = $"{TrackName(trackId)}   {MasteryRules.Rank(tier)} ({tier}/{MasteryRules.MaxTier})",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            VerticalAlignment = VerticalAlignment.Center,
        };
        name.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(15));
        row.AddChild(name);

        if (MasteryRules.IsMaxed(profile, trackId))
        {
            var gold = new Label { Text = "★ Track Master", VerticalAlignment = VerticalAlignment.Center };
            gold.AddThemeColorOverride("font_color", UiTheme.Gold);
            gold.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(15));
            row.AddChild(gold);
        }
        else if (MasteryRules.NextTierUnlocked(profile, trackId))
        {
            int next = MasteryRules.NextTier(profile, trackId);
            int cost = MasteryRules.CostFor(next);
            var btn = Button($"CLAIM {MasteryRules.Rank(next)} ({cost})");
            // Disabled while coins are below the cost; the handler still goes through `Claim`, and
            // a false return leaves everything untouched.
            btn.Disabled = profile.Coins < cost;
            btn.Pressed += () =>
            {
                if (!MasteryRules.Claim(profile, trackId)) return;
                // Saves only after a successful claim, then rebuilds mastery and summary because
                // the claim can change both tiers and coins.
                Session.SaveProfile();
                // `next` was read before the claim, so the message names the tier just reached.
                _status.Text = $"{TrackName(trackId)} → {MasteryRules.Rank(next)} mastery!";
                RefreshMastery();
                RefreshSummary();
            };
            row.AddChild(btn);
        }
        else
        {
            // The hint pluralises on the count: 1 gives "1 more race", 2 gives "2 more races".
            int missing = MasteryRules.RacesToUnlock(profile, trackId);
            var hint = new Label
            {
                Text = $"{missing} more race{(missing == 1 ? "" : "s")} → {MasteryRules.Rank(MasteryRules.NextTier(profile, trackId))}",
                VerticalAlignment = VerticalAlignment.Center,
            };
            hint.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.5f));
            hint.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(14));
            row.AddChild(hint);
        }
        return row;
    }

    private void RefreshSummary()
    {
        // Uses the same `PublicProfile` shape that `OnViewed` shows for other players. Distance is
        // metres over 1000 at one decimal, e.g. 12345 becomes "12.3 km".
        var me = PublicProfile.From(Session.Profile, Session.Stats, Session.Records);
        _summary.Text = $"ID  {me.Id}\n" +
                        $"Wins {me.Wins}   Podiums {me.Podiums}   Races {me.RacesFinished}\n" +
                        $"{me.TracksCompleted} tracks   {me.Achievements.Count} achievements   {me.DistanceMetres / 1000.0:0.0} km";

        // Active challenges: today's daily (if any) + this week's three. A ✓ row is
        // earned — it stays for the period, just visibly crossed off.
        foreach (Node child in _challenges.GetChildren()) child.QueueFree();
        // One timestamp feeds both the day and week ids, so both come from the same instant even
        // across a boundary.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        int shown = 0;
        int day = DayId.FromUnixSeconds(now);
        // There may be no daily challenge; its TODAY header is added only when one exists, while
        // THIS WEEK is always added.
        Challenge? daily = Challenges.ActiveForDay(day);
        if (daily != null)
        {
            _challenges.AddChild(Title("TODAY", 14, new Color(0.5f, 0.9f, 1f)));
            _challenges.AddChild(DailyChallengeRow(daily, day));
            shown++;
        }
        int week = WeekId.FromUnixSeconds(now);
        _challenges.AddChild(Title("THIS WEEK", 14, new Color(1f, 0.85f, 0.4f)));
        foreach (var c in Challenges.ActiveFor(week))
        {
            _challenges.AddChild(ChallengeRow(c, week));
            shown++;
        }
        // `shown` counts challenge rows, not headers, so the dash appears under THIS WEEK when
        // neither a daily nor any weekly row was added.
        if (shown == 0) _challenges.AddChild(Title("—", 16, new Color(1, 1, 1, 0.5f)));
    }

    /// <summary>One daily-challenge row, styled to sit above the weekly three.</summary>
    private Control DailyChallengeRow(Challenge c, int day)
    {
        // Completion is keyed by challenge id plus day via `DailyKeyFor`, so finishing it on one
        // day does not mark it done on another.
        bool done = Session.Profile.HasChallenge(Challenges.DailyKeyFor(c.Id, day));
        var lbl = new Label
        {
            Text = done ? $"✓ {c.Name} — {c.Description}  (+{Challenges.DailyReward} ✓)"
                        : $"◻ {c.Name} — {c.Description}  (+{Challenges.DailyReward})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        lbl.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(16));
        // Finished rows drop to alpha 0.65 so they stay listed but read as crossed off.
        lbl.AddThemeColorOverride("font_color", new Color(0.7f, 0.95f, 1f, done ? 0.65f : 0.9f));
        return lbl;
    }

    /// <summary>One challenge row; unfinished cumulative goals get a progress bar.</summary>
    private Control ChallengeRow(Challenge c, int week)
    {
        // One key per challenge and week, used for both the done check and the progress lookup.
        string key = Challenges.KeyFor(c.Id, week);
        bool done = Session.Profile.HasChallenge(key);
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 2);
        var lbl = new Label
        {
            Text = done ? $"✓ {c.Name} — {c.Description}  (+{c.Reward} ✓)"
                        : $"◻ {c.Name} — {c.Description}  (+{c.Reward})",
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        lbl.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(16));
        lbl.AddThemeColorOverride("font_color", new Color(1, 1, 1, done ? 0.65f : 0.85f));
        col.AddChild(lbl);
        // The bar is added only for unfinished cumulative goals; finished rows show just the ✓
        // text.
        if (!done && c.IsCumulative)
            col.AddChild(UiTheme.GoalProgress((long)Session.Profile.ChallengeProgress(key), (long)c.Target, UiTheme.Gold));
        return col;
    }

    private void CommitName()
    {
        // Empty or whitespace input becomes "Player", otherwise the text is trimmed, e.g. "  Ace "
        // becomes "Ace"; the cleaned value is written back to the field.
        string n = string.IsNullOrWhiteSpace(_name.Text) ? "Player" : _name.Text.Trim();
        Session.Profile.DisplayName = n;
        Session.SaveProfile();
        _name.Text = n;
        RefreshSummary();
    }

    private void Publish()
    {
        // Commits first so the published profile carries the name currently typed.
        CommitName();
        _status.Text = "Publishing…";
        // The publisher's message is shown whatever the outcome; the success flag is not used
        // here.
        ProfilePublisher.Publish(this, (ok, msg) => _status.Text = msg);
    }

    private void View()
    {
        // A lookup needs both a discovery URL and a non-empty id; each missing piece gets its own
        // message and no request is sent.
        string? baseUrl = DiscoveryBase();
        if (baseUrl == null) { _viewResult.Text = "Set a discovery URL in Settings."; return; }
        string id = _viewId.Text.Trim();
        if (id.Length == 0) { _viewResult.Text = "Enter a player id."; return; }
        _viewResult.Text = "Loading…";
        Error err = _get.Request($"{baseUrl}/profile/{id}");
        // A non-Ok return means the request never started, so `OnViewed` won't fire for it and
        // this message stays.
        if (err != Error.Ok) _viewResult.Text = $"Request failed ({err}).";
    }

    private void OnViewed(long result, long code, string[] headers, byte[] body)
    {
        // Transport failures and any non-200 status both land here; only 404 is read as no
        // published profile.
        if (result != (long)HttpRequest.Result.Success || code != 200)
        {
            _viewResult.Text = code == 404 ? "No profile published for that id." : $"Couldn't fetch (code {code}).";
            return;
        }
        var p = PublicProfile.FromJson(System.Text.Encoding.UTF8.GetString(body));
        // A null from `FromJson` means the body could not be read as a profile.
        if (p is null) { _viewResult.Text = "Bad profile data."; return; }
        _viewResult.Text = $"{p.Name}\n" +
                           $"Wins {p.Wins}   Podiums {p.Podiums}   Races {p.RacesFinished}\n" +
                           $"{p.TracksCompleted} tracks   {p.Achievements.Count} achievements   {p.DistanceMetres / 1000.0:0.0} km";
        // The badges tab now shows the viewed player until `Open` resets it to the local player.
        RefreshBadges(p, $"{p.Name}'s badges");
    }

    private void FetchLeaderboard(bool weekly)
    {
        string? baseUrl = DiscoveryBase();
        if (baseUrl == null) { _boardResult.Text = "Set a discovery URL in Settings."; return; }
        ClearBoardRows();
        _boardResult.Text = "Loading…";
        // The weekly board adds the query, e.g. "{base}/leaderboards?period=week"; all-time uses
        // the bare path.
        Error err = _board.Request($"{baseUrl}/leaderboards{(weekly ? "?period=week" : "")}");
        if (err != Error.Ok) { _boardResult.Text = $"Request failed ({err})."; return; }
        // The board kind is recorded once the request is under way, so `OnBoard` labels and
        // renders the reply as a win board.
        _boardIsTrack = false;
        _boardWeekly = weekly;
    }

    private static string TrackName(string id)
    {
        // A track that throws `ContentLoadException` is labelled by its raw id instead of its
        // display name.
        try { return GameContent.LoadTrack(id).DisplayName; }
        catch (ContentLoadException) { return id; }
    }

    private void FetchTrackBoard(bool weekly)
    {
        string? baseUrl = DiscoveryBase();
        if (baseUrl == null) { _boardResult.Text = "Set a discovery URL in Settings."; return; }
        int i = _boardTrack.Selected;
        // `Selected` is -1 when nothing is selected, e.g. with no tracks listed, so the index is
        // checked before use.
        if (i < 0 || i >= _boardTrackIds.Length) { _boardResult.Text = "No track selected."; return; }
        string trackId = _boardTrackIds[i];
        ClearBoardRows();
        _boardResult.Text = "Loading…";
        // The track id is escaped as a path segment; the weekly query is appended as for the win
        // board.
        string url = $"{baseUrl}/leaderboards/{Uri.EscapeDataString(trackId)}{(weekly ? "?period=week" : "")}";
        Error err = _board.Request(url);
        if (err != Error.Ok) { _boardResult.Text = $"Request failed ({err})."; return; }
        _boardIsTrack = true;
        _boardWeekly = weekly;
        // Kept so a tapped row can name this track in `RaceGhostRequested`.
        _boardTrackId = trackId;
    }

    private void OnBoard(long result, long code, string[] headers, byte[] body)
    {
        // Old rows are cleared on every completion, failures included, so a failed fetch never
        // leaves a stale list.
        ClearBoardRows();
        if (result != (long)HttpRequest.Result.Success || code != 200)
        {
            _boardResult.Text = $"Couldn't fetch leaderboard (code {code}).";
            return;
        }
        var entries = LeaderboardEntry.FromJson(System.Text.Encoding.UTF8.GetString(body));
        // An empty list gets a message that depends on the board kind.
        if (entries.Count == 0)
        {
            _boardResult.Text = _boardIsTrack ? "No times yet — set one to appear." : "No ranked players yet — publish to appear.";
            return;
        }

        string me = Session.Profile.PlayerId;
        LeaderboardEntry? own = FindOwn(entries, me);
        string header = _boardIsTrack ? "TOP TIMES" : _boardWeekly ? "TOP RACERS (wins this week)" : "TOP RACERS (by wins)";
        // Your own rank is taken from the list, e.g. "TOP TIMES   —   YOU: #4   (tap a row to race
        // that ghost)".
        string ownLine = own != null ? $"   —   YOU: #{own.Rank}" : "   —   you're not in the top list yet";
        _boardResult.Text = header + ownLine + (_boardIsTrack ? "   (tap a row to race that ghost)" : "");

        foreach (var e in entries)
        {
            // Ordinal, case-sensitive match against the local player id marks your row green.
            bool isMe = string.Equals(e.Id, me, StringComparison.Ordinal);
            if (_boardIsTrack)
            {
                // A button per row: racing a ghost is this column's whole point — the next
                // world record should be one tap away.
                var btn = Button($"{e.Rank}. {e.Name}{(isMe ? " (you)" : "")} — {e.Value:0.00}s");
                btn.TooltipText = "Race this ghost";
                // Copied into a local so each button's lambda keeps its own row's id.
                string playerId = e.Id;
                btn.Pressed += () => RaceBoardRow(playerId);
                if (isMe) btn.AddThemeColorOverride("font_color", new Color(0.7f, 1f, 0.7f));
                _boardRows.AddChild(btn);
            }
            else
            {
                // Win counts are cast to int, so any fraction is dropped rather than rounded.
                var lbl = new Label { Text = $"{e.Rank}. {e.Name}{(isMe ? " (you)" : "")} — {(int)e.Value} wins" };
                if (isMe) lbl.AddThemeColorOverride("font_color", new Color(0.7f, 1f, 0.7f));
                _boardRows.AddChild(lbl);
            }
        }
    }

    /// <summary>Your own row, if you're on this board — the rank is worth showing even off-podium.</summary>
    private static LeaderboardEntry? FindOwn(System.Collections.Generic.IReadOnlyList<LeaderboardEntry> entries, string playerId)
    {
        // Returns the first entry whose id matches exactly, or null when the player is not listed.
        foreach (var e in entries)
            if (string.Equals(e.Id, playerId, StringComparison.Ordinal)) return e;
        return null;
    }

    private void ClearBoardRows()
    {
        // The null check lets this run even before `_Ready` has created the row container.
        if (_boardRows == null) return;
        foreach (Node child in _boardRows.GetChildren()) child.QueueFree();
    }

    /// <summary>Asks for a race on the viewed track against a board row's ghost.</summary>
    private void RaceBoardRow(string playerId)
    {
        // Nothing is emitted before a track board has been fetched (`_boardTrackId` starts empty)
        // or for a row with no id.
        if (string.IsNullOrEmpty(_boardTrackId) || string.IsNullOrEmpty(playerId)) return;
        EmitSignal(SignalName.RaceGhostRequested, _boardTrackId, playerId);
    }

    private static string? DiscoveryBase()
    {
        // Trailing slashes are trimmed so appended paths join with one slash; an empty or
        // whitespace URL yields null, and callers then point to Settings.
        string u = Session.Settings.DiscoveryUrl.TrimEnd('/');
        return string.IsNullOrWhiteSpace(u) ? null : u;
    }

    private static Label Title(string text, int size, Color color)
    {
        // Shared heading and status style: centred text with a scaled font size and the given
        // colour.
        var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(size));
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    private static Button Button(string text)
    {
        var b = new Button { Text = text };
        b.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(20));
        // Every button gets a scaled size-20 font and a 44-pixel minimum height; width is left to
        // its container.
        b.CustomMinimumSize = new Vector2(0, 44);
        return b;
    }
}
