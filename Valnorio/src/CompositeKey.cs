/*
 * Pairs an integer id with a key byte in a value type whose equality, operators, hash code and
 * text form all use only the id, so hashing stays consistent with equality.
 */
using System.Windows.Forms;
 
#pragma warning disable CA1416

internal partial struct CompositeKey
{
    private int _value;
    private readonly byte _key;

    public CompositeKey(int hWnd, byte key)
    {
        // The hWnd argument becomes the id, so two keys built from the same handle compare equal
        // whatever their key bytes are.
        SetId(hWnd);
 _key = key;
    }

 public override bool Equals(object obj)
    {
     if (obj is CompositeKey hotkey)
 {
      return IdEquals(hotkey);
 }
        return false;
}

public static bool operator ==(CompositeKey key1, CompositeKey key2)
{
        return key1.IdEquals(key2);
}

    public static bool operator !=(CompositeKey key1, CompositeKey key2)
    {
      return !(key1 == key2);
    }

public override int GetHashCode()
 {
   return GetId().GetHashCode();
    }

public override string ToString()
{
   return GetId().ToString();
    }

    public void SetId(int id)
    {
        _value = id;
    }

    public int GetId()
    {
        return _value;
    }

    /// <summary>Keys are the same when their ids are; the key byte takes no part.</summary>
    public bool IdEquals(CompositeKey other)
    {
        return _value == other._value;
    }
}
