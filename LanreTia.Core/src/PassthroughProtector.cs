/*
 * An IDataProtector whose Protect and Unprotect hand back the given array itself, so data
 * round-trips unchanged.
 */
namespace LanreTia.Core;

public sealed class PassthroughProtector : IDataProtector
{
    public static readonly PassthroughProtector Instance = new();
    public byte[] Protect(byte[] plaintext) => plaintext;
    public byte[] Unprotect(byte[] protectedBytes) => protectedBytes;
}
