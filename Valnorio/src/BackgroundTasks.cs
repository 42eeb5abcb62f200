using System;
using System.IO;
using System.Threading.Tasks;

/// <summary>Work started once start-up is done.</summary>
public static class BackgroundTasks
{
    private static readonly TimeSpan MaxTempAge = TimeSpan.FromDays(1);

    /// <summary>Deletes capture and recording temp files left from earlier days.</summary>
    public static void DeleteOldTempFiles()
    {
        // Fire and forget: the method returns at once and the task is not awaited.
        _ = Task.Run(() =>
        {
            foreach (var folder in new[] { "temp-files", "Valnorio_Recordings" })
            {
                var path = Path.Combine(Path.GetTempPath(), folder);
                if (!Directory.Exists(path))
                    continue;
                // Only the top level of each folder is scanned. Subfolders are left alone.
                foreach (var file in Directory.GetFiles(path))
                {
                    try
                    {
                        // A file goes once its last write time, by the local clock, is more than
                        // one day old.
                        if (DateTime.Now - File.GetLastWriteTime(file) > MaxTempAge)
                            File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        // A locked or in-use file is logged and skipped, and the loop goes on.
                        Console.WriteLine($"Temp file kept: {file}: {ex.Message}");
                    }
                }
            }
        });
    }
}
