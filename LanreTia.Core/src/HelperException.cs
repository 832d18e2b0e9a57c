/*
 * One exception type carries every helper failure, tagged by a kind, so callers can branch on Kind
 * and the extra fields. The constructor is private, so instances come from the static factories.
 * Each factory sets the message text and just the fields its kind uses.
 */
namespace LanreTia.Core;

public sealed class HelperException : Exception
{
    public HelperErrorKind Kind { get; }
    public string Detail { get; }
    public string? Owner { get; }
    public string? LockId { get; }
    public int HttpStatus { get; }
    /// <summary>
    /// Fields left unset keep their defaults: Detail is empty, Owner and LockId are null, and
    /// HttpStatus is 0.
    /// </summary>
    private HelperException(HelperErrorKind kind, string message, string detail = "", string? owner = null, string? lockId = null, int httpStatus = 0) : base(message) { Kind = kind; Detail = detail; Owner = owner; LockId = lockId; HttpStatus = httpStatus; }
    public static HelperException InvalidLaunchUrl(string s) => new(HelperErrorKind.InvalidLaunchUrl, "invalid launch URL: " + s, detail: s);
    public static HelperException InvalidFileUrl(string s) => new(HelperErrorKind.InvalidFileUrl, "invalid file URL: " + s, detail: s);
    public static HelperException Unauthorized() => new(HelperErrorKind.Unauthorized, "401 ticket expired");
    /// <summary>
    /// With no known owner, the message uses generic wording while Owner itself stays null.
    /// </summary>
    public static HelperException Locked(string? owner, string? lockId) => new(HelperErrorKind.Locked, "locked by " + (owner ?? "another client"), owner: owner, lockId: lockId);
    public static HelperException Conflict() => new(HelperErrorKind.Conflict, "conflict");
    public static HelperException PreconditionFailed() => new(HelperErrorKind.PreconditionFailed, "412 server revision changed");
    /// <summary>
    /// For example, Http(503, "busy") gives the message "HTTP 503 busy", Detail "busy" and
    /// HttpStatus 503.
    /// </summary>
    public static HelperException Http(int code, string msg) => new(HelperErrorKind.Http, $"HTTP {code} {msg}", detail: msg, httpStatus: code);
    public static HelperException Unreadable() => new(HelperErrorKind.Unreadable, "file not readable");
    public static HelperException Io(string s) => new(HelperErrorKind.Io, s, detail: s);
    public static HelperException InsecureOrigin(string s) => new(HelperErrorKind.InsecureOrigin, "insecure origin: " + s, detail: s);
    public static HelperException UnsignedConfig() => new(HelperErrorKind.UnsignedConfig, "Galvilia config signature missing or invalid");
    public static HelperException OriginDenied(string s) => new(HelperErrorKind.OriginDenied, "origin not allowed: " + s, detail: s);
}
