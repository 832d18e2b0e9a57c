namespace LanreTia.Core;

/// <summary>One file on a site: where it is, what it is called and the ticket that reaches it.</summary>
public sealed record FileLocator(string Origin, string Filename, Uri FileUrl, string Token);
