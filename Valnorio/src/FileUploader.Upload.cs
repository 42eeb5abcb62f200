using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class FileUploader
{
    /// <summary>Percent (0-100) of the request body sent so far.</summary>
    public event Action<double> UploadProgress { add => _progressCallback += value; remove => _progressCallback -= value; }

    /// <summary>
    /// Posts the file, its thumbnail and OCR text to the server, in up to <paramref name="retries"/>
    /// attempts: a failed connection or a server error (5xx) is tried again, a refusal is final.
    /// Never throws; a failure or cancel comes back as an unsuccessful FileShare.
    /// </summary>
    public async Task<FileShare> UploadAsync(string filePath, string? thumbnailPath, AppSettings settings, string? ocrText, int retries, CancellationToken cancellationToken)
    {
        string error = "Upload failed.";
        for (int attempt = 1; attempt <= Math.Max(1, retries); attempt++)
        {
            try
            {
                if (attempt > 1)
                    await Task.Delay(TimeSpan.FromSeconds(attempt - 1), cancellationToken);
                using var form = new MultipartFormDataContent();
                form.Add(new StreamContent(File.OpenRead(filePath)), "file", Path.GetFileName(filePath));
                if (!string.IsNullOrEmpty(thumbnailPath) && File.Exists(thumbnailPath))
                    form.Add(new StreamContent(File.OpenRead(thumbnailPath)), "thumbnail", Path.GetFileName(thumbnailPath));
                if (!string.IsNullOrEmpty(ocrText))
                    form.Add(new StringContent(ocrText), "ocr_text");
                using var request = new HttpRequestMessage(HttpMethod.Post, settings.ServerUrl + "/api/upload")
                {
                    Content = new ProgressHttpContent(form, (sent, total) => _progressCallback?.Invoke(total > 0 ? sent * 100d / total : 0))
                };
                request.Headers.Add("X-API-Key", settings.ApiKey);
                using var response = await _httpClient.SendAsync(request, cancellationToken);
                var json = await response.Content.ReadAsStringAsync(cancellationToken);
                var result = new FileShare(json, $"Unexpected reply from the server ({(int)response.StatusCode} {response.ReasonPhrase}).");
                if (result.Success || (int)response.StatusCode < 500)
                    return result;
                error = result.Error!;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return new FileShare(null, "Upload cancelled.");
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            Console.WriteLine($"Upload attempt {attempt} failed: {error}");
        }
        return new FileShare(null, error);
    }
}
