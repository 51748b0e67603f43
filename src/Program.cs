/*
 * Runs a simulated dedicated server process. It parses options, binds a TCP port (exiting with
 * code 2 if that fails) and waits a configured load delay. It then runs eight concurrent loops
 * that write join/leave, chat, event, status, autosave and command lines through SimLog against
 * one shared SimWorld. The loops share one CancellationTokenSource and sleep through Pause, which
 * turns cancellation into a false return. The main flow waits on a TaskCompletionSource that
 * RequestStop completes; only then does it cancel the token, await the loops, log remaining
 * players as left, save and stop the listener.
 */
using System.Net;
using System.Net.Sockets;
using Ignite.SimServer;

var options = SimOptions.Parse(args);
var world = new SimWorld(options);
// Cancelling this token ends every loop; the Pause helper, the accept call and the console read observe it.
using var shutdown = new CancellationTokenSource();

SimLog.Info($"Ignite simulated dedicated server starting (pid {Environment.ProcessId})");
SimLog.Info($"world={options.World} maxPlayers={options.MaxPlayers} tickRate={options.TickRate} seed={options.Seed}");

TcpListener listener;
try
{
    // IPAddress.Any binds every interface; the catch covers a port already in use and other bind
    // failures, and the early return happens before any handler or loop is set up.
    listener = new TcpListener(IPAddress.Any, options.Port);
    listener.Start();
    SimLog.Info($"Listening on 0.0.0.0:{options.Port}");
}
catch (SocketException ex)
{
    SimLog.Error($"Could not bind port {options.Port}: {ex.SocketErrorCode}. Is another server using it?");
    return 2;
}

// Completed at most once by RequestStop; the main flow awaits it after starting the loops, so it
// is the single gate between running and shutting down.
var stopRequested = new TaskCompletionSource();

void RequestStop(string reason)
{
    if (options.IgnoreStop)
    {
        // A deliberately hard stop. This also makes the test suite exercise the launcher's
        // force-kill path.
        SimLog.Warn($"Ignoring stop request ({reason}); --ignore-stop is set");
        return;
    }
    // TrySetResult succeeds only for the first request, so a second Ctrl+C or a later process-exit
    // event logs nothing more.
    if (stopRequested.TrySetResult())
        SimLog.Info($"Stop requested ({reason})");
}

// A plain console process reacts to Ctrl+C directly; the launcher asks for a graceful
// stop through the control port instead.
Console.CancelKeyPress += (_, e) =>
{
    // Setting Cancel stops the runtime from terminating the process, so the graceful path below
    // can still log, save and return 0.
    e.Cancel = true;
    RequestStop("console interrupt");
};
AppDomain.CurrentDomain.ProcessExit += (_, _) => RequestStop("process exit");

// --load-seconds stands in for the real build loading the world.
await Task.Delay(TimeSpan.FromSeconds(options.LoadSeconds));
// Runs after the load delay and before "Server ready"; CreateDirectory does nothing when the
// folder already exists.
Directory.CreateDirectory(options.DataPath);
SimLog.Info($"World '{options.World}' loaded in {options.LoadSeconds:0.0}s");
SimLog.Info("Server ready");

async Task AcceptLoop()
{
    while (!shutdown.IsCancellationRequested)
    {
        try
        {
            // Passing the shutdown token lets cancellation end a pending accept; the using
            // disposes each client right after its probe line, closing the connection at once.
            using var client = await listener.AcceptTcpClientAsync(shutdown.Token);
            // No protocol. Real clients complete a handshake before they count; these count
            // only as a reachability signal, which the tests use.
            SimLog.Info($"Connection probe from {client.Client.RemoteEndPoint}");
        }
        catch (OperationCanceledException) { break; }
        catch (SocketException) { break; }
        catch (ObjectDisposedException) { break; }
    }
}

async Task PlayerLoop()
{
    // A zero or negative interval disables this loop; its task completes immediately and WhenAll
    // has nothing to wait for.
    if (options.JoinIntervalSeconds <= 0)
        return;
    var rng = new Random(options.Seed ^ 0x5EED); // players have their own stream
    while (!shutdown.IsCancellationRequested)
    {
        // Waits between 0.5 and 1.5 times the interval, so an interval of 20 s gives a pause of 10
        // to 30 s.
        var wait = options.JoinIntervalSeconds * (0.5 + rng.NextDouble());
        if (!await Pause(wait))
            return;
        // Mostly joins, occasionally a disconnect, so the roster churns the way a live one does.
        if (world.PlayerCount > 0 && rng.NextDouble() < 0.35)
        {
            // With players online 35% of rounds try a leave, and with none every round tries a
            // join; either call can yield nothing, and then no line is written.
            var left = world.TryLeave();
            if (left != null)
                SimLog.Write(SimLog.LevelPlayer, $"left id={left.PlatformId} name={left.Name} reason=disconnect");
        }
        else if (world.TryJoin(out var joined) && joined != null)
        {
            SimLog.Write(SimLog.LevelPlayer,
                $"joined id={joined.PlatformId} name={joined.Name} session={joined.SessionId} " +
                $"ping={joined.PingMs} level={joined.Level}");
        }
    }
}

