/*
 * Frames enrollment messages for the local channel. Encode serializes a message to UTF-8 JSON and
 * puts its byte length in front. Decode reads that length back, checks its bounds, and
 * deserializes exactly that many bytes. Both sides enforce the same 8 KiB payload cap.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace LanreTia.Core;

/// <summary>
/// Length-prefixed JSON framing for enroll IPC messages: a 4-byte little-endian length, then the payload.
/// </summary>
public static class EnrollIpc
{
    public const int MaxBytes = 8 * 1024;

    public static byte[] Encode(EnrollMessage message)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message);
        if (payload.Length > MaxBytes) throw HelperException.Io("enroll message too large");
        var framed = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32LittleEndian(framed, payload.Length);
        Buffer.BlockCopy(payload, 0, framed, 4, payload.Length);
        return framed;
    }

    public static EnrollMessage Decode(byte[] framed)
    {
        if (framed.Length < 4) throw HelperException.Io("short enroll frame");
        // The length is read as a signed value, so a field with the high bit set comes out
        // negative and is rejected. Bytes after 4 + len are ignored.
        var len = BinaryPrimitives.ReadInt32LittleEndian(framed);
        if (len < 0 || len > MaxBytes || framed.Length < 4 + len)
            throw HelperException.Io("bad enroll frame");
        return JsonSerializer.Deserialize<EnrollMessage>(framed.AsSpan(4, len))
            ?? throw HelperException.Io("invalid enroll json");
    }
}
