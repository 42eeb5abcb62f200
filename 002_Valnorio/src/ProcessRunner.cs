using System.Threading.Tasks;

public sealed class ProcessRunner
{
    public Task<string?> CreateThumbnailAsync(TransferState capture, AppSettings settings) => throw new NotImplementedException();
}
