/*
 * Shows two lists of games the player can join: games on the local network and internet games from
 * a discovery server. A LanBrowser finds the LAN games and is polled every frame while the panel
 * is visible. The internet list comes from an HTTP GET to the discovery URL in Session settings.
 * _Ready builds the layout once, and Open must be called to show the panel, create the scanner and
 * start a fetch. Every game button emits JoinRequested with its host and port, and hiding the
 * panel disposes the scanner on the next frame.
 */
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using HoverGame.Core.Discovery;
using HoverGame.Game.Net;

namespace HoverGame.Game.Ui;

/// <summary>
/// Online-games browser: lists LAN games and fetches the discovery server's /servers list so you can pick one.
/// Reads the URL from Session settings.
/// </summary>
public partial class ServerBrowser : Control
{
    [Signal] public delegate void JoinRequestedEventHandler(string host, int port);
    [Signal] public delegate void BackRequestedEventHandler();
    [Signal] public delegate void HostRequestedEventHandler();
    [Signal] public delegate void DirectRequestedEventHandler();
    [Signal] public delegate void QuickPlayRequestedEventHandler();

    private HttpRequest? _http;
    private VBoxContainer? _list;
    private Label? _status;
    private Button? _refresh;
    private VBoxContainer? _lanList;
    private Label? _lanStatus;
    private LanBrowser? _lan;
    /// <summary>
    /// Seconds left before the LAN list is checked again; _Process counts it down by delta and
    /// resets it to 0.5.
    /// </summary>
    private double _lanPollTimer;
    /// <summary>
    /// Fingerprint of the LAN list now on screen, so unchanged results don't rebuild the buttons.
    /// </summary>
    private string? _lanKey;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Starts hidden, and _Process disposes the scanner while hidden, so Open is the way to
        // show the panel.
        Visible = false;
        _http = new HttpRequest();
        AddChild(_http);
        // Subscribed before any Refresh can run, so every fetch result reaches OnRequestCompleted.
        _http.RequestCompleted += OnRequestCompleted;

        VBoxContainer box = MenuLayout.CenteredScroll(this, 460f, 12, out _);

        box.AddChild(Title("ONLINE GAME", 48, new Color(0.55f, 0.85f, 1f, 1f)));

        var host = Button("HOST A GAME (LAN)");
        host.Pressed += () => EmitSignal(SignalName.HostRequested);
        box.AddChild(host);

        var quick = Button("QUICK PLAY (auto-join)");
        quick.Pressed += () => EmitSignal(SignalName.QuickPlayRequested);
        box.AddChild(quick);

        box.AddChild(new HSeparator());

        // ---- ON YOUR NETWORK (LAN) ----
        box.AddChild(Title("ON YOUR NETWORK", 22, new Color(0.55f, 1f, 0.7f, 1f)));
        _lanStatus = Title("Looking for LAN games…", 15, new Color(1, 1, 1, 0.6f));
        box.AddChild(_lanStatus);
        _lanList = new VBoxContainer();
        _lanList.AddThemeConstantOverride("separation", 8);
        box.AddChild(_lanList);

        box.AddChild(new HSeparator());

        // ---- INTERNET ----
        box.AddChild(Title("INTERNET", 22, new Color(0.55f, 0.85f, 1f, 1f)));
        _status = Title("", 18, new Color(1, 1, 1, 0.7f));
        box.AddChild(_status);

        box.AddChild(new HSeparator());

        _list = new VBoxContainer();
        _list.AddThemeConstantOverride("separation", 8);
        box.AddChild(_list);

        box.AddChild(new HSeparator());

        _refresh = Button("REFRESH");
        _refresh.Pressed += Refresh;
        box.AddChild(_refresh);

        var direct = Button("DIRECT CONNECT (Settings → Server)");
        direct.Pressed += () => EmitSignal(SignalName.DirectRequested);
        box.AddChild(direct);

