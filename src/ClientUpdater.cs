/*
 * Brings a game client folder up to date from a JSON manifest fetched over HTTPS. ApplyUpdates
 * drives the whole run: it downloads and validates the manifest, then hashes local files to find
 * the ones that are missing or differ. It checks disk space, then downloads each file into a
 * staging folder, with resume where possible. Each file is checked for size and SHA-256, moved
 * into place, and finally the version marker is written. Every manifest path goes through
 * NormalizeRelativePath, and target paths go through ResolveTarget, so files stay inside the
 * client folder and outside protected folders. Progress runs from 4 to 23 while scanning, 24 to 90
 * while downloading, and ends at 94.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Pairs a manifest entry with the base URL it is fetched from, because bootstrap files and regular
/// update files are published under separate base addresses.
/// </summary>
internal sealed class ApplicableFile
{
    public UpdateFile File;
    public string BaseUrl;
}

internal static class ClientUpdater
{
    /// <summary>
    /// Matched case-insensitively against the first path segment only, so any manifest entry under
    /// one of these top folders is rejected rather than skipped.
    /// </summary>
    private static readonly HashSet<string> ProtectedTopFolders = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase) { "WTF", "Interface", "Cache", "Logs", "Screenshots", "Errors" };

    /// <summary>
    /// Returns a status message for display. Only a WebException while fetching the manifest is
    /// treated as offline mode. Validation failures, bad downloads, lack of space and errors while
    /// downloading files all propagate to the caller.
    /// </summary>
    public static string ApplyUpdates(string clientDirectory, Action<int, string> progress)
    {
        UpdateManifest manifest;
        try
        {
            progress(4, "Contacting the DravoLio update service…");
            manifest = DownloadManifest();
        }
        catch (WebException)
        {
            progress(94, "Update service unavailable — using the installed client.");
            return "Offline mode.";
        }

        ValidateManifest(manifest);
        // A missing client executable means a fresh install, so the bootstrap file list is merged
        // in as well.
        bool bootstrapRequired = !File.Exists(Path.Combine(clientDirectory, "Wow.exe"));
        List<ApplicableFile> applicable = GetApplicableFiles(manifest, bootstrapRequired);

        // The version marker is trusted only when not bootstrapping, so a matching marker cannot
        // hide a missing executable.
        if (!bootstrapRequired && VersionMatches(clientDirectory, manifest.clientVersion))
        {
            progress(94, "Client is up to date.");
            return "Client is up to date.";
        }

        if (bootstrapRequired && applicable.Count == 0)
            throw new InvalidDataException("The clean client package is not available yet.");

        // An empty update list with a present client still records the published version, so the
        // next run takes the shortcut above.
        if (applicable.Count == 0)
        {
            WriteVersion(clientDirectory, manifest.clientVersion);
            progress(94, "Client is up to date.");
            return "Client is up to date.";
        }

        var pending = new List<ApplicableFile>();
        long totalBytes = 0;
        int scanned = 0;
        foreach (var item in applicable)
        {
            UpdateFile file = item.File;
            string target = ResolveTarget(clientDirectory, file.path);
            scanned++;
            // Scan progress spans 5 to 23: with 9 files, the third gives 5 + 3*18/9 = 11, and the
            // last gives 23.
            progress(5 + (scanned * 18 / applicable.Count), (bootstrapRequired ? "Preparing " : "Checking ") + file.path + "…");
            // Files that already hash correctly are left alone, so a rerun after an interrupted
            // update downloads only what is still missing or wrong.
            if (!File.Exists(target) || !HashMatches(target, file.sha256))
            {
                pending.Add(item);
                totalBytes += Math.Max(0, file.size);
            }
        }

        if (pending.Count == 0)
        {
            WriteVersion(clientDirectory, manifest.clientVersion);
            progress(94, "Client is up to date.");
            return "Client is up to date.";
        }

        // Space is checked once for the combined size of all pending files, before anything is
        // downloaded.
        EnsureDiskSpace(clientDirectory, totalBytes);

        string stagingDirectory = Path.Combine(clientDirectory, ".dravolio-update");
        Directory.CreateDirectory(stagingDirectory);
        long completed = 0;
        int completedFiles = 0;
        foreach (var pendingFile in pending)
        {
            UpdateFile file = pendingFile.File;
            string target = ResolveTarget(clientDirectory, file.path);
            // Content-addressed staging names let interrupted downloads resume safely.
            string temporary = Path.Combine(stagingDirectory, file.sha256.ToLowerInvariant() + ".partial");
            Uri source = BuildFileUri(pendingFile.BaseUrl, file.path);
            DownloadFile(source, temporary, file.size, downloaded =>
            {
                // Example: 200 MB pending in total, 50 MB completed and 50 MB received for this
                // file give 24 + 100*66/200 = 57. The Min cap keeps the value at or below 90 even
                // if more bytes arrive than the manifest declared. If every pending size is zero,
                // completed file counts are used instead.
                int percent = totalBytes > 0
                    ? 24 + (int)Math.Min(66, ((completed + downloaded) * 66) / totalBytes)
                    : 24 + (completedFiles * 66 / pending.Count);
                progress(percent, "Downloading " + file.path + "…");
            });

            // Bad partial files are deleted so the next run starts them fresh instead of resuming
            // corrupt data.
            if (new FileInfo(temporary).Length != file.size)
            {
                File.Delete(temporary);
                throw new InvalidDataException("Downloaded size does not match the update manifest: " + file.path);
            }
            if (!HashMatches(temporary, file.sha256))
            {
                File.Delete(temporary);
                throw new InvalidDataException("SHA-256 verification failed for: " + file.path);
            }

            InstallAtomically(temporary, target);
            completed += Math.Max(0, file.size);
            completedFiles++;
        }

        // Reached only after every pending file is installed; an exception earlier leaves the old
        // marker, which forces a full rescan next time.
        WriteVersion(clientDirectory, manifest.clientVersion);
        progress(94, string.Format("Installed {0} verified update file{1}.", pending.Count, pending.Count == 1 ? "" : "s"));
        return string.Format("{0} update file{1} installed.", pending.Count, pending.Count == 1 ? "" : "s");
    }

    private static UpdateManifest DownloadManifest()
    {
        // The environment variable overrides the default address, but any non-HTTPS scheme is
        // rejected before a request is made.
        Uri uri = new Uri(Environment.GetEnvironmentVariable("UPDATE_MANIFEST_URL") ?? "https://dravolio.example/updates/manifest.json");
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The update manifest must use HTTPS.");

        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.Method = "GET";
        request.UserAgent = "DravoLio-Launcher/2.1";
        request.Timeout = 15000;
        request.ReadWriteTimeout = 30000;
        // Bypasses caches so a stale manifest is not served after a new release.
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

        using (var response = request.GetResponse())
        using (var stream = response.GetResponseStream())
        using (var reader = new StreamReader(stream, Encoding.UTF8))
        {
            string json = reader.ReadToEnd();
            // The whole body has already been read when its character count is checked. The
            // serializer limit is set to the same 5 MB.
            if (json.Length > 5 * 1024 * 1024)
                throw new InvalidDataException("The update manifest is unexpectedly large.");
            var serializer = new JavaScriptSerializer { MaxJsonLength = 5 * 1024 * 1024 };
            UpdateManifest manifest = serializer.Deserialize<UpdateManifest>(json);
            if (manifest == null) throw new InvalidDataException("The update manifest is invalid.");
            return manifest;
        }
    }

    private static void ValidateManifest(UpdateManifest manifest)
    {
        // Only schema 1 is accepted; any other value stops the update before any file is touched.
        if (manifest.schemaVersion != 1)
            throw new InvalidDataException("This launcher does not support the published update format.");
        // Null lists become empty ones so the counting and iteration below need no null checks.
        if (manifest.bootstrapFiles == null) manifest.bootstrapFiles = new List<UpdateFile>();
        if (manifest.files == null) manifest.files = new List<UpdateFile>();
        if (manifest.bootstrapFiles.Count + manifest.files.Count > 20000)
            throw new InvalidDataException("The update manifest contains too many files.");
        // A base URL is required only when its list has entries, so a manifest without bootstrap
        // files may omit the bootstrap address.
        ValidateBaseUrl(manifest.bootstrapBaseUrl, manifest.bootstrapFiles.Count, "bootstrap");
        ValidateBaseUrl(manifest.baseUrl, manifest.files.Count, "update");
        ValidateFiles(manifest.bootstrapFiles, "bootstrap");
        ValidateFiles(manifest.files, "update");
    }

    private static void ValidateBaseUrl(string value, int fileCount, string label)
    {
        if (fileCount == 0) return;
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The " + label + " file address must use HTTPS.");
    }

    /// <summary>
    /// Entries are normalized before the duplicate check, so "Data\A.mpq" and "data/a.mpq" collide.
    /// Normalization itself throws for unsafe or protected paths. A hash must be exactly 64 hex
    /// characters of either case.
    /// </summary>
    private static void ValidateFiles(List<UpdateFile> files, string label)
    {
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (UpdateFile file in files)
        {
            if (file == null || string.IsNullOrWhiteSpace(file.path))
                throw new InvalidDataException("The update manifest contains an empty path.");
            string normalized = NormalizeRelativePath(file.path);
            if (!paths.Add(normalized))
                throw new InvalidDataException("The " + label + " manifest contains a duplicate path: " + normalized);
            if (string.IsNullOrWhiteSpace(file.sha256) || file.sha256.Length != 64)
                throw new InvalidDataException("The update manifest contains an invalid SHA-256 hash: " + normalized);
            foreach (char c in file.sha256)
                if (!Uri.IsHexDigit(c))
                    throw new InvalidDataException("The update manifest contains an invalid SHA-256 hash: " + normalized);
            if (file.size < 0)
                throw new InvalidDataException("The update manifest contains an invalid file size: " + normalized);
        }
    }

    /// <summary>
    /// Entries are keyed by normalized path and regular files are added last, so a regular entry
    /// replaces a bootstrap entry with the same path.
    /// </summary>
    private static List<ApplicableFile> GetApplicableFiles(UpdateManifest manifest, bool bootstrapRequired)
    {
        var map = new Dictionary<string, ApplicableFile>(StringComparer.OrdinalIgnoreCase);
        if (bootstrapRequired)
            foreach (UpdateFile file in manifest.bootstrapFiles)
                map[NormalizeRelativePath(file.path)] = new ApplicableFile { File = file, BaseUrl = manifest.bootstrapBaseUrl };
        foreach (UpdateFile file in manifest.files)
            map[NormalizeRelativePath(file.path)] = new ApplicableFile { File = file, BaseUrl = manifest.baseUrl };
        return new List<ApplicableFile>(map.Values);
    }

    private static bool VersionMatches(string clientDirectory, string expected)
    {
        string marker = Path.Combine(clientDirectory, ".dravolio-version");
        if (!File.Exists(marker) || string.IsNullOrWhiteSpace(expected)) return false;
        // Both sides are trimmed, which makes the trailing newline written by WriteVersion
        // harmless.
        return string.Equals(File.ReadAllText(marker).Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static void EnsureDiskSpace(string clientDirectory, long requiredBytes)
    {
        // Creating the folder first lets the full path and its drive root resolve on a fresh
        // install.
        Directory.CreateDirectory(clientDirectory);
        string root = Path.GetPathRoot(Path.GetFullPath(clientDirectory));
        var drive = new DriveInfo(root);
        const long safetyMargin = 2L * 1024 * 1024 * 1024;
        if (drive.AvailableFreeSpace < requiredBytes + safetyMargin)
            throw new IOException(string.Format("Not enough free space. DravoLio needs about {0:0.0} GB plus 2 GB working space.",
                requiredBytes / 1024.0 / 1024.0 / 1024.0));
    }

    /// <summary>
    /// Adding a trailing separator to the root keeps the prefix check exact: for root "C:\Game\", a
    /// resolved "C:\GameOther\x" fails StartsWith and is rejected.
    /// </summary>
    private static string ResolveTarget(string clientDirectory, string relativePath)
    {
        string normalized = NormalizeRelativePath(relativePath);
        string rooted = Path.GetFullPath(clientDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string fullPath = Path.GetFullPath(Path.Combine(rooted, normalized.Replace('/', Path.DirectorySeparatorChar)));
        if (!fullPath.StartsWith(rooted, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsafe update path: " + relativePath);
        return fullPath;
    }

    private static string NormalizeRelativePath(string relativePath)
    {
        // Rooted paths and any colon, as in drive letters or stream names, are rejected. Doubled
        // or trailing slashes produce empty segments and are rejected below.
        string normalized = relativePath.Replace('\\', '/').TrimStart('/');
        if (Path.IsPathRooted(relativePath) || normalized.IndexOf(':') >= 0)
            throw new InvalidDataException("Unsafe update path: " + relativePath);
        string[] parts = normalized.Split('/');
        // Example: "Data\enUS\patch.mpq" becomes "Data/enUS/patch.mpq", while "WTF/Config.wtf" and
        // "Data/../WTF" both throw.
        if (parts.Length == 0 || string.IsNullOrWhiteSpace(parts[0]) || ProtectedTopFolders.Contains(parts[0]))
            throw new InvalidDataException("Protected player data cannot be updated: " + relativePath);
        foreach (string part in parts)
            if (part.Length == 0 || part == "." || part == "..")
                throw new InvalidDataException("Unsafe update path: " + relativePath);
        // Only the final segment is compared, so a launcher file name is refused in any folder.
        string file = parts[parts.Length - 1];
        if (string.Equals(file, "DravoLio-Launcher.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(file, "Start-WoW.exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The running launcher cannot replace itself through a client update.");
        return string.Join("/", parts);
    }

    private static Uri BuildFileUri(string baseUrl, string relativePath)
    {
        var escaped = new StringBuilder();
        string[] parts = NormalizeRelativePath(relativePath).Split('/');
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) escaped.Append('/');
            escaped.Append(Uri.EscapeDataString(parts[i]));
        }
        return new Uri(baseUrl.EndsWith("/") ? new Uri(baseUrl) : new Uri(baseUrl + "/"), escaped.ToString());
    }

    private static void DownloadFile(Uri uri, string destination, long expectedSize, Action<long> progress)
    {
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Update files must use HTTPS.");

        // A partial file larger than expected cannot be resumed and is deleted. One of exactly the
        // expected size is reported as complete without a request, and the caller's hash check
        // decides whether it is good.
        long existing = File.Exists(destination) ? new FileInfo(destination).Length : 0;
        if (existing > expectedSize) { File.Delete(destination); existing = 0; }
        if (existing == expectedSize && File.Exists(destination)) { progress(existing); return; }

        var request = (HttpWebRequest)WebRequest.Create(uri);
        request.Method = "GET";
        request.UserAgent = "DravoLio-Launcher/2.1";
        request.Timeout = 20000;
        request.ReadWriteTimeout = 120000;
        if (existing > 0) request.AddRange(existing);

        using (var response = (HttpWebResponse)request.GetResponse())
        using (var input = response.GetResponseStream())
        {
            // Data is appended only when the server answers 206 to the range request. Any other
            // success status means the full body is coming, so the file is rewritten from offset
            // zero.
            bool append = existing > 0 && response.StatusCode == HttpStatusCode.PartialContent;
            if (!append) existing = 0;
            using (var output = new FileStream(destination, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None))
            {
                var buffer = new byte[128 * 1024];
                long downloaded = existing;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    downloaded += read;
                    // Reports bytes received so far for this file, counting the resumed portion,
                    // which the caller adds to bytes already completed.
                    progress(downloaded);
                }
            }
        }
    }

    /// <summary>
    /// Produces lowercase hex, and the comparison ignores case, so manifest hashes may use either
    /// case.
    /// </summary>
    private static bool HashMatches(string path, string expected)
    {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            byte[] hash = sha.ComputeHash(stream);
            var builder = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash) builder.Append(b.ToString("x2"));
            return string.Equals(builder.ToString(), expected, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// File.Move cannot overwrite, so the old file is first moved to a backup name, with attributes
    /// cleared so a read-only file can be moved. If the new file cannot be moved in, the backup is
    /// restored and the exception is rethrown. A stale backup from an earlier run is removed first.
    /// </summary>
    private static void InstallAtomically(string temporary, string target)
    {
        string directory = Path.GetDirectoryName(target);
        Directory.CreateDirectory(directory);
        string backup = target + ".dravolio-backup";
        if (File.Exists(backup)) File.Delete(backup);
        bool replaced = File.Exists(target);
        if (replaced)
        {
            File.SetAttributes(target, FileAttributes.Normal);
            File.Move(target, backup);
        }
        try
        {
            File.Move(temporary, target);
            if (File.Exists(backup)) File.Delete(backup);
        }
        catch
        {
            if (File.Exists(target)) File.Delete(target);
            if (replaced && File.Exists(backup)) File.Move(backup, target);
            throw;
        }
    }

    private static void WriteVersion(string clientDirectory, string version)
    {
        // A blank published version leaves any existing marker unchanged.
        if (!string.IsNullOrWhiteSpace(version))
            File.WriteAllText(Path.Combine(clientDirectory, ".dravolio-version"), version + Environment.NewLine, Encoding.UTF8);
    }
}
