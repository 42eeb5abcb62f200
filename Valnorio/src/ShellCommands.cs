/*
 * Turns start-with-Windows on or off by writing or deleting a value under the current user's Run
 * registry key.
 */
using System;
using Microsoft.Win32;

/// <summary>Start with Windows: the app's entry under the user's Run key.</summary>
public static class ShellCommands
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Valnorio";

    public static void SetEnabled(bool enabled)
    {
        try
        {
            // Opens the key for writing and creates it if it is missing.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true) ?? Registry.CurrentUser.CreateSubKey(RunKey);
            // The path is quoted so a folder with spaces is read as one command. Disabling when no
            // value exists does nothing.
            if (enabled)
                key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            else if (key.GetValue(ValueName) != null)
                key.DeleteValue(ValueName);
        }
        catch (Exception ex)
        {
            // Registry failures are only written to the console; callers receive no error.
            Console.WriteLine($"Start with Windows not changed: {ex.Message}");
        }
    }
}
