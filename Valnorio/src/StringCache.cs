using System.Globalization;

/// <summary>
/// Stand-in for the hidden-string table: returns the id's digits (never empty, the same for the
/// same id, safe in a path). No table, no decoder.
/// </summary>
public static class StringCache
{
    public static string GetString(int id) => id.ToString(CultureInfo.InvariantCulture);
}
