/*
 * Chooses the manifest URL for a launch from one optional argument and no other input.
 */
namespace Launcher.Core;

/// <summary>
/// Single source of truth for where the launcher finds the signed update manifest.
/// The production endpoint is pinned here so a normal launch never consults a local
/// staging endpoint file on disk: a tampered file in the working directory (or a stale
/// one left behind by a test run) cannot silently redirect the production update flow.
/// Only an explicit in-process override reaches a staging host.
/// </summary>
public static class UpdateEndpoint
{
    /// <summary>Public production manifest URL; the sole target of a normal launch.</summary>
    public const string ProductionManifestUrl = "https://patch.example/manifest.json";

    /// <summary>
    /// Resolves the manifest URL for a launch. A non-blank <paramref name="overrideUrl"/>
    /// wins; otherwise the pinned production URL is returned. There is no filesystem fallback.
    /// </summary>
    public static string Resolve(string? overrideUrl)
    {
        // A whitespace-only override counts as absent; any other text is returned trimmed, without
        // its scheme or host being checked.
        if (!string.IsNullOrWhiteSpace(overrideUrl))
            return overrideUrl.Trim();
        return ProductionManifestUrl;
    }
}
