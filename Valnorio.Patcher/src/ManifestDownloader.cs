/*
 * Downloads each manifest entry into an output directory one after another and rejects any entry
 * whose path resolves outside that directory. Each written file's MD5 is then checked against the
 * manifest. DownloadAllAsync resolves paths and creates folders, DownloadSingleAsync retries and
 * verifies one file, and DownloadFileAsync streams the HTTP body to disk while reporting byte
 * progress. A failed attempt deletes the partial file, while cancellation stops at once without
 * retrying.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Valnorio.Patcher.Models;

public sealed class ManifestDownloader
{
    readonly HttpClient _http;
    readonly string _endpoint;

    public ManifestDownloader(HttpClient http, string endpoint)
    {
        _http = http;
        // Trimming the slash keeps the later "/files/" join from producing a double slash, so an
        // endpoint ending in "/api/" yields ".../api/files/a.dat".
        _endpoint = endpoint.TrimEnd('/');
    }

    public async Task DownloadAllAsync(
        IReadOnlyList<ManifestFile> manifestFiles,
        string outDir,
        IProgress<DownloadProgress> fileProgress,
        IProgress<string> logProgress,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(outDir);

        // The trailing separator makes the prefix test exact: base "C:\out\" does not match
        // "C:\output2\x", which a bare "C:\out" would.
        string baseDir = Path.GetFullPath(outDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

        for (int i = 0; i < manifestFiles.Count; ++i)
        {
            ManifestFile file = manifestFiles[i];

            cancellationToken.ThrowIfCancellationRequested();
            logProgress?.Report("Downloading: " + file.Path);
            // Manifest paths use '/', which is converted to the local separator, and GetFullPath
            // resolves any ".." segments before the check below.
            string nativePath = Path.GetFullPath(Path.Combine(baseDir, file.Path.Replace('/', Path.DirectorySeparatorChar)));
            if (!nativePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Manifest path {file.Path} resolves outside the output directory.");
            Directory.CreateDirectory(Path.GetDirectoryName(nativePath));
            await DownloadSingleAsync(file, nativePath, i, manifestFiles.Count, fileProgress, logProgress, cancellationToken).ConfigureAwait(false);
        }
    }

    async Task DownloadSingleAsync(ManifestFile file, string dest, int fileIdx, int fileCount,
        IProgress<DownloadProgress> fileProgress, IProgress<string> logProgress, CancellationToken cancellationToken)
    {
        // This counts total attempts, not extra retries, so a file is fetched at most twice.
        const int maxRetries = 2;
        Exception lastException = default(Exception);
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                await DownloadFileAsync(file, dest, fileIdx, fileCount, fileProgress, cancellationToken).ConfigureAwait(false);

                // Verify
                string actual = await FileHasher.ComputeFileMd5Async(dest, cancellationToken).ConfigureAwait(false);
                if (!string.Equals(actual, file.Md5, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException($"MD5 mismatch after download for {file.Path}: expected {file.Md5}, got {actual}");

                return; // success
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown above untouched. Any other failure, including a hash
                // mismatch, is logged, the partial file is removed, and the next attempt begins.
                lastException = ex;
                logProgress?.Report($"[W] {file.Path} attempt {attempt}/{maxRetries} failed: {ex.Message}");
                TryDeleteFile(dest);
            }
        }

        // This is reached only when every attempt failed, and the last error travels as the inner
        // exception.
        throw new InvalidOperationException($"Failed to download {file.Path} after {maxRetries} attempts.", lastException);
    }

    async Task DownloadFileAsync(ManifestFile file, string dest, int fileIdx, int fileCount,
        IProgress<DownloadProgress> fileProgress, CancellationToken cancellationToken)
    {
        string url = _endpoint + "/files/" + file.Path;
        using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header, the manifest's Size is used as the progress total.
            long totalBytes = response.Content.Headers.ContentLength ?? file.Size;

            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var output = new FileStream(
                dest,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 65536,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[65536];
                long written = 0;
                int read;

                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                    written += read;

                    // A report is sent after each chunk is written, carrying the running byte
                    // count and this file's position in the list.
                    fileProgress?.Report(new DownloadProgress
                    {
                        FilePath = file.Path,
                        BytesDone = written,
                        TotalBytes = totalBytes,
                        FileIndex = fileIdx,
                        FileCount = fileCount
                    });
                }
            }
        }
    }

    static void TryDeleteFile(string path)
    {
        // Errors are ignored so a failed delete cannot replace the download error that led here;
        // the next attempt opens with FileMode.Create, which overwrites anyway.
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Describes one chunk's progress: BytesDone of TotalBytes for the file at FileIndex out of
    /// FileCount. A new instance is built for each report.
    /// </summary>
    public sealed class DownloadProgress
    {
        public string FilePath { get; set; } = string.Empty;

        public long BytesDone { get; set; }

        public long TotalBytes { get; set; }

        public int FileIndex { get; set; }

        public int FileCount { get; set; }
    }
}
