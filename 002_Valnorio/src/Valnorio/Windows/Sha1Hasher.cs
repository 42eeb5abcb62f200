namespace Valnorio.Windows;

internal sealed partial class Sha1Hasher
{
    private byte[] wordBuffer;

    private int wordBufferOffset;

    private long byteCount;

    private uint h1;

    private uint h2;

    private uint h3;

    private uint h4;

    private uint h5;

    private int wordOffset;

    /// <summary>
    /// Sized for the 80-entry SHA-1 message schedule.
    /// </summary>
    private uint[] words = new uint[80];

    public Sha1Hasher()
    {
        // Collects four input bytes at a time before they form a word.
        wordBuffer = new byte[4];
        Reset();
    }

    /// <summary>
    /// The copy constructor leaves wordBuffer to CopyFrom.
    /// </summary>
    public Sha1Hasher(Sha1Hasher other)
    {
        CopyFrom(other);
    }
}
