/*
 * The signed release rules (job 13) and the client's signed reference (job 14), signed with the
 * tests' own key passed as publicKeyXml.
 */
using System.Security.Cryptography;
using Launcher.Core;

namespace Launcher.Tests;

public class SignedReleaseUpdaterTests
{
    private static string Apply(string dir, object payload, string current = "1.0.0") =>
        SignedReleaseUpdater.ApplySignedManifest(dir, Signer.Envelope(payload), Signer.PublicKeyXml, current);

    private static string Source(string content)
    {
        var path = Path.Combine(Temp.Dir(), "src.bin");
        File.WriteAllText(path, content);
        return new Uri(path).AbsoluteUri;
    }

    [Fact]
    public void RefusesBeforeTouchingFiles()
    {
        var dir = Temp.Dir();
        var file = ("a.dll", "new", Source("new"));
        Assert.Equal("ERR_INVALID_JSON", SignedReleaseUpdater.ApplySignedManifest(dir, "{not json", Signer.PublicKeyXml, "1.0.0"));
        using (var other = RSA.Create(2048))
            Assert.Equal("ERR_INVALID_SIGNATURE", SignedReleaseUpdater.ApplySignedManifest(dir,
                Signer.Envelope(Signer.Payload("2.0.0", 0, "CLIENT", file), other), Signer.PublicKeyXml, "1.0.0"));
        Assert.Equal("SKIPPED_SERVER_ONLY", Apply(dir, Signer.Payload("2.0.0", 0, "SERVER", file)));
        Assert.Equal("ERR_DOWNGRADE_BLOCKED", Apply(dir, Signer.Payload("1.2.0", 0, "CLIENT", file), "1.3.0"));
        File.WriteAllText(Path.Combine(dir, "release_seq.txt"), "7");
        Assert.Equal("ERR_DOWNGRADE_BLOCKED", Apply(dir, Signer.Payload("9.0.0", 5, "CLIENT", file)));
        Assert.Equal("ERR_PATH_TRAVERSAL", Apply(dir, Signer.Payload("2.0.0", 8, "CLIENT", ("../evil.dll", "x", Source("x")))));
        Assert.False(File.Exists(Path.Combine(dir, "a.dll")));
    }

    [Fact]
    public void InstallsFromFileUrlAndRecordsTheReference()
    {
        var dir = Temp.Dir();
        var payload = Signer.Payload("1.1.0", 3, "CLIENT", ("data/a.dll", "new", Source("new")));
        Assert.Equal("UPDATED:1", Apply(dir, payload));
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "data", "a.dll")));
        Assert.Equal("1.1.0", File.ReadAllText(Path.Combine(dir, "version.txt")));
        Assert.Equal("3", File.ReadAllText(Path.Combine(dir, "release_seq.txt")));
        var report = ClientIntegrity.Verify(dir, Signer.PublicKeyXml);
        Assert.True(report.Ok && report.Configured);
        Assert.Equal(1, report.Checked);

        // Nothing to fetch: still up to date, and the reference is recorded again.
        File.Delete(Path.Combine(dir, ClientIntegrity.ReferenceFileName));
        Assert.Equal("UP_TO_DATE", Apply(dir, payload));
        Assert.True(ClientIntegrity.Verify(dir, Signer.PublicKeyXml).Configured);
    }

    [Fact]
    public void ResumesAPartialDownloadOverLoopbackHttp()
    {
        using var server = new LoopbackServer();
        server.Files["/a.bin"] = "hello resumed world"u8.ToArray();
        var dir = Temp.Dir();
        Directory.CreateDirectory(Path.Combine(dir, "_update_stage"));
        File.WriteAllText(Path.Combine(dir, "_update_stage", "a.bin.part"), "hello");
        Assert.Equal("UPDATED:1", Apply(dir, Signer.Payload("1.1.0", 0, "CLIENT", ("a.bin", "hello resumed world", server.Url + "/a.bin"))));
        Assert.Equal(["bytes=5-"], server.Ranges);
        Assert.Equal("hello resumed world", File.ReadAllText(Path.Combine(dir, "a.bin")));
    }

    [Fact]
    public void RefusesBytesThatDoNotMatchTheirHash()
    {
        var dir = Temp.Dir();
        var payload = Signer.Payload("1.1.0", 0, "CLIENT", ("a.dll", "expected", Source("tampered")));
        Assert.Equal("ERR_SHA256_MISMATCH", Apply(dir, payload));
        Assert.False(File.Exists(Path.Combine(dir, "_update_stage", "a.dll.part")));
        Assert.False(File.Exists(Path.Combine(dir, "a.dll")));
    }

    [Fact]
    public void RollsBackAReplacedFileWhenPlacementFails()
    {
        var dir = Temp.Dir();
        File.WriteAllText(Path.Combine(dir, "a.dll"), "old");
        // A folder where a file must go makes the second placement fail.
        Directory.CreateDirectory(Path.Combine(dir, "b.dll"));
        var payload = Signer.Payload("1.1.0", 0, "CLIENT", ("a.dll", "new", Source("new")), ("b.dll", "b", Source("b")));
        Assert.Equal("ERR_ROLLED_BACK", Apply(dir, payload));
        Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a.dll")));
        Assert.False(File.Exists(Path.Combine(dir, "version.txt")));
    }

    [Fact]
    public void StagesALauncherReleaseForItsScript()
    {
        var dir = Temp.Dir();
        var payload = Signer.Payload("1.2.3&x", 4, "LAUNCHER", ("Launcher.App.dll", "next", Source("next")));
        Assert.Equal("SELF_UPDATE_STAGED:1", Apply(dir, payload));
        Assert.Equal("next", File.ReadAllText(Path.Combine(dir, "_launcher_self_update", "Launcher.App.dll")));
        Assert.False(File.Exists(Path.Combine(dir, "Launcher.App.dll")));
        var script = File.ReadAllText(Path.Combine(dir, "_apply_self_update.cmd"));
        Assert.Contains("echo 1.2.3x> ", script);
        Assert.Contains("(echo 4)> ", script);
    }

    [Fact]
    public void IntegrityCatchesChangesAndForeignReferences()
    {
        var dir = Temp.Dir();
        File.WriteAllText(Path.Combine(dir, "a.dll"), "good");
        var envelope = Signer.Envelope(Signer.Payload("1.0.0", 1, "CLIENT", ("a.dll", "good", ""), ("QeffectsGL.ini", "x", "")));
        ClientIntegrity.Record(dir, 1, envelope);
        var ok = ClientIntegrity.Verify(dir, Signer.PublicKeyXml);
        Assert.True(ok.Ok && ok.Configured, "an absent optional companion is no change");
        Assert.Equal(1, ok.Checked);

        File.WriteAllText(Path.Combine(dir, "a.dll"), "changed");
        Assert.Equal(["a.dll"], ClientIntegrity.Verify(dir, Signer.PublicKeyXml).Mismatches);

        using var other = RSA.Create(2048);
        var foreign = ClientIntegrity.Verify(dir, other.ToXmlString(false));
        Assert.False(foreign.Ok);
        Assert.Equal([ClientIntegrity.ReferenceFileName], foreign.Mismatches);
    }
}
