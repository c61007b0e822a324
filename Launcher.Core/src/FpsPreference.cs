/*
 * The client's frame-rate preference: the FPS target and whether the counter shows, kept in a
 * small ini file in the client folder in option.ini's CRLF style.
 */
namespace Launcher.Core;

public sealed record FpsPreference(int Target, bool Show)
{
    public const string FileName = "fps.ini";

    /// <summary>A missing file or an unreadable value gives a target of 60 and no counter.</summary>
    public static FpsPreference Load(string clientDir)
    {
        int target = 60;
        bool show = false;
        try
        {
            foreach (var line in File.ReadAllLines(Path.Combine(clientDir, FileName)))
            {
                var parts = line.Split('=', 2);
                if (parts.Length != 2) continue;
                if (parts[0].Trim() == "Target" && int.TryParse(parts[1].Trim(), out var t)) target = t;
                else if (parts[0].Trim() == "Show") show = parts[1].Trim() == "1";
            }
        }
        catch (Exception ex) when (SignedReleaseUpdater.IsFileRefusal(ex)) { }
        return new FpsPreference(target, show);
    }

    public void Save(string clientDir) =>
        File.WriteAllText(Path.Combine(clientDir, FileName), $"[FPS]\r\nTarget={Target}\r\nShow={(Show ? 1 : 0)}\r\n");
}
