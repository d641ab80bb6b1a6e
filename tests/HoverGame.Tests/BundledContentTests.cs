/*
 * Loads every bundled track, craft, upgrade and research file from the repository's content folder
 * and checks them against the ids and unlock chain the code relies on. ContentDir climbs from the
 * test binary's folder to the one holding the solution file. Read joins a relative path under
 * content onto that folder and returns the file's text.
 */
using HoverGame.Core.Content;
using HoverGame.Core.Progression;

namespace HoverGame.Tests;

public class BundledContentTests
{
    /// <summary>The repository's content/ folder, found by walking up from the test's output to HoverGame.sln.</summary>
    private static string ContentDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir!.FullName, "HoverGame.sln"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "content");
    }

    internal static string Read(string relative) => File.ReadAllText(Path.Combine(ContentDir(), relative));

    [Fact]
    public void EveryBundledFileLoadsAndHoldsTheIdsTheCodeNames()
    {
        var tracks = Directory.GetFiles(Path.Combine(ContentDir(), "tracks"), "*.json")
            .Select(f => ContentLoader.LoadTrack(File.ReadAllText(f))).ToList();
        var craft = Directory.GetFiles(Path.Combine(ContentDir(), "craft"), "*.json")
            .Select(f => ContentLoader.LoadCraft(File.ReadAllText(f))).ToList();
        var upgrades = ContentLoader.LoadUpgrades(Read("upgrades.json"));
        var research = ContentLoader.LoadResearch(Read("research.json"));
        var fresh = new PlayerProfile();

        Assert.All(tracks, t => Assert.Empty(TrackLinter.Lint(t)));
        // A fresh profile must be able to race track-01 at once. Each track that lists track-01 as
        // a prerequisite stays Locked until track-01 is completed, and after that any state but
        // Locked passes.
        Assert.Equal(UnlockState.Unlocked, UnlockRules.Evaluate(tracks.Single(t => t.Id == "track-01"), fresh));
        var gated = tracks.Where(t => t.Unlock?.RequiredTracks.Contains("track-01") == true).ToList();
        Assert.NotEmpty(gated);
        Assert.All(gated, t => Assert.Equal(UnlockState.Locked, UnlockRules.Evaluate(t, fresh)));
        var done = new PlayerProfile();
        done.MarkCompleted("track-01");
        Assert.All(gated, t => Assert.NotEqual(UnlockState.Locked, UnlockRules.Evaluate(t, done)));

        Assert.Equal(UnlockState.Unlocked, CraftUnlockRules.Evaluate(craft.Single(c => c.Id == "default"), fresh));
        // At least one craft must have a price and must not already be unlocked for a new player.
        Assert.Contains(craft, c => c.Unlock.Cost > 0 && CraftUnlockRules.Evaluate(c, fresh) != UnlockState.Unlocked);

        // engine-1 to engine-4 must all exist as performance parts, and the top tier must take
        // races to build.
        for (int tier = 1; tier <= 4; tier++)
            Assert.Equal("performance", upgrades.ById("engine-" + tier)?.Category);
        Assert.True(upgrades.ById("engine-4")!.BuildRaces > 0);
        // Each loadout slot needs at least one upgrade node in that category.
        foreach (var slot in new[] { "weapon", "launcher", "shield", "distraction", "perk", "finish", "underglow", "decal", "decoration" })
            Assert.Contains(upgrades.Nodes, n => n.Category == slot);
        Assert.NotNull(research.ById("res-munitions"));
        Assert.NotNull(research.ById("res-plasma"));
        // Every prerequisite names a node that is there.
        Assert.All(upgrades.Nodes.SelectMany(n => n.RequiredUpgrades.Concat(n.Requirements?.RequiredUpgrades ?? [])),
            id => Assert.NotNull(upgrades.ById(id)));
        // Research prerequisites from either catalog must resolve in the research catalog.
        Assert.All(upgrades.Nodes.SelectMany(n => n.Requirements?.RequiredResearch ?? [])
                .Concat(research.Nodes.SelectMany(n => n.Requirements?.RequiredResearch ?? [])),
            id => Assert.NotNull(research.ById(id)));
    }
}
