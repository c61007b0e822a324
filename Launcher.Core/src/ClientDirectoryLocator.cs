/*
 * Finds the installed game client: the override folder when one is given, else the launcher's own
 * folder, and only when that folder holds main.exe.
 */
namespace Launcher.Core;

public static class ClientDirectoryLocator
{
    /// <summary>Returns the client folder, or null when it holds no main.exe.</summary>
    public static string? Find(string baseDir, string? overrideDir)
    {
        var dir = string.IsNullOrWhiteSpace(overrideDir) ? baseDir : overrideDir.Trim();
        return File.Exists(Path.Combine(dir, "main.exe")) ? dir : null;
    }
}
