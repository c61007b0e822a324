/*
 * Drives the launcher's single window. When it opens, it shows the client and launcher versions
 * found on disk, then starts three tasks it does not await: channel status and news, a protection
 * check, and the signed update check. Each background task gathers its data first and then posts
 * one UI update through the Avalonia dispatcher, and on any exception posts an offline or unknown
 * state instead. The client folder is looked up again on every use, so each display reflects the
 * disk at that moment. The settings overlay is refilled from the client folder and the current
 * user's registry key each time it opens, while the tab and reset handlers only change controls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Microsoft.Win32;
using Launcher.Core;
using Path = System.IO.Path;

namespace Launcher.App;

/// <summary>
/// Main launcher window: channel status, announcements, status message, metrics and settings panel.
/// </summary>
public partial class MainWindow : Window
{
    private bool _starting;
    /// <summary>
    /// Defaults to true; LoadSettingsIntoUi copies it into the minimize-on-play checkbox each time
    /// the panel is filled.
    /// </summary>
    private bool _minimizeOnPlay = true;

    public MainWindow()
    {
        // Applies the saved language before the controls are built, so text resolved afterwards
        // uses it.
        Localization.Apply(Localization.Saved());
        InitializeComponent();
        // The work waits for Opened so FindControl can reach the loaded controls; the discarded
        // tasks run concurrently, so the window appears before any network reply arrives.
        Opened += (_, _) =>
        {
            ShowClientState();
            _ = LoadBootstrapAsync();
            _ = CheckProtectionAsync();
            _ = CheckSignedUpdatesAsync();
        };
    }

    private static string AppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// Passes the app's base folder and an optional environment override to ClientDirectoryLocator;
    /// every caller treats a null result as no installed client.
    /// </summary>
    private static string? FindClientDir() =>
        ClientDirectoryLocator.Find(AppContext.BaseDirectory,
            Environment.GetEnvironmentVariable("DALNEMEX_CLIENT_DIR"));

    /// <summary>
    /// Reads version.txt from the client folder, trims it and prefixes "v", so a file holding "
    /// 1.2.3\n" shows as "v1.2.3"; a null folder or a missing file yields the localized
    /// unknown-version text.
    /// </summary>
    private static string ClientVersion(string? clientDir)
    {
        string? vf = clientDir == null ? null : Path.Combine(clientDir, "version.txt");
        return (vf != null && File.Exists(vf))
            ? "v" + File.ReadAllText(vf).Trim()
            : Localization.T("M_UnknownVersion");
    }

    /// <summary>
    /// Looks the TextBlock up by name on every call and does nothing if the layout has no control
    /// with that name.
    /// </summary>
    private void SetText(string name, string value)
    {
        var t = this.FindControl<TextBlock>(name);
        if (t != null) t.Text = value;
    }

    /// <summary>Metrics (client + launcher versions) and client status.</summary>
    private void ShowClientState()
    {
        var clientDir = FindClientDir();
        SetText("MetricsText", Localization.T("M_Metrics", ClientVersion(clientDir), AppVersion));
        // The status line is overwritten here only when no client exists; otherwise the update
        // check fills it later.
        if (clientDir == null) SetText("LauncherStatusText", Localization.T("M_NoClient"));
    }

    /// <summary>Checks the release manifest and applies signed updates; the update itself runs off the UI thread.</summary>
    private async Task CheckSignedUpdatesAsync()
    {
        // The manifest address comes from UpdateEndpoint, given an optional environment override.
        string manifest = UpdateEndpoint.Resolve(
            Environment.GetEnvironmentVariable("DALNEMEX_MANIFEST_URL"));
        try
        {
            // A self-update folder from the environment takes precedence over the located client
            // folder; with neither, the method returns early and the status line keeps the
            // no-client message.
            string? clientDir = Environment.GetEnvironmentVariable("DALNEMEX_SELF_UPDATE_DIR")
                                ?? FindClientDir();
            if (clientDir == null) return;
            // Shows the checking message before any version file or network work starts.
            Dispatcher.UIThread.Post(() =>
            {
                var s = this.FindControl<TextBlock>("LauncherStatusText");
                if (s != null) s.Text = Localization.T("M_CheckingUpdates");
            });
            string appVer = AppVersion;
            string vf = Path.Combine(clientDir, "version.txt");
            // The current version comes from that folder's version.txt, falling back to the
            // launcher's own version when the file is absent.
            string curVer = File.Exists(vf) ? File.ReadAllText(vf).Trim() : appVer;

            string json = await Http.GetStringAsync(manifest);
            // Pinned release-signing public key.
            // RSA public key in .NET XML form, handed to the updater together with the downloaded
            // manifest JSON and the current version.
            const string pinnedPubkey =
                "<RSAKeyValue><Modulus>2wQOo3JqEw/Fekd0203HZuIm+uXVPCeIin0EyoUsc7ECcG4RTK/GaIHDlVUVlBjxRxblU1MsW/jqxH1cf+hMV5s29y5XXJ/9g5H8rUJWIgypZYdObospZjmi2FaDtypYP92sI+uOQAli3WHeogZNg6EN/zO/8m8D/bZ9A9RI3CpclIXwmKro8COz1f4CFM1cGtuuwc+iphn0H6cvq48Ch1bLuaYN9O65XqEvSqaz1tjQ3zbcKbasBrlSJtX+tUZKaCFzIZN0fxxvhNn1dWIW10DWZ8hKVLoj5yAn9oo0L+BEAQMfum0/7bvfIOljYP75GAljgdCpMQzQXhScCDrjrQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            // Applying the manifest runs on the thread pool so the window stays responsive; it
            // returns a status string that the code below reads by prefix: "SELF_UPDATE_STAGED:",
            // "UPDATED:", "UP_TO_DATE", or any other text, which is shown as it is.
            string res = await Task.Run(() => SignedReleaseUpdater.ApplySignedManifest(
                clientDir, json, pinnedPubkey, curVer));

            // Launcher self-update agent was staged: start it and exit this process.
            if (res.StartsWith("SELF_UPDATE_STAGED:"))
            {
                // The staged agent script is run through cmd.exe without a window, and the process
                // exits right after starting it; if the script is missing, the method goes on to
                // report the result text like any other.
                string agent = Path.Combine(clientDir, "_apply_self_update.cmd");
                if (File.Exists(agent))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = "/c \"" + agent + "\"",
                        UseShellExecute = false,
                        CreateNoWindow = true,
                    });
                    Environment.Exit(0);
                }
            }

            Dispatcher.UIThread.Post(() =>
            {
                // Versions are re-read after the update, so the metrics and client info show what
                // is now on disk.
                SetText("MetricsText", Localization.T("M_Metrics", ClientVersion(clientDir), appVer));
                SetText("ClientVersionInfo", Localization.T("L_Client") + " · " + ClientVersion(clientDir));
                var s = this.FindControl<TextBlock>("LauncherStatusText");
                // res[8..] drops the eight characters of "UPDATED:", so "UPDATED:3" passes 3 as
                // the file count.
                if (s != null) s.Text = res == "UP_TO_DATE" ? Localization.T("M_UpToDate", appVer)
                    : res.StartsWith("UPDATED:") ? Localization.T("M_Updated", appVer, res[8..])
                    : "Launcher v" + appVer + " · " + res;
            });
        }
        catch
        {
            // Any failure, whether the download, a file read or the updater throwing, lands here
            // and shows the same offline message.
            Dispatcher.UIThread.Post(() =>
            {
                var s = this.FindControl<TextBlock>("LauncherStatusText");
                if (s != null) s.Text = Localization.T("M_Offline");
            });
        }
    }

    /// <summary>
    /// Calls /api/launcher/bootstrap for channel status + news.
    /// Falls back gracefully if the network is offline.
    /// </summary>
    private async Task LoadBootstrapAsync()
    {
        // An environment variable can replace the default portal base URL; a trailing slash is
        // trimmed before the path is appended.
        var baseUrl = Environment.GetEnvironmentVariable("DALNEMEX_LP_URL")
                      ?? "https://launcher-portal.example";
        try
        {
            var json = await Http.GetStringAsync(baseUrl.TrimEnd('/') + "/api/launcher/bootstrap");
            // Parse all channels by name so order in the array doesn't matter.
            var chMatches = System.Text.RegularExpressions.Regex.Matches(
                json, @"""name""\s*:\s*""([^""]+)""[^}]*""status""\s*:\s*""([^""]+)""[^}]*""online""\s*:\s*(\d+)");
            // Each match needs name, status and online, in that order, inside one object, because
            // [^}]* stops a match at the first closing brace.
            bool freeFound = false, freeOnline = false, goldFound = false, goldOnline = false;
            int freeCount = 0, goldCount = 0;
            foreach (System.Text.RegularExpressions.Match m in chMatches)
            {
                // Names are sorted into two buckets by case-insensitive substring; names matching
                // neither are ignored, and if several channels match one bucket the last in the
                // array wins. A channel named "Gold Server" with status "ONLINE" and online 37
                // sets the gold values to found, online and 37.
                string name = m.Groups[1].Value;
                bool online = m.Groups[2].Value.Equals("online", StringComparison.OrdinalIgnoreCase);
                // A count too large for int falls back to 0 instead of throwing.
                int count = int.TryParse(m.Groups[3].Value, out var c) ? c : 0;
                if (name.Contains("Free", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("DALNEMEX-1", StringComparison.OrdinalIgnoreCase))
                { freeFound = true; freeOnline = online; freeCount = count; }
                else if (name.Contains("Gold", StringComparison.OrdinalIgnoreCase) ||
                         name.Contains("DALNEMEX-2", StringComparison.OrdinalIgnoreCase))
                { goldFound = true; goldOnline = online; goldCount = count; }
            }

            // News is read with a JSON parser, separately from the channel match, so bad news data
            // still leaves the channel status shown.
            var newsText = ParseNews(json);

            // All values are captured above and applied in a single posted UI update.
            Dispatcher.UIThread.Post(() =>
            {
                UpdateChannelIndicator("FreeDot", "FreeStatusText", "DALNEMEX-1",
                    freeFound, freeOnline, freeCount);
                UpdateChannelIndicator("GoldDot", "GoldStatusText", "DALNEMEX-2 (Gold)",
                    goldFound, goldOnline, goldCount);
                SetText("AnnouncementsText", newsText);
            });
        }
        catch
        {
            // On failure both channels are shown as unknown rather than down.
            Dispatcher.UIThread.Post(() =>
            {
                SetText("AnnouncementsText", Localization.T("L_NewsOffline"));
                UpdateChannelIndicator("FreeDot", "FreeStatusText", "DALNEMEX-1", false, false, 0);
                UpdateChannelIndicator("GoldDot", "GoldStatusText", "DALNEMEX-2 (Gold)", false, false, 0);
            });
        }
    }

    /// <summary>
    /// Takes at most the first four news entries that have a non-empty string title, each as a
    /// bullet line; entries that are not objects or lack a title are skipped and do not count
    /// toward the four. With no qualifying entry, or no news array, it returns the empty-news text,
    /// and JSON that fails to parse returns the offline text.
    /// </summary>
    private static string ParseNews(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("news", out var news) && news.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                var items = new System.Collections.Generic.List<string>();
                foreach (var item in news.EnumerateArray())
                {
                    if (items.Count >= 4) break;
                    var title = item.ValueKind == System.Text.Json.JsonValueKind.Object &&
                        item.TryGetProperty("title", out var t) && t.ValueKind == System.Text.Json.JsonValueKind.String
                        ? t.GetString()?.Trim() : null;
                    if (!string.IsNullOrEmpty(title)) items.Add("• " + title);
                }
                if (items.Count > 0) return string.Join("\n", items);
            }
            return Localization.T("L_NewsEmpty");
        }
        catch { return Localization.T("L_NewsOffline"); }
    }

    /// <summary>
    /// Three states: unknown gets one colour with the unavailable text, known and online gets
    /// another with the player count, and known but not online gets a third with the down text.
    /// </summary>
    private void UpdateChannelIndicator(string dotName, string textName, string label,
        bool known, bool online, int count)
    {
        var dot = this.FindControl<Ellipse>(dotName);
        var txt = this.FindControl<TextBlock>(textName);
        string color = !known ? "#FF95A5A6" : online ? "#FF2ECC71" : "#FFE74C3C";
        string status = !known ? Localization.T("M_Unavailable")
            : online ? Localization.T("M_Online", count) : Localization.T("M_Down");
        if (dot != null) dot.Fill = Avalonia.Media.SolidColorBrush.Parse(color);
        if (txt != null) txt.Text = label + " · " + status;
    }

    // ---------- Title bar ----------

    private void OnTitleBarPressed(object? sender, PointerPressedEventArgs e)
    {
        // Drag only from the bar's background; buttons handle their own click.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    private void OnMinimise(object? sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnClose(object? sender, RoutedEventArgs e) => Close();

    // ---------- Settings ----------

    private void OnToggleSettings(object? sender, RoutedEventArgs e)
    {
        var overlay = this.FindControl<Border>("CustomSettingsOverlay");
        if (overlay != null)
        {
            // Stored values are reloaded only when the panel opens, so reopening discards unsaved
            // edits from an earlier session.
            if (!overlay.IsVisible) LoadSettingsIntoUi();
            overlay.IsVisible = !overlay.IsVisible;
        }
    }

    private void OnCancelSettings(object? sender, RoutedEventArgs e)
    {
        // Reloading before hiding means edits made before cancelling are gone the next time the
        // panel opens.
        LoadSettingsIntoUi();
        var overlay = this.FindControl<Border>("CustomSettingsOverlay");
        if (overlay != null) overlay.IsVisible = false;
    }

    /// <summary>
    /// Index 0 shows video, 1 audio and 2 advanced; any other value hides all three panels.
    /// </summary>
    private void SwitchSettingsTab(int tab)
    {
        var panelV = this.FindControl<StackPanel>("TabPanelVideo");
        if (panelV != null) panelV.IsVisible = (tab == 0);

        var panelA = this.FindControl<StackPanel>("TabPanelAudio");
        if (panelA != null) panelA.IsVisible = (tab == 1);

        var panelAd = this.FindControl<StackPanel>("TabPanelAdvanced");
        if (panelAd != null) panelAd.IsVisible = (tab == 2);
    }

    private void OnSelectTabVideo(object? sender, RoutedEventArgs e) => SwitchSettingsTab(0);
    private void OnSelectTabAudio(object? sender, RoutedEventArgs e) => SwitchSettingsTab(1);
    private void OnSelectTabAdvanced(object? sender, RoutedEventArgs e) => SwitchSettingsTab(2);

    private void OnVolumeChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        // The handler gets every property change on the slider, so it filters to Value and shows
        // it rounded to even, so 6.5 shows as 6.
        if (e.Property == Avalonia.Controls.Primitives.RangeBase.ValueProperty)
        {
            var label = this.FindControl<TextBlock>("VolumeValueText");
            if (label != null && sender is Slider s)
                label.Text = ((int)Math.Round(s.Value)).ToString();
        }
    }

    private void LoadSettingsIntoUi()
    {
        SetText("LauncherVersionInfo", "Launcher · v" + AppVersion);
        // The client folder is located once for this label and again for the FPS preference below.
        SetText("ClientVersionInfo", Localization.T("L_Client") + " · " + ClientVersion(FindClientDir()));

        var clientDir = FindClientDir();
        if (clientDir != null)
        {
            var fps = FpsPreference.Load(clientDir);
            var fpsCombo = this.FindControl<ComboBox>("FpsTargetCombo");
            // An FPS target of 25 selects the first option; any other target selects the second.
            if (fpsCombo != null) fpsCombo.SelectedIndex = (fps.Target == 25) ? 0 : 1;
            var fpsShow = this.FindControl<CheckBox>("FpsShowCheck");
            if (fpsShow != null) fpsShow.IsChecked = fps.Show;
        }

        // Registry values are read only on Windows, and an error while opening or converting any
        // value abandons the remaining fields, leaving those controls as they were.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Webzen\Mu\Config");
                if (key != null)
                {
                    // Resolution is stored one-based while the combo is zero-based, clamped to
                    // eight entries: stored 4, also the default when missing, selects index 3, and
                    // 12 selects index 7.
                    int res = Convert.ToInt32(key.GetValue("Resolution", 4));
                    var resCombo = this.FindControl<ComboBox>("ResolutionCombo");
                    if (resCombo != null) resCombo.SelectedIndex = Math.Clamp(res - 1, 0, 7);

                    int win = Convert.ToInt32(key.GetValue("WindowMode", 1));
                    var winCheck = this.FindControl<CheckBox>("WindowModeCheck");
                    // These on/off values count as on only when they equal exactly 1.
                    if (winCheck != null) winCheck.IsChecked = (win == 1);

                    int depth = Convert.ToInt32(key.GetValue("ColorDepth", 1));
                    var depthCombo = this.FindControl<ComboBox>("ColorDepthCombo");
                    if (depthCombo != null) depthCombo.SelectedIndex = (depth == 1) ? 0 : 1;

                    int mus = Convert.ToInt32(key.GetValue("MusicOnOff", 1));
                    var musCheck = this.FindControl<CheckBox>("MusicCheck");
                    if (musCheck != null) musCheck.IsChecked = (mus == 1);

                    int snd = Convert.ToInt32(key.GetValue("SoundOnOff", 1));
                    var sndCheck = this.FindControl<CheckBox>("SoundCheck");
                    if (sndCheck != null) sndCheck.IsChecked = (snd == 1);

                    // Volume is clamped to 0 to 10, so a stored 15 shows as 10; the label is set
                    // here as well as by OnVolumeChanged.
                    int vol = Math.Clamp(Convert.ToInt32(key.GetValue("VolumeLevel", 5)), 0, 10);
                    var volSlider = this.FindControl<Slider>("VolumeSlider");
                    if (volSlider != null) volSlider.Value = vol;
                    var volText = this.FindControl<TextBlock>("VolumeValueText");
                    if (volText != null) volText.Text = vol.ToString();

                    string lang = Convert.ToString(key.GetValue("LangSelection", "Por")) ?? "Por";
                    var langCombo = this.FindControl<ComboBox>("LangCombo");
                    if (langCombo != null)
                    {
                        // Eng selects index 1 and Spn index 2; Por, any other code, or a missing
                        // value selects 0.
                        langCombo.SelectedIndex = lang.Equals("Eng", StringComparison.OrdinalIgnoreCase) ? 1
                            : lang.Equals("Spn", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
                    }
                }
            }
            catch { }
        }

        var minPlayCheck = this.FindControl<CheckBox>("MinimizeOnPlayCheck");
        if (minPlayCheck != null) minPlayCheck.IsChecked = _minimizeOnPlay;
    }

    private void OnVerifyFiles(object? sender, RoutedEventArgs e)
    {
        // Only checks that a client folder can be located and reports the result in the client
        // info line.
        SetText("ClientVersionInfo", FindClientDir() == null
            ? Localization.T("M_FileMissing") : Localization.T("M_FileFound"));
    }

    /// <summary>
    /// Resets the controls only, without writing anything; resolution index 3 and volume 5 match
    /// the defaults used when registry values are missing.
    /// </summary>
    private void OnResetDefaults(object? sender, RoutedEventArgs e)
    {
        var resCombo = this.FindControl<ComboBox>("ResolutionCombo");
        if (resCombo != null) resCombo.SelectedIndex = 3;

        var winCheck = this.FindControl<CheckBox>("WindowModeCheck");
        if (winCheck != null) winCheck.IsChecked = true;

        var vsync = this.FindControl<CheckBox>("VSyncCheck");
        if (vsync != null) vsync.IsChecked = false;

        var depthCombo = this.FindControl<ComboBox>("ColorDepthCombo");
        if (depthCombo != null) depthCombo.SelectedIndex = 0;

        var perfCombo = this.FindControl<ComboBox>("PerfProfileCombo");
        if (perfCombo != null) perfCombo.SelectedIndex = 1;

        var musCheck = this.FindControl<CheckBox>("MusicCheck");
        if (musCheck != null) musCheck.IsChecked = true;

        var sndCheck = this.FindControl<CheckBox>("SoundCheck");
        if (sndCheck != null) sndCheck.IsChecked = true;

        var volSlider = this.FindControl<Slider>("VolumeSlider");
        if (volSlider != null) volSlider.Value = 5;

        var langCombo = this.FindControl<ComboBox>("LangCombo");
        if (langCombo != null) langCombo.SelectedIndex = 0;

        var minPlayCheck = this.FindControl<CheckBox>("MinimizeOnPlayCheck");
        if (minPlayCheck != null) minPlayCheck.IsChecked = true;
    }
}
