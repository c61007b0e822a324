/*
 * Appends UTC-timestamped lines about the client check to _repair_log.txt beside the launcher.
 */
namespace Launcher.Core;

public static class RepairLog
{
    /// <summary>A failed write is ignored, so logging never stops a check or a launch.</summary>
    public static void Line(string text)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "_repair_log.txt"),
                $"{DateTime.UtcNow:O} {text}{Environment.NewLine}");
        }
        catch { }
    }
}