        var back = Button("BACK");
        back.Pressed += () => EmitSignal(SignalName.BackRequested);
        box.AddChild(back);
    }

    public void Open()
    {
        Visible = true;
        // Reuses a live scanner if Open is called again; after a hide, _Process has nulled it, so
        // a fresh one is made.
        _lan ??= new LanBrowser();
        _lanPollTimer = 0;          // refresh the LAN list promptly on open
        Refresh();
    }

    public override void _Process(double delta)
    {
        if (!Visible)
        {
            _lan?.Dispose(); _lan = null;       // stop scanning while the menu is closed
            return;
        }
        if (_lan == null) return;

        // The same millisecond tick value goes to Poll and to Active, so both work on one clock.
        ulong now = Time.GetTicksMsec();
        _lan.Poll(now);

        // Poll runs every frame, but the list is only rechecked when the timer runs out; at 60 fps
        // each frame takes about 0.0167 off, so roughly every 30 frames.
        if ((_lanPollTimer -= delta) > 0) return;
        _lanPollTimer = 0.5;

        List<ServerInfo> found = _lan.Active(now, 6000);
        _lanStatus!.Text = found.Count > 0 ? $"{found.Count} on your network:" : "No LAN games found yet…";
        // One line per game with every shown field, so any change to a displayed value changes the
        // key and forces a rebuild.
        string key = string.Join("\n", found.ConvertAll(s => $"{s.Name}|{s.Track}|{s.Players}|{s.MaxPlayers}|{s.Difficulty}|{s.Host}|{s.Port}"));
        if (key == _lanKey) return;
        _lanKey = key;
        // QueueFree removes the old buttons at the end of the frame; the new ones are added after
        // them meanwhile.
        foreach (Node child in _lanList!.GetChildren()) child.QueueFree();

        foreach (ServerInfo s in found)
        {
            var btn = Button($"{s.Name}  —  {s.Track}  ·  {s.Players}/{s.MaxPlayers}  ·  {s.Difficulty}  ·  LAN");
            // Copied into locals so each lambda captures its own game's address rather than the
            // loop variable.
            string host = s.Host; int port = s.Port;
            btn.Pressed += () => EmitSignal(SignalName.JoinRequested, host, port);
            _lanList.AddChild(btn);
        }
    }

    public override void _ExitTree() { _lan?.Dispose(); _lan = null; }

    private void Refresh()
    {
        // Old entries are cleared up front, so a failed fetch leaves only the status message.
        foreach (Node child in _list!.GetChildren())
            child.QueueFree();

        // Trimming the trailing slash stops "/servers" from producing a double slash.
        string baseUrl = Session.Settings.DiscoveryUrl.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            _status!.Text = "No discovery URL set — add one in Settings.";
            return;
        }

        _status!.Text = "Loading…";
        // The returned error only says whether the request could start, for example not while one
        // is still running; the response arrives later via RequestCompleted.
        Error err = _http!.Request(baseUrl + "/servers");
        if (err != Error.Ok)
            _status.Text = $"Request failed ({err}).";
    }

    private void OnRequestCompleted(long result, long code, string[] headers, byte[] body)
    {
        // Anything but a successful transfer with HTTP 200 shows both numbers, e.g. a 404 shows
        // "result 0, code 404".
        if (result != (long)HttpRequest.Result.Success || code != 200)
        {
            _status!.Text = $"Couldn't reach discovery (result {result}, code {code}).";
            return;
        }

        ServerInfo[]? servers;
        try
        {
            servers = JsonSerializer.Deserialize<ServerInfo[]>(System.Text.Encoding.UTF8.GetString(body), Json);
        }
        catch (JsonException)
        {
            _status!.Text = "Bad response from discovery.";
            return;
        }

        // A JSON body of null deserializes to null and is treated like an empty array.
        if (servers is null || servers.Length == 0)
        {
            _status!.Text = "No servers online right now.";
            return;
        }

        _status!.Text = $"{servers.Length} server(s) online:";

        foreach (ServerInfo s in servers)
        {
            // Internet entries show host:port where LAN entries show "LAN".
            var entry = Button($"{s.Name}  —  {s.Track}  ·  {s.Players}/{s.MaxPlayers}  ·  {s.Difficulty}  ·  {s.Host}:{s.Port}");
            string host = s.Host;
            int port = s.Port;
            entry.Pressed += () => EmitSignal(SignalName.JoinRequested, host, port);
            _list!.AddChild(entry);
        }
    }

    private static Label Title(string text, int size, Color color)
    {
        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(size));
        label.AddThemeColorOverride("font_color", color);
        return label;
    }

    private static Button Button(string text)
    {
        // ClipText keeps long server names from widening the button beyond the column.
        var b = new Button { Text = text, ClipText = true };
        b.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(20));
        b.CustomMinimumSize = new Vector2(0, 44);
        return b;
    }

    // Match JSON property names regardless of casing.
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
