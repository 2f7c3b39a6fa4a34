/*
 * Fetches the signed latest.manifest from the configured HTTPS feed, verifies it, and installs the
 * game executable it describes under a per-user folder. Update drives the flow: Copy and
 * CopyStream download under status, length, size and time limits, Parse checks the RSA signature
 * and fields, and the result is compared with installed.manifest to reject older or conflicting
 * releases. The game goes to a uniquely named .part file, is hash-checked and moved into place,
 * and only then is the manifest pointer replaced. Old numbered release folders are pruned
 * afterwards, and the game certificate is installed by a separate call.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

internal static class Updater
{
    /// <summary>
    /// 512 MiB (536,870,912 bytes); Parse rejects any declared size above this.
    /// </summary>
    public const long MaxGameBytes = 512L * 1024L * 1024L;
    public static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FemurLauncher");
    private static readonly Uri BaseUri = new Uri(Settings.Feed);
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting characters, so malformed manifests fail in
    /// Parse.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Stores the raw signed envelope, which Installed re-parses and re-verifies on every read.
    /// </summary>
    private static string Pointer { get { return Path.Combine(Root, "installed.manifest"); } }

    /// <summary>
    /// Example: bytes {0xAB, 0x01} become "ab01"; IsHash and the hash comparisons rely on this
    /// lowercase form.
    /// </summary>
    public static string Hex(byte[] bytes)
    {
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    private static string Hash(Stream stream)
    {
        using (SHA256 sha = SHA256.Create()) { return Hex(sha.ComputeHash(stream)); }
    }

    /// <summary>
    /// Only 64 lowercase hex characters pass, which is the form Hex produces for SHA-256, so an
    /// uppercase manifest hash is rejected outright.
    /// </summary>
    private static bool IsHash(string s)
    {
        if (s.Length != 64) return false;
        foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
        return true;
    }

    /// <summary>
    /// The envelope is two newline-separated Base64 lines, the payload and its signature; trailing
    /// CR/LF are trimmed, so CRLF endings and a final line break are accepted, but any extra line
    /// fails.
    /// </summary>
    public static Release Parse(byte[] envelope)
    {
        if (envelope.Length > 16384) throw new InvalidDataException("Manifest is too large.");
        string text = Utf8.GetString(envelope).TrimEnd(new char[] { '\r', '\n' });
        string[] lines = text.Split(new char[] { '\n' });
        if (lines.Length != 2) throw new InvalidDataException("Invalid signed manifest.");
        byte[] bytes = Convert.FromBase64String(lines[0].TrimEnd('\r'));
        byte[] signature = Convert.FromBase64String(lines[1].TrimEnd('\r'));
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(Settings.PublicKey);
            // The signature is checked before any payload field is read.
            if (!rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Release signature verification failed.");
        }
        string[] fields = Utf8.GetString(bytes).Split(new char[] { '\n' });
        long number, size;
        // Exactly four lines are required: tag, number, size and hash. NumberStyles.None rejects
        // signs and spaces, so "-3" or " 12" fail, and the size must be between 1 and
        // MaxGameBytes.
        if (fields.Length != 4 || fields[0] != "FEMUR-WINDOWS-X64-V1" ||
            !long.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 ||
            !long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out size) || size < 1 || size > MaxGameBytes ||
            !IsHash(fields[3])) throw new InvalidDataException("Invalid release metadata.");
        return new Release { Number = number, Size = size, Hash = fields[3], Envelope = envelope };
    }

    private static void Copy(string relative, Stream output, long limit, long expected, Action<int> progress)
    {
        // The resolved URI must be HTTPS with the same host and port as the feed, so a relative
        // path cannot lead to another server.
        Uri uri = new Uri(BaseUri, relative);
        if (uri.IsFile) throw new InvalidDataException("File feeds are test-only.");
        if (uri.Scheme != "https" || BaseUri.Scheme != "https" || uri.Authority != BaseUri.Authority) throw new InvalidDataException("Only the configured HTTPS server is allowed.");
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
        // With redirects off, a 3xx answer reaches the status check below and is rejected.
        request.AllowAutoRedirect = false;
        request.Timeout = 20000;
        request.ReadWriteTimeout = 20000;
        request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        if (!string.IsNullOrEmpty(Settings.HttpsPin))
        {
            // When a pin is set, the server is accepted only if its leaf certificate is within its
            // validity dates and the Hex SHA-256 of its DER bytes equals the pin.
            request.ServerCertificateValidationCallback = delegate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
            {
                if (certificate == null) return false;
                using (X509Certificate2 leaf = new X509Certificate2(certificate))
                {
                    DateTime now = DateTime.UtcNow;
                    if (now < leaf.NotBefore.ToUniversalTime() || now > leaf.NotAfter.ToUniversalTime()) return false;
                    using (SHA256 sha = SHA256.Create()) { return string.Equals(Hex(sha.ComputeHash(leaf.RawData)), Settings.HttpsPin, StringComparison.Ordinal); }
                }
            };
        }
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
        {
            // ContentLength is -1 when no length header is sent, which skips these checks;
            // CopyStream still enforces limits on the bytes actually read.
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit || (expected >= 0 && response.ContentLength >= 0 && response.ContentLength != expected)) throw new InvalidDataException("Unexpected HTTP response.");
            using (Stream input = response.GetResponseStream()) { CopyStream(input, output, limit, expected, progress); }
        }
    }

    /// <summary>
    /// An expected value of -1, as used for the manifest, turns off the exact-length and progress
    /// checks.
    /// </summary>
    private static void CopyStream(Stream input, Stream output, long limit, long expected, Action<int> progress)
    {
        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        int read, lastPercent = -1;
        Stopwatch clock = Stopwatch.StartNew();
        while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
        {
            // Because this runs after each read, it caps total download time, while a single
            // stalled read is bounded by ReadWriteTimeout.
            if (clock.Elapsed.TotalMinutes > 15) throw new IOException("Download timed out.");
            total += read;
            if (total > limit) throw new InvalidDataException("Download exceeds permitted size.");
            output.Write(buffer, 0, read);
            if (progress != null && expected > 0)
            {
                // Example: 1,048,576 of 4,194,304 bytes gives 25; the callback fires only when the
                // whole-number percent changes.
                int percent = (int)(100 * total / expected);
                if (percent != lastPercent) { lastPercent = percent; progress(percent); }
            }
        }
        if (expected >= 0 && total != expected) throw new InvalidDataException("Incomplete download.");
    }

    public static Release Installed()
    {
        if (!File.Exists(Pointer)) return null;
        // The length is checked before reading, so an oversized file is rejected without being
        // loaded.
        if (new FileInfo(Pointer).Length > 16384) throw new InvalidDataException("Installed manifest is invalid.");
        return Parse(File.ReadAllBytes(Pointer));
    }

    public static string GamePath(Release release)
    {
        // Mirrors Release.RelativePath, so the local layout matches the download path.
        return Path.Combine(Root, "releases", release.Number.ToString(CultureInfo.InvariantCulture), "Femur.exe");
    }

    public static bool VerifyGame(Release release)
    {
        string path = GamePath(release);
        // The file is hashed only when its size already matches.
        if (!File.Exists(path) || new FileInfo(path).Length != release.Size) return false;
        using (FileStream stream = File.OpenRead(path)) { return Hash(stream) == release.Hash; }
    }

    private static void Replace(string temporary, string target)
    {
        // File.Replace swaps an existing target in one step; a missing target is simply moved into
        // place.
        if (File.Exists(target)) File.Replace(temporary, target, null);
        else File.Move(temporary, target);
    }

    private static bool IsReparse(string path)
    {
        return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
    }

    private static bool PruneOldReleases(long current)
    {
        bool complete = true;
        string releasesDirectory = Path.Combine(Root, "releases");
        try
        {
            // If Root or the releases folder is a reparse point, pruning stops and is reported as
            // incomplete.
            if (IsReparse(Root) || IsReparse(releasesDirectory)) return false;
            foreach (string directory in Directory.GetDirectories(releasesDirectory))
            {
                string name = Path.GetFileName(directory);
                long number;
                // Only canonical names below the current number qualify: "007" parses to 7 but
                // fails the round-trip check, and the current release is kept.
                if (!long.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number < 1 || number >= current || name != number.ToString(CultureInfo.InvariantCulture)) continue;
                try
                {
                    if (IsReparse(directory)) { complete = false; continue; }
                    string executable = Path.Combine(directory, "Femur.exe");
                    if (File.Exists(executable))
                    {
                        if (IsReparse(executable)) { complete = false; continue; }
                        File.Delete(executable);
                    }
                    // Only Femur.exe is deleted, and the folder is removed only if nothing else is
                    // left in it.
                    if (Directory.GetFileSystemEntries(directory).Length == 0) Directory.Delete(directory, false);
                }
                catch (IOException) { complete = false; }
                catch (UnauthorizedAccessException) { complete = false; }
            }
        }
        catch (IOException) { complete = false; }
        catch (UnauthorizedAccessException) { complete = false; }
        // False means some old release was skipped or failed to delete.
        return complete;
    }

    public static Release Update(Action<string> status, Action<int> progress)
    {
        Directory.CreateDirectory(Root);
        status("Checking signed release...");
        Release latest;
        // The manifest is capped at 16384 bytes with no expected length, then verified by Parse.
        using (MemoryStream ms = new MemoryStream()) { Copy("latest.manifest", ms, 16384, -1, null); latest = Parse(ms.ToArray()); }
        Release installed = Installed();
        // Example: installed 7 and latest 6 throws; both 7 but with a different hash or size also
        // throws; equal number, hash and size proceeds.
        if (installed != null && (latest.Number < installed.Number || (latest.Number == installed.Number && (latest.Hash != installed.Hash || latest.Size != installed.Size)))) throw new InvalidDataException("Release rollback or conflicting release number rejected.");
        // A present file with matching size and hash skips the download; a missing or damaged copy
        // is downloaded again.
        if (!VerifyGame(latest))
        {
            string target = GamePath(latest);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // A unique .part name opened with CreateNew cannot collide with leftover or concurrent
            // partial files.
            string temporary = target + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                status("Downloading release " + latest.Number + "...");
                // The size serves as both the byte limit and the exact expected length;
                // Flush(true) reaches disk before hashing and the swap.
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { Copy(latest.RelativePath, output, latest.Size, latest.Size, progress); output.Flush(true); }
                status("Verifying downloaded game...");
                using (FileStream input = File.OpenRead(temporary)) { if (Hash(input) != latest.Hash) throw new InvalidDataException("Game SHA-256 mismatch."); }
                // If any step throws, the finally block deletes the .part file; after a successful
                // Replace that file no longer exists.
                Replace(temporary, target);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // The pointer is advanced only after the verified game is in place, using the same
        // temporary-then-Replace pattern.
        string pointerTemporary = Pointer + "." + Guid.NewGuid().ToString("N") + ".part";
        try { File.WriteAllBytes(pointerTemporary, latest.Envelope); Replace(pointerTemporary, Pointer); }
        finally { if (File.Exists(pointerTemporary)) File.Delete(pointerTemporary); }
        status("Cleaning up old game versions...");
        // Pruning failures do not fail the update and are only flagged on the returned release.
        latest.CleanupPending = !PruneOldReleases(latest.Number);
        progress(100);
        return latest;
    }

    public static void InstallGameCertificate()
    {
        if (string.IsNullOrEmpty(Settings.GameCertificate)) return;
        byte[] certificate = Convert.FromBase64String(Settings.GameCertificate);
        string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Godot", "app_userdata", "Femur", "trusted_servers");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, Settings.GameHost + ".crt");
        if (File.Exists(path))
        {
            // An existing file must hold the same DER certificate. A different one throws rather
            // than being overwritten, and a matching one is left untouched.
            using (X509Certificate2 existing = new X509Certificate2(File.ReadAllBytes(path))) using (X509Certificate2 expected = new X509Certificate2(certificate))
                if (Hex(existing.RawData) != Hex(expected.RawData)) throw new InvalidDataException("Existing game certificate differs. Contact the administrator.");
            return;
        }
        // CreateNew makes the write fail, rather than overwrite, if the file appeared after the
        // existence check.
        using (FileStream output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(certificate, 0, certificate.Length); }
    }
}
