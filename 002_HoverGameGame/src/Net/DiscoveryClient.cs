using System.Text;
using System.Text.Json;
using HoverGame.Core.Discovery;

namespace HoverGame.Game.Net;

/// <summary>
/// Host-side announce to the discovery service (so phones can find us). Fire-and-forget; failures
/// are silent (you're still reachable by direct IP).
/// </summary>
public sealed class DiscoveryClient
{
    private readonly string _registerUrl;
    private readonly System.Net.Http.HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };

    public DiscoveryClient(string baseUrl)
    {
        _registerUrl = baseUrl.TrimEnd('/') + "/register";
    }

    public async void Heartbeat(ServerInfo info)
    {
        try
        {
            string json = JsonSerializer.Serialize(info, Json);
            var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");
            await _http.PostAsync(_registerUrl, content);
        }
        catch
        {
            // ignore — server may be down or unreachable; host still works on LAN
        }
    }

    private static readonly JsonSerializerOptions Json = new();
}
