/*
 * Produces one randomly chosen, weighted log line per EmitOne call for the misc INFO/WARN/ERROR
 * traffic. A static template table pairs each level with a weight, a flag for whether an online
 * player is needed, and a render function. That function fills in numbers from the shared Random,
 * names from the two small pools and the world's entity count. PickByWeight rolls against the
 * summed weights. EmitOne fetches a player name once, re-rolls while the chosen template needs a
 * player and none is online, then writes the rendered line through SimLog.
 */
namespace Ignite.SimServer;

/// <summary>
/// Generates the misc simulated log events the launcher filters out of the console:
/// INFO/WARN/ERROR traffic with no player data. The real server emits these from physics, replication
/// and content loading; here they just need to look like plausible log noise.
/// </summary>
public sealed class SimEvents
{
    private sealed record Template(string Level, int Weight, bool NeedsPlayer, Func<Context, string> Render);

    /// <summary>
    /// Player is null when nobody is online, so only templates flagged NeedsPlayer may read it.
    /// </summary>
    private sealed record Context(Random Random, SimWorld World, string? Player);

    private static readonly string[] GridNames =
    [
        "Mining Rig Alpha", "Platform 7", "Survey Drone 12", "Hauler 'Kestrel'",
        "Refinery Station", "Scaffold B", "Prospector II", "Relay Buoy 3",
    ];

    private static readonly string[] Regions =
        ["Belt-3", "Inner Ring", "Sector 14", "Lagrange Yard", "Shepherd Field", "Deep Cut"];

    private static readonly Template[] Templates =
    [
        new(SimLog.LevelInfo, 10, false,
            c => $"Voxel physics settled: {c.Random.Next(40, 900)} shapes recalculated in {c.Random.Next(8, 180)} ms"),
        new(SimLog.LevelInfo, 8, false,
            c => $"Cleanup removed {c.Random.Next(1, 40)} floating objects from {Pick(c.Random, Regions)}"),
        new(SimLog.LevelInfo, 7, false,
            c => $"Garbage collection: gen{c.Random.Next(0, 3)} pause {c.Random.Next(4, 220)} ms, " +
                 $"reclaimed {c.Random.Next(20, 700)} MB"),
        new(SimLog.LevelInfo, 6, false,
            c => $"Grid '{Pick(c.Random, GridNames)}' merged with '{Pick(c.Random, GridNames)}' " +
                 $"({c.Random.Next(120, 9000)} blocks)"),
        new(SimLog.LevelInfo, 5, true,
            c => $"Asteroid field '{Pick(c.Random, Regions)}' streamed in for {c.Player}"),
        new(SimLog.LevelInfo, 5, false,
            c => $"Oxygen and pressurisation recalculated for {c.Random.Next(2, 60)} rooms"),
        new(SimLog.LevelInfo, 4, true,
            c => $"{c.Player} respawned at '{Pick(c.Random, GridNames)}'"),
        new(SimLog.LevelInfo, 4, false,
            c => $"Faction 'Red Star Mining' claimed '{Pick(c.Random, GridNames)}'"),
        new(SimLog.LevelWarn, 4, false,
            c => $"Simulation speed dipped to {c.Random.Next(55, 92) / 100.0:0.00} for " +
                 $"{c.Random.Next(8, 90) / 10.0:0.0}s (physics)"),
        new(SimLog.LevelWarn, 3, true,
            c => $"{c.Player} ping {c.Random.Next(240, 480)} ms; their client may be struggling"),
        new(SimLog.LevelWarn, 3, false,
            c => $"Autosave took {c.Random.Next(21, 70) / 10.0:0.0}s, over the 2.0s budget"),
        new(SimLog.LevelWarn, 2, true,
            c => $"{c.Player} is at {c.Random.Next(85, 99)}% of their PCU budget"),
        new(SimLog.LevelWarn, 2, false,
            c => $"Entity count {c.World.EntityCount} above the comfortable limit; consider a cleanup"),
        new(SimLog.LevelError, 1, false,
            c => $"Failed to stream voxel chunk ({c.Random.Next(-40, 40)}, {c.Random.Next(-8, 8)}, " +
                 $"{c.Random.Next(-40, 40)}); retrying"),
        new(SimLog.LevelError, 1, true,
            c => $"Dropped {c.Random.Next(2, 12)} packets to {c.Player}; resending"),
    ];

    /// <summary>
    /// Computed once when the type is initialised; with the table above it is 65.
    /// </summary>
    private static readonly int TotalWeight = Templates.Sum(t => t.Weight);

    private readonly SimWorld world;
    private readonly Random random;

    public SimEvents(SimWorld world, Random random)
    {
        this.world = world;
        this.random = random;
    }

    /// <summary>
    /// Next(Length) yields an index from 0 to Length-1, and each call draws independently, so a
    /// grid merge can name the same grid twice.
    /// </summary>
    private static string Pick(Random r, string[] from) => from[r.Next(from.Length)];

    /// <summary>Emits one event. Returns false when no online player exists for one that needs one.</summary>
    public bool EmitOne()
    {
        // Fetched once, so every attempt uses the same player; when it is null only the templates
        // without NeedsPlayer can succeed.
        var player = world.RandomPlayerName(random);
        // With nobody online, 15 of the 65 weight units need a player, so all 12 attempts fail
        // only with odds of (15/65)^12.
        for (var attempt = 0; attempt < 12; attempt++)
        {
            var pick = PickByWeight();
            if (pick.NeedsPlayer && player == null)
                continue;
            var context = new Context(random, world, player);
            SimLog.Write(pick.Level, pick.Render(context));
            return true;
        }
        return false;
    }

    private Template PickByWeight()
    {
        // Gives a roll from 0 to 64 that is walked down by each weight until it goes negative:
        // roll 20 becomes 10, then 2, then -5, which selects the garbage-collection template.
        var roll = random.Next(TotalWeight);
        foreach (var template in Templates)
        {
            roll -= template.Weight;
            if (roll < 0)
                return template;
        }
        return Templates[0];
    }
}
