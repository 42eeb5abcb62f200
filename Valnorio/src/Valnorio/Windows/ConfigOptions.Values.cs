/*
 * Setting Text to null stores an empty string instead.
 */
namespace Valnorio.Windows;

public sealed partial class ConfigOptions
{
    public string? Text { get => text; set => text = value ?? string.Empty; }
    public int Size { get => size; set => size = value; }
}
