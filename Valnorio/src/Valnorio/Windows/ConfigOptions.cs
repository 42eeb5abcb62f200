/*
 * Keeps a text setting, empty by default, and a size of 16.
 */
namespace Valnorio.Windows;

public sealed partial class ConfigOptions
{
    private string text = string.Empty;

    private int size = 16;
}
