/*
 * Computes a file's MD5 digest as lowercase hex. It streams the file in 64 KiB chunks through an
 * incremental hash, then formats the digest with a nibble lookup.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

public static class FileHasher
{
    static string ToHexString(byte[] data)
    {
        var chars = new char[data.Length * 2];

        for (int i = 0; i < data.Length; ++i)
        {
            // Each byte becomes two lowercase digits, high nibble first, so 0xA7 gives 'a' then
            // '7'.
            chars[i * 2] = "0123456789abcdef"[data[i] >> 4];
            chars[i * 2 + 1] = "0123456789abcdef"[data[i] & 0xF];
        }

        return new string(chars);
    }

    public static async Task<string> ComputeFileMd5Async(string filePath, CancellationToken cancellationToken)
    {
        using (var md5 = MD5.Create())
        {
            using (var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 65536,
            FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buf = new byte[65536];
                int readBytes;

                while ((readBytes = await stream.ReadAsync(
                    buf, 0, buf.Length, cancellationToken
                ).ConfigureAwait(false)) > 0)
                {
                    md5.TransformBlock(buf, 0, readBytes, null, 0);
                }
                // The empty final block closes the hash so that Hash is set; an empty file skips
                // the loop and yields the digest of zero bytes.
                md5.TransformFinalBlock(buf, 0, 0);

                return ToHexString(md5.Hash);
            }
        }
    }
}
