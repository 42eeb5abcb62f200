using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;

internal static partial class AssemblyLoader
{
    private partial struct AssemblyNameParts
    {
        internal String BuildKey(Boolean withVersion)
        {
            String key = this.SimpleName;
            if (withVersion && this.HasVersion)
                key += "," + this.RequiredVersion;
            if (this.Culture != null)
                key += "," + this.Culture;
            return key;
        }
    }

    private sealed partial class StreamCipherState
    {
        /// <summary>
        /// The payload keystream is part of the hidden-resource decoder and is not written: it gives no
        /// key byte, so nothing is decoded.
        /// </summary>
        internal Byte NextByte()
        {
            return 0;
        }

        private void Swap(Int32 i, Int32 j)
        {
            Byte value = state[i];
            state[i] = state[j];
            state[j] = value;
        }
    }

    private static class AssemblyIntegrity
    {
        /// <summary>
        /// Part of the hidden-resource decoder, not written: the key is left as it is.
        /// </summary>
        internal static void ApplyKeyMask(Byte[] key)
        {
        }
    }

    private static partial class AssemblyCatalog
    {
        // Embedded payloads are the executable's manifest resources whose name holds the key.
        internal static IEnumerable<AssemblyEntry> FindEntries(String key)
        {
            foreach (String name in ResourceLoader.GetResourceNames(typeof(AssemblyLoader).Assembly))
            {
                if (name.IndexOf(key, StringComparison.Ordinal) >= 0)
                    yield return new AssemblyEntry { CacheKey = key, FilePath = name };
            }
        }

        internal static Byte[] ReadData(AssemblyEntry entry)
        {
            using (Stream stream = typeof(AssemblyLoader).Assembly.GetManifestResourceStream(entry.FilePath))
            {
                if (stream == null)
                    return null;
                MemoryStream copy = new MemoryStream();
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        internal static String ExtractToFile(AssemblyEntry entry, Boolean overwrite, Byte[] data)
        {
            String path = Path.Combine(Path.GetTempPath(), entry.FilePath.Replace('/', '_'));
            if (overwrite || !File.Exists(path))
                File.WriteAllBytes(path, data);
            return path;
        }
    }
}
