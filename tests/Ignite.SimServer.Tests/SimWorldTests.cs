/*
 * These tests build SimWorld directly from parsed options, with no process, and check capacity,
 * bans, lookup and promotion.
 */
namespace Ignite.SimServer.Tests;

/// <summary>The roster rules that the player loop and the commands rest on.</summary>
public sealed class SimWorldTests
{
    /// <summary>
    /// A fixed seed makes the roster ids and every join draw the same on each run.
    /// </summary>
    private static SimWorld World(int maxPlayers) =>
        new(SimOptions.Parse(["--seed", "3", "--max-players", maxPlayers.ToString()]));

    /// <summary>
    /// This keeps joining until TryJoin refuses; with 100 slots and 16 roster names, that happens
    /// once every unbanned name is online.
    /// </summary>
    private static List<SimPlayer> JoinAll(SimWorld world)
    {
        var joined = new List<SimPlayer>();
        while (world.TryJoin(out var player))
            joined.Add(player!);
        return joined;
    }

    [Fact]
    public void FullServerAndBanRefuseJoins()
    {
        var small = World(1);
        Assert.True(small.TryJoin(out _));
        Assert.False(small.TryJoin(out var refused));
        Assert.Null(refused);

        var world = World(100);
        world.TryJoin(out var banned);
        world.Ban(banned!.PlatformId, "grief");
        // Ban only records the id, so the player must also be removed to stay offline.
        world.Remove(banned.PlatformId);
        Assert.DoesNotContain(JoinAll(world), p => p.PlatformId == banned.PlatformId);
        Assert.True(world.Unban(banned.PlatformId));
        Assert.False(world.Unban(banned.PlatformId));
        // The other 15 roster players are already online, so the unbanned player is the only
        // candidate left.
        Assert.True(world.TryJoin(out var back));
        Assert.Equal(banned.PlatformId, back!.PlatformId);
    }

    [Fact]
    public void FindMatchesNameInAnyCaseOrIdAndPromotionOutlivesTheVisit()
    {
        var world = World(100);
        world.TryJoin(out var player);
        Assert.Same(player, world.Find(player!.Name.ToUpperInvariant()));
        Assert.Same(player, world.Find(player.PlatformId));
        Assert.Null(world.Find("nobody"));

        Assert.Equal("owner", world.Promote(player.Name, "owner")!.Level);
        world.Remove(player.PlatformId);
        // Find searches only online players, so a player who has left cannot be promoted.
        Assert.Null(world.Promote(player.Name, "admin"));
        var again = JoinAll(world).Single(p => p.PlatformId == player.PlatformId);
        // The visit is a new SimPlayer object, but its level comes from the table keyed by
        // platform id.
        Assert.Equal("owner", again.Level);
        Assert.NotSame(player, again);
    }
}
