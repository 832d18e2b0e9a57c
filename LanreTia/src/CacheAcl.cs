/*
 * Replaces the cache folder's access list with a single entry that gives the current user full
 * control, inherited by subfolders and files; any failure is logged and ignored.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using LanreTia.Core;

namespace LanreTia;

/// <summary>Limits the cache folder to the current user, without inherited entries.</summary>
internal static class CacheAcl
{
    public static void RestrictToCurrentUser(string root)
    {
        try
        {
            var dir = new DirectoryInfo(root);
            var security = new DirectorySecurity();
            // Protection blocks entries from parent folders, and not preserving discards those
            // already inherited.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!,
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            dir.SetAccessControl(security);
        }
        catch (Exception e)
        {
            DeskLog.Line($"cache acl: {e.Message}");
        }
    }
}
