namespace LanreTia.Core;

public enum SessionStatus { Open, Uploaded, NeedsTicket, Conflict, Error }

/// <summary>One local edit of one file, as kept on disk between runs.</summary>
public sealed record SessionState
{
    public string SessionId { get; set; } = "";
    public string Filename { get; set; } = "";
    public string OriginHost { get; set; } = "";
    public Uri? FileUrl { get; set; }
    public string? Token { get; set; }
    public string? LockId { get; set; }
    public string? Etag { get; set; }
    /// <summary>SHA-256 of the content the server last had from us (downloaded or uploaded).</summary>
    public string? UploadedHash { get; set; }
    public SessionStatus Status { get; set; }
    public bool Dirty { get; set; }
    public string? LastError { get; set; }
    public bool NeedsRecovery { get; set; }
    /// <summary>The editor has closed (or editing was completed); a later successful retry finishes the session.</summary>
    public bool EditorClosed { get; set; }
    public DateTimeOffset? LastUploadedAt { get; set; }

    /// <summary>Names the session in the log without its URL or ticket.</summary>
    public string LogLabel => $"{SessionId} {OriginHost}/{Filename}";
}

/// <summary>A copy of a session's state with where its local file lives.</summary>
public sealed record SessionSnapshot(SessionState State, string Directory, string FilePath);
