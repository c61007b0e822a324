/*
 * The smaller rules the jobs rest on: version comparison, safe paths and download addresses,
 * the time-left label (job 15), the transfer rate meter (job 16), the manifest address (job 17),
 * the client folder lookup and the language matching.
 */
using Avalonia.Headless.XUnit;
using Launcher.App;
using Launcher.Core;

namespace Launcher.Tests;

public class CoreRulesTests
{
    [Fact]
    public void ComparesTheFirstVersionTriple()
    {
        Assert.True(SignedReleaseUpdater.CompareVersions("v2.10.0-beta", "2.9.9") > 0);
        Assert.Equal(0, SignedReleaseUpdater.CompareVersions("release 1.2.3", "1.2.3"));
        Assert.True(SignedReleaseUpdater.CompareVersions("no version", "0.0.1") < 0);
    }

    [Fact]
    public void AcceptsOnlyPathsInsideTheClient()
    {
        var root = Temp.Dir();
        Assert.True(SignedReleaseUpdater.IsSafeRelativePath(root, "data/a.dll"));
        Assert.False(SignedReleaseUpdater.IsSafeRelativePath(root, "data/../../a.dll"));
        Assert.False(SignedReleaseUpdater.IsSafeRelativePath(root, "/etc/passwd"));
        Assert.False(SignedReleaseUpdater.IsSafeRelativePath(root, "C:a.dll"));
        Assert.False(SignedReleaseUpdater.IsSafeRelativePath(root, " "));
    }

    [Fact]
    public void AllowsHttpsAndLoopbackHttpOnly()
    {
        Assert.True(SignedReleaseUpdater.IsAllowedDownloadUrl("https://patch.example/a.dll"));
        Assert.True(SignedReleaseUpdater.IsAllowedDownloadUrl("http://127.0.0.1:8080/a.dll"));
        Assert.False(SignedReleaseUpdater.IsAllowedDownloadUrl("http://patch.example/a.dll"));
        Assert.False(SignedReleaseUpdater.IsAllowedDownloadUrl("ftp://127.0.0.1/a.dll"));
        Assert.False(SignedReleaseUpdater.IsAllowedDownloadUrl("a.dll"));
    }

    [Theory]
    [InlineData(0, "5 s")]
    [InlineData(12, "15 s")]
    [InlineData(57.2, "1 min")]
    [InlineData(61, "2 min")]
    [InlineData(3601, "1 h 01 min")]
    public void FormatsTimeLeftRoundingUp(double seconds, string label) =>
        Assert.Equal(label, TimeLeftFormatter.Format(TimeSpan.FromSeconds(seconds)));

    [Fact]
    public void MeasuresRateOverTheWindowAndMinimumSpan()
    {
        var meter = new TransferRateMeter();
        meter.Record(TimeSpan.Zero, 0);
        meter.Record(TimeSpan.FromSeconds(0.05), 999); // closer than 100 ms: dropped
        meter.Record(TimeSpan.FromSeconds(0.3), 30);
        Assert.Equal(0, meter.BytesPerSecond); // span under half a second
        Assert.Null(meter.EstimateRemaining(1000));

        meter.Record(TimeSpan.FromSeconds(1), 100);
        meter.Record(TimeSpan.FromSeconds(2), 200);
        meter.Record(TimeSpan.FromSeconds(7), 700); // 0 s to 1 s fall out of the 5 s window
        Assert.Equal(100, meter.BytesPerSecond);
        Assert.Equal(TimeSpan.FromSeconds(10), meter.EstimateRemaining(1000));
    }

    [Fact]
    public void ResolvesTheManifestAddress()
    {
        Assert.Equal("http://127.0.0.1:9/m.json", UpdateEndpoint.Resolve(" http://127.0.0.1:9/m.json "));
        Assert.Equal(UpdateEndpoint.ProductionManifestUrl, UpdateEndpoint.Resolve("  "));
        Assert.Equal(UpdateEndpoint.ProductionManifestUrl, UpdateEndpoint.Resolve(null));
    }

    [Fact]
    public void FindsTheClientOnlyWhereMainExeIs()
    {
        var client = Temp.Dir();
        var empty = Temp.Dir();
        File.WriteAllText(Path.Combine(client, "main.exe"), "");
        Assert.Equal(client, ClientDirectoryLocator.Find(empty, " " + client + " "));
        Assert.Equal(client, ClientDirectoryLocator.Find(client, ""));
        Assert.Null(ClientDirectoryLocator.Find(client, empty));
    }

    [AvaloniaFact]
    public void MatchesLanguagesAndFallsBackToPortuguese()
    {
        Localization.Apply("eng");
        Assert.Equal("Online (42)", Localization.T("M_Online", 42));
        Assert.Equal("PLAY", Avalonia.Application.Current!.Resources["L_Play"]);
        Localization.Apply("xx");
        Assert.Equal("Por", Localization.Current);
        Assert.Equal("JOGAR", Localization.T("L_Play"));
        Assert.Equal("L_Unknown", Localization.T("L_Unknown"));
    }
}
