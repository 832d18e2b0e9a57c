/*
 * Plain holder for an entity tag and a content type, either of which may be null.
 */
namespace LanreTia.Core;

public sealed class GetResult { public string? Etag { get; set; } public string? ContentType { get; set; } }
