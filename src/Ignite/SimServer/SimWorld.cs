using System.Text.Json;

namespace Ignite.SimServer;

/// <summary>
/// The simulated world that the loops, the console commands and <see cref="SimEvents"/> act on: a
/// fixed roster of known players who come and go, the ban list and the server's vital signs.
/// The loops call it at the same time from the thread pool, so every member takes one lock and
/// hands out snapshots.
/// </summary>
public sealed class SimWorld
{
    private sealed record RosterEntry(string PlatformId, string Name);

    private static readonly string[] Names =
    [
        "Bob", "Alice", "Nova", "Kestrel", "Rook", "Vega", "Juno", "Mako",
        "Tess", "Orin", "Pike", "Lyra", "Dax", "Sable", "Quill", "Wren",
    ];

    private static readonly string[] ChatLines =
    [
        "anyone got spare uranium?", "heading out to Belt-3", "lag spike just now?",
        "who parked the hauler on the landing pad", "gg", "need a hand welding the scaffold",
        "brb", "found a platinum vein near the relay buoy",
    ];

    private readonly Lock gate = new();
    private readonly Random random;
    private readonly string world;
    private readonly int maxPlayers;
    private readonly int tickRate;
    private readonly string dataPath;
    private readonly DateTimeOffset startedAt = DateTimeOffset.Now;
    private readonly RosterEntry[] roster;
    // Keyed by platform id, so a level outlives the visit it was given in.
    private readonly Dictionary<string, string> levels = [];
    private readonly List<SimPlayer> online = [];
    private readonly Dictionary<string, string> bans = [];

    public SimWorld(SimOptions options)
    {
        world = options.World;
        maxPlayers = options.MaxPlayers;
        tickRate = options.TickRate;
        dataPath = options.DataPath;
        random = new Random(options.Seed ^ 0x3071D); // the world has its own stream
        // Ids are 17 digits, drawn once, so a name keeps its id for the whole run.
        roster = [.. Names.Select(name => new RosterEntry(random.NextInt64(10_000_000_000_000_000, 100_000_000_000_000_000).ToString(), name))];
        TickTimeMs = Math.Round(1000.0 / tickRate * 0.85, 1);
        MemoryBytes = 2_400L * 1024 * 1024;
        EntityCount = random.Next(1_500, 2_500);
    }

    public double SimulationSpeed { get; private set; } = 1.0;
    public double TickTimeMs { get; private set; }
    public long MemoryBytes { get; private set; }
    public int EntityCount { get; private set; }

    public int PlayerCount
    {
        get { using (gate.EnterScope()) return online.Count; }
    }

    /// <summary>The online players in the order they joined.</summary>
    public IReadOnlyList<SimPlayer> Players
    {
        get { using (gate.EnterScope()) return [.. online]; }
    }

    public IReadOnlyDictionary<string, string> Bans
    {
        get { using (gate.EnterScope()) return new Dictionary<string, string>(bans); }
    }

    public bool TryJoin(out SimPlayer? joined)
    {
        using (gate.EnterScope())
        {
            joined = null;
            var candidates = roster
                .Where(r => !bans.ContainsKey(r.PlatformId) && online.All(p => p.PlatformId != r.PlatformId))
                .ToArray();
            if (online.Count >= maxPlayers || candidates.Length == 0)
                return false;
            var entry = candidates[random.Next(candidates.Length)];
            joined = new SimPlayer(entry.PlatformId, entry.Name, random.Next().ToString("x8"), random.Next(18, 160),
                DateTimeOffset.Now, levels.GetValueOrDefault(entry.PlatformId, "none"));
            online.Add(joined);
            return true;
        }
    }

    public SimPlayer? TryLeave()
    {
        using (gate.EnterScope())
        {
            if (online.Count == 0)
                return null;
            var index = random.Next(online.Count);
            var left = online[index];
            online.RemoveAt(index);
            return left;
        }
    }

    public SimPlayer? Find(string who)
    {
        using (gate.EnterScope())
            return online.Find(p => p.Name.Equals(who, StringComparison.OrdinalIgnoreCase) || p.PlatformId == who);
    }

    public SimPlayer? Promote(string who, string level)
    {
        using (gate.EnterScope())
        {
            var player = Find(who);
            if (player != null)
                player.Level = levels[player.PlatformId] = level;
            return player;
        }
    }

    public void Remove(string platformId)
    {
        using (gate.EnterScope())
            online.RemoveAll(p => p.PlatformId == platformId);
    }

    public void Ban(string id, string reason)
    {
        using (gate.EnterScope())
            bans[id] = reason;
    }

    public bool Unban(string id)
    {
        using (gate.EnterScope())
            return bans.Remove(id);
    }

    public (string Sender, string Text)? NextChat()
    {
        using (gate.EnterScope())
        {
            if (online.Count == 0)
                return null;
            return (online[random.Next(online.Count)].Name, ChatLines[random.Next(ChatLines.Length)]);
        }
    }

    public string? RandomPlayerName(Random random)
    {
        using (gate.EnterScope())
            return online.Count == 0 ? null : online[random.Next(online.Count)].Name;
    }

    /// <summary>Moves the vital signs one small random step; called before each STAT line.</summary>
    public void Drift()
    {
        using (gate.EnterScope())
        {
            SimulationSpeed = Math.Round(Math.Clamp(SimulationSpeed + (random.NextDouble() - 0.5) * 0.08, 0.5, 1.0), 2);
            // Each player adds load, so the tick time climbs from under the budget towards it.
            var budget = 1000.0 / tickRate;
            TickTimeMs = Math.Round(budget * (0.85 + 0.02 * online.Count + (random.NextDouble() - 0.5) * 0.1), 1);
            MemoryBytes = Math.Max(1_024L * 1024 * 1024, MemoryBytes + random.Next(-24, 32) * 1024L * 1024);
            EntityCount = Math.Max(0, EntityCount + random.Next(-40, 50));
        }
    }

    public string Status()
    {
        using (gate.EnterScope())
        {
            var uptime = TimeSpan.FromSeconds((int)(DateTimeOffset.Now - startedAt).TotalSeconds);
            return $"world={world} players={online.Count}/{maxPlayers} uptime={uptime} sim={SimulationSpeed:0.00} " +
                   $"tick={TickTimeMs:0.0}ms mem={MemoryBytes / (1024 * 1024)}MB entities={EntityCount} bans={bans.Count}";
        }
    }

    /// <summary>Writes the world's state to its one save file, overwriting the last save, and returns the path.</summary>
    public string Save()
    {
        using (gate.EnterScope())
        {
            var path = Path.Combine(dataPath, $"{world}.json");
            var state = new
            {
                World = world,
                SavedAt = DateTimeOffset.Now,
                Players = online.Select(p => new { Id = p.PlatformId, p.Name, p.Level }),
                Bans = bans,
            };
            File.WriteAllText(path, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            return path;
        }
    }
}
