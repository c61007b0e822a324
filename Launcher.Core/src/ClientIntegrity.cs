/*
 * Keeps the client's signed reference and checks the installed files against it. Record stores
 * the signed manifest envelope exactly as received, after a line with its sequence, in one file in
 * the client folder. Verify checks that envelope's signature with the given key, decodes its
 * payload and compares every listed file's SHA-256 with what is on disk.
 */
using System.Text;
using System.Text.Json;

namespace Launcher.Core;

/// <summary>
/// Signed reference of the installed client: recorded after a client release, verified before play.
/// </summary>
public static class ClientIntegrity
{
    /// <summary>File in the client folder that holds the sequence line and the signed envelope.</summary>
    public const string ReferenceFileName = "_signed_reference.txt";

    /// <summary>
    /// Ok is false when any file differs or the reference itself is not trusted; Configured is
    /// false when the client has no reference, and Checked counts the files hashed.
    /// </summary>
    public sealed record Report(bool Ok, bool Configured, int Checked, IReadOnlyList<string> Mismatches);

    /// <summary>
    /// The graphics wrapper's companions at the client root may be absent or locked without the
    /// client counting as changed.
    /// </summary>
    public static bool IsOptional(string relPath) =>
        string.Equals(relPath, "QeffectsGL.ini", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(relPath, "opengl32.dll", StringComparison.OrdinalIgnoreCase);

    public static void Record(string clientDir, long seq, string manifestJson) =>
        File.WriteAllText(Path.Combine(clientDir, ReferenceFileName), seq + "\n" + manifestJson);

    public static Report Verify(string clientDir, string publicKeyXml)
    {
        var refPath = Path.Combine(clientDir, ReferenceFileName);
        if (!File.Exists(refPath))
            return new Report(true, false, 0, Array.Empty<string>());

        // Everything after the sequence line is the envelope, byte for byte as it was signed.
        var text = File.ReadAllText(refPath);
        var envelopeJson = text[(text.IndexOf('\n') + 1)..];
        SignedReleaseUpdater.ManifestPayload? payload = null;
        try
        {
            var env = JsonSerializer.Deserialize<SignedReleaseUpdater.SignedEnvelope>(envelopeJson);
            if (env != null && SignedReleaseUpdater.VerifySignature(env.payload, env.signature, publicKeyXml))
                payload = JsonSerializer.Deserialize<SignedReleaseUpdater.ManifestPayload>(
                    Encoding.UTF8.GetString(Convert.FromBase64String(env.payload)));
        }
        catch { }
        if (payload == null)
            return new Report(false, true, 0, new[] { ReferenceFileName });

        var mismatches = new List<string>();
        var checkedCount = 0;
        foreach (var f in payload.files)
        {
            var full = Path.Combine(clientDir, f.path);
            try
            {
                if (!File.Exists(full))
                {
                    if (!IsOptional(f.path)) mismatches.Add(f.path);
                    continue;
                }
                var same = string.Equals(SignedReleaseUpdater.ComputeSha256(full), f.sha256, StringComparison.OrdinalIgnoreCase);
                checkedCount++;
                if (!same) mismatches.Add(f.path);
            }
            catch (Exception ex) when (SignedReleaseUpdater.IsFileRefusal(ex) && IsOptional(f.path))
            {
                // Optional companion the OS refuses to open (locked by AV, denied): not a change.
            }
        }
        return new Report(mismatches.Count == 0, true, checkedCount, mismatches);
    }
}
