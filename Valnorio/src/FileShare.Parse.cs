using System.Text.Json;

/// <summary>The upload reply: its success flag, message and links.</summary>
public sealed class ShareDetails
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? Url { get; set; }
    public string? Thumbnail_Url { get; set; }
    public string? File_Url { get; set; }
    public string? Share_Key { get; set; }
}

public sealed partial class FileShare
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <param name="rawJson">The server's reply, if one came.</param>
    /// <param name="message">Why the upload failed, when the reply does not say.</param>
    public FileShare(string? rawJson, string? message)
    {
        _rawJson = rawJson;
        _message = message;
    }

    /// <summary>The reply parsed on first use; null when there is none or it is not JSON.</summary>
    private ShareDetails? _root
    {
        get
        {
            if (!_parsed)
            {
                _parsed = true;
                try
                {
                    _details = string.IsNullOrWhiteSpace(_rawJson) ? null : JsonSerializer.Deserialize<ShareDetails>(_rawJson, Options);
                }
                catch (JsonException)
                {
                    _details = null;
                }
            }
            return _details;
        }
    }

    public bool Success => _root?.Success == true;

    public string? Error => Success ? null : _root?.Message ?? _message ?? "The server sent no reply.";
}
