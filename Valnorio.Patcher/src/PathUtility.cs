/*
 * Makes a path relative to a root folder and returns the full path unchanged when it lies outside
 * that root.
 */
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
        String basePath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        String normalizedBase = String.Concat(basePath, Path.DirectorySeparatorChar.ToString());
        String normalizedCandidate = Path.GetFullPath(candidate);
        // The appended separator stops C:\App from matching C:\App2\x; C:\App with
        // C:\App\data\x.bin gives data\x.bin, while the root itself comes back as its full path.
        if (!normalizedCandidate.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase))
            return normalizedCandidate;
        return normalizedCandidate.Substring(normalizedBase.Length);
    }
}
