using System;
using System.Reflection;

internal static class ResourceLoader
{
    /// <summary>
    /// Names of the resources embedded in the given assembly.
    /// </summary>
    internal static String[] GetResourceNames(Assembly assembly)
    {
        return assembly.GetManifestResourceNames();
    }
}
