/*
 * Supplies an Avalonia converter that turns true into "Hide" and false into "Show".
 */
using Avalonia.Data;
using Avalonia.Data.Converters;

public static class BoolStringConverters
{
    public static readonly FuncValueConverter<bool, string> BoolToText = new FuncValueConverter<bool, string>(isOpen => isOpen ? "Hide" : "Show");
}
