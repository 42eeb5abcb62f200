/*
 * Computes SHA-1 digests from input fed in pieces. Bytes gather into four-byte big-endian words,
 * and every sixteen words run one compression that folds into the state words h1 to h5. DoFinal
 * pads, adds the bit length, writes the digest and resets, so one instance can hash message after
 * message. CopyFrom clones a mid-message state so the copy can finish on its own.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;

namespace Valnorio.Windows;

internal sealed partial class Sha1Hasher
{
    /// <summary>
    /// Holds the bytes of a word not yet complete; wordBufferOffset counts them.
    /// </summary>
    private byte[] wordBuffer;

    private int wordBufferOffset;

    private long byteCount;

    private uint h1;

    private uint h2;

    private uint h3;

    private uint h4;

    private uint h5;

    /// <summary>
    /// Next free slot among words 0 to 15; reaching 16 runs ProcessBlock.
    /// </summary>
    private int wordOffset;

    /// <summary>
    /// Slots 0 to 15 hold the current block; 16 to 79 are the schedule filled in ProcessBlock.
    /// </summary>
    private uint[] words = new uint[80];

    public Sha1Hasher()
    {
        wordBuffer = new byte[4];
        Reset();
    }

    /// <summary>
    /// words already exists from its initializer, so CopyFrom can copy into it.
    /// </summary>
    public Sha1Hasher(Sha1Hasher other)
    {
        CopyFrom(other);
    }

    /// <summary>Returns to the SHA-1 initial state, with no input taken.</summary>
    public void Reset()
    {
        byteCount = 0;
        wordBufferOffset = 0;
        Array.Clear(wordBuffer);
        h1 = 0x67452301;
        h2 = 0xEFCDAB89;
        h3 = 0x98BADCFE;
        h4 = 0x10325476;
        h5 = 0xC3D2E1F0;
        wordOffset = 0;
        Array.Clear(words);
    }

    /// <summary>Takes the whole state of another hasher, so this one goes on from where it is.</summary>
    [MemberNotNull(nameof(wordBuffer))]
    public void CopyFrom(Sha1Hasher other)
    {
        wordBuffer = (byte[])other.wordBuffer.Clone();
        wordBufferOffset = other.wordBufferOffset;
        byteCount = other.byteCount;
        h1 = other.h1;
        h2 = other.h2;
        h3 = other.h3;
        h4 = other.h4;
        h5 = other.h5;
        wordOffset = other.wordOffset;
        Array.Copy(other.words, words, words.Length);
    }

    public void Update(byte input)
    {
        wordBuffer[wordBufferOffset++] = input;
        if (wordBufferOffset == wordBuffer.Length)
        {
            ProcessWord(wordBuffer, 0);
            wordBufferOffset = 0;
        }
        byteCount++;
    }

    public void BlockUpdate(byte[] input, int offset, int length)
    {
        for (int i = 0; i < length; i++)
            Update(input[offset + i]);
    }

    /// <summary>Pads, writes the 20-byte digest at offset and resets for the next message.</summary>
    public int DoFinal(byte[] output, int offset)
    {
        // Taken before padding, because the Update calls below also raise byteCount; 3 bytes give
        // 24 bits.
        long bitLength = byteCount << 3;
        Update(0x80);
        // Zero bytes complete the word holding 0x80.
        while (wordBufferOffset != 0)
            Update(0);
        // The length needs slots 14 and 15. A 56-byte message pads to 15 words, so that block is
        // closed with zeros and the length goes in a fresh one.
        if (wordOffset > 14)
            ProcessBlock();
        words[14] = (uint)(bitLength >> 32);
        words[15] = (uint)bitLength;
        ProcessBlock();

        // The output must have 20 bytes free from offset, or AsSpan throws.
        var digest = output.AsSpan(offset, 20);
        BinaryPrimitives.WriteUInt32BigEndian(digest, h1);
        BinaryPrimitives.WriteUInt32BigEndian(digest[4..], h2);
        BinaryPrimitives.WriteUInt32BigEndian(digest[8..], h3);
        BinaryPrimitives.WriteUInt32BigEndian(digest[12..], h4);
        BinaryPrimitives.WriteUInt32BigEndian(digest[16..], h5);
        Reset();
        return 20;
    }

    private void ProcessWord(byte[] input, int offset)
    {
        words[wordOffset] = BinaryPrimitives.ReadUInt32BigEndian(input.AsSpan(offset));
        if (++wordOffset == 16)
            ProcessBlock();
    }

    private void ProcessBlock()
    {
        // Each schedule word is the XOR of four earlier words, rotated left by one.
        for (int i = 16; i < 80; i++)
            words[i] = uint.RotateLeft(words[i - 3] ^ words[i - 8] ^ words[i - 14] ^ words[i - 16], 1);

        uint a = h1, b = h2, c = h3, d = h4, e = h5;
        for (int i = 0; i < 80; i++)
        {
            // Function and constant change every 20 steps: choose, parity, majority, parity.
            uint f = i < 20 ? ((b & c) | (~b & d)) + 0x5A827999
                : i < 40 ? (b ^ c ^ d) + 0x6ED9EBA1
                : i < 60 ? ((b & c) | (b & d) | (c & d)) + 0x8F1BBCDC
                : (b ^ c ^ d) + 0xCA62C1D6;
            uint t = uint.RotateLeft(a, 5) + f + e + words[i];
            e = d;
            d = c;
            c = uint.RotateLeft(b, 30);
            b = a;
            a = t;
        }

        h1 += a;
        h2 += b;
        h3 += c;
        h4 += d;
        h5 += e;
        wordOffset = 0;
        // Only slots 0 to 15 are cleared, which is what DoFinal's padding relies on when it leaves
        // slots unwritten.
        Array.Clear(words, 0, 16);
    }
}
