/*
 * Each test starts the built server as its own process through ServerProcess, acts on it through
 * stdin, a SIGINT or a TCP connection, and then checks the log lines it prints and the exit code
 * it ends with. Most tests first wait for a startup line, so that the action under test meets a
 * running server. The exit codes checked are 0 for a graceful stop, 2 for a taken port, 64 for a
 * bad command line and 70 for a simulated crash.
 */
using System.Net.Sockets;

namespace Ignite.SimServer.Tests;

/// <summary>Starting, probing and stopping the server, and the exit codes the launcher reads.</summary>
public sealed class ServerTests
{
    [Fact]
    public void StopTypedOnStdinShutsDownGracefully()
    {
        using var server = new ServerProcess();
        server.WaitFor("Server ready");
        server.Send("help");
        // The spaces around "promote" make the check match it only as a whole word in the help
        // list.
        Assert.Contains(" promote ", server.WaitFor("commands: help"));
        server.Send("stop");
        server.WaitFor("Shutting down");
        // WaitFor returns the whole matching line, so the save path can be cut from it afterwards.
        var saved = server.WaitFor("World saved to ");
        server.WaitFor("Server stopped");
        Assert.Equal(0, server.Exit());
        // The path is everything after the marker, so this only works while the path ends the log
        // line.
        Assert.True(File.Exists(saved[(saved.IndexOf("World saved to ") + "World saved to ".Length)..]));
    }

    [Fact]
    public void CtrlCShutsDownGracefullyWhileStdinStaysOpen()
    {
        using var server = new ServerProcess();
        server.WaitFor("Server ready");
        // Stdin stays open here, so the shutdown can only come from the signal and not from the
        // end of input.
        server.Interrupt();
        server.WaitFor("Stop requested (console interrupt)");
        server.WaitFor("Server stopped");
        Assert.Equal(0, server.Exit());
    }

    [Fact]
    public void SecondServerOnATakenPortExitsWith2()
    {
        using var first = new ServerProcess();
        // Waiting for "Listening on" makes sure the first server holds the port before the second
        // one tries it.
        first.WaitFor("Listening on");
        using var second = new ServerProcess("--port", first.Port.ToString());
        second.WaitFor($"Could not bind port {first.Port}");
        Assert.Equal(2, second.Exit());
    }

    [Theory]
    [InlineData("--no-such-option", "Unknown option --no-such-option")]
    [InlineData("--world", "Missing value for --world")]
    [InlineData("--join-interval soon", "Invalid value 'soon' for --join-interval")]
    public void BadCommandLineExitsWith64BeforeStarting(string args, string error)
    {
        // Splitting on spaces turns "--join-interval soon" into an option and its value; "--world"
        // alone has no value.
        using var server = new ServerProcess(args.Split(' '));
        Assert.EndsWith(error, server.WaitFor("[ERROR ]"));
        Assert.Equal(64, server.Exit());
        // With no "starting" line, the check shows that parsing failed before startup began.
        Assert.DoesNotContain(server.Seen, line => line.Contains("starting"));
    }

    [Fact]
    public void ConnectionIsLoggedAsProbe()
    {
        using var server = new ServerProcess();
        server.WaitFor("Server ready");
        using (var client = new TcpClient())
            client.Connect("127.0.0.1", server.Port);
        server.WaitFor("Connection probe from 127.0.0.1");
    }

    [Fact]
    public void CrashAfterExitsWith70WithoutStopping()
    {
        using var server = new ServerProcess("--crash-after", "0.3");
        server.WaitFor("[ERROR ] Simulated fatal error");
        Assert.Equal(70, server.Exit());
        // With no "Server stopped" line, exit code 70 comes from the crash path and not from a
        // graceful stop.
        Assert.DoesNotContain(server.Seen, line => line.Contains("Server stopped"));
    }

    [Fact]
    public void IgnoreStopKeepsServingUntilKilled()
    {
        using var server = new ServerProcess("--ignore-stop");
        server.WaitFor("Server ready");
        server.Send("stop");
        server.WaitFor("[WARN  ] Ignoring stop request (console command)");
        server.Send("status");
        server.WaitFor("< status ok");
        // The process is still alive after a stop and then a status, and Dispose kills it at the
        // end.
        Assert.False(server.HasExited);
    }
}
