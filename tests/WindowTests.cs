/*
 * The desktop jobs through the real App and MainWindow under the headless platform, driven by the
 * window's own controls, with the DALNEMEX_ settings pointing at a temporary client folder and a
 * loopback portal and manifest: opening (jobs 1 to 5), settings (7, 8) and play (9).
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Launcher.App;
using Launcher.Core;

namespace Launcher.Tests;

public sealed class WindowTests : IDisposable
{
    private const string Bootstrap = """
        {"channels":[{"name":"Free","status":"ONLINE","online":37},{"name":"Gold Server","status":"maintenance","online":5}],
         "news":[{"title":"A"},{"body":"no title"},{"title":" B "},{"title":"C"},{"title":"D"},{"title":"E"}]}
        """;

    private readonly LoopbackServer _server = new();
    private readonly string _client = Temp.Dir();
    private readonly string _dead = $"http://127.0.0.1:{LoopbackServer.FreePort()}";

    public WindowTests()
    {
        File.WriteAllText(Path.Combine(_client, "version.txt"), " 1.2.3\n");
        // The client stand-in records the folder it was started in.
        File.WriteAllText(Path.Combine(_client, "main.exe"), "#!/bin/sh\npwd > started.log\n");
        File.SetUnixFileMode(Path.Combine(_client, "main.exe"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _server.Files["/api/launcher/bootstrap"] = System.Text.Encoding.UTF8.GetBytes(Bootstrap);
        _server.Files["/manifest.json"] = System.Text.Encoding.UTF8.GetBytes(
            Signer.Envelope(Signer.Payload("9.0.0", 0, "CLIENT", ("a.dll", "x", _server.Url + "/a.dll"))));
        Settings(_client, _server.Url, _server.Url + "/manifest.json");
    }

    public void Dispose()
    {
        Settings(null, null, null);
        _server.Dispose();
    }

    private static void Settings(string? client, string? portal, string? manifest)
    {
        Environment.SetEnvironmentVariable("DALNEMEX_CLIENT_DIR", client);
        Environment.SetEnvironmentVariable("DALNEMEX_LP_URL", portal);
        Environment.SetEnvironmentVariable("DALNEMEX_MANIFEST_URL", manifest);
    }

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(done());
    }

    private static string Text(Window w, string name) => w.FindControl<TextBlock>(name)!.Text ?? "";

    private static void Click(Window w, string content) =>
        w.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>Opens the window and waits until the portal and the update check have answered.</summary>
    private static async Task<MainWindow> Open()
    {
        var w = new MainWindow();
        w.Show();
        await Until(() => Text(w, "AnnouncementsText") != Localization.T("L_NewsLoading")
                          && Text(w, "LauncherStatusText") != Localization.T("M_CheckingUpdates"));
        return w;
    }

    [AvaloniaFact]
    public async Task OpensWithClientChannelsNewsProtectionAndUpdateStatus()
    {
        var w = await Open();
        Assert.Equal("Cliente EX803 · v1.2.3 · Launcher v1.0.0", Text(w, "MetricsText"));
        Assert.Equal("DALNEMEX-1 · Online (37)", Text(w, "FreeStatusText"));
        Assert.Equal("DALNEMEX-2 (Gold) · Offline", Text(w, "GoldStatusText"));
        Assert.Equal("• A\n• B\n• C\n• D", Text(w, "AnnouncementsText"));
        Assert.Equal(Localization.T("M_ProtNone"), Text(w, "ProtectionText"));
        // The tests' own key is not the embedded one, so the updater refuses the manifest.
        Assert.Equal("Launcher v1.0.0 · ERR_INVALID_SIGNATURE", Text(w, "LauncherStatusText"));
        Assert.False(File.Exists(Path.Combine(_client, "a.dll")));
    }

    [AvaloniaFact]
    public async Task OpensOfflineWhenNothingAnswers()
    {
        Settings(_client, _dead, _dead + "/manifest.json");
        var w = await Open();
        Assert.Equal(Localization.T("L_NewsOffline"), Text(w, "AnnouncementsText"));
        Assert.Equal("DALNEMEX-1 · Indisponível", Text(w, "FreeStatusText"));
        Assert.Equal(Localization.T("M_Offline"), Text(w, "LauncherStatusText"));
    }

    [AvaloniaFact]
    public async Task WithoutAClientSaysSoAndSavesPreferencesOnly()
    {
        Settings(Temp.Dir(), _server.Url, _server.Url + "/manifest.json");
        var w = new MainWindow();
        w.Show();
        await Until(() => Text(w, "AnnouncementsText") != Localization.T("L_NewsLoading"));
        Assert.Equal(Localization.T("M_NoClient"), Text(w, "LauncherStatusText"));
        Assert.Equal("", Text(w, "ProtectionText"));

        w.FindControl<TextBlock>("LauncherStatusText")!.Text = "";
        Click(w, "JOGAR");
        Assert.Equal(Localization.T("M_NoClient"), Text(w, "LauncherStatusText"));
        Click(w, "Salvar");
        Assert.Equal(Localization.T("M_PrefsOnly"), Text(w, "LauncherStatusText"));
    }

    [AvaloniaFact]
    public async Task SavesSettingsIntoTheClientAndRelabels()
    {
        var w = await Open();
        var overlay = w.FindControl<Border>("CustomSettingsOverlay")!;
        Click(w, "⚙");
        Assert.True(overlay.IsVisible);
        Assert.Equal("Cliente EX803 · v1.2.3", Text(w, "ClientVersionInfo"));
        Click(w, "ÁUDIO");
        Assert.True(w.FindControl<StackPanel>("TabPanelAudio")!.IsVisible);
        Assert.False(w.FindControl<StackPanel>("TabPanelVideo")!.IsVisible);

        w.FindControl<ComboBox>("PerfProfileCombo")!.SelectedIndex = 2;
        w.FindControl<ComboBox>("FpsTargetCombo")!.SelectedIndex = 0;
        w.FindControl<CheckBox>("FpsShowCheck")!.IsChecked = true;
        w.FindControl<Slider>("VolumeSlider")!.Value = 7.4;
        Assert.Equal("7", Text(w, "VolumeValueText"));
        w.FindControl<ComboBox>("LangCombo")!.SelectedIndex = 1;
        Click(w, "Salvar");

        Assert.False(overlay.IsVisible);
        Assert.Equal("Settings saved (Video, Audio and Performance).", Text(w, "LauncherStatusText"));
        Assert.Equal("[OPTION]\r\nVolume=7\r\nEffect=7\r\n", File.ReadAllText(Path.Combine(_client, "option.ini")));
        Assert.Contains("VSync=1\r\nShowFPS=0\r\nBackgroundFPS=10\r\nMinimizedFPS=3\r\n", File.ReadAllText(Path.Combine(_client, "QeffectsGL.ini")));
        Assert.Contains(w.GetLogicalDescendants().OfType<Button>(), b => Equals(b.Content, "PLAY"));
        Assert.Equal("EX803 Client · v1.2.3 · Launcher v1.0.0", Text(w, "MetricsText"));

        // Unsaved edits are dropped when the panel opens again from what the client holds.
        w.FindControl<ComboBox>("FpsTargetCombo")!.SelectedIndex = 1;
        w.FindControl<CheckBox>("FpsShowCheck")!.IsChecked = false;
        Click(w, "⚙");
        Assert.Equal(0, w.FindControl<ComboBox>("FpsTargetCombo")!.SelectedIndex);
        Assert.True(w.FindControl<CheckBox>("FpsShowCheck")!.IsChecked);
    }

    [AvaloniaFact]
    public async Task PlayIsBlockedByAReferenceTheEmbeddedKeyDidNotSign()
    {
        ClientIntegrity.Record(_client, 1, Signer.Envelope(Signer.Payload("1.2.3", 1, "CLIENT", ("version.txt", " 1.2.3\n", ""))));
        var w = await Open();
        Assert.Equal(Localization.T("M_ProtBlocked"), Text(w, "ProtectionText"));
        Click(w, "JOGAR");
        await Until(() => Text(w, "LauncherStatusText") == Localization.T("M_Altered", ClientIntegrity.ReferenceFileName));
        var log = File.ReadAllLines(Path.Combine(_client, "_integrity_log.txt"));
        Assert.EndsWith(" blocked: " + ClientIntegrity.ReferenceFileName, Assert.Single(log));
        Assert.False(File.Exists(Path.Combine(_client, "started.log")));
    }

    [AvaloniaFact]
    public async Task PlayStartsTheClientInItsFolderAndMinimizes()
    {
        var w = await Open();
        Click(w, "JOGAR");
        await Until(() => Text(w, "LauncherStatusText") == Localization.T("M_Started"));
        Assert.Equal(WindowState.Minimized, w.WindowState);
        var log = Path.Combine(_client, "started.log");
        await Until(() => File.Exists(log) && File.ReadAllText(log).Length > 0);
        Assert.Equal(_client, File.ReadAllText(log).Trim());
    }
}
