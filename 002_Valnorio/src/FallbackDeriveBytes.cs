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

        // A fresh managed instance restarts the stream, so bytes already returned by the system
        // one are produced again.
        if (result == null)
        {
            _inner = new KeyStretcher(_password, _salt, _iterations);
            result = _inner.GetBytes(cb);
        }

        return result;
    }

    public override void Reset()
    {
        throw new NotSupportedException();
    }
}
