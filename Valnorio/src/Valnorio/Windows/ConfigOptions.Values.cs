namespace Valnorio.Windows;

public sealed partial class ConfigOptions
{
    public string? Text { get => name; set => name = value ?? string.Empty; }
    public int Input { get => size; set => size = value; }
}
