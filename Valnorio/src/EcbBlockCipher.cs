/*
 * Implements Skip32, a 32-bit block cipher with an 80-bit key, as a SymmetricAlgorithm.
 * CreateEncryptor and CreateDecryptor hand the key to a stateless BlockTransform. The transform
 * cuts its input into 4-byte blocks and sends each through ProcessBlock. ProcessBlock runs the
 * Feistel rounds, and each round calls G with the key bytes picked by the round number. The IV is
 * ignored, and each block is handled on its own, as ECB mode implies.
 */
using System;
using System.Security.Cryptography;

internal sealed partial class EcbBlockCipher : SymmetricAlgorithm
{
    private static byte[]? s_key;

    public EcbBlockCipher()
    {
        // One block is 32 bits, so every transform call works in 4-byte units.
        LegalBlockSizesValue = [new KeySizes(32, 32, 0)];
        // 10 << 3 is 80 bits, or 10 bytes, which matches the key indexing modulo 10 in G.
        LegalKeySizesValue = [new KeySizes(10 << 3, 10 << 3, 0)];
        BlockSizeValue = 32;
        KeySizeValue = 10 << 3;
        ModeValue = CipherMode.ECB;
        // With no padding, callers must supply whole 4-byte blocks, or TransformBlock throws.
        PaddingValue = PaddingMode.None;
    }

    /// <summary>
    /// The iv argument is never used, because ECB has no chaining.
    /// </summary>
    public override ICryptoTransform CreateDecryptor(byte[]? key, byte[]? iv)
    {
        return new BlockTransform(key, false);
    }

    public override ICryptoTransform CreateEncryptor(byte[]? key, byte[]? iv)
    {
        return new BlockTransform(key, true);
    }

    public override void GenerateIV()
    {
        throw new NotSupportedException();
    }

    public override void GenerateKey()
    {
        throw new NotSupportedException();
    }

    /// <summary>Skipjack's F-table, the byte substitution of the Skip32 round function.</summary>
    private static readonly byte[] FTable =
    [
        0xA3, 0xD7, 0x09, 0x83, 0xF8, 0x48, 0xF6, 0xF4, 0xB3, 0x21, 0x15, 0x78, 0x99, 0xB1, 0xAF, 0xF9,
        0xE7, 0x2D, 0x4D, 0x8A, 0xCE, 0x4C, 0xCA, 0x2E, 0x52, 0x95, 0xD9, 0x1E, 0x4E, 0x38, 0x44, 0x28,
        0x0A, 0xDF, 0x02, 0xA0, 0x17, 0xF1, 0x60, 0x68, 0x12, 0xB7, 0x7A, 0xC3, 0xE9, 0xFA, 0x3D, 0x53,
        0x96, 0x84, 0x6B, 0xBA, 0xF2, 0x63, 0x9A, 0x19, 0x7C, 0xAE, 0xE5, 0xF5, 0xF7, 0x16, 0x6A, 0xA2,
        0x39, 0xB6, 0x7B, 0x0F, 0xC1, 0x93, 0x81, 0x1B, 0xEE, 0xB4, 0x1A, 0xEA, 0xD0, 0x91, 0x2F, 0xB8,
        0x55, 0xB9, 0xDA, 0x85, 0x3F, 0x41, 0xBF, 0xE0, 0x5A, 0x58, 0x80, 0x5F, 0x66, 0x0B, 0xD8, 0x90,
        0x35, 0xD5, 0xC0, 0xA7, 0x33, 0x06, 0x65, 0x69, 0x45, 0x00, 0x94, 0x56, 0x6D, 0x98, 0x9B, 0x76,
        0x97, 0xFC, 0xB2, 0xC2, 0xB0, 0xFE, 0xDB, 0x20, 0xE1, 0xEB, 0xD6, 0xE4, 0xDD, 0x47, 0x4A, 0x1D,
        0x42, 0xED, 0x9E, 0x6E, 0x49, 0x3C, 0xCD, 0x43, 0x27, 0xD2, 0x07, 0xD4, 0xDE, 0xC7, 0x67, 0x18,
        0x89, 0xCB, 0x30, 0x1F, 0x8D, 0xC6, 0x8F, 0xAA, 0xC8, 0x74, 0xDC, 0xC9, 0x5D, 0x5C, 0x31, 0xA4,
        0x70, 0x88, 0x61, 0x2C, 0x9F, 0x0D, 0x2B, 0x87, 0x50, 0x82, 0x54, 0x64, 0x26, 0x7D, 0x03, 0x40,
        0x34, 0x4B, 0x1C, 0x73, 0xD1, 0xC4, 0xFD, 0x3B, 0xCC, 0xFB, 0x7F, 0xAB, 0xE6, 0x3E, 0x5B, 0xA5,
        0xAD, 0x04, 0x23, 0x9C, 0x14, 0x51, 0x22, 0xF0, 0x29, 0x79, 0x71, 0x7E, 0xFF, 0x8C, 0x0E, 0xE2,
        0x0C, 0xEF, 0xBC, 0x72, 0x75, 0x6F, 0x37, 0xA1, 0xEC, 0xD3, 0x8E, 0x62, 0x8B, 0x86, 0x10, 0xE8,
        0x08, 0x77, 0x11, 0xBE, 0x92, 0x4F, 0x24, 0xC5, 0x32, 0x36, 0x9D, 0xCF, 0xF3, 0xA6, 0xBB, 0xAC,
        0x5E, 0x6C, 0xA9, 0x13, 0x57, 0x25, 0xB5, 0xE3, 0xBD, 0xA8, 0x3A, 0x01, 0x05, 0x59, 0x2A, 0x46
    ];

