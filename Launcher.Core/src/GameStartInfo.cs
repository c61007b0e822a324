/*
 * Builds the start information for the game client's executable, run in its own folder.
 */
using System.Diagnostics;

namespace Launcher.Core;

public static class GameStartInfo
{
    public static ProcessStartInfo Create(string exePath, string workingDirectory) =>
        new(exePath) { WorkingDirectory = workingDirectory, UseShellExecute = false };
}
