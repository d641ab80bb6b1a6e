/*
 * Stand-in for the game's discovery service, which is not part of this repository. It serves the
 * endpoints the game's clients call (DiscoveryClient, ServerBrowser, QuickPlay, ProfilePublisher,
 * ProfileScreen, BadgeGalleryScreen, GhostClient) from DiscoveryState, bound to 127.0.0.1 on the
 * port given as `--port <n>`.
 */
using System.Net;
using HoverGame.Core.Discovery;
using HoverGame.Core.Progression;

namespace HoverGame.Stubs.Discovery;

public static class DiscoveryApp
{
    /// <summary>Rows a leaderboard answers with.</summary>
    private const int BoardSize = 50;

    /// <summary>The service, not yet started, listening on 127.0.0.1 at <c>--port</c> (8080 if none).</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        int port = builder.Configuration.GetValue("port", 8080);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var state = new DiscoveryState();

        // A dedicated server's heartbeat; it sends no host, so the caller's address is its host.
        app.MapPost("/register", (ServerInfo info, HttpContext http) =>
        {
            state.Register(info with { Host = http.Connection.RemoteIpAddress?.ToString() ?? "" });
            return Results.Ok();
        });
        app.MapGet("/servers", () => Results.Json(state.Servers()));

        app.MapPut("/profile/{id}", async (string id, HttpRequest request) =>
        {
            string json = await new StreamReader(request.Body).ReadToEndAsync();
            var outcome = state.Publish(id, PublicProfile.FromJson(json), request.Headers["X-Claim-Token"].ToString());
            return outcome.Result switch
            {
                PublishResult.Created or PublishResult.Updated => Results.Json(new { token = outcome.Token }),
                PublishResult.Forbidden => Results.StatusCode(StatusCodes.Status403Forbidden),
                _ => Results.BadRequest(),
            };
        });
        app.MapGet("/profile/{id}", (string id) =>
            state.Profile(id) is { } p ? Results.Content(p.ToJson(), "application/json") : Results.NotFound());

        // All-time boards, or the current week's with ?period=week.
        app.MapGet("/leaderboards", (string? period) => Board(period is "week"
            ? Leaderboard.GlobalWeekly(state.Profiles(), BoardSize, ThisWeek())
            : Leaderboard.Global(state.Profiles(), BoardSize)));
        app.MapGet("/leaderboards/{trackId}", (string trackId, string? period) => Board(period is "week"
            ? Leaderboard.ByTrackWeekly(state.Profiles(), trackId, BoardSize, ThisWeek())
            : Leaderboard.ByTrack(state.Profiles(), trackId, BoardSize)));

        // Uploads need the claim token of the ghost's player, minted when that profile was published.
        app.MapPost("/ghosts/{trackId}", async (string trackId, HttpRequest request) =>
        {
            var ghost = SharedGhost.FromJson(await new StreamReader(request.Body).ReadToEndAsync());
            if (ghost is null || ghost.TrackId != trackId) return Results.BadRequest();
            if (!state.Owns(ghost.PlayerId, request.Headers["X-Claim-Token"].ToString()))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            state.Ghosts.Put(ghost);
            return Results.Ok();
        });
        app.MapGet("/ghosts/{trackId}/best", (string trackId) => Ghost(state.Ghosts.Best(trackId)));
        app.MapGet("/ghosts/{trackId}/{playerId}", (string trackId, string playerId) =>
            Ghost(state.Ghosts.Get(trackId, playerId)));
        app.MapGet("/ghosts/{trackId}", (string trackId, int top) =>
            Results.Json(state.Ghosts.Top(trackId, top).Select(g => g.Meta)));
        return app;
    }

    private static int ThisWeek() => WeekId.FromUnixSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds());

    private static IResult Board(IReadOnlyList<LeaderboardEntry> rows) =>
        Results.Content(LeaderboardEntry.ToJson(rows), "application/json");

    private static IResult Ghost(SharedGhost? ghost) =>
        ghost is null ? Results.NotFound() : Results.Content(ghost.ToJson(), "application/json");
}
