/*
 * Each test starts the server as a process with short intervals or a fixed seed, then waits for
 * specific log lines to show the simulated traffic, the periodic STAT line, the autosave and each
 * console command. Every check reads stdout in order through WaitFor, so a test fails with the
 * full output if an expected line does not appear before the timeout.
 */
using System.Text.RegularExpressions;

namespace Ignite.SimServer.Tests;

/// <summary>The simulated traffic and the admin commands, through the server started as a process.</summary>
public sealed class SimulationTests
{
    [Fact]
    public void PlayersComeAndGoChatAndMiscEventsAppear()
    {
        // Intervals of 0.1 s make joins, leaves, chat and events show up well within WaitFor's
        // default 10 s.
        using var server = new ServerProcess("--seed", "7", "--join-interval", "0.1", "--chat-interval", "0.1", "--event-interval", "0.1");
        server.WaitFor("Server ready");
        server.WaitFor("[PLAYER] joined id=");
        server.WaitFor("[PLAYER] left id=");
        server.WaitFor("[CHAT  ] <");
        // Nothing but SimEvents logs INFO, WARN or ERROR once the server is ready and no command is typed.
        Assert.Contains(server.Seen.SkipWhile(line => !line.Contains("Server ready")).Skip(1),
            line => Regex.IsMatch(line, @"\[(INFO |WARN |ERROR)\s*\]"));
    }

    [Fact]
    public void StatLineComesEvery10Seconds()
    {
        using var server = new ServerProcess();
        server.WaitFor("Server ready");
        // The timeout is 11 s because a 10 s gap would exceed the default 10 s. The 0/16 count
        // relies on the default 20 s join interval not having produced a join yet.
        Assert.Matches(@"\[STAT  \] sim=[\d.]+ tick=[\d.]+ players=0/16 mem=\d+$", server.WaitFor("[STAT  ]", 11));
    }

    [Fact]
    public void AutosaveWritesTheSaveFile()
    {
        // At 0.2 s the first autosave comes almost at once, so the test does not wait for "Server
        // ready".
        using var server = new ServerProcess("--autosave", "0.2");
        var line = server.WaitFor("Autosaved to ");
        Assert.True(File.Exists(line[(line.IndexOf("Autosaved to ") + "Autosaved to ".Length)..]));
    }

    [Fact]
    public void AdminCommandsActOnOnlinePlayers()
    {
        // Seed 28 makes the first four player steps joins, about a second apart.
        using var server = new ServerProcess("--seed", "28", "--join-interval", "1", "--chat-interval", "0", "--event-interval", "0");
        // The first three join lines are read in order, and the name= field of each is captured.
        var names = Enumerable.Range(0, 3)
            .Select(_ => Regex.Match(server.WaitFor("[PLAYER] joined"), @"name=(\S+)").Groups[1].Value)
            .ToArray();
        var (a, b, c) = (names[0], names[1], names[2]);

        server.Send("status");
        // The status reply starts with world=, and its player count is online/max.
        Assert.Contains("players=3/16", server.WaitFor("world="));
        server.Send($"promote {a} admin");
        Assert.EndsWith($"name={a} level=admin", server.WaitFor("promoted id="));
        server.Send("players");
        server.WaitFor("3 player(s) online");
        // A promote without a level prints the usage line instead of acting.
        server.Send($"promote {a}");
        server.WaitFor("usage: promote");
        server.Send("say hello all");
        server.WaitFor("[CHAT  ] <Server> hello all");
        // Find ignores case, so the uppercased name still resolves, and the chat line shows the
        // stored spelling.
        server.Send($"chat {a.ToUpperInvariant()} hi there");
        server.WaitFor($"[CHAT  ] <{a}> hi there");
        server.Send($"kick {a} afk too long");
        server.WaitFor($"name={a} reason=afk too long");
        server.Send($"ban {b}");
        // The id is captured from the ban line because unban takes an id, not a name.
        var id = Regex.Match(server.WaitFor($"name={b} reason=banned"), @"id=(\d+)").Groups[1].Value;
        server.Send("banlist");
        server.WaitFor($"id={id} reason=banned");
        server.Send($"unban {id}");
        server.WaitFor($"Unbanned {id}");
        // The id was already removed, so Unban returns false and the command reports an error.
        server.Send($"unban {id}");
        server.WaitFor("< unban error");
        server.Send("dance");
        server.WaitFor("< dance error");
        server.Send("save");
        server.WaitFor("< save ok");
        server.Send("stop");
        // Player c was neither kicked nor banned, so it is still online at stop and is logged
        // leaving with reason shutdown.
        server.WaitFor($"name={c} reason=shutdown");
        server.WaitFor("World saved to");
        Assert.Equal(0, server.Exit());
    }
}
