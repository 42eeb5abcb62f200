/*
 * Derives key bytes from a password by PBKDF2 with HMAC-SHA1. The constructor hashes the two HMAC
 * pads once into saved hasher states, and each HMAC copies one of them into the shared working
 * hasher instead of hashing the pad again. GetBytes hands out bytes from a 20-byte buffer and
 * calls NextBlock whenever the buffer is used up, so consecutive calls continue one stream. Reset
 * starts the stream again at block 1.
 */
using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Valnorio.Windows;

/// <summary>
/// Managed PBKDF2 with HMAC-SHA1 (RFC 2898), the stream Rfc2898DeriveBytes gives for the same
/// password, salt and iteration count.
/// </summary>
internal sealed class KeyStretcher : DeriveBytes
{
    private const int HashSize = 20;
    private const int HmacBlockSize = 64;

    /// <summary>Hasher states after the inner and outer HMAC pads, copied for every HMAC.</summary>
    private readonly Sha1Hasher _innerPadded = new Sha1Hasher();
    private readonly Sha1Hasher _outerPadded = new Sha1Hasher();
    private readonly Sha1Hasher _hasher = new Sha1Hasher();
    private readonly byte[] _salt;
    private readonly int _iterations;
    private readonly byte[] _block = new byte[HashSize];
    /// <summary>
    /// Starts at HashSize so the first GetBytes computes block 1. For example, GetBytes(32) uses
    /// all of block 1 and 12 bytes of block 2, leaving 8 for the next call.
    /// </summary>
    private int _blockUsed = HashSize;
    private uint _blockIndex;

    public KeyStretcher(byte[] password, byte[] salt, int iterations)
    {
        _salt = salt;
        _iterations = iterations;

        byte[] key = password;
        // Keys longer than the 64-byte HMAC block are hashed to 20 bytes first; shorter keys are
        // zero-padded by the copy into pad below.
        if (key.Length > HmacBlockSize)
        {
            key = new byte[HashSize];
            _hasher.BlockUpdate(password, 0, password.Length);
            _hasher.DoFinal(key, 0);
        }

        var pad = new byte[HmacBlockSize];
        key.CopyTo(pad, 0);
        for (int i = 0; i < pad.Length; i++)
            pad[i] ^= 0x36;
        _innerPadded.BlockUpdate(pad, 0, pad.Length);
        // XOR with 0x36 ^ 0x5C (0x6A) cancels the inner pad and applies the outer one in a single
        // pass.
        for (int i = 0; i < pad.Length; i++)
            pad[i] ^= 0x36 ^ 0x5C;
        _outerPadded.BlockUpdate(pad, 0, pad.Length);
    }

    public override byte[] GetBytes(int cb)
    {
        var result = new byte[cb];
        for (int i = 0; i < cb; i++)
        {
            if (_blockUsed == HashSize)
                NextBlock();
            result[i] = _block[_blockUsed++];
        }
        return result;
    }

    public override void Reset()
    {
        _blockIndex = 0;
        _blockUsed = HashSize;
    }

    /// <summary>T(i) = U1 ^ ... ^ Uc, with U1 = HMAC(salt || INT(i)) and Uj = HMAC(Uj-1).</summary>
    private void NextBlock()
    {
        // Sized to hold both the salt plus the 4-byte block number and a 20-byte HMAC; an 8-byte
        // salt needs 12 bytes, so the array gets 20.
        var u = new byte[Math.Max(_salt.Length + 4, HashSize)];
        _salt.CopyTo(u, 0);
        // Blocks are numbered from 1 and written big-endian right after the salt.
        BinaryPrimitives.WriteUInt32BigEndian(u.AsSpan(_salt.Length), ++_blockIndex);
        Hmac(u, _salt.Length + 4, u);
        Array.Copy(u, _block, HashSize);

        for (int i = 1; i < _iterations; i++)
        {
            Hmac(u, HashSize, u);
            for (int j = 0; j < HashSize; j++)
                _block[j] ^= u[j];
        }
        _blockUsed = 0;
    }

    private void Hmac(byte[] input, int length, byte[] output)
    {
        // Restoring the saved pad state means each HMAC hashes only the message and the inner
        // digest.
        _hasher.CopyFrom(_innerPadded);
        _hasher.BlockUpdate(input, 0, length);
        _hasher.DoFinal(output, 0);
        _hasher.CopyFrom(_outerPadded);
        _hasher.BlockUpdate(output, 0, HashSize);
        _hasher.DoFinal(output, 0);
    }
}
