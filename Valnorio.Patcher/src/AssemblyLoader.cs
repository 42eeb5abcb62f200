/*
 * Resolves assemblies the process cannot find on its own by looking them up in an internal
 * catalog. It loads them from bytes, or from an extracted file when byte loading fails. Both the
 * AppDomain AssemblyResolve handler and LoadAssemblyByName lead into LoadAssemblyCore. That method
 * parses the requested name, builds a Base64 lookup key and caches each result under the entry's
 * CacheKey, in a dictionary that also serves as the lock for the whole load. Lookups through the
 * event happen only after RegisterAssemblyResolver has hooked the handler, and DecryptPayload
 * transforms a byte array in place with a keystream from StreamCipherState.
 */
using System;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

internal static partial class AssemblyLoader
{
    private static Int32 counter;
    
    /// <summary>
    /// P/Invoke to MoveFileEx with both paths marshaled as ANSI strings and the Win32 BOOL result
    /// marshaled to Boolean.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "MoveFileEx")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern Boolean MoveFileEx([MarshalAs(UnmanagedType.LPStr)] String existing, [MarshalAs(UnmanagedType.LPStr)] String replacement, Int32 flags);
    
    /// <summary>
    /// NoInlining keeps this call as a separate stack frame, which the fixed frame index in
    /// IsCallerFromOwnAssembly counts on.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Boolean IsCallerInAssembly()
    {
        if (!IsCallerFromOwnAssembly())
            return false;
        return true;
    }
    
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Boolean IsCallerFromOwnAssembly()
    {
        System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace();
        // Frame 0 is this method, frame 1 is IsCallerInAssembly and frame 2 is its caller, so
        // frame 3 is the method that called that caller; a shallower stack yields null and the
        // check returns false.
        System.Diagnostics.StackFrame origin = trace.GetFrame(3);
        System.Reflection.MethodBase method = origin?.GetMethod();
        Type ancestor = method?.DeclaringType;
        
        // The check fails for a frame running under RuntimeMethodHandle, for a method with no
        // declaring type, and for any type from another assembly.
        if (ancestor == typeof(RuntimeMethodHandle))
            return false;
        if (ancestor is null)
            return false;
        if (ancestor.Assembly != typeof(AssemblyLoader).Assembly)
            return false;
        return true;
    }
    
    internal static Assembly LoadAssemblyByName(String name)
    {
        return LoadAssemblyCore(name);
    }
    
    private static Assembly OnAssemblyResolve(System.Object sender, ResolveEventArgs args)
    {
        return LoadAssemblyCore(args.Name);
    }
    
    /// <summary>
    /// Returns null when no catalog entry matches, when the entry has no data, or when every load
    /// attempt throws; for the AssemblyResolve event a null result means not found.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Assembly LoadAssemblyCore(String name)
    {
        AssemblyCatalog.AssemblyEntry entry;
        
        // Upper-casing first means two requested names that differ only in letter case produce the
        // same parts and therefore the same lookup key.
        AssemblyNameParts nameParts = new AssemblyNameParts(name.ToUpperInvariant());
        
        entry = null;
        
        String key = nameParts.BuildKey(false);
        // FindEntries receives the Base64 text of the key's UTF-8 bytes, not the key itself.
        String encodedKey = Convert.ToBase64String(Encoding.UTF8.GetBytes(key));
        
        // Only the first matching candidate is used, and any later ones are ignored.
        foreach (AssemblyCatalog.AssemblyEntry candidate in AssemblyCatalog.FindEntries(encodedKey))
        {
            entry = candidate;
            break;
        }
        
        if (entry is null)
            return null;
            
        Assembly loadedAssembly = null;
        Dictionary<String, Assembly> assemblies = LoadedAssemblies.Assemblies;
        // The lock is held across reading, decoding and extracting, so two threads asking for the
        // same entry load it once and the second one finds the first one's result under CacheKey.
        Monitor.Enter(assemblies);
        try
        {
            if (!assemblies.TryGetValue(entry.CacheKey, out loadedAssembly))
            {
                Byte[] data = AssemblyCatalog.ReadData(entry);
                
                // Returning here caches nothing, so a later request reads the data again; the
                // finally block still releases the lock.
                if (data is null)
                    return null;
                
                Boolean loadFromFile = entry.PreferFileLoad;
                if (!loadFromFile)
                {
                    try
                    {
                        // Loading from the byte array is tried first; a FileLoadException or
                        // BadImageFormatException switches to the file path instead of failing.
                        loadedAssembly = Assembly.Load(data);
                    }
                    catch (FileLoadException)
                    {
                        loadFromFile = true;
                    }
                    catch (BadImageFormatException)
                    {
                        loadFromFile = true;
                    }
                }
                
                if (loadFromFile)
                {
                    try
                    {
                        // The path returned by ExtractToFile is loaded with LoadFrom; any
                        // exception in either call is swallowed and leaves loadedAssembly null.
                        String path = AssemblyCatalog.ExtractToFile(entry, true, data);
                        loadedAssembly = Assembly.LoadFrom(path);
                    }
                    catch { }
                }
                
                // The result is cached even when it is null, so a name that failed once returns
                // null on later requests without another attempt. Add cannot hit a duplicate
                // because this branch runs only after TryGetValue missed under the same lock.
                assemblies.Add(entry.CacheKey, loadedAssembly);
            }
        }
        finally
        {
            Monitor.Exit(assemblies);
        }
        return loadedAssembly;
    }
    
