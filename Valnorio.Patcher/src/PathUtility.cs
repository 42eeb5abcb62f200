using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Valnorio.Patcher.Models;

internal static class PathUtility
{
    public static String GetRelativePath(String root, String candidate)
    {
        Char _;
        String basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Char separator = Path.DirectorySeparatorChar;
        String _1;
        {
            _ = separator;
            _1 = String.Concat(basePath, _.ToString());
        }
        String normalizedBase = _1;
        String normalizedCandidate = Path.GetFullPath(candidate);
        // Case-insensitive, to match Windows paths; a candidate outside root comes back as its
        // full absolute path, not as a relative one.
        if (!normalizedCandidate.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
            return normalizedCandidate;
        return normalizedCandidate.Substring(normalizedBase.Length);
    }
}