    /// <summary>
    /// Skip32: 24 Feistel rounds over the block's two big-endian 16-bit halves. Decryption runs
    /// the round counter backwards. Input and output may be the same buffer.
    /// </summary>
    private static void ProcessBlock(byte[]? key, byte[] input, int inOff, byte[] output, int outOff, bool encrypt)
    {
        // Encryption uses round numbers 0 through 23 in order. Decryption uses 23 down to 0, so
        // each half-round undoes its mirror from encryption.
        int k = encrypt ? 0 : 23;
        int step = encrypt ? 1 : -1;
        int left = (input[inOff] << 8) | input[inOff + 1];
        int right = (input[inOff + 2] << 8) | input[inOff + 3];

        // There are 12 passes with two half-rounds each, which makes 24 rounds. Each half stays
        // within 16 bits, because G returns two bytes and k is at most 23.
        for (int i = 0; i < 12; i++)
        {
            // The round number itself is XORed in as well as the keyed G output, so each round
            // differs even if key bytes repeat.
            right ^= G(key!, k, left) ^ k;
            k += step;
            left ^= G(key!, k, right) ^ k;
            k += step;
        }

        // The halves are written swapped, right first. This is what lets the same routine, with
        // the counter reversed, invert encryption.
        output[outOff] = (byte)(right >> 8);
        output[outOff + 1] = (byte)right;
        output[outOff + 2] = (byte)(left >> 8);
        output[outOff + 3] = (byte)left;
    }

    /// <summary>
    /// G is a four-step byte-wise Feistel over the 16-bit word w. For round k it uses key bytes 4k
    /// through 4k+3, each taken modulo 10. For example, k = 3 uses key[2], key[3], key[4] and
    /// key[5], since 12, 13, 14 and 15 mod 10 give 2, 3, 4, 5.
    /// </summary>
    private static int G(byte[] key, int k, int w)
    {
        // Both operands are below 256, so the FTable index always stays within the 256-entry
        // table.
        int g1 = FTable[(w & 0xFF) ^ key[4 * k % 10]] ^ (w >> 8);
        int g2 = FTable[g1 ^ key[(4 * k + 1) % 10]] ^ (w & 0xFF);
        int g3 = FTable[g2 ^ key[(4 * k + 2) % 10]] ^ g1;
        int g4 = FTable[g3 ^ key[(4 * k + 3) % 10]] ^ g2;
        return (g3 << 8) | g4;
    }

    /// <summary>
    /// This class holds only the key and the direction, with no per-call state. That is why it
    /// reports CanReuseTransform and accepts many blocks per call.
    /// </summary>
    private sealed class BlockTransform : ICryptoTransform, IDisposable
    {
        private readonly byte[]? _key;
        private readonly bool _encrypt;

        public BlockTransform(byte[]? key, bool encrypt)
        {
            _key = key;
            _encrypt = encrypt;
        }

        public int InputBlockSize => 4;

        public int OutputBlockSize => 4;

        public bool CanTransformMultipleBlocks => true;

        public bool CanReuseTransform => true;

        public void Dispose()
        {
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            // A count that is not a multiple of 4 is rejected rather than partly processed.
            if (inputCount % 4 != 0)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < inputCount; i += 4)
            {
                ProcessBlock(_key, inputBuffer, inputOffset + i, outputBuffer, outputOffset + i, _encrypt);
            }
            return inputCount;
        }

        /// <summary>
        /// The final block gets no padding. An empty input returns an empty array, and a length
        /// that is not a multiple of 4 throws, just as in TransformBlock.
        /// </summary>
        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            var output = new byte[inputCount];
            TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
            return output;
        }
    }
}