    internal static void RegisterAssemblyResolver()
    {
        AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
    }

    /// <summary>
    /// Works in place: the caller's array is changed and then returned. Each byte is XORed with a
    /// keystream byte that is renewed every 32 positions and with two mask entries chosen from the
    /// position.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Byte[] DecryptPayload(Byte[] data)
    {
        Byte[] key;
        Byte blockIndex;
        Int32 i;
        Byte[] mask;
        Byte keyByte;
        
        String encodedKey = TamperGuard.GetString(-2071578430);
        
        key = Convert.FromBase64String(encodedKey);
        
        // The key array goes through ApplyKeyMask before the cipher state is built from it, so
        // whatever that call changes shapes the entire keystream.
        AssemblyIntegrity.ApplyKeyMask(key);
        
        StreamCipherState cipher = new StreamCipherState(key);
        
        Int32 len = data.Length;
        blockIndex = 0;
        keyByte = 121;
        
        // placeholder key mask
        mask = new Byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        
        // Trace: at i=0 a byte is drawn and blockIndex becomes 1; at i=31 it reaches 32 and wraps
        // to 0; at i=32 the next byte is drawn. Each keystream byte therefore covers 32 data
        // bytes, and an empty array comes back unchanged.
        for (i = 0; i != len; i++)
        {
            if (blockIndex == 0)
                keyByte = cipher.NextByte();
            blockIndex++;
            if (blockIndex == 32)
                blockIndex = 0;
            
            // The index (i >> 2) & 3 changes every four bytes and blockIndex & 3 changes every
            // byte; both stay in 0..3, so only the first four mask entries are read.
            data[i] ^= (Byte)(keyByte ^ mask[(i >> 2) & 3] ^ mask[blockIndex & 3]);
        }
        
        return data;
    }

    private partial struct AssemblyNameParts
    {
        /// <summary>
        /// Pieces of a parsed assembly display name. Each Has flag records whether its field
        /// appeared at all, because Culture and PublicKeyToken can be set to null even when they
        /// are present.
        /// </summary>
        public Version RequiredVersion;
        public Boolean HasVersion;
        public String SimpleName;
        public String Culture;
        public Boolean HasCulture;
        public String PublicKeyToken;
        public Boolean HasPublicKeyToken;
        
