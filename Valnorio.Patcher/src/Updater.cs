/*
 * Runs one update pass. It waits for the running application to exit, runs the journal's recovery
 * step, then fetches and checks the manifest, downloads changed files into a staging folder,
 * commits them and removes obsolete ones, and finally records the version and launches the target.
 * Every staging and deletion path is checked to stay inside the application folder before anything
 * is downloaded. ProgressHolder turns verifier and downloader callbacks into fresh ProgressUpdate
 * objects, while text goes to the optional log.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Valnorio.Patcher.Models;
using System.Runtime.CompilerServices;

public sealed partial class Updater
{
    private readonly ManifestClient manifestClient = new ManifestClient();

    public Updater()
    {
    }

    public async Task UpdateAsync(IProgress<Updater.ProgressUpdate> progress, IProgress<String> log, CancellationToken cancellationToken)
    {
        ProgressHolder holder = new ProgressHolder();
        holder.Progress = progress;
        String baseDirectory = AppContext.BaseDirectory;
        // The manifest URL is a hidden string; VALNORIO_MANIFEST_URL, when set, points the run elsewhere.
        String manifestUrl = Environment.GetEnvironmentVariable("VALNORIO_MANIFEST_URL") ?? TamperGuard.GetString(-2071579531);

        Nullable<Int32> waitProcessId = Program.GetWaitProcessId();
        if (waitProcessId.HasValue)
        {
            Int32 processId = waitProcessId.GetValueOrDefault();
            if (holder.Progress != null)
            {
                ProgressUpdate info = new ProgressUpdate();
                info.SetStatus(TamperGuard.GetString(-2071579462));
                holder.Progress.Report(info);
            }
            // Waits at most 30 seconds for the given process; without an id, a fixed two-second
            // pause is used instead.
            await ProcessWaiter.WaitForExitAsync(processId, TimeSpan.FromSeconds(30.0), cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await Task.Delay(TimeSpan.FromSeconds(2.0), cancellationToken).ConfigureAwait(false);
        }

        TransactionJournal journal = new TransactionJournal(baseDirectory);
        // Recovery runs before verification, so the files checked against the manifest are the
        // ones left after recovery.
        journal.RecoverFromJournal();
        if (holder.Progress != null)
        {
            ProgressUpdate info = new ProgressUpdate();
            info.SetStatus(TamperGuard.GetString(-2071579395));
            holder.Progress.Report(info);
        }

        Manifest manifest = await this.manifestClient.FetchManifestAsync(manifestUrl, cancellationToken).ConfigureAwait(false);
        if (holder.Progress != null)
        {
            ProgressUpdate info = new ProgressUpdate();
            info.SetStatus(TamperGuard.GetString(-2071579627));
            info.SetTotal(manifest.Files.Count);
            holder.Progress.Report(info);
        }

        ManifestVerifier verifier = new ManifestVerifier();
        // holder.OnProgress binds here to the (current, total, path) overload.
        ManifestVerifier.VerificationResult result = await verifier.VerifyFilesAsync(manifest, baseDirectory, holder.OnProgress, log, cancellationToken).ConfigureAwait(false);

        if (result.GetFilesToDownload().Count == 0 && result.GetFilesToDelete().Count == 0)
        {
            log?.Report(TamperGuard.GetString(-2071578864));
            // When nothing needs to change, the version file is still rewritten and the target
            // launched, and no staging folder or journal commit is used.
            await Updater.WriteVersionFile(baseDirectory, manifest.Version).ConfigureAwait(false);
            Updater.LaunchTarget(baseDirectory);
            return;
        }

        log?.Report(String.Concat(String.Format(TamperGuard.GetString(-2071578765), result.GetFilesToDownload().Count, result.GetFilesToDelete().Count), Updater.FormatSize(result.GetDownloadSize()), TamperGuard.GetString(-2071578748)));

        String stagingDirectory = Path.Combine(baseDirectory, TamperGuard.GetString(-2071580090));
        // Any leftover staging folder is removed so stale files cannot be committed along with the
        // new ones.
        if (Directory.Exists(stagingDirectory))
            Directory.Delete(stagingDirectory, true);

        foreach (ManifestFile file in result.GetFilesToDownload())
        {
            String relative = file.Path.Replace('/', Path.DirectorySeparatorChar);
            // Each entry must resolve inside both the staging folder and the application folder.
            // For example, a path of ../x.dll resolves above both, which aborts the whole run
            // before any download.
            if (!Updater.IsInsideDirectory(stagingDirectory, Path.Combine(stagingDirectory, relative)) || !Updater.IsInsideDirectory(baseDirectory, Path.Combine(baseDirectory, relative)))
                throw new InvalidDataException(String.Concat("Manifest entry points outside the application folder: ", file.Path));
        }

        foreach (String absolutePath in result.GetFilesToDelete())
        {
            if (!Updater.IsInsideDirectory(baseDirectory, absolutePath))
                throw new InvalidDataException(String.Concat("Obsolete file lies outside the application folder: ", absolutePath));
        }

        // Files are fetched relative to the folder part of the manifest URL; see GetBaseUrl.
        String baseUrl = Updater.GetBaseUrl(manifestUrl);
        ManifestDownloader downloader = new ManifestDownloader(this.manifestClient.GetHttpClient(), baseUrl);
        if (holder.Progress != null)
        {
            ProgressUpdate info = new ProgressUpdate();
            info.SetStatus(TamperGuard.GetString(-2071579616));
            // SetTotal(Int32) takes the file count and SetTotal(Int64) the byte count.
            info.SetTotal(result.GetFilesToDownload().Count);
            info.SetTotal(result.GetDownloadSize());
            holder.Progress.Report(info);
        }

        // Progress<T> calls the handler through the SynchronizationContext that is current when it
        // is constructed, or on the thread pool when there is none.
        Progress<ManifestDownloader.DownloadProgress> downloadProgress = new Progress<ManifestDownloader.DownloadProgress>(holder.OnProgress);
        await downloader.DownloadAllAsync(result.GetFilesToDownload(), stagingDirectory, downloadProgress, log, cancellationToken).ConfigureAwait(false);

        if (holder.Progress != null)
        {
            ProgressUpdate info = new ProgressUpdate();
            info.SetStatus(TamperGuard.GetString(-2071578704));
            holder.Progress.Report(info);
        }

        // Commits start only after DownloadAllAsync returns, so a download that throws ends the
        // run before anything is committed. Cancellation is checked between commits, so a cancel
        // can leave some files committed and others not.
        foreach (ManifestFile file in result.GetFilesToDownload())
        {
            cancellationToken.ThrowIfCancellationRequested();
            String source = Path.Combine(stagingDirectory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            journal.CommitFile(source, file.Path);
            log?.Report(String.Concat(TamperGuard.GetString(-2071578673), file.Path));
        }

        Int32 failedCount = 0;
        // A failed delete is counted and logged but does not stop the run; cancellation is
        // rethrown so it still ends the run.
        foreach (String absolutePath in result.GetFilesToDelete())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Backslashes become '/' so the logged path matches the manifest's path style.
            String relativePath = PathUtility.GetRelativePath(baseDirectory, absolutePath).Replace('\\', '/');
            try
            {
                journal.DeleteFile(absolutePath);
                log?.Report(String.Concat(TamperGuard.GetString(-2071578625), relativePath));
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                failedCount++;
                log?.Report(String.Concat(new String[] { TamperGuard.GetString(-2071578641), relativePath, TamperGuard.GetString(-2071579105), ex.Message, TamperGuard.GetString(-2071579134) }));
            }
        }

        if (failedCount > 0)
            log?.Report(String.Format(TamperGuard.GetString(-2071579078), failedCount));

        try
        {
            // Best effort: a staging folder that cannot be deleted is left behind and wiped at the
            // start of the next run that has updates.
            Directory.Delete(stagingDirectory, true);
        }
        catch { }

        journal.CleanupTempFiles();
        // The version is written after commits and deletes, even when some deletes failed.
        await Updater.WriteVersionFile(baseDirectory, manifest.Version).ConfigureAwait(false);
        if (holder.Progress != null)
        {
            ProgressUpdate info = new ProgressUpdate();
            info.SetStatus(TamperGuard.GetString(-2071578982));
            holder.Progress.Report(info);
        }
        Updater.LaunchTarget(baseDirectory);
    }

    /// <summary>
    /// A missing target is skipped silently; UseShellExecute lets the shell start it, and the
    /// started process is not waited for.
    /// </summary>
    private static void LaunchTarget(String directory)
    {
        String target = Path.Combine(directory, TamperGuard.GetString(-2071578957));
        if (!File.Exists(target))
            return;
        ProcessStartInfo si = new ProcessStartInfo()
        {
            FileName = target,
            WorkingDirectory = directory,
            UseShellExecute = true
        };
        Process.Start(si);
    }

    /// <summary>
    /// Runs synchronously despite returning a Task; any I/O error is swallowed, so failing to write
    /// the version file never fails the update.
    /// </summary>
    private static Task WriteVersionFile(String directory, Int32 version)
    {
        try
        {
            String versionFile = Path.Combine(directory, TamperGuard.GetString(-2071580045));
            File.WriteAllText(versionFile, version.ToString());
        }
        catch { }
        return Task.CompletedTask;
    }

    private static Boolean IsInsideDirectory(String root, String candidate)
    {
        // The trailing separator makes C:\App match C:\App\x but not C:\App2\x, and the root
        // itself does not count as inside; GetFullPath resolves .. segments before the comparison.
        String basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        String fullPath = Path.GetFullPath(candidate);
        return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
    }

    private static String GetBaseUrl(String url)
    {
        // For example, a/b/manifest.json gives a/b; a URL with no slash, or with only a leading
        // one, is returned whole.
        Int32 lastSlash = url.LastIndexOf('/');
        if (lastSlash <= 0)
            return url;
        return url.Substring(0, lastSlash);
    }

    private static String FormatSize(Int64 size)
    {
        String[] units = new String[4]
        {
            TamperGuard.GetString(-2071578918),
            TamperGuard.GetString(-2071578926),
            TamperGuard.GetString(-2071578933),
            TamperGuard.GetString(-2071578884)
        };
        Double value = size;
        Int32 index = 0;
        // Divides by 1024 until the value is below 1024 or the last unit is reached; 5,242,880
        // becomes 5120 and then 5, with index 2. Past the last unit the value stays at 1024 or
        // more.
        for (; value >= 1024.0 && index < units.Length - 1; value /= 1024.0, index++) ;
        return String.Format(TamperGuard.GetString(-2071578891), value, units[index]);
    }

    public sealed partial class ProgressUpdate
    {
        /// <summary>
        /// Every report is a new object, so any field not set for it keeps its default of zero or
        /// empty; a status-only report therefore carries zero totals and positions.
        /// </summary>
        private Int32 completedFiles;
        private Int32 totalFiles;
        private Int64 completedBytes;
        private Int64 totalBytes;
        private String status = String.Empty;
        private String detail = String.Empty;

        public ProgressUpdate()
        {
        }

        internal void SetStatus(String value) { status = value; }
        internal void SetTotal(Int32 files) { totalFiles = files; }
        internal void SetTotal(Int64 bytes) { totalBytes = bytes; }
        internal void SetPosition(Int32 file, Int64 bytes, String item) { completedFiles = file; completedBytes = bytes; detail = item; }
        internal String GetStatus() { return status; }
        internal String GetDetail() { return detail; }
        internal Int32 GetCompletedFiles() { return completedFiles; }
        internal Int64 GetCompletedBytes() { return completedBytes; }
        internal Int32 GetTotalFiles() { return totalFiles; }
        internal Int64 GetTotalBytes() { return totalBytes; }
    }

    private sealed partial class ProgressHolder
    {
        /// <summary>
        /// Null turns off progress reporting; both OnProgress overloads then return at once.
        /// </summary>
        public IProgress<Updater.ProgressUpdate> Progress;

        // The verifier's callback: position is 1-based, no byte count.
        public void OnProgress(Int32 current, Int32 total, String path)
        {
            if (Progress == null)
                return;
            ProgressUpdate info = new ProgressUpdate();
            info.SetTotal(total);
            // No byte counts exist during verification, so completed bytes are reported as 0.
            info.SetPosition(current, 0L, path);
            Progress.Report(info);
        }

        // Download progress: FileIndex is 0-based, the bytes are those of the current file.
        public void OnProgress(ManifestDownloader.DownloadProgress p)
        {
            if (Progress == null)
                return;
            ProgressUpdate info = new ProgressUpdate();
            info.SetTotal(p.FileCount);
            info.SetTotal(p.TotalBytes);
            // Adding 1 turns the 0-based index into the same 1-based count the verifier reports.
            info.SetPosition(p.FileIndex + 1, p.BytesDone, p.FilePath);
            Progress.Report(info);
        }
    }
}
