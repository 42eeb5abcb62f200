/*
 * Wraps an HttpClient that has a ten-minute timeout and is disposed with the uploader, plus a
 * nested content type that reports upload progress. The wrapper copies the inner content's headers
 * and reads the whole body into memory. It then writes the body to the request stream in 8192-byte
 * chunks and passes the bytes sent so far and the total to the callback after each chunk.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

public sealed partial class FileUploader : IDisposable
{
    private readonly HttpClient _httpClient;
    private Action<double> _progressCallback;

    public FileUploader()
    {
_httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public void Dispose() => _httpClient?.Dispose();

    private sealed class ProgressHttpContent : HttpContent
    {
        private readonly HttpContent _innerContent;
        private readonly Action<long, long> _progressCallback;

        public ProgressHttpContent(HttpContent content, Action<long, long> progressCallback)
        {
    _innerContent = content;
   _progressCallback = progressCallback;
            foreach (var header in content.Headers)
{
      Headers.TryAddWithoutValidation(header.Key, header.Value);
}
        }

        protected override Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context)
   {
    return SerializeToStreamAsync(stream, context, CancellationToken.None);
        }

        protected override async Task SerializeToStreamAsync(Stream stream, System.Net.TransportContext? context, CancellationToken ct)
      {
  byte[] data = await _innerContent.ReadAsByteArrayAsync(ct);
long totalBytes = data.Length;
       long uploaded = 0;

            int bufferSize = 8192;
       for (int i = 0; i < totalBytes; i += bufferSize)
    {
     // The last chunk is whatever remains: a 20000-byte body is written as 8192, 8192, then 3616
     // bytes.
     int chunkToWrite = Math.Min(bufferSize, (int)(totalBytes - i));
           await stream.WriteAsync(data.AsMemory(i, chunkToWrite), ct);
            uploaded += chunkToWrite;
  _progressCallback?.Invoke(uploaded, totalBytes);
   }
        }

  protected override bool TryComputeLength(out long length)
        {
    // When the inner content has no Content-Length, -1 is used and the method returns false, which
    // reports the length as unknown.
    length = _innerContent.Headers.ContentLength ?? -1;
return length != -1;
        }
    }
}
