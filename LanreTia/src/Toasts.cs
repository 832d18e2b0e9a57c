/*
 * Shows two-line toast notifications and raises one static event when any toast is activated.
 * Register must succeed before Show does anything, because the _registered flag gates both Show
 * and Unregister. An unsupported platform or a failed registration leaves the flag false and is
 * only logged.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Windows.AppNotifications;
using LanreTia.Core;

namespace LanreTia;

/// <summary>Toast notifications through AppNotificationManager.</summary>
internal static class Toasts
{
	private static readonly AppNotificationManager Manager = AppNotificationManager.Default;
	private static bool _registered;

	public static event Action? Activated;

	public static void Register()
	{
		if (_registered) return;
		try
		{
			if (!AppNotificationManager.IsSupported())
			{
				DeskLog.Line("toast unavailable: AppNotificationManager is not supported");
				return;
			}

			// The invoke handler must be attached before Register, and only once however often
			// Register runs. Every invocation raises Activated, whatever the arguments are.
			Manager.NotificationInvoked -= OnInvoked;
			Manager.NotificationInvoked += OnInvoked;
			var iconPath = Path.Combine(
				AppContext.BaseDirectory, "Assets", "AppIcon.ico");
			Manager.Register("LanreTia", new Uri(iconPath));
			// The flag is set only after Register returns, so a call that throws can be retried
			// later.
			_registered = true;
		}
		catch (Exception ex)
		{
			DeskLog.Line("toast register: " + ex.Message);
		}
	}

	private static void OnInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args) => Activated?.Invoke();

	public static void Show(string title, string body)
	{
		if (!_registered)
		{
			DeskLog.Line("notification skipped: not registered");
			return;
		}
		try
		{
			// Title and body go into element content, so only &, < and > are escaped.
			var payload = $"<toast launch=\"focus-manual\"><visual><binding template=\"ToastGeneric\"><text>{Escape(title)}</text><text>{Escape(body)}</text></binding></visual></toast>";
			Manager.Show(new AppNotification(payload));
		}
		catch (Exception ex)
		{
			DeskLog.Line("notification failed: " + ex.Message);
		}
	}

	public static void Unregister()
	{
		if (!_registered) return;
		// The flag is cleared in the finally block, so Register can run again even after a failed
		// unregister.
		try { Manager.Unregister(); }
		catch (Exception ex) { DeskLog.Line("toast unregister: " + ex.Message); }
		finally { _registered = false; }
	}

	private static string Escape(string s) =>
		s.Replace("&", "&amp;", StringComparison.Ordinal)
		 .Replace("<", "&lt;", StringComparison.Ordinal)
		 .Replace(">", "&gt;", StringComparison.Ordinal);
}
