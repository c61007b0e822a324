/*
 * Handles the launcher window's settings dialog, its play button and its link buttons. Saving
 * reads each control and falls back to a default when a control is missing. It writes the values
 * to the current user's registry on Windows, then re-applies the language. When a client folder is
 * found, it also rewrites the client's option, graphics and frame-rate files. Play finds the
 * client folder, runs the integrity check and starts main.exe only if every file matched, with a
 * flag that keeps clicks from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Launcher.Core;
using Microsoft.Win32;
namespace Launcher.App;
public partial class MainWindow : Window
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };

    // --- Custom settings: save ---
    private void OnSaveSettings(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The stored resolution is one-based: selected index 0 gives 1, and a missing combo
            // falls back to index 3, which gives 4.
            int resolution = (this.FindControl<ComboBox>("ResolutionCombo")?.SelectedIndex ?? 3) + 1;
            int windowMode = this.FindControl<CheckBox>("WindowModeCheck")?.IsChecked == true ? 1 : 0;
            bool vsync = this.FindControl<CheckBox>("VSyncCheck")?.IsChecked == true;
            // The mapping is inverted: the first color-depth entry stores 1, and any other
            // selection stores 0.
            int colorDepth = (this.FindControl<ComboBox>("ColorDepthCombo")?.SelectedIndex ?? 0) == 0 ? 1 : 0;
            int profile = this.FindControl<ComboBox>("PerfProfileCombo")?.SelectedIndex ?? 1;
            int music = this.FindControl<CheckBox>("MusicCheck")?.IsChecked == true ? 1 : 0;
            int sound = this.FindControl<CheckBox>("SoundCheck")?.IsChecked == true ? 1 : 0;
            int volume = (int)Math.Round(this.FindControl<Slider>("VolumeSlider")?.Value ?? 5d);
            // Any index other than 1 or 2, including -1 when nothing is selected, falls back to
            // "Por".
            string lang = (this.FindControl<ComboBox>("LangCombo")?.SelectedIndex ?? 0) switch
            {
                2 => "Spn",
                1 => "Eng",
                _ => "Por"
            };
            // Kept in a field so that the play handler can minimize the window after starting the
            // game.
            _minimizeOnPlay = this.FindControl<CheckBox>("MinimizeOnPlayCheck")?.IsChecked == true;

            // The registry writes run only on Windows; on other systems the preferences still
            // reach the localization and the client files below.
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.CurrentUser.CreateSubKey(@"Software\Webzen\Mu\Config");
                // The same value is written under both resolution names.
                key?.SetValue("Resolution", resolution, RegistryValueKind.DWord);
                key?.SetValue("ResolutionA", resolution, RegistryValueKind.DWord);
                key?.SetValue("WindowMode", windowMode, RegistryValueKind.DWord);
                key?.SetValue("ColorDepth", colorDepth, RegistryValueKind.DWord);
                key?.SetValue("MusicOnOff", music, RegistryValueKind.DWord);
                key?.SetValue("SoundOnOff", sound, RegistryValueKind.DWord);
                key?.SetValue("VolumeLevel", volume, RegistryValueKind.DWord);
                key?.SetValue("LangSelection", lang, RegistryValueKind.String);
            }

            Localization.Apply(lang);
            _ = LoadBootstrapAsync();
            // Without a client folder only the registry and the language are updated, and the
            // status reports that only preferences were saved.
            string? clientDir = FindClientDir();
            SetText("MetricsText", Localization.T("M_Metrics", ClientVersion(clientDir), AppVersion));
            if (clientDir != null)
            {
                // Overwrites option.ini completely; the one volume value serves both music and
                // effects.
                File.WriteAllText(Path.Combine(clientDir, "option.ini"), $"[OPTION]\r\nVolume={volume}\r\nEffect={volume}\r\n");
                ApplyPerformanceProfile(clientDir, profile, vsync);
                // Index 0 selects a 25 fps target; any other index, including no selection, gives
                // 60.
                int fpsTarget = this.FindControl<ComboBox>("FpsTargetCombo")?.SelectedIndex == 0 ? 25 : 60;
                bool showFps = this.FindControl<CheckBox>("FpsShowCheck")?.IsChecked == true;
                new FpsPreference(fpsTarget, showFps).Save(clientDir);
            }
            SetText("LauncherStatusText", clientDir == null ? Localization.T("M_PrefsOnly") : Localization.T("M_Saved"));
        }
        catch (Exception ex)
        {
            // Only the exception's type name is shown, not its message.
            SetText("LauncherStatusText", Localization.T("M_SaveFailed", ex.GetType().Name));
        }

        // Runs after both success and failure, so the dialog always closes.
        var overlay = this.FindControl<Border>("CustomSettingsOverlay");
        if (overlay != null) overlay.IsVisible = false;
    }

    private static void ApplyPerformanceProfile(string clientDir, int profileIndex, bool forceVsync = false)
    {
        // The || is evaluated before the ?:, so VSync is 1 when forced or for profile 2, and -1
        // otherwise. For example, profile 0 without forcing gives -1, with background and
        // minimized limits of 0.
        var vsync = forceVsync || profileIndex == 2 ? 1 : -1;
        // Profile 2 gives background/minimized limits of 10/3, profile 0 gives 0/0, and any other
        // index gives 15/5.
        int bgFps = profileIndex switch { 2 => 10, 0 => 0, _ => 15 };
        int minFps = profileIndex switch { 2 => 3, 0 => 0, _ => 5 };
        string path = Path.Combine(clientDir, "QeffectsGL.ini");
        string content =
            "[Generic]\r\n" +
            "Anisotropy=0\r\nMultisample=0\r\nBloom=0\r\nSSAO=0\r\n" +
            "Hue=0\r\nSaturation=0\r\nLightness=0\r\nEmboss=0\r\nDOF=0\r\nVignette=0\r\n" +
            "ExtensionLimit=1\r\n" +
            $"VSync={vsync}\r\nShowFPS=0\r\nBackgroundFPS={bgFps}\r\nMinimizedFPS={minFps}\r\n" +
            "ZTrickFix=0\r\nViewportFix=0\r\nCompareMode=0\r\n";
        // The whole file is replaced on every save, so any hand edits to it are lost.
        File.WriteAllText(path, content);
    }

    // --- Integrity gate before launch ---
    private async Task<ClientIntegrity.Report?> CheckProtectionAsync()
    {
        RepairLog.Line("CheckProtection: verifying files against the signed reference");
        var report = await RunIntegrityCheckAsync();
        // Logs -1 as the mismatch count when the check returned no report.
        RepairLog.Line($"CheckProtection: ok={report?.Ok} mismatches={report?.Mismatches.Count ?? -1}");
        return report;
    }

    // --- Play: verified in-place launch ---
    private async void OnPlayEx803(object? sender, RoutedEventArgs e)
    {
        // The _starting flag stops a second click from running a parallel check and launch while
        // the first one is still awaiting.
        if (_starting) return;
        string? clientDir = FindClientDir();
        if (clientDir == null)
        {
            SetText("LauncherStatusText", Localization.T("M_NoClient"));
            return;
        }

        _starting = true;
        try
        {
            var report = await CheckProtectionAsync();
            // A null report ends the attempt without changing the status text.
            if (report == null) return;
            if (!report.Ok)
            {
                // Blocked: inconsistent => repair, never "play anyway".
                string sample = string.Join(", ", report.Mismatches.Take(3));
                SetText("LauncherStatusText", Localization.T("M_Altered", sample));
                // Appends one UTC-timestamped line listing every mismatch, while the status text
                // shows only the first three.
                File.AppendAllText(Path.Combine(clientDir, "_integrity_log.txt"),
                    $"{DateTime.UtcNow:O} blocked: {string.Join(", ", report.Mismatches)}{Environment.NewLine}");
                return;
            }
            await Task.Delay(1200);
            var psi = GameStartInfo.Create(Path.Combine(clientDir, "main.exe"), clientDir);
            Process.Start(psi);
            SetText("LauncherStatusText", Localization.T("M_Started"));
            if (_minimizeOnPlay) WindowState = WindowState.Minimized;
        }
        catch (Exception ex)
        {
            SetText("LauncherStatusText", Localization.T("M_StartFailed", ex.GetType().Name));
        }
        finally
        {
            // Cleared in finally so that a blocked or failed attempt still lets the player try
            // again.
            _starting = false;
        }
    }

    // --- Links ---
    private void OnOpenSite(object? sender, RoutedEventArgs e) => OpenUrl("https://game-portal.example");
    private void OnOpenDiscord(object? sender, RoutedEventArgs e) => OpenUrl("https://discord.gg/example");
    private void OnOpenSupport(object? sender, RoutedEventArgs e) => OpenUrl("https://wa.me/15550100000");

    private static void OpenUrl(string url)
    {
        // UseShellExecute lets the operating system open the address with its default handler; any
        // failure to launch is swallowed without a status message.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { /* ignorable */ }
    }
}
