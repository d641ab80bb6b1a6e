using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using HoverGame.Core.AI;
using HoverGame.Core.Discovery;
using HoverGame.Core.Settings;
using HoverGame.Game.Net;
using HoverGame.Stubs.Discovery;
using Microsoft.AspNetCore.Builder;

namespace HoverGame.Tests;

/// <summary>The game's discovery clients against the stand-in service, started on a free loopback port.</summary>
public class DiscoveryServiceTests : IAsyncLifetime
{
    private readonly HttpClient _http = new();
    private WebApplication _app = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped at once so the
        // service can bind the same port number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = $"http://127.0.0.1:{port}";
        _app = DiscoveryApp.Create(["--port", port.ToString()]);
        await _app.StartAsync();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    [Fact]
    public async Task HeartbeatRegistersServerThatServersLists()
    {
        new DiscoveryClient(_url).Heartbeat(new ServerInfo
        {
            Name = "Ridge", Port = 7790, Players = 3, Mode = RaceMode.TimeTrial, Difficulty = FieldDifficulty.Hard,
        });
        // Read as ServerBrowser and QuickPlay read it: no string-enum converter, so mode and
        // difficulty must come back as numbers.
        var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        ServerInfo[] servers = [];
        // Polls up to 50 times, 100 ms apart (about 5 s), until the list is no longer empty. The
        // test therefore does not depend on the registration showing up the moment Heartbeat
        // returns.
        for (int i = 0; i < 50 && servers.Length == 0; i++)
        {
            if (i > 0) await Task.Delay(100);
            servers = JsonSerializer.Deserialize<ServerInfo[]>(await _http.GetStringAsync(_url + "/servers"), json)!;
        }
        var s = Assert.Single(servers);
        // The heartbeat set no host, so the expected loopback address must come from the service.
        Assert.Equal(("Ridge", "127.0.0.1", 7790, 3), (s.Name, s.Host, s.Port, s.Players));
        Assert.Equal((RaceMode.TimeTrial, FieldDifficulty.Hard), (s.Mode, s.Difficulty));
    }
}
