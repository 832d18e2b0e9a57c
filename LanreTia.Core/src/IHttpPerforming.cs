/*
 * Declares three request calls: Perform takes an optional byte body, Download takes a destination
 * path, Upload takes a file path; two also return bytes.
 */
namespace LanreTia.Core;

/// <summary>The wire-level calls that <see cref="LocalEditClient"/> makes.</summary>
public interface IHttpPerforming
{
    Task<(byte[], HttpResponseMessage)> Perform(HttpRequestMessage request, byte[]? body, CancellationToken ct = default);
    Task<HttpResponseMessage> Download(HttpRequestMessage request, string destination, CancellationToken ct = default);
    Task<(byte[], HttpResponseMessage)> Upload(HttpRequestMessage request, string file, CancellationToken ct = default);
}
