/*
 * Plain holder for a lock token, its owner and an optional timeout in seconds.
 */
namespace LanreTia.Core;

public sealed class LockInfo { public string? Lock { get; set; } public string? Owner { get; set; } public int? TimeoutSeconds { get; set; } }
