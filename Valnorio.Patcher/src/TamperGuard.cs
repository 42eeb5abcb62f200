using System;
using System.Globalization;

/// <summary>
/// Stand-in for the hidden-string table: nothing is decoded; each id gives back its own digits.
/// </summary>
internal static class TamperGuard
{
    internal static String GetString(Int32 id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
