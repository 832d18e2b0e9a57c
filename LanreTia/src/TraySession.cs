using LanreTia.Core;

namespace LanreTia;

/// <summary>Read-only tray row for one local session.</summary>
internal sealed record TraySession(
	string SessionId,
	string Filename,
	string OriginHost,
	SessionStatus Status,
	bool Dirty,
	string? LastError,
	bool NeedsRecovery,
	bool HasToken,
	bool IsManual);
