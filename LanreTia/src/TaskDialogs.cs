using System;
using System.Runtime.InteropServices;
using LanreTia.Core;

namespace LanreTia;

/// <summary>Plain Win32 task dialogs (TaskDialogIndirect).</summary>
internal static class TaskDialogs
{
	private const int TDF_POSITION_RELATIVE_TO_WINDOW = 0x1000;
	private const int TDF_ALLOW_DIALOG_CANCELLATION = 0x8;
	/// <summary>
	/// This is the warning icon resource id, passed in the main icon field.
	/// </summary>
	private const int TD_WARNING_ICON = 65535;

	/// <summary>Shows a Yes/No-style confirmation. Returns true when the "accept" button fires.</summary>
	public static bool Confirm(string title, string body, string deny, string accept, bool acceptIsDefault = false)
	{
		var bDeny = Marshal.StringToCoTaskMemUni(deny);
		var bAccept = Marshal.StringToCoTaskMemUni(accept);
		var buttons = new NativeMethods.TASKDIALOG_BUTTON[2];
		// The IDs are what TaskDialogIndirect reports back; 6 (IDYES) means accept, and no dismissal reports it.
		buttons[0].nButtonID = 7; buttons[0].pszButtonText = bDeny;
		buttons[1].nButtonID = 6; buttons[1].pszButtonText = bAccept;
		// The config holds a pointer to a native array, so each entry is copied at i × entry size.
		// The entries are packed, so on 64-bit each is 12 bytes and the second starts at byte 12.
		var buttonArray = Marshal.AllocCoTaskMem(Marshal.SizeOf<NativeMethods.TASKDIALOG_BUTTON>() * 2);
		for (int i = 0; i < 2; i++)
			Marshal.StructureToPtr(buttons[i], buttonArray + i * Marshal.SizeOf<NativeMethods.TASKDIALOG_BUTTON>(), false);

		// Deny is the default unless the caller asks otherwise, so Enter does not accept by
		// accident.
		var config = new NativeMethods.TASKDIALOGCONFIG
		{
			cbSize = (uint)Marshal.SizeOf<NativeMethods.TASKDIALOGCONFIG>(),
			hwndParent = IntPtr.Zero,
			dwFlags = TDF_ALLOW_DIALOG_CANCELLATION | TDF_POSITION_RELATIVE_TO_WINDOW,
			pszWindowTitle = Marshal.StringToCoTaskMemUni("LanreTia"),
			pszMainInstruction = Marshal.StringToCoTaskMemUni(title),
			pszContent = Marshal.StringToCoTaskMemUni(body),
			pszMainIcon = TD_WARNING_ICON,
			cButtons = 2,
			pButtons = buttonArray,
			nDefaultButton = acceptIsDefault ? 6 : 7,
		};
		// The dialog reads these strings throughout the call, so they are freed only after it
		// returns.
		try
		{
			NativeMethods.TaskDialogIndirect(ref config, out int pressed, IntPtr.Zero, IntPtr.Zero);
			return pressed == 6;
		}
		finally
		{
			Marshal.FreeCoTaskMem(bDeny);
			Marshal.FreeCoTaskMem(bAccept);
			Marshal.FreeCoTaskMem(buttonArray);
			Marshal.FreeCoTaskMem(config.pszWindowTitle);
			Marshal.FreeCoTaskMem(config.pszMainInstruction);
			Marshal.FreeCoTaskMem(config.pszContent);
		}
	}

	public static bool ConfirmDiscard() => Confirm(
		L10n.T("alert-discard-title"),
		L10n.T("alert-discard-body"),
		L10n.T("alert-cancel"),
		L10n.T("alert-discard"));

	/// <summary>
	/// Asks about a lanretia: enroll link: connect for a site already allowed, allow for an unknown
	/// one while unknown sites may be prompted. Returns the message with the answer as its action
	/// ("connect", "allow" or "deny"), or null for a link that cannot be used.
	/// </summary>
	public static EnrollMessage? PromptEnroll(string enrollUrl, OriginTrust trust)
	{
		var message = ParseEnrollLink(enrollUrl);
		if (message is null) { DeskLog.Line("setup ignore invalid link"); return null; }
		var site = OriginNorm.Parse(message.Site)!;
		bool known = trust.IsAllowed(site);
		if (!known && !trust.PromptUnknownOrigins) { DeskLog.Line($"setup ignore origin={site}"); return null; }
		var accept = known ? "connect" : "allow";
		var yes = Confirm(L10n.T($"alert-{accept}-title", site), L10n.T("alert-site-body"), L10n.T("alert-deny"), L10n.T($"alert-{accept}"));
		message.Action = yes ? accept : "deny";
		return message;
	}

	/// <summary>
	/// Reads lanretia://enroll?site=ORIGIN&amp;s=SECRET. Null unless the scheme is lanretia and both
	/// the site and the secret are present.
	/// </summary>
	internal static EnrollMessage? ParseEnrollLink(string link)
	{
		if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != "lanretia") return null;
		var message = new EnrollMessage();
		foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			int eq = pair.IndexOf('=');
			if (eq < 0) continue;
			var value = Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
			if (pair[..eq] == "site") message.Site = value;
			else if (pair[..eq] == "s") message.Secret = value;
		}
		if (OriginNorm.Parse(message.Site) is null || message.Secret.Length == 0) return null;
		return message;
	}
}
