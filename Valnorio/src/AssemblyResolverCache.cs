/*
 * Captures its own containing assembly once, in the static constructor, next to a volatile table
 * of entries keyed by name and a per-thread resolving flag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

internal static class AssemblyResolverCache
{
    private static readonly Assembly _assembly;
    private static volatile Dictionary<string, AssemblyEntry> _entries;

    /// <summary>
    /// ThreadStatic gives each thread its own copy of this flag, which starts as false.
    /// </summary>
    [ThreadStatic]
    private static bool _isResolving;

    static AssemblyResolverCache()
    {
 _assembly = typeof(AssemblyResolverCache).Assembly;
    }

    private sealed class AssemblyEntry
  {
        private readonly string _name;
     private volatile Assembly _assembly;

internal AssemblyEntry(string name) => _name = name;
    }
}
