/*
 * Runs the client integrity check on a background thread and turns its report into the protection
 * status text. No client directory clears the text; otherwise a checking message shows until the
 * report gives blocked, verified with a count, or not configured.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Launcher.Core;

namespace Launcher.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Client-Integritaet: verankert -> verifiziert, sonst sichtbare Warnung;
    /// nicht verankert -> neutraler Hinweis. Die Pruefung laeuft im Hintergrund.
    /// </summary>
    private async Task<ClientIntegrity.Report?> RunIntegrityCheckAsync()
    {
        string? clientDir = FindClientDir();
        if (clientDir == null) { SetText("ProtectionText", ""); return null; }
        SetText("ProtectionText", Localization.T("M_ProtChecking"));
        try
        {
            var report = await Task.Run(() => ClientIntegrity.Verify(clientDir, Program.EmbeddedPublicKeyXml));
            // A failed report shows blocked even when configured, since Ok is tested before
            // Configured.
            SetText("ProtectionText", !report.Ok ? Localization.T("M_ProtBlocked")
                                      : report.Configured ? Localization.T("M_ProtOk", report.Checked)
                                      : Localization.T("M_ProtNone"));
            return report;
        }
        catch (Exception) { SetText("ProtectionText", Localization.T("M_ProtError")); throw; }
    }
}