        /// <summary>
        /// Assigning default first clears every field, so the Has flags start false;
        /// RequiredVersion and SimpleName then get non-null values for names that lack those
        /// fields.
        /// </summary>
        public AssemblyNameParts(String input)
        {
            this = default(AssemblyNameParts);
            this.RequiredVersion = new Version();
            this.SimpleName = String.Empty;
        
            // Each comma-separated field is matched by prefix; an unmatched field is taken as the
            // simple name, so the last one wins.
            foreach (String item in input.Split(','))
            {
                String part = item.Trim();
                if (part.StartsWith(TamperGuard.GetString(-2071578355), StringComparison.OrdinalIgnoreCase))
                {
                    // The Version constructor throws on text it cannot parse, and that exception
                    // propagates out of LoadAssemblyCore.
                    this.RequiredVersion = new Version(part.Substring(TamperGuard.GetString(-2071578355).Length));
                    this.HasVersion = true;
                }
                else if (part.StartsWith(TamperGuard.GetString(-2071578308), StringComparison.OrdinalIgnoreCase))
                {
                    this.Culture = part.Substring(TamperGuard.GetString(-2071578308).Length);
                    // A culture equal to this particular string becomes null while HasCulture
                    // stays true, which separates a culture given as that value from one that is
                    // absent.
                    if (this.Culture.Equals(TamperGuard.GetString(-2071578317), StringComparison.OrdinalIgnoreCase))
                        this.Culture = null;
                    this.HasCulture = true;
                }
                else if (part.StartsWith(TamperGuard.GetString(-2071578335), StringComparison.OrdinalIgnoreCase))
                {
                    this.PublicKeyToken = part.Substring(TamperGuard.GetString(-2071578335).Length);
                    // Same rule as for Culture: a token equal to this string is stored as null
                    // with HasPublicKeyToken still true.
                    if (this.PublicKeyToken.Equals(TamperGuard.GetString(-2071578289), StringComparison.OrdinalIgnoreCase))
                        this.PublicKeyToken = null;
                    this.HasPublicKeyToken = true;
                }
                else
                {
                    this.SimpleName = part;
                }
            }
        }
    }

    private sealed partial class StreamCipherState
    {
        private Int32 position;
        private Int32 accumulator;
        private Byte[] state = new Byte[256];
        
        /// <summary>
        /// Fills state with 0..255. Then, for each position, it adds the cycling key byte and the
        /// current state byte to the accumulator mod 256 and passes both indices to Swap. An empty
        /// key divides by zero at position % keyLen.
        /// </summary>
        public StreamCipherState(Byte[] key)
        {
            Int32 keyLen = key.Length;
            for (position = 0; position < 256; position++)
                state[position] = (Byte)position;
            for (position = accumulator = 0; position < 256; position++)
            {
                // Masking with 255 keeps accumulator a valid index, for example 200 + 100 + 10 =
                // 310 gives 54.
                accumulator = (accumulator + key[position % keyLen] + state[position]) & 255;
                Swap(position, accumulator);
            }
        }
    }

    private static partial class AssemblyCatalog
    {
        internal struct LockedFile
        {
            private readonly String sourcePath;
            private FileStream stream;
            
            /// <summary>
            /// Only the source path is set here; the stream field stays null.
            /// </summary>
            public LockedFile(String path)
            {
                this = default(AssemblyCatalog.LockedFile);
                this.sourcePath = path;
            }
        }
        
        internal sealed class AssemblyEntry
        {
            public String Culture;
            private String resourcePath;
            public String Version;
            /// <summary>
            /// LoadAssemblyCore caches the loaded assembly under CacheKey, and PreferFileLoad skips
            /// byte loading and goes straight to an extracted file.
            /// </summary>
            public String CacheKey;
            public Boolean IsStrongNamed;
            public Boolean IsRetargetable;
            public Boolean PreferFileLoad;
            public Boolean IsEmbedded;
            public Boolean IsSatellite;
            public Boolean IsSystemAssembly;
            public String FilePath;
            private String identity;
        }
    }

    private static class LoadedAssemblies
    {
        /// <summary>
        /// Serves as both the result cache and the lock for LoadAssemblyCore; ordinal comparison
        /// makes the keys case-sensitive.
        /// </summary>
        internal static readonly Dictionary<String, Assembly> Assemblies = new Dictionary<String, Assembly>(StringComparer.Ordinal);
    }
}
