/*
 * Carries an enrollment message from a second process to the process already running in the same
 * Windows session, over a named pipe. Send encodes one message and writes it on a fresh
 * connection. The running process creates the server with CreateServer and reads one
 * length-prefixed frame with Read, which rebuilds the whole frame before decoding it.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using LanreTia.Core;

namespace LanreTia;

/// <summary>Second EXE → running instance: connect verb over a named pipe.</summary>
internal static class InstanceIpc
{
    /// <summary>
    /// Suffixing the session id keeps processes in different logon sessions on separate pipes.
    /// </summary>
    public static string PipeName => $"com.galvilia.desk.{Process.GetCurrentProcess().SessionId}";

    public static NamedPipeServerStream CreateServer()
    {
        var security = new PipeSecurity();
        var user = WindowsIdentity.GetCurrent().User!;
        // The ACL holds only this allow rule, for the current user's SID.
        security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl,
            AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.In,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            8196,
            8196,
            security);
    }

    public static void Send(EnrollMessage message)
    {
        using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
        // Throws if no server accepts the connection within 5000 ms.
        client.Connect(timeout: 5000);
        var payload = EnrollIpc.Encode(message);
        client.Write(payload);
        client.Flush();
    }

    public static EnrollMessage? Read(NamedPipeServerStream server)
    {
        var header = new byte[4];
        if (!ReadExact(server, header))
        {
            return null;
        }
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Rejects a bad length before allocating: header bytes FF FF FF FF read as -1 and return
        // null.
        if (length < 0 || length > EnrollIpc.MaxBytes)
        {
            return null;
        }
        var body = new byte[length];
        if (!ReadExact(server, body))
        {
            return null;
        }
        // Decode receives the 4-byte length header plus the body, as one frame.
        var frame = new byte[4 + length];
        header.CopyTo(frame, 0);
        body.CopyTo(frame, 4);
        return EnrollIpc.Decode(frame);
    }

    private static bool ReadExact(Stream stream, byte[] buffer)
    {
        var got = 0;
        while (got < buffer.Length)
        {
            // Read may return fewer bytes than asked for, so this loops; a return of 0 means the
            // writer closed early, which gives false.
            var n = stream.Read(buffer, got, buffer.Length - got);
            if (n <= 0)
            {
                return false;
            }
            got += n;
        }
        return true;
    }
}
