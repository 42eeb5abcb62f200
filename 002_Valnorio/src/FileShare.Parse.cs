public sealed class ShareDetails
{
    public string? Url { get; set; }
    public string? Thumbnail_Url { get; set; }
    public string? File_Url { get; set; }
    public string? Share_Key { get; set; }
}

public sealed partial class FileShare
{
    private ShareDetails? _root => throw new NotImplementedException();
    public bool Success => throw new NotImplementedException();
    public string? Error => throw new NotImplementedException();
}
