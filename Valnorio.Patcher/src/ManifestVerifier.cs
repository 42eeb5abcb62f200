/*
 * Compares a manifest against the files under an install folder and returns which entries must be
 * downloaded and which local files should be deleted. Each manifest entry is first skipped if it
 * is a patcher-owned file or resolves outside the root, then checked for existence, length and MD5
 * in that order, so the hash is only computed when the cheaper checks pass. A second pass walks
 * the whole folder and flags any unprotected file whose normalized relative path was not recorded
 * from the manifest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Valnorio.Patcher;
using Valnorio.Patcher.Models;

public sealed class ManifestVerifier
{
    /// <summary>
    /// Matched by file name only and case-insensitively, so a listed name is protected in any
    /// subfolder.
    /// </summary>
    private static readonly HashSet<string> ProtectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Constants.PatchLauncherFile, Constants.PatchExeFile, Constants.PatchUpdaterFile,
        Constants.PatcherFile, Constants.VersionFile,
        Constants.BuggTracker, Constants.PatchLogFile
    };

    private static readonly HashSet<string> ProtectedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".tmp", Constants.BackupExt
    };

    /// <summary>
    /// Names that start with "_patch" or equal the journal file are treated as the patcher's own
    /// working files.
    /// </summary>
    private static bool IsPatchFile(string relativePath)
    {
        string name = Path.GetFileName(relativePath);
        return name.StartsWith("_patch", StringComparison.OrdinalIgnoreCase) || name.Equals(Constants.PatchJournalFile, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsProtected(string relativePath)
    {
        string name = Path.GetFileName(relativePath);
        if (ProtectedFiles.Contains(name)) return true;
        if (ProtectedExtensions.Contains(Path.GetExtension(name))) return true;
        if (IsPatchFile(relativePath)) return true;
        return false;
    }

    public async Task<VerificationResult> VerifyFilesAsync(Manifest manifest, string rootDir, Action<int, int, string> progress, IProgress<string> log, CancellationToken token)
    {
        var result = new VerificationResult();
        // Holds the forward-slash relative paths of accepted entries; the extra-file pass looks
        // local files up here, so skipped entries are never recorded.
        var manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int total = manifest.Files.Count;
        int current = 0;

        foreach (var file in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            current++;
            // Progress is reported before the skip checks, so current reaches total even when some
            // entries are skipped.
            progress?.Invoke(current, total, file.Path);

            if (IsProtected(file.Path))
            {
                log?.Report("Skip protected: " + file.Path);
                continue;
            }

            if (!IsInsideRoot(rootDir, file.Path))
            {
                log?.Report("Skip invalid path: " + file.Path);
                continue;
            }

            string localPath = Path.Combine(rootDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
            // Recorded for every accepted entry, including ones queued for download, so a local
            // file with wrong content is replaced rather than also listed for deletion.
            manifestPaths.Add(NormalizePath(file.Path));

            if (!File.Exists(localPath))
            {
                log?.Report("Missing: " + file.Path);
                result.FilesToDownload.Add(file);
                continue;
            }

            var info = new FileInfo(localPath);
            // Length is compared before hashing, so a size mismatch queues the download without
            // reading the file.
            if (info.Length != file.Size)
            {
                log?.Report($"Size mismatch: {file.Path} ({info.Length} vs {file.Size})");
                result.FilesToDownload.Add(file);
                continue;
            }

            var localHash = await FileHasher.ComputeFileMd5Async(localPath, token).ConfigureAwait(false);
            if (!string.Equals(localHash, file.Md5, StringComparison.OrdinalIgnoreCase))
            {
                log?.Report("Hash mismatch: " + file.Path);
                result.FilesToDownload.Add(file);
                continue;
            }

            log?.Report("OK: " + file.Path);
        }

        // Check for extra files
        if (Directory.Exists(rootDir))
        {
            string stagingDir = Path.Combine(rootDir, Constants.LocalPatchDir);
            string excludedJournal = Path.Combine(rootDir, Constants.PatchJournalFile);
            string excludedVersionFile = Path.Combine(rootDir, Constants.VersionFile);

            foreach (var fullPath in Directory.EnumerateFiles(rootDir, "*", SearchOption.AllDirectories))
            {
                token.ThrowIfCancellationRequested();
                // Files under the staging folder are skipped by a plain prefix match on the full
                // path.
                if (fullPath.StartsWith(stagingDir, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(fullPath, excludedJournal, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(fullPath, excludedVersionFile, StringComparison.OrdinalIgnoreCase)) continue;

                // Normalizing to forward slashes makes a local "sub\a.dat" match the manifest's
                // "sub/a.dat".
                string relative = NormalizePath(PathUtility.GetRelativePath(rootDir, fullPath));
                if (IsProtected(relative)) continue;

                if (!manifestPaths.Contains(relative))
                {
                    log?.Report("Extra file: " + relative);
                    // The full path, not the relative one, is what gets stored for deletion.
                    result.FilesToDelete.Add(fullPath);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Appending the separator stops a sibling such as "/game2" passing as inside "/game"; for root
    /// "/game/" and "../etc/x" the full path is "/etc/x", which fails the prefix test.
    /// </summary>
    private static bool IsInsideRoot(string rootDir, string relativePath)
    {
        string root = Path.GetFullPath(string.IsNullOrEmpty(rootDir) ? "." : rootDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizePath(string path)
    {
        return path.Replace('\\', '/');
    }

    public sealed class VerificationResult
    {
        public List<ManifestFile> FilesToDownload { get; }
            = new List<ManifestFile>();

        public List<string> FilesToDelete { get; }
            = new List<string>();

        public List<ManifestFile> GetFilesToDownload() => FilesToDownload;

        public List<string> GetFilesToDelete() => FilesToDelete;

        /// <summary>
        /// Sums the manifest sizes of the queued entries in a long, so totals past the int range do
        /// not wrap.
        /// </summary>
        public long GetDownloadSize()
        {
            long total = 0;
            foreach (var file in FilesToDownload) total += file.Size;
            return total;
        }
    }
}
