/*
 * Keeps a temp-files folder under the system temp path, creating it on construction if missing.
 */
using System.IO;

public sealed partial class TempFileStore
{
    private readonly string _directory;

    public TempFileStore()
    {
        _directory = Path.Combine(Path.GetTempPath(), "temp-files");
        Directory.CreateDirectory(_directory);
    }
}
