/*
 * Hands texts from the socket's receive task to the main thread through one locked FIFO queue. The
 * queue is capped at 1024 messages and 16 MiB of UTF-8; Enqueue refuses rather than dropping, and
 * TryRead returns texts in arrival order.
 */
using System.Collections.Generic;
using System.Text;

namespace Quarador.Town;

/// <summary>Bounded hand-off from the socket receive task to Unity's main thread.</summary>
public sealed class TownSocketInbox
{
    public const int MaxMessages = 1024;
    public const int MaxBytes = 16 * 1024 * 1024;
    public int Count { get { lock (gate) return queue.Count; } }
    public int Bytes { get { lock (gate) return bytes; } }

    public bool Enqueue(string text)
    {
        int size = Encoding.UTF8.GetByteCount(text);
        lock (gate)
        {
            // Comparing against MaxBytes - bytes avoids overflowing bytes + size.
            if (queue.Count >= MaxMessages || size > MaxBytes - bytes) return false;
            queue.Enqueue((text, size));
            bytes += size;
            return true;
        }
    }

    public bool TryRead(out string text)
    {
        lock (gate)
        {
            if (queue.Count == 0) { text = null; return false; }
            var item = queue.Dequeue();
            bytes -= item.Size;
            text = item.Text;
            return true;
        }
    }

    private readonly Queue<(string Text, int Size)> queue = new();
    private readonly object gate = new();
    private int bytes;
}
