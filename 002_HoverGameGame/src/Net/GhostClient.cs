using System.Text;
using Godot;
using HoverGame.Core.Discovery;
using HoverGame.Core.Replay;

namespace HoverGame.Game.Net;

/// <summary>
/// Global-leaderboard / ghost HTTP client: upload our best runs to the
/// discovery service, pull a track's #1 run for rival overlay. Every call is fire-and-forget with
/// a callback — a slow/absent server must never stall racing (offline = no rival, runs still
/// save locally). Must be a child of a scene-tree Node (it uses its own HTTPRequest child).
/// </summary>
public partial class GhostClient : Node
{
    private HttpRequest? _req;
    private Action<bool>? _done;
    private Action<IReadOnlyList<GhostMeta>>? _metasDone;

    /// <summary>Local cache slot for the downloaded rival, per track.</summary>
    public static string RivalKey(string trackId) => "rival-ghost-" + trackId + ".v1";

    /// <summary>The cached rival ghost for a track (previously downloaded), or null.</summary>
    public static SharedGhost? LoadRival(string trackId)
    {
        return Session.Storage.TryLoad(RivalKey(trackId), out string json)
            ? SharedGhost.FromJson(json)
            : null;
    }

    /// <summary>Fire-and-forget upload; no-op offline or before identity exists.</summary>
    public static void Upload(Node owner, GhostRecording recording)
    {
        string baseUrl = Session.Settings.DiscoveryUrl.TrimEnd('/');
        string claimToken = Session.Settings.ClaimToken;
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrEmpty(claimToken) || recording.FrameCount == 0)
            return;
        var shared = new SharedGhost(Session.Profile.PlayerId, Session.Profile.DisplayName,
            recording.TrackId, recording.CraftId, recording.Time, recording.Frames);

        var client = new GhostClient();
        owner.AddChild(client);
        client._req = new HttpRequest();
        client.AddChild(client._req);
        client._req.RequestCompleted += client.OnUploadDone;
        var headers = new[] { "Content-Type: application/json", "X-Claim-Token: " + claimToken };
        string url = baseUrl + "/ghosts/" + Uri.EscapeDataString(recording.TrackId);
        if (client._req.Request(url, headers, Godot.HttpClient.Method.Post, shared.ToJson()) != Error.Ok)
            client.QueueFree();
    }

    /// <summary>Fire-and-forget pull; <paramref name="done"/>(true when a rival was cached).</summary>
    public static void FetchBest(Node owner, string trackId, Action<bool>? done = null)
    {
        string baseUrl = Session.Settings.DiscoveryUrl.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) { done?.Invoke(false); return; }

        var client = new GhostClient { _done = done, _trackId = trackId };
        owner.AddChild(client);
        client._req = new HttpRequest();
        client.AddChild(client._req);
        client._req.RequestCompleted += client.OnFetchDone;
        string url = baseUrl + "/ghosts/" + Uri.EscapeDataString(trackId) + "/best";
        if (client._req.Request(url) != Error.Ok)
        {
            done?.Invoke(false);
            client.QueueFree();
        }
    }

    /// <summary>Pinned-racer rival of choice: one PlayerId's ghost on the track (404 ⇒ none).</summary>
    public static void FetchPlayer(Node owner, string trackId, string playerId, Action<bool>? done = null)
    {
        string baseUrl = Session.Settings.DiscoveryUrl.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) { done?.Invoke(false); return; }

        var client = new GhostClient { _done = done, _trackId = trackId };
        owner.AddChild(client);
        client._req = new HttpRequest();
        client.AddChild(client._req);
        client._req.RequestCompleted += client.OnFetchDone;
        string url = $"{baseUrl}/ghosts/{Uri.EscapeDataString(trackId)}/{Uri.EscapeDataString(playerId)}";
        if (client._req.Request(url) != Error.Ok)
        {
            done?.Invoke(false);
            client.QueueFree();
        }
    }

    /// <summary>Top-N leaderboard metas for a track (empty offline/on error).</summary>
    public static void FetchTop(Node owner, string trackId, int n, Action<IReadOnlyList<GhostMeta>> done)
    {
        string baseUrl = Session.Settings.DiscoveryUrl.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl)) { done(Array.Empty<GhostMeta>()); return; }

        var client = new GhostClient { _metasDone = done };
        owner.AddChild(client);
        client._req = new HttpRequest();
        client.AddChild(client._req);
        client._req.RequestCompleted += client.OnTopDone;
        string url = $"{baseUrl}/ghosts/{Uri.EscapeDataString(trackId)}?top={n}";
        if (client._req.Request(url) != Error.Ok)
        {
            done(Array.Empty<GhostMeta>());
            client.QueueFree();
        }
    }

    private string _trackId = "";

    private void OnTopDone(long result, long code, string[] headers, byte[] body)
    {
        var metas = result == (long)HttpRequest.Result.Success && code == 200
            ? GhostMeta.ListFromJson(Encoding.UTF8.GetString(body))
            : (IReadOnlyList<GhostMeta>)Array.Empty<GhostMeta>();
        _metasDone?.Invoke(metas);
        QueueFree();
    }

    private void OnUploadDone(long result, long code, string[] headers, byte[] body)
    {
        if (code == 403) GD.Print("[ghost] upload rejected — publish your profile first (claim token).");
        QueueFree();
    }

    private void OnFetchDone(long result, long code, string[] headers, byte[] body)
    {
        bool got = false;
        if (result == (long)HttpRequest.Result.Success && code == 200)
        {
            string json = Encoding.UTF8.GetString(body);
            if (SharedGhost.FromJson(json) is not null)
            {
                Session.Storage.Save(RivalKey(_trackId), json); // cache as the next rival
                got = true;
            }
        }
        _done?.Invoke(got);
        QueueFree();
    }
}
