/*
 * Test support that runs the API server from the solution's stubs folder as a child process, one
 * per test class. A module initializer runs before any test and sets the environment variables the
 * client reads. The StubServer constructor starts the server and blocks until its port accepts a
 * TCP connection. Dispose clears the signed-in session and then kills the process tree.
 * SignInAsync and Eventually are shared helpers for tests that talk to the running server.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using IxlaZo.Shared;

namespace LorleVan.Tests;

/// <summary>
/// Classes in this collection run one at a time. The server uses a fixed port, and Global holds a
/// single session.
/// </summary>
[CollectionDefinition("global", DisableParallelization = true)]
public class GlobalCollection { }

internal static class TestEnvironment
{
    /// <summary>Points the client at the web API stand-in on this machine, with a session store of its own.</summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        // Set at module load, so the values are in place before any test code reads them.
        Environment.SetEnvironmentVariable("LORLEVAN_ENV", "local");
        // A new temporary subdirectory for each run, so session files from earlier runs are not
        // picked up.
        Environment.SetEnvironmentVariable("LORLEVAN_SESSION_DIR", Directory.CreateTempSubdirectory("lorlevan-session").FullName);
    }
}

/// <summary>Starts the web API stand-in (stubs/WebApi) on localhost:5200 for one test class, with fresh data.</summary>
public sealed class StubServer : IDisposable
{
    public const string SetId = "6f1c2a52-6d0e-4a8e-9c1e-2f4c1d2b7a10";
    private readonly Process _process;

    public StubServer()
    {
        // The constructor returns only once the server listens on port 5200.
        _process = Start("WebApi", "--MfaEmails mfa@harbour.test --SyncExportLimit 5", 5200);
    }

    /// <summary>Starts the built stand-in stubs/<paramref name="project"/> and waits until it listens on <paramref name="port"/>.</summary>
    internal static Process Start(string project, string arguments, int port)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "LorleVan.sln"))) root = Path.GetDirectoryName(root)!;
        // Uses the same build configuration as the running tests, judged by the test output path.
        var configuration = AppContext.BaseDirectory.Contains("Release") ? "Release" : "Debug";
        var process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(root, "stubs", project, "bin", configuration, "net10.0", project + ".dll")}\" {arguments}")
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Reads standard output asynchronously into a no-op handler so the redirected pipe keeps
        // draining and cannot fill up.
        process.OutputDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        for (var waited = 0; ; waited += 100)
        {
            // Polls every 100 ms and returns on the first successful TCP connect. Once 30 s have
            // passed or the process has exited, the SocketException is no longer caught and fails
            // the caller.
            try { using var probe = new TcpClient("localhost", port); return process; }
            catch (SocketException) when (waited < 30000 && !process.HasExited) { Thread.Sleep(100); }
        }
    }

    public static async Task SignInAsync(string email = "ana@harbour.test")
    {
        // Clears any earlier session first, so each sign-in starts from a logged-out state.
        Global.ClearSession();
        Assert.True((await Global.LoginInteractivelyAsync(email, "secret")).Success);
    }

    public static async Task Eventually(Func<bool> condition)
    {
        // Checks every 20 ms and fails after 5000 ms of delays, about 250 checks. The time spent
        // evaluating the condition itself is not counted.
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 5000, "The condition did not come true.");
            await Task.Delay(20);
        }
    }

    public void Dispose()
    {
        Global.ClearSession();
        // Kills the whole process tree and waits for exit, so the port is free before the next
        // class starts its server.
        _process.Kill(true);
        _process.WaitForExit();
    }
}
