/*
 * Carries one enroll-channel message's action, site and secret, each defaulting to empty.
 */
namespace LanreTia.Core;

/// <summary>One message on the enroll channel.</summary>
public sealed class EnrollMessage
{
    public string Action { get; set; } = "";
    public string Site { get; set; } = "";
    public string Secret { get; set; } = "";
}
