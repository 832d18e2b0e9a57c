/*
 * Sends requests through one HttpClient, created with a 60-second timeout when none is supplied.
 * Perform buffers both bodies in memory, Download streams a successful response into a file, and
 * Upload streams a local file as the request body. Each returns the response so the caller can
 * inspect status and headers.
 */
using System.Net.Http.Headers;

namespace LanreTia.Core;

public sealed class HttpClientPerforming : IHttpPerforming
{
    private readonly HttpClient _http;
    public HttpClientPerforming(HttpClient? http = null) => _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

    public async Task<(byte[], HttpResponseMessage)> Perform(HttpRequestMessage request, byte[]? body, CancellationToken ct = default)
    {
        // With a null body, the request keeps whatever content it already carries.
        if (body is not null) request.Content = new ByteArrayContent(body);
        var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return (data, response);
    }

    public async Task<HttpResponseMessage> Download(HttpRequestMessage request, string destination, CancellationToken ct = default)
    {
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // A non-success status writes no file and returns the response untouched, so callers must
        // check the status themselves.
        if (response.IsSuccessStatusCode)
        {
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // FileMode.Create truncates any existing file at the destination.
            await using var file = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
            await stream.CopyToAsync(file, ct).ConfigureAwait(false);
        }
        return response;
    }

    public async Task<(byte[], HttpResponseMessage)> Upload(HttpRequestMessage request, string file, CancellationToken ct = default)
    {
        // These share flags let other processes keep the file open, write to it or delete it while
        // it is being read.
        await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        request.Content = new StreamContent(stream);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        var data = await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return (data, response);
    }
}
