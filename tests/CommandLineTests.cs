/*
 * The --run-update mode (job 12) through the program's own entry point: the manifest comes from a
 * loopback server or from an address where nothing answers.
 */
using Launcher.Core;

namespace Launcher.Tests;

public class CommandLineTests
{
    private static int Run(params string[] args) =>
        (int)typeof(Launcher.App.App).Assembly.EntryPoint!.Invoke(null, [args])!;

    [Fact]
    public void WritesTheUpdateResultAndExitCode()
    {
        using var server = new LoopbackServer();
        server.Files["/manifest.json"] = System.Text.Encoding.UTF8.GetBytes(
            Signer.Envelope(Signer.Payload("2.0.0", 0, "CLIENT", ("a.dll", "x", server.Url + "/a.dll"))));
        var dir = Temp.Dir();

        Assert.Equal(1, Run("--run-update", dir, server.Url + "/manifest.json"));
        Assert.Equal("ERR_INVALID_SIGNATURE", File.ReadAllText(Path.Combine(dir, "_last_update_result.txt")));

        Assert.Equal(0, Run("--run-update", dir, $"http://127.0.0.1:{LoopbackServer.FreePort()}/manifest.json"));
        Assert.Equal("OFFLINE_SAFE:HttpRequestException", File.ReadAllText(Path.Combine(dir, "_last_update_result.txt")));
    }
}
