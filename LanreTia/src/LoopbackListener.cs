/*
 * Serves local HTTP requests on the loopback address, port 17891. Start binds the socket and
 * launches a background accept loop. Each accepted connection is read, parsed and answered by
 * LoopbackHandler on its own task. Dispose cancels the loop and stops the socket.
 */
using System.Net;
using System.Net.Sockets;
using LanreTia.Core;

namespace LanreTia;

/// <summary>Minimal loopback-only listener for /status and /open.</summary>
internal sealed class LoopbackListener : IDisposable
{
    private readonly LoopbackHandler _handler;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;

    public LoopbackListener(LoopbackHandler handler)
    {
        _handler = handler;
    }

    public bool Start()
    {
        try
        {
            // ExclusiveAddressUse stops another socket from binding this port alongside this one.
            // A bind conflict throws here, and Start logs it and returns false.
            _listener = new TcpListener(IPAddress.Loopback, 17891)
            {
                ExclusiveAddressUse = true,
            };
            _listener.Start();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            _ = Task.Run(() => AcceptLoop(token), token);
            return true;
        }
        catch (Exception ex)
        {
            DeskLog.Line($"loopback bind failed: {ex.Message}");
            return false;
        }
    }

    private async Task AcceptLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _listener != null)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Other accept errors skip to the next iteration instead of ending the loop.
                continue;
            }
            _ = Task.Run(() => HandleClient(client), token);
        }
    }

    private void HandleClient(TcpClient client)
    {
        using (client)
        using (var stream = client.GetStream())
        {
            // The 5000 ms limits stop a stalled client from holding its task indefinitely on a
            // read or write.
            stream.ReadTimeout = 5000;
            stream.WriteTimeout = 5000;
            // When no complete message can be read, the connection closes without any response.
            if (!LoopbackHttp.TryReadMessage(stream, out var bytes))
            {
                return;
            }

            HttpRequestView request;
            try
            {
                request = LoopbackHttp.Parse(bytes);
            }
            catch
            {
                // A request that fails to parse gets a 400 with a JSON body and never reaches the
                // handler.
                var bad = new HttpResponseView
                {
                    Status = 400,
                    Body = "{\"ok\":false}"u8.ToArray(),
                };
                bad.Headers["Content-Type"] = "application/json";
                stream.Write(bad.ToBytes());
                return;
            }

            var response = _handler.Handle(request);
            stream.Write(response.ToBytes());
        }
    }

    public void Dispose()
    {
        _cts?.Cancel();
        // Stopping the listener ends any pending accept. Cancelling first means the loop condition
        // fails even when the interrupted accept throws something other than
        // OperationCanceledException.
        _listener?.Stop();
        _cts?.Dispose();
    }
}
