using System.Diagnostics;
using System.Globalization;

namespace Ignite.SimServer;

/// <summary>
/// The command line the launcher passes, one option a setting. Every option has a default, so the
/// server also starts with none; a bad command line ends the process with exit code 64.
/// </summary>
public sealed class SimOptions
{
    public int Port { get; private set; } = 27016;
    public string World { get; private set; } = "Frontier";
    public int MaxPlayers { get; private set; } = 16;
    public int TickRate { get; private set; } = 60;
    // With no --seed each run draws its own; the start line logs it so a run can be replayed.
    public int Seed { get; private set; } = Random.Shared.Next();
    public double LoadSeconds { get; private set; } = 2;
    public string DataPath { get; private set; } = "data";
    public double JoinIntervalSeconds { get; private set; } = 20;
    public double ChatIntervalSeconds { get; private set; } = 15;
    public double EventIntervalSeconds { get; private set; } = 30;
    public double AutosaveSeconds { get; private set; } = 300;
    public double CrashAfterSeconds { get; private set; }
    public bool IgnoreStop { get; private set; }

    public static SimOptions Parse(string[] args)
    {
        var options = new SimOptions();
        for (var i = 0; i < args.Length; i++)
        {
            var name = args[i];
            switch (name)
            {
                // Parsed as ushort so that a number that is no port is refused here, not by the listener.
                case "--port": options.Port = Number<ushort>(); break;
                case "--world": options.World = Value(); break;
                case "--max-players": options.MaxPlayers = Number<int>(); break;
                case "--tick-rate": options.TickRate = Number<int>(); break;
                case "--seed": options.Seed = Number<int>(); break;
                case "--load-seconds": options.LoadSeconds = Number<double>(); break;
                case "--data-path": options.DataPath = Value(); break;
                case "--join-interval": options.JoinIntervalSeconds = Number<double>(); break;
                case "--chat-interval": options.ChatIntervalSeconds = Number<double>(); break;
                case "--event-interval": options.EventIntervalSeconds = Number<double>(); break;
                case "--autosave": options.AutosaveSeconds = Number<double>(); break;
                case "--crash-after": options.CrashAfterSeconds = Number<double>(); break;
                case "--ignore-stop": options.IgnoreStop = true; break;
                default: return Fail<SimOptions>($"Unknown option {name}");
            }

            string Value() => ++i < args.Length ? args[i] : Fail<string>($"Missing value for {name}");

            // Invariant culture, so "0.5" means the same on every machine locale.
            T Number<T>() where T : IParsable<T>
            {
                var value = Value();
                return T.TryParse(value, CultureInfo.InvariantCulture, out var number)
                    ? number
                    : Fail<T>($"Invalid value '{value}' for {name}");
            }
        }
        return options;
    }

    private static T Fail<T>(string message)
    {
        SimLog.Error(message);
        // 64 is the usage error of sysexits.h; the launcher tells it apart from 2 (port) and 70 (crash).
        Environment.Exit(64);
        throw new UnreachableException();
    }
}
