/*
 * Wraps a ClientWebSocket for a text protocol. Connect opens the socket within 12 seconds and
 * starts a background loop. The loop reassembles each text message, caps it at MaxPacketBytes and
 * queues it in a TownSocketInbox, which the main thread drains through TryRead. Send serialises
 * writes with a semaphore. Errors, close frames and overflows go through Fail, which keeps the
 * first reason and aborts the socket; callers read Failure, Diagnostic and CanReconnect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Quarador.Town;

/// <summary>Bounded WebSocket text transport that queues each complete text message for the main thread.</summary>
public sealed class TownSocket : IDisposable
{
    public const int MaxPacketBytes = 2 * 1024 * 1024;
    public bool Connected => !disposed && socket.State == WebSocketState.Open;
    public string Failure => failure;
    public string Diagnostic { get; private set; }
    /// <summary>
    /// Seconds since connecting or since the last complete message. The receive task writes the
    /// timestamp, hence the volatile read.
    /// </summary>
    public double ReceiveAgeSeconds => clock.Elapsed.TotalSeconds - Volatile.Read(ref lastReceive);
    public int PendingMessages => messages.Count;
    public bool CanReconnect { get; private set; } = true;
    public bool TryRead(out string message) => messages.TryRead(out message);
    private readonly ClientWebSocket socket = new();
    private readonly CancellationTokenSource lifetime = new();
    private readonly SemaphoreSlim writer = new(1, 1);
    private readonly TownSocketInbox messages = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private double lastReceive;
    private volatile bool disposed;
    private volatile string failure;

    public async Task Connect(Uri uri)
    {
        try
        {
            // The linked source cancels on the 12 s timeout or on Dispose; either cancellation is
            // reported as a timeout.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(12));
                await socket.ConnectAsync(uri, timeout.Token).ConfigureAwait(false);
                Volatile.Write(ref lastReceive, clock.Elapsed.TotalSeconds);
            }
            // Not awaited; Receive catches its own exceptions and reports them through Fail.
            _ = Receive();
        }
        catch (Exception exception)
        {
            Fail(exception is OperationCanceledException ? "Connection timed out." : "Unable to connect to the world server.",
                "connect:" + exception.GetType().Name);
        }
    }

    public async Task Send(string json)
    {
        if (!Connected) return;
        // Release happens only after WaitAsync succeeds, because a cancelled wait throws before
        // acquiring.
        bool acquired = false;
        try
        {
            // Allows one send at a time. Connected is checked again after the wait because the
            // socket may have failed meanwhile.
            await writer.WaitAsync(lifetime.Token).ConfigureAwait(false);
            acquired = true;
            if (!Connected) return;
            byte[] body = Encoding.UTF8.GetBytes(json);
            await socket.SendAsync(new ArraySegment<byte>(body), WebSocketMessageType.Text,
                endOfMessage: true, lifetime.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        { Fail("World connection interrupted.", "send:" + exception.GetType().Name); }
        finally { if (acquired) writer.Release(); }
    }

    private async Task Receive()
    {
        // One buffer serves every read, and the fragments of each message collect in a fresh
        // stream until EndOfMessage.
        byte[] buffer = new byte[8192];
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                using var packet = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime.Token)
                        .ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        int? closeStatus = (int?)result.CloseStatus;
                        // A close without a status gives null, which still allows reconnecting.
                        CanReconnect = ReconnectAfterClose(closeStatus);
                        Fail(CloseMessage(closeStatus, result.CloseStatusDescription),
                            "close:" + closeStatus + ":" + SafeCloseDescription(result.CloseStatusDescription));
                        return;
                    }
                    // Binary frames, or messages over 2 MiB, end the connection without reconnect.
                    // A message of exactly MaxPacketBytes passes, and one more byte fails.
                    if (result.MessageType != WebSocketMessageType.Text
                        || packet.Length + result.Count > MaxPacketBytes)
                    {
                        CanReconnect = false;
                        Fail("Invalid world response. Reopen Characters.", "invalid_packet:size_or_type");
                        return;
                    }
                    packet.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                Volatile.Write(ref lastReceive, clock.Elapsed.TotalSeconds);
                // A full inbox ends the connection rather than dropping a message; CanReconnect is
                // left unchanged.
                if (!messages.Enqueue(Encoding.UTF8.GetString(packet.ToArray())))
                {
                    Fail("Client fell behind the world. Reconnecting…",
                        "client_backlog:messages=" + messages.Count + ",bytes=" + messages.Bytes);
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            Fail("World connection interrupted.", "receive:" + exception.GetType().Name + (exception is WebSocketException socketException
                ? ":" + socketException.WebSocketErrorCode + ":" + SafeCloseDescription(socketException.Message) : ""));
        }
    }

    /// <summary>
    /// Only codes 4001 to 4004 block reconnecting.
    /// </summary>
    public static bool ReconnectAfterClose(int? code) => code is not (4001 or 4002 or 4003 or 4004);

    public static string CloseMessage(int? code, string description = null)
    {
        // 1001 counts as a restart only with this exact description; otherwise it gets the default
        // message.
        if (code == 1001 && description == "Town restarting")
            return "World server restarting. Reconnecting…";
        return code switch
        {
            4001 => "Session expired. Open Characters.",
            4002 => "Character opened on another device.",
            4003 => "The server rejected repeated commands. Open Characters.",
            4004 => "A Quarador update is required. Close the game and open Quarador Launcher.",
            1012 => "World server restarting. Reconnecting…",
            1011 or 1013 => "World server temporarily unavailable. Reconnecting…",
            _ => "The world connection closed. Reconnecting…",
        };
    }

    /// <summary>
    /// Keeps diagnostics on one line: null or empty becomes "none", line breaks become spaces, and
    /// text is cut to 120 characters.
    /// </summary>
    private static string SafeCloseDescription(string text)
    {
        if (string.IsNullOrEmpty(text)) return "none";
        text = text.Replace('\r', ' ').Replace('\n', ' ');
        return text.Length <= 120 ? text : text[..120];
    }

    private void Fail(string reason, string detail)
    {
        // The first failure wins, and nothing is recorded after Dispose. Abort also ends any
        // pending receive or send.
        if (disposed || failure != null) return;
        Diagnostic = detail;
        failure = reason;
        socket.Abort();
    }

    public void Dispose()
    {
        // Setting disposed first makes Fail ignore the errors caused by the cancel and abort.
        if (disposed) return;
        disposed = true;
        lifetime.Cancel();
        socket.Abort();
        socket.Dispose();
    }
}
