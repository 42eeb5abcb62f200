/*
 * Answers resource lookups that fail inside this assembly by finding which catalog assembly holds
 * the named resource and loading it through AssemblyLoader. The resource-to-holder map is built
 * from an encoded string once, under a lock, on the first lookup. Each holder loads its assembly
 * on first use, and a per-thread flag refuses nested lookups while one is in progress.
 */
using System;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;

internal static partial class ResourceResolver
{
    private static readonly Assembly executable;
    /// <summary>
    /// Declared volatile so a thread that sees the map as non-null also sees its completed
    /// contents.
    /// </summary>
    private static volatile Dictionary<String, ResourceResolver.AssemblyHolder> map;
    /// <summary>
    /// Loading an assembly can raise ResourceResolve again on the same thread; this flag makes that
    /// nested call return null instead of recursing.
    /// </summary>
    [ThreadStatic]
    private static Boolean inResolution;
    
    static ResourceResolver()
    {
        executable = typeof(ResourceResolver).Assembly;
    }
    
    internal static void RegisterResourceResolver()
    {
        AppDomain.CurrentDomain.ResourceResolve += new ResolveEventHandler(OnResourceResolve);
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Assembly OnResourceResolve(System.Object sender, ResolveEventArgs args)
    {
        // Only requests that come from this executable are answered; all others return null.
        if ((object)args.RequestingAssembly != (object)ResourceResolver.executable)
            return null;
        if (ResourceResolver.inResolution)
            return null;
        return ResourceResolver.ResolveResource(args.Name);
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Assembly ResolveResource(String name)
    {
        Assembly result;
        ResourceResolver.inResolution = true;
        try
        {
            ResourceResolver.EnsureMap();
            AssemblyHolder holder;
            if (!ResourceResolver.map.TryGetValue(name, out holder))
                return null;
            result = holder.GetAssembly();
        }
        finally
        {
            // Cleared in the finally block so a throw during loading does not leave the thread
            // refusing every later lookup.
            ResourceResolver.inResolution = false;
        }
        return result;
    }
    
    private static void EnsureMap()
    {
        if (ResourceResolver.map == null)
        {
            Monitor.Enter(ResourceResolver.executable);
            try
            {
                if (ResourceResolver.map == null)
                {
                    String encodedMap = TamperGuard.GetString(-2071578342);
                    // Groups are separated by ':' and fields by '|'. The first field names the
                    // assembly and the rest are the resources it holds, so "A|r1|r2" maps r1 and
                    // r2 to one holder for A. A resource name that repeats anywhere makes Add
                    // throw.
                    String[] groups = encodedMap.Split(':');
                    Dictionary<String, AssemblyHolder> dictionary = new Dictionary<String, AssemblyHolder>(1, StringComparer.Ordinal);
                    for (Int32 index = 0; index < groups.Length; ++index)
                    {
                        String[] fields = groups[index].Split('|');
                        ResourceResolver.AssemblyHolder holder = new ResourceResolver.AssemblyHolder(fields[0]);
                        for (Int32 index2 = 1; index2 != fields.Length; ++index2)
                        {
                            dictionary.Add(fields[index2], holder);
                        }
                    }
                    // Published only after the dictionary is complete, so readers outside the lock
                    // never see a partial map.
                    ResourceResolver.map = dictionary;
                }
            }
            finally
            {
                Monitor.Exit(ResourceResolver.executable);
            }
        }
    }
    
    private sealed partial class AssemblyHolder
    {
        private readonly String data;
        private volatile Assembly assembly;
        
        internal AssemblyHolder(String data)
        {
            this.data = data;
        }

        internal Assembly GetAssembly()
        {
            // Not synchronized: two threads may both call the loader, but its cache returns the
            // same Assembly; a null result is retried on the next call.
            if (this.assembly == null)
                this.assembly = AssemblyLoader.LoadAssemblyByName(this.data);
            return this.assembly;
        }
    }
}
