/*
 * The files one manifest still needs downloaded, with their total size in bytes.
 */
namespace Launcher.Core;

/// <summary>
/// The resolved update work for one manifest: the files to download and their total size.
/// </summary>
public sealed record UpdatePlan(
    IReadOnlyList<SignedReleaseUpdater.ManifestFile> FilesToDownload,
    long TotalBytes);
