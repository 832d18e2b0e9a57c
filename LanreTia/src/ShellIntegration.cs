/*
 * Registers the running executable with the per-user Windows shell: a lanretia: URL handler that
 * passes the clicked link as its argument, a Run entry that starts it at logon, a Start menu
 * shortcut, and an AppUserModelID with a display name and icon. Register runs these steps in
 * order, and an exception escaping one of them skips the rest and is only logged. The shortcut is
 * written through WScript.Shell, then reopened through COM interfaces so the ID can be stored in
 * its property store.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using LanreTia.Core;

namespace LanreTia;

internal static partial class ShellIntegration
{
	public const string Aumid = "com.galvilia.desk";

	/// <summary>
	/// Falls back to the app's exe name in the base directory when the process path is unavailable.
	/// </summary>
	public static string ExePath => Environment.ProcessPath
		?? Path.Combine(AppContext.BaseDirectory, "LanreTia.App.exe");

	public static void Register()
	{
		try
		{
			var exe = ExePath;
			// HKCU\Software\Classes registers the lanretia: scheme per user, without elevation.
			using var cls = Registry.CurrentUser.CreateSubKey(@"Software\Classes\lanretia");
			cls.SetValue("", "URL:LanreTia");
			// The empty "URL Protocol" value is what makes the shell treat this key as a URL
			// scheme.
			cls.SetValue("URL Protocol", "");
			using (var icon = cls.CreateSubKey(@"DefaultIcon"))
			{
				icon.SetValue("", $"\"{exe}\",0");
			}

			using (var cmd = cls.CreateSubKey(@"shell\open\command"))
			{
				// The shell substitutes the link for %1, and the quotes keep a link with spaces as
				// one argument.
				cmd.SetValue("", $"\"{exe}\" \"%1\"");
			}

			using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
			run.SetValue("LanreTia", $"\"{exe}\"");
			WriteStartMenuShortcut(exe);
			// The running process takes the same ID that is stamped into the shortcut and
			// registered below.
			NativeMethods.SetCurrentProcessExplicitAppUserModelID(Aumid);
			RegisterAumidDisplay(exe);
		}
		catch (Exception ex)
		{
			DeskLog.Line("register failed: " + ex.Message);
		}
	}

	private static void WriteStartMenuShortcut(string exe)
	{
		try
		{
			var programs = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Galvilia");
			Directory.CreateDirectory(programs);
			var lnk = Path.Combine(programs, "LanreTia.lnk");
			var shellType = Type.GetTypeFromProgID("WScript.Shell");
			// Without the WScript.Shell COM class, no shortcut is written and TrySetAumid never
			// runs.
			if (shellType is null) return;
			dynamic shell = Activator.CreateInstance(shellType)!;
			dynamic link = shell.CreateShortcut(lnk);
			link.TargetPath = exe;
			link.WorkingDirectory = Path.GetDirectoryName(exe);
			link.IconLocation = exe;
			link.Description = "LanreTia";
			link.Save();
			// The shortcut must already be saved, because TrySetAumid loads it from disk before
			// adding properties.
			TrySetAumid(lnk);
		}
		catch (Exception ex)
		{
			DeskLog.Line("shortcut failed: " + ex.Message);
		}
	}

	[ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IShellLinkW { }

	[ComImport, Guid("0000010b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IPersistFile
	{
		void GetClassID(out Guid pClassID);
		void IsDirty();
		void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
		void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, bool fRemember);
		void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
		void GetCurFile(out nint ppszFileName);
	}

	/// <summary>
	/// Matches the native key layout: a GUID followed by a 32-bit property id.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	private struct PropertyKey
	{
		public Guid Fmtid;
		public uint Pid;
		public PropertyKey(Guid fmtid, uint pid)
		{
			Fmtid = fmtid; Pid = pid;
		}
	}

	[ComImport, Guid("886D8EEB-8CFB-11D0-9D8B-00A0C90A90C7"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	private interface IPropertyStore
	{
		/// <summary>
		/// COM calls go by vtable slot, so these members must keep the native order even where they
		/// go unused.
		/// </summary>
		void GetCount(out uint cProps);
		void GetAt(uint iProp, out PropertyKey pkey);
		void GetValue(ref PropertyKey key, out PropVariant pv);
		void SetValue(ref PropertyKey key, ref PropVariant pv);
		void Commit();
	}

	private static void RegisterAumidDisplay(string exe)
	{
		using var aum = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{Aumid}");
		aum.SetValue("DisplayName", "LanreTia");
		var ico = Path.Combine(
			Path.GetDirectoryName(exe) ?? AppContext.BaseDirectory, "Assets", "AppIcon.ico");
		// If Assets\AppIcon.ico is missing, the exe's own icon is used instead.
		if (!File.Exists(ico)) ico = exe;
		aum.SetValue("IconUri", ico);
	}

	private static void TrySetAumid(string lnk)
	{
		try
		{
			var link = (IShellLinkW)new CShellLink();
			((IPersistFile)link).Load(lnk, 0);
			// Each cast asks the same COM object for another interface.
			var store = (IPropertyStore)link;
			var fmtid = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");
			SetProp(store, new PropertyKey(fmtid, 5), Aumid);
			SetProp(store, new PropertyKey(fmtid, 4), "LanreTia");
			// Commit writes both values into the shortcut object, and the Save that follows writes
			// them to the .lnk file.
			store.Commit();
			((IPersistFile)link).Save(lnk, true);
		}
		catch { }
	}

	private static void SetProp(IPropertyStore store, PropertyKey key, string value)
	{
		var v = new PropVariant(value);
		store.SetValue(ref key, ref v);
		// This frees the string buffer that the constructor allocated, once SetValue has returned.
		v.Dispose();
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct PropVariant : IDisposable
	{
		/// <summary>
		/// The fields mirror the native header: a type tag, three reserved words, then the string
		/// pointer.
		/// </summary>
		private ushort vt;
		private ushort wReserved1, wReserved2, wReserved3;
		private nint p;
		public PropVariant(string value)
		{
			vt = 31; wReserved1 = wReserved2 = wReserved3 = 0;
			p = Marshal.StringToCoTaskMemUni(value);
		}
		public void Dispose()
		{
			if (p != IntPtr.Zero) Marshal.FreeCoTaskMem(p);
			// Clearing p makes a second Dispose do nothing.
			p = IntPtr.Zero;
		}
	}
}
