using System.Security.Cryptography;
using LanreTia.Core;

namespace LanreTia;

/// <summary>Seals secrets with DPAPI for the current Windows user.</summary>
internal sealed class DpapiProtector : IDataProtector
{
    public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] protectedBytes) => ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
}