async Task ChatLoop()
{
    if (options.ChatIntervalSeconds <= 0)
        return;
    // Each loop gets its own Random derived from the same seed, so draws in one loop do not shift
    // another loop's sequence.
    var rng = new Random(options.Seed ^ 0xC4A7);
    while (!shutdown.IsCancellationRequested)
    {
        var wait = options.ChatIntervalSeconds * (0.5 + rng.NextDouble());
        if (!await Pause(wait))
            return;
        // NextChat can return null, which skips the round; otherwise the tuple is deconstructed
        // into sender and text.
        if (world.NextChat() is var (sender, text))
            SimLog.Write(SimLog.LevelChat, $"<{sender}> {text}");
    }
}

async Task EventLoop()
{
    if (options.EventIntervalSeconds <= 0)
        return;
    var eventRng = new Random(options.Seed ^ 0x51E7);
    var events = new SimEvents(world, eventRng);
    while (!shutdown.IsCancellationRequested)
    {
        // Spread wider than joins, from 0.4 to 1.6 times the interval: 5 s gives 2 to 8 s. This
        // Random also drives the event contents.
        var wait = options.EventIntervalSeconds * (0.4 + eventRng.NextDouble() * 1.2);
        if (!await Pause(wait))
            return;
        // The false return for a missing player is ignored; that round simply writes nothing.
        events.EmitOne();
    }
}

async Task StatusLoop()
{
    while (!shutdown.IsCancellationRequested)
    {
        // Fixed 10 s cadence; Drift runs first so each STAT line reports the values after that
        // round's Drift.
        if (!await Pause(10))
            return;
        world.Drift();
        SimLog.Write(SimLog.LevelStat,
            $"sim={world.SimulationSpeed} tick={world.TickTimeMs} " +
            $"players={world.PlayerCount}/{options.MaxPlayers} mem={world.MemoryBytes}");
    }
}

async Task AutosaveLoop()
{
    if (options.AutosaveSeconds <= 0)
        return;
    while (!shutdown.IsCancellationRequested)
    {
        if (!await Pause(options.AutosaveSeconds))
            return;
        SimLog.Info($"Autosaved to {world.Save()}");
    }
}

async Task CrashLoop()
{
    if (options.CrashAfterSeconds <= 0)
        return;
    // A shutdown before the delay elapses returns here, so a graceful stop also cancels the
    // simulated crash.
    if (!await Pause(options.CrashAfterSeconds))
        return;
    // Simulated fatal error: exit without the notice, so the launcher's log watcher sees it.
    SimLog.Error("Simulated fatal error: --crash-after elapsed");
    // Exit code 70 is distinct from the 0 of a clean stop and the 2 of a bind failure.
    Environment.Exit(70);
}

async Task ConsoleLoop()
{
    while (!shutdown.IsCancellationRequested)
    {
        // The blocking read runs on the thread pool, and WaitAsync abandons it when shutdown is
        // cancelled, throwing OperationCanceledException that ends this loop and surfaces through
        // the WhenAll below.
        string? line = await Task.Run(Console.In.ReadLineAsync, shutdown.Token).WaitAsync(shutdown.Token).ConfigureAwait(false);

        if (line == null)
            break; // redirected stdin reached EOF; the process keeps serving until told to stop
        if (string.IsNullOrWhiteSpace(line))
            continue;

        // Splits into at most two pieces: "Kick Bob spam" gives verb "kick" and rest "Bob spam".
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.TrimEntries);
        var verb = parts[0].ToLowerInvariant();
        var rest = parts.Length > 1 ? parts[1] : "";
        // The echo goes out before Dispatch, so any lines the command writes sit between its ">"
        // and "<" lines.
        SimLog.Write(SimLog.LevelCommand, $"> {line.Trim()}");
        var accepted = Dispatch(verb, rest);
        SimLog.Write(SimLog.LevelCommand, $"< {verb} {(accepted ? "ok" : "error")}");
    }
}

