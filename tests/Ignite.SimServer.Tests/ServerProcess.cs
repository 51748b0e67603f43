using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Ignite.SimServer.Tests;

/// <summary>
/// The built server started as a process, the way the launcher starts it: a free port, no load
/// delay, a temporary data folder, stdout read line by line and stdin kept open for commands.
/// Options given later on the command line override these.
/// </summary>
internal sealed class ServerProcess : IDisposable
{
    private readonly Process process;
    private readonly BlockingCollection<string> lines = [];
    private readonly List<string> seen = [];

    public ServerProcess(params string[] args)
    {
        Port = FreePort();
        DataPath = Directory.CreateTempSubdirectory("simserver-").FullName;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        string[] defaults = ["--port", Port.ToString(), "--load-seconds", "0", "--data-path", DataPath];
        foreach (var arg in defaults.Prepend(Path.Combine(AppContext.BaseDirectory, "Ignite.SimServer.dll")).Concat(args))
            start.ArgumentList.Add(arg);
        process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null)
                lines.CompleteAdding();
            else
                lines.Add(e.Data);
        };
        process.Start();
        process.BeginOutputReadLine();
    }

    public int Port { get; }
    public string DataPath { get; }

    /// <summary>Every line read so far, in order.</summary>
    public IReadOnlyList<string> Seen => seen;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Reads on until a line contains <paramref name="text"/> and returns it; fails at the timeout or at the end of the output.</summary>
    public string WaitFor(string text, double seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var left = deadline - DateTime.UtcNow;
            if (left <= TimeSpan.Zero || !lines.TryTake(out var line, left))
                throw new Xunit.Sdk.XunitException($"No line with '{text}' within {seconds}s. Output:\n{string.Join('\n', seen)}");
            seen.Add(line);
            if (line.Contains(text))
                return line;
        }
    }

    public void Send(string command)
    {
        process.StandardInput.WriteLine(command);
        process.StandardInput.Flush();
    }

    /// <summary>Waits for the process to end, reads the rest of its output and returns the exit code.</summary>
    public int Exit(double seconds = 15)
    {
        Assert.True(process.WaitForExit(TimeSpan.FromSeconds(seconds)), $"Still running. Output:\n{string.Join('\n', seen)}");
        process.WaitForExit();
        seen.AddRange(lines.GetConsumingEnumerable());
        return process.ExitCode;
    }

    /// <summary>Sends SIGINT, what Ctrl+C in a terminal sends.</summary>
    public void Interrupt() => Assert.Equal(0, kill(process.Id, 2));

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public bool HasExited => process.HasExited;

    public void Dispose()
    {
        if (!process.HasExited)
            process.Kill();
        process.Dispose();
        Directory.Delete(DataPath, true);
    }
}
