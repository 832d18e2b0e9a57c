namespace LanreTia.Core;

/// <summary>Protects secrets at rest (DPAPI on Windows).</summary>
public interface IDataProtector
{
    byte[] Protect(byte[] plaintext);
    byte[] Unprotect(byte[] protectedBytes);
}