// Returns true when a command was handled and false for unknown verbs and some failed lookups. A
// verb that needs an argument but gets none breaks out of the switch and lands on the
// unknown-command warning.
bool Dispatch(string verb, string rest)
{
    switch (verb)
    {
        case "help":
            SimLog.Info("commands: help status players promote say chat kick ban unban banlist save stop");
            return true;
        case "status":
            SimLog.Info(world.Status());
            return true;
        case "players":
            SimLog.Info($"{world.PlayerCount} player(s) online");
            foreach (var p in world.Players)
                SimLog.Info($"  id={p.PlatformId} name={p.Name} ping={p.PingMs} joined={p.JoinedAt:O}");
            return true;
        case "promote":
        {
            if (rest.Length == 0)
                break;
            var split = rest.IndexOf(' ');
            // IndexOf gives -1 when there is no space, so a lone name prints the usage; this and
            // the other usage warnings still return true, so the echo reports ok.
            if (split <= 0)
            {
                SimLog.Warn("usage: promote <player> <none|moderator|admin|owner>");
                return true;
            }
            var who = rest[..split];
            // Everything after the first space is the level: "promote Ana admin" gives who "Ana"
            // and level "admin", while "promote Ana super admin" is rejected.
            var level = rest[(split + 1)..].Trim().ToLowerInvariant();
            if (level is not ("none" or "moderator" or "admin" or "owner"))
            {
                SimLog.Warn($"Unknown level '{level}'. Use none, moderator, admin or owner.");
                return true;
            }
            var player = world.Promote(who, level);
            if (player == null)
            {
                SimLog.Warn($"No connected player matching '{who}'.");
                return true;
            }
            SimLog.Write(SimLog.LevelPlayer, $"promoted id={player.PlatformId} name={player.Name} level={player.Level}");
            return true;
        }
        case "say":
            if (rest.Length > 0)
            {
                SimLog.Write(SimLog.LevelChat, $"<Server> {rest}");
                return true;
            }
            break;
        case "chat":
        {
            if (rest.Length == 0)
                break;
            var split = rest.IndexOf(' ');
            if (split <= 0)
            {
                SimLog.Warn("usage: chat <player> <message>");
                return true;
            }
            var who = rest[..split];
            // The message keeps its inner spacing because only the first space is used to split.
            var text = rest[(split + 1)..];
            var player = world.Find(who);
            if (player == null)
            {
                SimLog.Warn($"No connected player matching '{who}'.");
                return true;
            }
            SimLog.Write(SimLog.LevelChat, $"<{player.Name}> {text}");
            return true;
        }
        case "kick":
        {
            if (rest.Length == 0)
                break;
            // With only a name given, the reason defaults to "kicked"; an unmatched name returns
            // false so the echo reports error.
            var parts = rest.Split(' ', 2, StringSplitOptions.TrimEntries);
            var player = world.Find(parts[0]);
            if (player == null)
            {
                SimLog.Warn($"No player matching {parts[0]}");
                return false;
            }
            world.Remove(player.PlatformId);
            var reason = parts.Length > 1 ? parts[1] : "kicked";
            SimLog.Write(SimLog.LevelPlayer, $"left id={player.PlatformId} name={player.Name} reason={reason}");
            return true;
        }
        case "ban":
        {
            if (rest.Length == 0)
                break;
            var parts = rest.Split(' ', 2, StringSplitOptions.TrimEntries);
            var reason = parts.Length > 1 ? parts[1] : "banned";
            var player = world.Find(parts[0]);
            // When no online player matches, the raw argument itself is banned: "ban 123 griefing"
            // stores id "123" with reason "griefing", and no left line is written.
            var id = player?.PlatformId ?? parts[0];
            world.Ban(id, reason);
            if (player != null)
            {
                world.Remove(id);
                SimLog.Write(SimLog.LevelPlayer, $"left id={id} name={player.Name} reason={reason}");
            }
            SimLog.Info($"Banned {id}: {reason}");
            return true;
        }
        case "unban":
            if (rest.Length > 0)
            {
                if (!world.Unban(rest))
                {
                    SimLog.Warn($"{rest} is not banned");
                    return false;
                }
                SimLog.Info($"Unbanned {rest}");
                return true;
            }
            break;
        case "banlist":
            SimLog.Info($"{world.Bans.Count} ban(s)");
            foreach (var (id, reason) in world.Bans)
                SimLog.Info($"  id={id} reason={reason}");
            return true;
        case "save":
            SimLog.Info($"World saved to {world.Save()}");
            return true;
        case "stop":
            // Only completes the stop signal, so the "ok" reply is written before shutdown begins;
            // with --ignore-stop it logs a warning and the server keeps running.
            RequestStop("console command");
            return true;
    }
    SimLog.Warn($"Unknown command {verb}. Try help.");
    return false;
}

// Returns false instead of throwing when shutdown cancels the wait, so each loop can end with a
// plain return.
async Task<bool> Pause(double seconds)
{
    try
    {
        await Task.Delay(TimeSpan.FromSeconds(seconds), shutdown.Token);
        return true;
    }
    catch (OperationCanceledException) { return false; }
}

// Starts every loop at once; disabled loops finish immediately, and the rest run until the token
// is cancelled.
var loops = Task.WhenAll(
    AcceptLoop(), PlayerLoop(), ChatLoop(), EventLoop(), StatusLoop(), AutosaveLoop(), CrashLoop(), ConsoleLoop());

await stopRequested.Task;
SimLog.Info("Shutting down");
// Cancelling wakes every Pause, the pending accept and the console read, letting each loop finish.
await shutdown.CancelAsync();
try
{
    // The cancelled console read surfaces here as OperationCanceledException and is swallowed so
    // the final disconnect and save still run.
    await loops;
}
catch (OperationCanceledException) { }

// Everyone is disconnected before the save.
foreach (var player in world.Players)
    SimLog.Write(SimLog.LevelPlayer, $"left id={player.PlatformId} name={player.Name} reason=shutdown");

SimLog.Info($"World saved to {world.Save()}");

// Stopped last, so the port stays bound until the final save has been logged.
listener.Stop();
SimLog.Info("Server stopped");
return 0;
