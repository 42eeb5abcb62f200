/*
 * Downloads a JSON manifest over HTTP and deserializes it into a Manifest, keeping one HttpClient
 * and one serializer for the life of the object; the same HttpClient is handed out for other
 * requests and is released by Dispose.
 */
using System;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using Valnorio.Patcher.Models;

public sealed class ManifestClient : IDisposable
{
    private readonly HttpClient _http;
    private readonly DataContractJsonSerializer _serializer;

    public ManifestClient()
    {
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Valnorio.Patcher/1.0");
        _serializer = new DataContractJsonSerializer(typeof(Manifest));
    }

    public async Task<Manifest> FetchManifestAsync(string url, CancellationToken token)
    {
        using (var response = await _http.GetAsync(url, token).ConfigureAwait(false))
        {
            // A non-success status throws HttpRequestException here, before any of the body is
            // read.
            response.EnsureSuccessStatusCode();
            using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            {
                var manifest = (Manifest)_serializer.ReadObject(stream);
                if (manifest == null)
                {
                    throw new InvalidOperationException("Manifest payload is empty.");
                }

                return manifest;
            }
        }
    }

    /// <summary>
    /// The returned client is owned by this object, so it can no longer be used once Dispose has
    /// run.
    /// </summary>
    public HttpClient GetHttpClient()
    {
        return _http;
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
