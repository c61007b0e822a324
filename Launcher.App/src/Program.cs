/*
 * Entry point with two modes. Given --run-update, an installation directory and a manifest URL, it
 * downloads the manifest and passes it to SignedReleaseUpdater with the embedded key and the
 * installed version. It writes the outcome to _last_update_result.txt and exits without opening a
 * window. Any other arguments start the Avalonia desktop app. The same embedded key also serves
 * the main window's integrity check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Logging;
using Launcher.Core;

namespace Launcher.App;

internal static class Program
{
    // Trust-Anchor: NUR das hierin eingebettete RSA-PUBLICKEY (Modulus+Exponent) darf signierte
    // Client-Releases und damit das Update freigeben. Der korrespondierende private Schluessel
    // liegt nur offline/CI.
    internal const string EmbeddedPublicKeyXml =
        "<RSAKeyValue><Modulus>2wQOo3JqEw/Fekd0203HZuIm+uXVPCeIin0EyoUsc7ECcG4RTK/GaIHDlVUVlBjxRxblU1MsW/jqxH1cf+hMV5s29y5XXJ/9g5H8rUJWIgypZYdObospZjmi2FaDtypYP92sI+uOQAli3WHeogZNg6EN/zO/8m8D/bZ9A9RI3CpclIXwmKro8COz1f4CFM1cGtuuwc+iphn0H6cvq48Ch1bLuaYN9O65XqEvSqaz1tjQ3zbcKbasBrlSJtX+tUZKaCFzIZN0fxxvhNn1dWIW10DWZ8hKVLoj5yAn9oo0L+BEAQMfum0/7bvfIOljYP75GAljgdCpMQzQXhScCDrjrQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    [STAThread]
    public static int Main(string[] args)
    {
        // Update-Stub-Modus: laedt das Manifest, wendet das signierte Release auf die Installation
        // an und schreibt das Ergebnis in "_last_update_result.txt".
        if (args.Length >= 3 && args[0] == "--run-update")
        {
            var installDir = args[1];
            var manifestUrl = args[2];
            var versionFile = Path.Combine(installDir, "version.txt");
            // Without version.txt the installation counts as 1.0.0, and surrounding whitespace in
            // the file is trimmed.
            var currentVersion = File.Exists(versionFile) ? File.ReadAllText(versionFile).Trim() : "1.0.0";
            try
            {
                // The 10-second timeout bounds the download, which blocks synchronously because no
                // UI runs in this mode.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var manifest = http.GetStringAsync(manifestUrl).GetAwaiter().GetResult();
                var result = SignedReleaseUpdater.ApplySignedManifest(installDir, manifest, EmbeddedPublicKeyXml, currentVersion);
                File.WriteAllText(Path.Combine(installDir, "_last_update_result.txt"), result);
                // Only results beginning with ERR_ give exit code 1; every other result string
                // exits 0.
                return result.StartsWith("ERR_") ? 1 : 0;
            }
            catch (Exception ex)
            {
                // Fehler im --run-update-Stub: Client bleibt unveraendert, Ergebnis wird als
                // OFFLINE_SAFE protokolliert.
                File.WriteAllText(Path.Combine(installDir, "_last_update_result.txt"), "OFFLINE_SAFE:" + ex.GetType().Name);
                // Download failures, timeouts and updater exceptions also exit 0, so only the
                // result file shows OFFLINE_SAFE and the exception type name.
                return 0;
            }
        }

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        return 0;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new X11PlatformOptions { WmClass = Process.GetCurrentProcess().ProcessName })
            .WithInterFont()
            .LogToTrace(level: LogEventLevel.Warning);
}
