using System;
using System.Security.Cryptography;

/// <summary>PBKDF2 key derivation that switches to a managed implementation when the system one fails.</summary>
internal sealed class FallbackDeriveBytes : DeriveBytes
{
    /// <summary>
    /// Static, so one failure of the system routine sends every later instance straight to the
    /// managed implementation.
    /// </summary>
    private static volatile bool _systemFailed;
    private DeriveBytes? _inner;
    private readonly byte[] _password;
    private readonly byte[] _salt;
    private readonly int _iterations;
    private int _returned;

    public FallbackDeriveBytes(byte[] password, byte[] salt, int iterations)
    {
        _password = password;
        _salt = salt;
        _iterations = iterations;

        if (!_systemFailed)
        {
            try
            {
                _inner = new Rfc2898DeriveBytes(password, salt, iterations);
            }
            catch
            {
                _systemFailed = true;
            }
        }

        // Reached when the system routine failed now or earlier.
        if (_inner == null)
            _inner = new KeyStretcher(password, salt, iterations);
    }

    public override byte[] GetBytes(int cb)
    {
        byte[]? result = null;

        if (!_systemFailed)
        {
            try
            {
                // Same password, salt and iteration count give the same bytes from either
                // implementation, so switching keeps keys stable.
                result = _inner!.GetBytes(cb);
            }
            catch
            {
                _systemFailed = true;
            }
        }

        // A fresh managed instance starts the stream over, so it first skips the bytes the system
        // one already returned; once made, it serves the rest of the stream.
        if (result == null)
        {
            if (_inner is not KeyStretcher)
            {
                _inner = new KeyStretcher(_password, _salt, _iterations);
                if (_returned > 0)
                    _inner.GetBytes(_returned);
            }
            result = _inner.GetBytes(cb);
        }

        _returned += cb;
        return result;
    }

    public override void Reset()
    {
        throw new NotSupportedException();
    }
}
