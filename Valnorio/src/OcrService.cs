/*
 * Runs tesseract on an image and returns its trimmed standard output. Both output streams are read
 * while waiting for exit; a nonzero exit logs standard error and yields null, as does output that
 * is only whitespace.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

public interface IOcrService
{
    Task<string?> RecognizeAsync(string imagePath, string language);
}

/// <summary>Reads the text of an image with the `tesseract` command.</summary>
public sealed class TesseractOcrService : IOcrService
{
    /// <summary>The recognised text, or null when there is none or tesseract failed.</summary>
    public async Task<string?> RecognizeAsync(string imagePath, string language)
    {
        var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        // ArgumentList passes each argument separately, so image paths with spaces need no
        // quoting; "stdout" sends the text to standard output.
        foreach (var argument in new[] { imagePath, "stdout", "-l", language })
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Both streams are read before the exit wait, so a full pipe cannot stall tesseract.
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
        {
            Console.WriteLine($"tesseract exited with {process.ExitCode}: {await errors}");
            return null;
        }
        var text = (await output).Trim();
        return text.Length == 0 ? null : text;
    }
}
