/*
 * Splits a byte stream into UTF-8 text lines. LineReader reads chunks through PipeCalls and feeds
 * them to a LineFramer, which buffers bytes up to each '\n' and collects finished lines.
 * LineReader hands those lines out one at a time from a queue. PipeCalls lets a pending read or
 * write be abandoned as soon as its token fires.
 */
namespace RibbonLink.Core.Link;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public sealed class LineFramer
{
    private readonly int _max;

    private int _len;

    private byte[] _buf = new byte[4096];

    public LineFramer(int maxBytes = 4 * 1024 * 1024) => _max = maxBytes;

    /// <summary>
    /// Returns false once the current line would exceed _max bytes; lines finished earlier in this
    /// call are already added. A partial line stays buffered across calls.
    /// </summary>
    public bool Feed(byte[] data, int offset, int count, ICollection<string> lines)
    {
        var end = offset + count;
        while (offset < end)
        {
            var newline = Array.IndexOf(data, (byte)'\n', offset, end - offset);
            var portion = (newline < 0 ? end : newline) - offset;
            // Counts line bytes without the '\n'; with max 4, 3 buffered and a 2-byte portion, 5 >
            // 4 gives false.
            if (_len + portion > _max)
            {
                return false;
            }

            Append(data, offset, portion);
            if (newline < 0)
            {
                return true;
            }

            Emit(lines);
            offset = newline + 1;
        }

        return true;
    }

    private void Append(byte[] data, int offset, int count)
    {
        if (_len + count > _buf.Length)
        {
            // Grows to at least double, so repeated appends copy amortized linear bytes.
            Array.Resize(ref _buf, Math.Max(_buf.Length * 2, _len + count));
        }

        Buffer.BlockCopy(data, offset, _buf, _len, count);
        _len += count;
    }

    private void Emit(ICollection<string> lines)
    {
        var len = _len;
        _len = 0;
        // Strips one trailing '\r' so CRLF lines match LF lines; empty lines are dropped.
        if (len > 0 && _buf[len - 1] == (byte)'\r')
        {
            len--;
        }

        if (len > 0)
        {
            lines.Add(Encoding.UTF8.GetString(_buf, 0, len));
        }

        // A buffer grown past 1 MiB is replaced after a line, so one large line does not pin that
        // memory.
        if (_buf.Length > 1 << 20)
        {
            _buf = new byte[4096];
        }
    }
}

public static class PipeCalls
{
    public static async Task<int> ReadAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var call = stream.ReadAsync(buffer, 0, buffer.Length, ct);
        await UntilCancelled(call, ct).ConfigureAwait(false);
        return await call.ConfigureAwait(false);
    }

    public static async Task WriteAsync(Stream stream, byte[] bytes, CancellationToken ct)
    {
        var call = stream.WriteAsync(bytes, 0, bytes.Length, ct);
        await UntilCancelled(call, ct).ConfigureAwait(false);
        await call.ConfigureAwait(false);
    }

    // Waits for the call or for ct, whichever comes first; when ct wins, this throws
    // `OperationCanceledException(ct)` without waiting for the call to finish.
    private static async Task UntilCancelled(Task call, CancellationToken ct)
    {
        // Already finished, or the token can never fire: the caller just awaits the call.
        if (call.IsCompleted || !ct.CanBeCanceled)
        {
            return;
        }

        var cancelled = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        using (ct.Register(() => cancelled.TrySetResult(true)))
        {
            if (await Task.WhenAny(call, cancelled.Task).ConfigureAwait(false) == call)
            {
                return;
            }
        }

        // `call` was never awaited and this method returns before it completes: observe its
        // outcome, or a fault would surface as an unobserved task exception.
        call.ContinueWith(
            t => t.Exception,
            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion);

        throw new OperationCanceledException(ct);
    }
}

public sealed class LineReader
{
    private readonly Stream _stream;

    private readonly LineFramer _framer;

    private readonly Queue<string> _ready = new();

    private readonly List<string> _scratch = new();

    private readonly byte[] _chunk = new byte[16 * 1024];

    public LineReader(Stream stream, int maxBytes = 4 * 1024 * 1024)
    {
        _stream = stream;
        _framer = new LineFramer(maxBytes);
    }

    public async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        // Reads only when no line is queued; one read can yield several lines.
        while (_ready.Count == 0)
        {
            var n = await PipeCalls.ReadAsync(_stream, _chunk, ct).ConfigureAwait(false);
            if (n == 0)
            {
                // End of stream returns null, and any unfinished buffered bytes are never
                // returned.
                return null;
            }

            _scratch.Clear();
            var fed = _framer.Feed(_chunk, 0, n, _scratch);

            foreach (var line in _scratch)
            {
                _ready.Enqueue(line);
            }

            // Lines completed before the oversized one are queued before this throws.
            if (!fed)
            {
                throw new InvalidDataException($"a line is over {4 * 1024 * 1024} bytes");
            }
        }

        return _ready.Dequeue();
    }
}
