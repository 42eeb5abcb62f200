using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;

/// <summary>Logging and the dark or light colour set.</summary>
public static class ThemeManager
{
    private static ResourceDictionary? _current;

    public static void Info(string message) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");

    /// <summary>"Light" (any case) gives the light colours; anything else the dark ones.</summary>
    public static void Apply(string themeMode)
    {
        var app = Application.Current;
        if (app == null)
            return;
        bool light = string.Equals(themeMode, "Light", StringComparison.OrdinalIgnoreCase);
        var resources = light ? ThemeResources.CreateLightResources(null!) : ThemeResources.CreateDarkResources(null!);
        if (_current != null)
            app.Resources.MergedDictionaries.Remove(_current);
        app.Resources.MergedDictionaries.Add(resources);
        _current = resources;
        app.RequestedThemeVariant = light ? ThemeVariant.Light : ThemeVariant.Dark;
        Info($"Theme applied: {(light ? "Light" : "Dark")}");
    }
}

/// <summary>Theme switching as a service; the app applies themes through ThemeManager.</summary>
public interface IThemeService
{
}
