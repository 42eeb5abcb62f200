/*
 * Unit tests for four helper types against fixed expected outputs. A block cipher is checked
 * against a known vector and a round trip. A key-derivation stream must continue without a seam
 * when it switches routines. An incremental SHA-1 hasher must reset after finishing and copy
 * mid-stream, and a key type's equality must look only at its first value.
 */
using System.Security.Cryptography;
using System.Text;
using Valnorio.Windows;
using Xunit;

namespace Valnorio.Tests;

public class EcbBlockCipherTests
{
    [Fact]
    public void Skip32_MatchesPublishedVectors_AndDecryptsBack()
    {
        var key = Convert.FromHexString("00998877665544332211");
        var plain = Convert.FromHexString("33221100FFFFFFFF");
        using var cipher = new EcbBlockCipher();

        var encrypted = cipher.CreateEncryptor(key, null).TransformFinalBlock(plain, 0, plain.Length);

        // The expected result is 8 bytes, the same length as the input, so the transform adds no
        // padding block.
        Assert.Equal("819D5F1F32FF23B2", Convert.ToHexString(encrypted));
        Assert.Equal(plain, cipher.CreateDecryptor(key, null).TransformFinalBlock(encrypted, 0, encrypted.Length));
    }
}

public class FallbackDeriveBytesTests
{
    [Fact]
    public void GivesRfc2898Bytes_BeforeAndAfterTheSystemRoutineFails()
    {
        byte[] password = Encoding.UTF8.GetBytes("correct horse"), salt = Encoding.UTF8.GetBytes("salt of eight+");
        // The 45 bytes span three 20-byte SHA-1 blocks (20, 20, then 5). The split at 20 falls
        // exactly on a block edge, and the 25 bytes that follow cross into the third block.
        var expected = Rfc2898DeriveBytes.Pbkdf2(password, salt, 1000, HashAlgorithmName.SHA1, 45);
        var derive = new FallbackDeriveBytes(password, salt, 1000);

        Assert.Equal(expected[..20], derive.GetBytes(20));
        derive.GetBytes(0); // Rfc2898DeriveBytes rejects 0: the system routine fails, the managed one takes over
        // After the switch the stream must resume at offset 20, not restart, or these 25 bytes
        // would repeat the start of expected.
        Assert.Equal(expected[20..], derive.GetBytes(25));
        var later = new FallbackDeriveBytes(password, salt, 1000); // the failure is remembered: a later instance goes on its stream too
        Assert.Equal(expected, later.GetBytes(20).Concat(later.GetBytes(25)));
    }
}

public class Sha1HasherTests
{
    /// <summary>
    /// This is 56 bytes; with the 0x80 marker and the 8-byte length the padded message needs 65
    /// bytes, so a second 64-byte block is processed.
    /// </summary>
    private const string TwoBlocks = "abcdbcdecdefdefgefghfghighijhijkijkljklmklmnlmnomnopnopq";
    private const string TwoBlocksDigest = "84983E441C3BD26EBAAE4AA1F95129E5E54670F1";

    private static void Feed(Sha1Hasher hasher, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        hasher.BlockUpdate(bytes, 0, bytes.Length);
    }

    private static string Digest(Sha1Hasher hasher)
    {
        var digest = new byte[20];
        hasher.DoFinal(digest, 0);
        return Convert.ToHexString(digest);
    }

    [Fact]
    public void MatchesPublishedVectors()
    {
        var hasher = new Sha1Hasher();
        Assert.Equal("DA39A3EE5E6B4B0D3255BFEF95601890AFD80709", Digest(hasher));
        Feed(hasher, "abc");
        // Getting the "abc" digest right after an earlier DoFinal shows that DoFinal resets the
        // state to empty.
        Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", Digest(hasher));
        Feed(hasher, TwoBlocks);
        Assert.Equal(TwoBlocksDigest, Digest(hasher));
    }

    [Fact]
    public void Copy_GoesOnFromTheSameState()
    {
        var hasher = new Sha1Hasher();
        Feed(hasher, TwoBlocks[..27]);
        // Both digests must match, so the copy carries the 27 buffered bytes and the length and
        // then changes apart from the original.
        var copy = new Sha1Hasher(hasher);
        Feed(hasher, TwoBlocks[27..]);
        Feed(copy, TwoBlocks[27..]);

        Assert.Equal(TwoBlocksDigest, Digest(hasher));
        Assert.Equal(TwoBlocksDigest, Digest(copy));
    }
}

public class CompositeKeyTests
{
    [Fact]
    public void KeysWithTheSameId_AreEqual()
    {
        var key = new CompositeKey(42, 1);
        var same = new CompositeKey(42, 2);

        Assert.True(key == same);
        Assert.Equal(key, same);
        // The second constructor value differs, yet equality and hashes agree, so only the first
        // value counts.
        Assert.Equal(key.GetHashCode(), same.GetHashCode());
        Assert.True(key != new CompositeKey(43, 1));
    }
}
