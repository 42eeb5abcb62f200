using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Upload result exposing the links of the stored file.</summary>
public sealed partial class FileShare
{
    /// <summary>
    /// Parse state and cached values for the upload response; the URL properties read from the
    /// parsed root and fall back to empty when it is absent.
    /// </summary>
    private bool _parsed;
    private string? _rawJson;
    private ShareDetails? _details;
    private string? _message;

    /// <summary>Public URL to the stored file; otherwise empty.</summary>
    public string Url => _root?.Url ?? string.Empty;

    /// <summary>Thumbnail URL when one is present; otherwise empty.</summary>
    public string ThumbnailUrl => _root?.Thumbnail_Url ?? string.Empty;

    /// <summary>Storage URL of the file; otherwise empty.</summary>
    public string FileUrl => _root?.File_Url ?? string.Empty;

    /// <summary>Share key for protected links; otherwise empty.</summary>
    public string ShareKey => _root?.Share_Key ?? string.Empty;
}
