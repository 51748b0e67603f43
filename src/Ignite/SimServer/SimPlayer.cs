namespace Ignite.SimServer;

/// <summary>
/// One visit of a roster player: the id and name stay with the player, the session, ping and join
/// time are new on every join, and the level is carried over from the last visit.
/// </summary>
public sealed class SimPlayer
{
    public SimPlayer(string platformId, string name, string sessionId, int pingMs, DateTimeOffset joinedAt, string level)
    {
        PlatformId = platformId;
        Name = name;
        SessionId = sessionId;
        PingMs = pingMs;
        JoinedAt = joinedAt;
        Level = level;
    }

    public string PlatformId { get; }
    public string Name { get; }
    public string SessionId { get; }
    public int PingMs { get; }
    public DateTimeOffset JoinedAt { get; }
    public string Level { get; set; }
}
