namespace LanreTia.Core;

/// <summary>What went wrong, as carried by <see cref="HelperException.Kind"/>.</summary>
public enum HelperErrorKind
{
    InvalidLaunchUrl,
    InvalidFileUrl,
    Unauthorized,
    Locked,
    Conflict,
    PreconditionFailed,
    Http,
    Unreadable,
    Io,
    InsecureOrigin,
    UnsignedConfig,
    OriginDenied,
}
