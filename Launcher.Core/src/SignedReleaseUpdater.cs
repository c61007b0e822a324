/*
 * Verifies a signed release manifest, works out which listed files differ from what is installed,
 * downloads them, and then either installs them with backup and rollback or stages them for a
 * script when the release targets the launcher itself. ApplySignedManifest is the entry point and
 * runs the other methods in a fixed order: signature check, payload decode, downgrade and
 * running-game checks, per-file path and hash comparison, download with resume, then placement.
 * Files move through three places under the client directory: a stage folder of .part downloads, a
 * backup folder of .bak copies of replaced files, and the live tree. Results come back as status
 * strings; only exceptions that no filter catches reach the caller.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Launcher.Core;

/// <summary>
/// RSA-signed release manifest: verify the signature and the SHA-256 of each file, then stage,
/// back up and apply the files, rolling back on failure.
/// </summary>
public static class SignedReleaseUpdater
{
    /// <summary>
    /// One manifest entry, whose path is relative to the client directory and whose sha256 is
    /// compared case-insensitively against the lowercase hex from ComputeSha256.
    /// </summary>
    public sealed class ManifestFile
    {
        public string path { get; set; } = "";
        public string sha256 { get; set; } = "";
        public string url { get; set; } = "";
        public long size { get; set; }
    }

    public sealed class ManifestPayload
    {
        public string version { get; set; } = "1.0.0";
        /// <summary>
        /// Zero means no sequence, and the downgrade check then compares version strings instead; a
        /// positive value is written to release_seq.txt after a successful apply.
        /// </summary>
        public long monotonic_seq { get; set; }
        public string channel { get; set; } = "homolog";
        /// <summary>CLIENT, LAUNCHER, or SERVER (server payload must be skipped by the game client).</summary>
        public string release_type { get; set; } = "CLIENT";
        public string min_server_protocol { get; set; } = "EX803-S8E3-v1";
        public List<ManifestFile> files { get; set; } = new();
    }

    /// <summary>
    /// The signature covers the UTF-8 bytes of the base64 payload text itself, not the decoded
    /// JSON, so the payload string must be verified exactly as received.
    /// </summary>
    public sealed class SignedEnvelope
    {
        public string payload { get; set; } = "";
        public string signature { get; set; } = "";
    }

    /// <summary>
    /// Returns false rather than throwing for blank input, malformed key XML, or a signature that
    /// is not valid base64, because every exception is caught.
    /// </summary>
    public static bool VerifySignature(string payloadB64, string signatureB64, string publicKeyXml)
    {
        if (string.IsNullOrWhiteSpace(payloadB64) || string.IsNullOrWhiteSpace(signatureB64) || string.IsNullOrWhiteSpace(publicKeyXml))
            return false;
        try
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(publicKeyXml);
            var data = Encoding.UTF8.GetBytes(payloadB64);
            var sig = Convert.FromBase64String(signatureB64.Trim());
            return rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Two layers: a textual screen rejects any "..", colon or rooted path outright, then the
    /// combined path is resolved and must begin with the root plus a trailing separator.
    /// </summary>
    public static bool IsSafeRelativePath(string rootDir, string relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath) || relPath.Contains("..") || Path.IsPathRooted(relPath) || relPath.Contains(':'))
            return false;
        // The appended separator makes the prefix C:\game\ for a root of C:\game, so a resolved
        // C:\game2\a.dll fails the check instead of matching on the shorter text.
        var root = Path.GetFullPath(rootDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(Path.Combine(rootDir, relPath)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Streams the file rather than loading it whole, and returns 64 lowercase hex characters.
    /// </summary>
    public static string ComputeSha256(string filePath)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Compares only the first x.y.z triple found anywhere in each string and returns a negative,
    /// zero or positive value like CompareTo.
    /// </summary>
    public static int CompareVersions(string a, string b)
    {
        int[] Parse(string s)
        {
            // For "v2.10.0-beta" this yields [2,10,0], which beats "2.9.9" at the second part;
            // null or text with no triple becomes [0,0,0], and a part too large for int becomes 0.
            var m = System.Text.RegularExpressions.Regex.Match(s ?? "", @"(\d+)\.(\d+)\.(\d+)");
            if (!m.Success)
                return new[] { 0, 0, 0 };
            return new[]
            {
                int.TryParse(m.Groups[1].Value, out var ma) ? ma : 0,
                int.TryParse(m.Groups[2].Value, out var mi) ? mi : 0,
                int.TryParse(m.Groups[3].Value, out var pa) ? pa : 0
            };
        }
        var xa = Parse(a);
        var xb = Parse(b);
        for (var i = 0; i < 3; i++)
        {
            if (xa[i] != xb[i])
                return xa[i].CompareTo(xb[i]);
        }
        return 0;
    }

    /// <summary>
    /// Applies a signed manifest envelope JSON ({ payload = base64(utf8 manifest json), signature = base64(rsa over UTF8(payload)) }).
    /// Skips SERVER releases, enforces monotonic anti-rollback, refuses a client update while the game is running.
    /// </summary>
    public static string ApplySignedManifest(string clientDir, string manifestJson, string publicKeyXml, string currentVersion)
    {
        // Any JSON error becomes ERR_INVALID_JSON; a literal null document deserializes to null
        // and is reported as an invalid signature below.
        SignedEnvelope? env;
        try { env = JsonSerializer.Deserialize<SignedEnvelope>(manifestJson); }
        catch { return "ERR_INVALID_JSON"; }
        // The signature is checked before the payload is decoded, so content that fails it is
        // never parsed.
        if (env is null || !VerifySignature(env.payload, env.signature, publicKeyXml))
            return "ERR_INVALID_SIGNATURE";

        ManifestPayload? payload;
        try
        {
            var payloadBytes = Convert.FromBase64String(env.payload);
            payload = JsonSerializer.Deserialize<ManifestPayload>(Encoding.UTF8.GetString(payloadBytes));
        }
        catch { return "ERR_INVALID_PAYLOAD"; }
        if (payload is null)
            return "ERR_INVALID_PAYLOAD";

        // SERVER releases are reported as skipped before any file or folder is touched.
        if (string.Equals(payload.release_type, "SERVER", StringComparison.OrdinalIgnoreCase))
            return "SKIPPED_SERVER_ONLY";

        // A missing or unparsable sequence file leaves localSeq at 0, which turns off the sequence
        // check below.
        var seqPath = Path.Combine(clientDir, "release_seq.txt");
        long localSeq = 0;
        if (File.Exists(seqPath))
            _ = long.TryParse(File.ReadAllText(seqPath).Trim(), out localSeq);

        // Only a strictly lower sequence is refused: local 7 against manifest 5 is blocked, while
        // 7 against 7 passes, so the same release can be reapplied.
        if (payload.monotonic_seq > 0 && localSeq > 0 && payload.monotonic_seq < localSeq)
            return "ERR_DOWNGRADE_BLOCKED";
        // Without a sequence the version string is the guard: manifest 1.2.0 against installed
        // 1.3.0 is refused, and an empty currentVersion skips the check.
        if (payload.monotonic_seq == 0 && !string.IsNullOrEmpty(currentVersion) && CompareVersions(payload.version, currentVersion) < 0)
            return "ERR_DOWNGRADE_BLOCKED";

        if (string.Equals(payload.release_type, "CLIENT", StringComparison.OrdinalIgnoreCase))
        {
            var clientRoot = Path.GetFullPath(clientDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Only processes named main whose executable lies under this client directory count; a
            // process whose module path cannot be read is ignored. Every process object is disposed
            // afterwards, the early return included.
            var procs = System.Diagnostics.Process.GetProcessesByName("main");
            try
            {
                foreach (var proc in procs)
                {
                    try
                    {
                        var exe = proc.MainModule?.FileName;
                        if (!string.IsNullOrEmpty(exe) && exe.StartsWith(clientRoot, StringComparison.OrdinalIgnoreCase))
                            return "ERR_GAME_RUNNING";
                    }
                    catch { }
                }
            }
            finally
            {
                foreach (var proc in procs) proc.Dispose();
            }
        }

        Directory.CreateDirectory(clientDir);
        var stage = Path.Combine(clientDir, "_update_stage");
        var backupRoot = Path.Combine(clientDir, "_update_backup");
        Directory.CreateDirectory(stage);
        Directory.CreateDirectory(backupRoot);
        var needed = new List<ManifestFile>();
        // One unsafe path aborts the whole apply before anything is downloaded; files that are
        // missing or whose hash differs are queued, and matching files are left alone.
        foreach (var f in payload.files)
        {
            if (!IsSafeRelativePath(clientDir, f.path))
                return "ERR_PATH_TRAVERSAL";
            var full = Path.Combine(clientDir, f.path);
            try
            {
                // An IO or access exception on an optional file leaves that file out of the queue;
                // the same exception on a required file propagates to the caller.
                if (!File.Exists(full) || !string.Equals(ComputeSha256(full), f.sha256, StringComparison.OrdinalIgnoreCase))
                    needed.Add(f);
            }
            catch (Exception ex) when (IsFileRefusal(ex) && ClientIntegrity.IsOptional(f.path))
            {
                // Optional companion cannot be opened (locked by AV, denied): leave it.
            }
        }

        var isClientRelease = string.Equals(payload.release_type, "CLIENT", StringComparison.OrdinalIgnoreCase);
        // True only in a CLIENT release for an optional file that is absent on disk; only such
        // files may be dropped after a failed download, so an installed optional file that cannot
        // be refreshed still fails the update.
        bool OptionalMissing(ManifestFile f) =>
            isClientRelease && ClientIntegrity.IsOptional(f.path) && !File.Exists(Path.Combine(clientDir, f.path));

        var placed = 0;
        // With nothing to fetch, a CLIENT release is still recorded, so the record follows the
        // manifest even when no bytes change.
        if (needed.Count == 0)
        {
            if (isClientRelease)
                ClientIntegrity.Record(clientDir, payload.monotonic_seq, manifestJson);
            return "UP_TO_DATE";
        }

        var skippedOptional = new List<ManifestFile>();
        foreach (var f in needed)
        {
            // The .part name is fixed for each file, so a partial download left by an earlier run
            // is resumed rather than restarted.
            var stagePart = Path.Combine(stage, f.path + ".part");
            Directory.CreateDirectory(Path.GetDirectoryName(stagePart)!);
            try
            {
                DownloadWithResume(f.url, stagePart);
                if (!string.Equals(ComputeSha256(stagePart), f.sha256, StringComparison.OrdinalIgnoreCase))
                {
                    // The bad .part is removed so the next attempt downloads from zero instead of
                    // resuming onto wrong bytes.
                    try { File.Delete(stagePart); } catch { }
                    if (!OptionalMissing(f))
                        return "ERR_SHA256_MISMATCH";
                    skippedOptional.Add(f);
                }
            }
            catch (Exception ex) when ((IsFileRefusal(ex) || ex is System.Net.Http.HttpRequestException) && OptionalMissing(f))
            {
                // Optional file unavailable (AV-locked staging path / companion missing from the
                // release): skip it and keep updating the required files.
                skippedOptional.Add(f);
            }
        }

        // Removal matches the very same entry objects collected above, so exactly the skipped
        // files are dropped.
        needed.RemoveAll(skippedOptional.Contains);

        // Launcher files are not placed now: they are copied to a separate folder and a batch
        // script is written to move them in later, after a short pause; the script is not started
        // here, and no backup or rollback applies on this path.
        if (string.Equals(payload.release_type, "LAUNCHER", StringComparison.OrdinalIgnoreCase))
        {
            var selfStage = Path.Combine(clientDir, "_launcher_self_update");
            Directory.CreateDirectory(selfStage);
            foreach (var f in needed)
            {
                var stagePart = Path.Combine(stage, f.path + ".part");
                var dest = Path.Combine(selfStage, f.path);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(stagePart, dest, overwrite: true);
                File.Delete(stagePart);
            }

            var applyScript = Path.Combine(clientDir, "_apply_self_update.cmd");
            var relaunch = Path.Combine(clientDir, "Launcher.App.exe");
            // The relaunch line is added only if the launcher executable exists when the script is
            // written.
            var launchLine = File.Exists(relaunch) ? "start \"\" \"" + relaunch + "\"\r\n" : "";
            // Keeps only letters, digits, dot, plus and hyphen, so the version can be echoed into
            // the script without adding cmd syntax: "1.2.3&x" becomes "1.2.3x".
            var safeVersion = System.Text.RegularExpressions.Regex.Replace(payload.version ?? "", @"[^0-9A-Za-z.+\-]", "");
            // The sequence echo is wrapped in parentheses because in cmd a digit directly before >
            // is read as a stream handle number rather than as text.
            var script =
                "@echo off\r\n" +
                "ping 127.0.0.1 -n 3 >nul\r\n" +
                $"xcopy /E /Y /Q \"{selfStage}\\*\" \"{clientDir}\\\" >nul\r\n" +
                $"echo {safeVersion}> \"{Path.Combine(clientDir, "version.txt")}\"\r\n" +
                (payload.monotonic_seq > 0 ? $"(echo {payload.monotonic_seq})> \"{Path.Combine(clientDir, "release_seq.txt")}\"\r\n" : "") +
                "rmdir /S /Q \"" + selfStage + "\" 2>nul\r\n" +
                "rmdir /S /Q \"" + stage + "\" 2>nul\r\n" +
                launchLine +
                "exit /b 0\r\n";
            // The returned count is the number of files staged for the script, not files already
            // installed.
            File.WriteAllText(applyScript, script, Encoding.ASCII);
            return "SELF_UPDATE_STAGED:" + needed.Count;
        }

        // These two lists hold exactly what the rollback must undo: files to restore from their
        // .bak copies and new files to delete.
        var backedUp = new List<string>();
        var added = new List<string>();
        try
        {
            foreach (var f in needed)
            {
                var dest = Path.Combine(clientDir, f.path);
                var stagePart = Path.Combine(stage, f.path + ".part");
                var backupPath = Path.Combine(backupRoot, f.path + ".bak");
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                // Evaluated before placement, because a successful copy would make the file exist
                // and change the answer.
                var optionalNow = OptionalMissing(f);
                if (File.Exists(dest))
                {
                    // The backup is taken before the overwrite; if it fails, the rollback runs
                    // with the lists built so far.
                    File.Copy(dest, backupPath, overwrite: true);
                    backedUp.Add(f.path);
                }
                else
                {
                    added.Add(f.path);
                }
                try
                {
                    // The .part is deleted only after a successful copy, so a failed copy leaves
                    // it in place for a later resume.
                    File.Copy(stagePart, dest, overwrite: true);
                    File.Delete(stagePart);
                    placed++;
                }
                catch (Exception ex) when (IsFileRefusal(ex) && optionalNow)
                {
                    // Optional companion could not be placed right now; required files still deploy in full.
                }
            }

            // The version and sequence are written only after every needed file has been handled.
            File.WriteAllText(Path.Combine(clientDir, "version.txt"), payload.version);
            if (payload.monotonic_seq > 0)
                File.WriteAllText(Path.Combine(clientDir, "release_seq.txt"), payload.monotonic_seq.ToString());

            if (isClientRelease)
                ClientIntegrity.Record(clientDir, payload.monotonic_seq, manifestJson);

            // Cleanup errors are ignored because the update has already succeeded; leftover
            // folders are reused by the next run.
            try
            {
                Directory.Delete(backupRoot, true);
                Directory.Delete(stage, true);
            }
            catch { }
            // If every needed file was an optional one that could not be placed, placed stays 0
            // and the result is UP_TO_DATE.
            return placed == 0 ? "UP_TO_DATE" : "UPDATED:" + placed;
        }
        catch
        {
            // Restores each replaced file from its .bak and deletes each file that was new; every
            // step swallows its own error so one failure does not stop the rest.
            foreach (var rel in backedUp)
            {
                try { File.Copy(Path.Combine(backupRoot, rel + ".bak"), Path.Combine(clientDir, rel), overwrite: true); } catch { }
            }
            foreach (var rel in added)
            {
                try { File.Delete(Path.Combine(clientDir, rel)); } catch { }
            }
            return "ERR_ROLLED_BACK";
        }
    }

    /// <summary>Per-file refusal from the OS (sharing violation, antivirus lock, denied ACL) rather
    /// than a deployment fault; tolerated for optional companion files.</summary>
    internal static bool IsFileRefusal(Exception ex) => ex is IOException or UnauthorizedAccessException;

    public static bool IsAllowedDownloadUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;
        if (uri.Scheme == Uri.UriSchemeHttps)
            return true;
        return uri.Scheme == Uri.UriSchemeHttp && uri.Host == "127.0.0.1";
    }

    private static void DownloadWithResume(string url, string destPart)
    {
        if (url.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
        {
            var src = new Uri(url).LocalPath;
            var existing = File.Exists(destPart) ? new FileInfo(destPart).Length : 0L;
            var srcLen = new FileInfo(src).Length;
            using var inFs = File.OpenRead(src);
            using var outFs = new FileStream(destPart, FileMode.OpenOrCreate, FileAccess.Write);
            // A .part that is shorter than the source resumes at its own length; one already as
            // long as the source, including an empty source, is left as it is and the later hash
            // check decides whether it is right.
            if (existing > 0 && existing < srcLen)
            {
                inFs.Seek(existing, SeekOrigin.Begin);
                outFs.Seek(existing, SeekOrigin.Begin);
            }
            else if (existing >= srcLen)
            {
                return;
            }
            inFs.CopyTo(outFs);
            return;
        }

        if (!IsAllowedDownloadUrl(url))
            throw new InvalidOperationException("Only HTTPS (or loopback homologation) URLs are allowed.");

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var existingBytes = File.Exists(destPart) ? new FileInfo(destPart).Length : 0L;
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks only for the bytes after what is on disk, e.g. bytes=4096- when the .part holds
        // 4096 bytes.
        if (existingBytes > 0)
            req.Headers.Range = new RangeHeaderValue(existingBytes, null);
        using var resp = http.Send(req, HttpCompletionOption.ResponseHeadersRead);
        // A 416 on a resumed request is taken to mean the .part already holds the whole file, and
        // the caller's hash check then confirms it.
        if (existingBytes > 0 && resp.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable)
            return;
        resp.EnsureSuccessStatusCode();
        using var content = resp.Content.ReadAsStream();
        // A 206 means the server honoured the range, so bytes are appended; a 200 carries the
        // whole file, and the .part is rewritten from the start.
        using var fs = new FileStream(destPart, resp.StatusCode == System.Net.HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create, FileAccess.Write);
        content.CopyTo(fs);
    }
}
