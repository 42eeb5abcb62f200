/*
 * Installs and deletes files under a root folder while logging each step to a journal file, so an
 * interrupted run leaves that journal behind. CommitFile and DeleteFile write a start line before
 * touching disk and an INSTALLED line afterwards. CleanupTempFiles removes the journal and
 * leftover patch files after a run, and RecoverFromJournal acts only while the journal still
 * exists.
 */
using System;
using System.IO;
using Valnorio.Patcher;
using Valnorio.Patcher.Models;

public sealed class TransactionJournal
{
    private readonly string _rootDir;
    private readonly string _journalPath;

    public TransactionJournal(string rootDir)
    {
        _rootDir = rootDir;
        _journalPath = Path.Combine(rootDir, Constants.PatchJournalFile);
    }

    public void CommitFile(string tempPath, string relativePath)
    {
        string destPath = ResolveInRoot(relativePath);
        string backupPath = destPath + Constants.BackupExt;

        Directory.CreateDirectory(Path.GetDirectoryName(destPath));

        // Logged before the moves, so a crash partway through the replace leaves an INSTALL line
        // with no matching INSTALLED.
        AppendJournal("INSTALL " + relativePath);

        if (File.Exists(destPath))
        {
            if (File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }

            // The existing file is moved aside rather than deleted, so it still exists if the
            // final move fails.
            File.Move(destPath, backupPath);
        }

        File.Move(tempPath, destPath);

        if (File.Exists(backupPath))
        {
            // A failure to remove the backup is ignored, because the new file is already in place.
            try { File.Delete(backupPath); } catch { }
        }

        AppendJournal("INSTALLED " + relativePath);
    }

    public void DeleteFile(string path)
    {
        path = ResolveInRoot(path);
        if (!File.Exists(path)) return;
        string relative = PathUtility.GetRelativePath(_rootDir, path).Replace('\\', '/');
        AppendJournal("DELETE " + relative);
        File.Delete(path);
        AppendJournal("INSTALLED " + relative);
    }

    public void CleanupTempFiles()
    {
        try
        {
            File.Delete(_journalPath);
        }
        catch { }

        foreach (var file in Directory.EnumerateFiles(_rootDir, Constants.PatchFileGlob, SearchOption.AllDirectories))
        {
            try { File.Delete(file); } catch { }
        }
    }

    public void RecoverFromJournal()
    {
        if (!File.Exists(_journalPath)) return;

        foreach (var file in Directory.EnumerateFiles(_rootDir, Constants.PatchFileGlob, SearchOption.AllDirectories))
        {
            // Drops as many trailing characters as BackupExt has; if a file with that name exists
            // the leftover is deleted, otherwise the leftover is moved back to that name.
            string dest = file.Substring(0, file.Length - Constants.BackupExt.Length);
            if (File.Exists(dest))
            {
                try { File.Delete(file); } catch { }
            }
            else
            {
                try { File.Move(file, dest); } catch { }
            }
        }

        try { File.Delete(_journalPath); } catch { }
    }

    private string ResolveInRoot(string relativePath)
    {
        string root = Path.GetFullPath(string.IsNullOrEmpty(_rootDir) ? "." : _rootDir);
        if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The same root-prefix test as in verification, but here a path that escapes the root
        // throws instead of being skipped.
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Path is outside the install folder: " + relativePath);
        }

        return full;
    }

    private void AppendJournal(string line)
    {
        File.AppendAllText(_journalPath, line + Environment.NewLine);
    }
}
