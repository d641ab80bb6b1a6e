// The core example: one whole race from the bundled content, run headless through BalanceProbe.
//   dotnet run --project examples/RaceProbe -- [rivals] [track-id] [craft-id]
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

int rivals = args.Length > 0 && int.TryParse(args[0], out var n) ? Math.Max(0, n) : 3;
string trackId = args.Length > 1 ? args[1] : "track-01";
string craftId = args.Length > 2 ? args[2] : "default";

// The repository's content/ folder, found upward from where the program runs.
var dir = new DirectoryInfo(AppContext.BaseDirectory);
while (dir != null && !Directory.Exists(Path.Combine(dir.FullName, "content", "tracks"))) dir = dir.Parent;
if (dir == null)
{
    Console.Error.WriteLine("content/ not found above " + AppContext.BaseDirectory);
    return 1;
}
string content = Path.Combine(dir.FullName, "content");
TrackData track = ContentLoader.LoadTrack(File.ReadAllText(Path.Combine(content, "tracks", trackId + ".json")));
CraftTuning craft = ContentLoader.LoadCraft(File.ReadAllText(Path.Combine(content, "craft", craftId + ".json")));

// The world as the game builds it.
var world = TrackColliders.For(track, new HeightFieldWorld(new HeightField(track.Terrain)));
var result = BalanceProbe.Run(track, world, craft, CraftLoadout.None, craft, DriverProfile.Pro, rivals, maxTicks: 60 * 60 * 10);

Console.WriteLine($"{track.DisplayName} ({track.Id}), {track.Laps} lap(s), {craft.DisplayName} against {rivals} rival(s)");
Console.WriteLine(result.Finished
    ? $"finished: place {result.FinishPlace} of {result.FieldSize} in {result.ElapsedSeconds:0.00} s"
    : $"did not finish: {result.ElapsedSeconds:0.00} s raced, field of {result.FieldSize}");
return 0;
