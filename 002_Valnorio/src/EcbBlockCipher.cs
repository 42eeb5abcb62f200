using System;
using System.Security.Cryptography;

internal sealed partial class EcbBlockCipher : SymmetricAlgorithm
{
    private static byte[]? s_key;

    public EcbBlockCipher()
    {
        // Block size is 32 bits, matching the 4-byte blocks the transform processes.
        LegalBlockSizesValue = [new KeySizes(32 << 0, 32 << 0, 0 << 0)];
        // Key size is fixed at 80 bits, a 10-byte key.
        LegalKeySizesValue = [new KeySizes(10 << 3, 10 << 3, 0 << 0)];
        BlockSizeValue = 32 << 0;
        KeySizeValue = 10 << 3;
        ModeValue = CipherMode.ECB;
        PaddingValue = PaddingMode.None;
    }

    /// <summary>
    /// The IV is ignored because the mode is ECB; each 4-byte block is handled independently.
    /// </summary>
    public override ICryptoTransform CreateDecryptor(byte[]? key, byte[]? iv)
    {
        var x_key = key;
        return new BlockTransform(x_key, false);
    }

    public override ICryptoTransform CreateEncryptor(byte[]? key, byte[]? iv)
    {
        var x_key = key;
        return new BlockTransform(x_key, true);
    }

    public override void GenerateIV()
    {
        throw new NotSupportedException();
    }

    public override void GenerateKey()
    {
        throw new NotSupportedException();
    }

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

        /// <summary>
        /// No state is kept between blocks, so the same transform can be reused.
        /// </summary>
        public bool CanReuseTransform => true;

        public void Dispose()
        {
        }

        public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            // Input must be a whole number of 4-byte blocks; with no padding, a partial block
            // throws instead of being padded.
            if (inputCount % 4 != 0)
                throw new ArgumentOutOfRangeException();

            for (int i = 0; i < inputCount; i += 4)
            {
                ProcessBlock(_key, inputBuffer, inputOffset + i, outputBuffer, outputOffset + i, _encrypt);
            }
            return inputCount;
        }

        /// <summary>
        /// The final block gets no padding, so it must also be a multiple of 4 bytes; an empty
        /// input returns an empty array.
        /// </summary>
        public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
        {
            var output = new byte[inputCount];
            TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
            return output;
        }
    }
}
