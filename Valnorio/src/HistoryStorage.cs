/*
 * Reads and writes the upload history as JSON in the settings folder. Loading gives an empty list
 * when the file is missing, unreadable or holds null. Saving rewrites the whole file each time.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>The recent uploads, kept as history.json beside the settings.</summary>
public static class HistoryStorage
{
    private static string FilePath => Path.Combine(SettingsStore.Folder, "history.json");

    /// <summary>A missing or unreadable file gives an empty history.</summary>
    public static async Task<IEnumerable<MediaItem>> LoadAsync()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<MediaItem>>(await File.ReadAllTextAsync(FilePath)) ?? [];
        }
        catch (Exception ex)
        {
            Console.WriteLine($"History file unreadable: {ex.Message}");
        }
        return [];
    }

    public static async Task SaveAsync(IEnumerable<MediaItem> items)
    {
        // CreateDirectory does nothing when the folder already exists, so the first save also
        // works when the folder has not been made yet.
        Directory.CreateDirectory(SettingsStore.Folder);
        await File.WriteAllTextAsync(FilePath, JsonSerializer.Serialize(items));
    }
}
