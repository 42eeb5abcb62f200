using System;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class FileUploader
{
    public event Action<double> UploadProgress { add => _progressCallback += value; remove => _progressCallback -= value; }
    public Task<FileShare> UploadAsync(string filePath, string? thumbnailPath, AppSettings settings, string? ocrText, int retries, CancellationToken cancellationToken) => throw new NotImplementedException();
}
