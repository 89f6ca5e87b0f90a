/*
 * Keeps a named-pipe client connected to a peer, retrying in a loop. Start runs RunAsync on a
 * long-running task, and each pass connects, runs one session, then waits out a doubling backoff.
 * A session sends a hello and requires a version-1 welcome within the handshake timeout. It then
 * runs a read loop and a write loop side by side until either ends. Parsed inbound lines go to a
 * queue that callers drain with TryDequeue after the Inbound callback, while Send queues lines for
 * the write loop. Reconnect cancels the live session and cuts short the backoff wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Link
{
    public sealed class LinkClient : IDisposable
    {
        private readonly LinkClientOptions _options;
        /// <summary>
        /// Cancels the whole run loop; created by Start, cancelled and disposed by Stop.
        /// </summary>
        private CancellationTokenSource _stop;
        private Task _run;
        /// <summary>
        /// Linked source of the current session, published so Reconnect can drop the live
        /// connection without ending the run loop.
        /// </summary>
        private volatile CancellationTokenSource _session;
        private volatile bool _connected;
        /// <summary>
        /// Set by Reconnect so the next wait uses MinBackoffMs even when the attempt failed.
        /// </summary>
        private volatile bool _resetBackoff;
        private long _ignored;

        private readonly ConcurrentQueue<Msg> _inbound = new ConcurrentQueue<Msg>();
        private readonly ConcurrentQueue<string> _outbound = new ConcurrentQueue<string>();
        /// <summary>
        /// Released once per queued outbound line; the write loop wakes on it and drains the whole
        /// queue, so extra counts only cause empty passes.
        /// </summary>
        private readonly SemaphoreSlim _outSignal = new SemaphoreSlim(0);
        /// <summary>
        /// Released by Reconnect to end a backoff wait early; with no wait pending, the count makes
        /// the next wait return at once.
        /// </summary>
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0);
        /// <summary>
        /// Serializes Start and Stop so only one run loop exists at a time.
        /// </summary>
        private readonly object _gate = new object();

        public int Version { get; private set; } = 1;
        public string RibbonVersion { get; private set; } = string.Empty;

        public LinkClient(LinkClientOptions options)
        {
            _options = options;
        }

        public event Action Connected;
        public event Action Disconnected;

        public bool IsConnected => _connected;
        public long IgnoredLines => Interlocked.Read(ref _ignored);
        public string PipeName => _options.PipeName;

        public void Start()
        {
            lock (_gate)
            {
                // A second Start while running does nothing.
                if (_run != null)
                {
                    return;
                }

                _stop = new CancellationTokenSource();
                var token = _stop.Token;
                // The name is captured once, so every reconnect uses it until the client is
                // stopped and started again.
                var name = PipeName;
                // StartNew with an async lambda yields a Task<Task>; Unwrap gives a task that
                // completes when RunAsync ends, which is what Stop waits on.
                _run = Task.Factory.StartNew(
                    () => RunAsync(name, token),
                    token,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default).Unwrap();
            }
        }

        public void Stop()
        {
            Task run;
            CancellationTokenSource stop;
            lock (_gate)
            {
                if (_run == null)
                {
                    return;
                }

                stop = _stop;
                stop.Cancel();
                run = _run;
                // Cleared inside the lock so a later Start builds a fresh loop.
                _run = null;
            }

            try
            {
                // Waits at most 3000 ms and swallows any fault from the loop.
                run.Wait(3000);
            }
            catch (AggregateException)
            {
            }

            stop.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        public void Reconnect()
        {
            // Set before cancelling so the loop sees the flag once the session unwinds.
            _resetBackoff = true;
            try
            {
                // _session is null before the first session and refers to a disposed source after
                // one ends, hence the catch.
                _session?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
            _wake.Release();
        }

        public bool TryDequeue(out Msg msg)
        {
            return _inbound.TryDequeue(out msg);
        }

        public bool Send(Msg msg)
        {
            // No lines are buffered while disconnected; the caller learns from false that nothing
            // was queued.
            if (!_connected)
            {
                return false;
            }

            var line = msg.ToLine();
            // 4194304 bytes is the same 4 MiB limit the reader enforces per line.
            if (Encoding.UTF8.GetByteCount(line) > 4194304)
            {
                Log("not sending a " + msg.Kind + " over the line limit");
                return false;
            }

            _outbound.Enqueue(line);
            _outSignal.Release();
            return true;
        }

        private async Task RunAsync(string pipeName, CancellationToken stop)
        {
            // With defaults, failed attempts wait 250, 500, 1000, 2000, 4000, 8000, then 10000 ms
            // (min of 16000 and the cap) each time after.
            var backoff = _options.MinBackoffMs;
            while (!stop.IsCancellationRequested)
            {
                bool established = false;
                try
                {
                    using (var pipe = new NamedPipeClientStream(
                        ".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
                    {
                        // A connect timeout raises TimeoutException, which is caught silently and
                        // counts as a failed attempt.
                        await pipe.ConnectAsync(_options.ConnectTimeoutMs, stop).ConfigureAwait(false);
                        established = await SessionAsync(pipe, stop).ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (TimeoutException)
                {
                }
                catch (Exception ex)
                {
                    Log("link: " + ex.GetType().Name + ": " + ex.Message);
                }

                // A completed session or a Reconnect request restarts the backoff at the minimum.
                if (established || _resetBackoff)
                {
                    backoff = _options.MinBackoffMs;
                    _resetBackoff = false;
                }
                if (stop.IsCancellationRequested)
                {
                    break;
                }

                await DelayOrWakeAsync(backoff, stop).ConfigureAwait(false);
                if (!established)
                {
                    // Doubled after the wait, so each failure's wait uses the value before
                    // doubling.
                    backoff = Math.Min(backoff * 2, _options.MaxBackoffMs);
                }
            }
            _connected = false;
        }

        private async Task<bool> SessionAsync(NamedPipeClientStream pipe, CancellationToken stop)
        {
            using (var session = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                // Left pointing at this source after disposal; Reconnect tolerates that.
                _session = session;
                var ct = session.Token;
                var reader = new LineReader(pipe, 4194304);

                // The hello goes out before anything is read; the peer's first line must answer
                // it.
                await WriteLineAsync(pipe, _options.Hello().ToLine(), ct).ConfigureAwait(false);
                string line;
                using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // Linked to the session token, so Stop or Reconnect also ends this wait. Only
                    // the timeout itself is treated as "no welcome"; other cancellations propagate
                    // to RunAsync.
                    handshake.CancelAfter(_options.HandshakeTimeoutMs);
                    try
                    {
                        line = await reader.ReadLineAsync(handshake.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        Log("link: no welcome from Red Ribbon");
                        return false;
                    }
                }
                // A null line means the pipe closed before any reply.
                var answer = line == null ? null : Msg.Parse(line);
                var welcome = answer as Welcome;
                if (welcome == null)
                {
                    var refused = answer as Error;
                    Log(refused != null
                        ? "link: Red Ribbon refused: " + refused.Message
                        : "link: the first line from Red Ribbon wasn't a welcome");
                    return false;
                }
                // Only version 1 is accepted; any other value ends the session with false.
                if (welcome.V < 1 || welcome.V > 1)
                {
                    Log("link: Red Ribbon chose protocol version " + welcome.V +
                        ", this add-in speaks up to " + 1);
                    return false;
                }

                Version = welcome.V;
                RibbonVersion = welcome.Ribbon;
                // Discards lines and signal counts left from an earlier session so none are
                // written on this pipe.
                while (_outbound.TryDequeue(out _))
                {
                }
                while (_outSignal.Wait(0))
                {
                }

                // The loops start before _connected is set, so any Send that succeeds already has
                // a running writer.
                var writer = WriteLoopAsync(pipe, ct);
                var read = ReadLoopAsync(reader, ct);
                _connected = true;
                Raise(Connected);
                try
                {
                    // The first loop to end, whether by EOF, I/O error or cancellation, ends the
                    // session.
                    await Task.WhenAny(read, writer).ConfigureAwait(false);
                }
                finally
                {
                    _connected = false;
                    // Cancels whichever loop is still running, then waits for both so neither runs
                    // after Disconnected is raised.
                    session.Cancel();
                    try
                    {
                        await Task.WhenAll(read, writer).ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                    }
                    Raise(Disconnected);
                }
                // Returns true even when the session ended by error, which resets the backoff in
                // RunAsync.
                return true;
            }
        }

        private async Task ReadLoopAsync(LineReader reader, CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                    if (line == null)
                    {
                        // The peer closed the pipe, which ends the session.
                        return;
                    }
                    var msg = Msg.Parse(line);
                    if (msg == null)
                    {
                        // Unreadable lines are counted and answered with an error line when
                        // ErrorFor gives one. This enqueues directly, not through Send.
                        Interlocked.Increment(ref _ignored);
                        Log("link: ignored a line that isn't a known message");
                        var error = ErrorFor(line);
                        if (error != null)
                        {
                            _outbound.Enqueue(new Error(error).ToLine());
                            _outSignal.Release();
                        }
                        continue;
                    }

                    // Later welcomes are dropped rather than handed to the caller.
                    if (msg is Welcome)
                    {
                        continue;
                    }

                    _inbound.Enqueue(msg);
                    // Raised once per queued message; the consumer drains with TryDequeue.
                    Raise(_options.Inbound);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ObjectDisposedException)
            {
                Log("link: " + ex.Message);
            }
        }

        private async Task WriteLoopAsync(Stream pipe, CancellationToken ct)
        {
            try
            {
                while (true)
                {
                    // One wake drains every queued line, so later wakes may find the queue empty.
                    await _outSignal.WaitAsync(ct).ConfigureAwait(false);
                    while (_outbound.TryDequeue(out var line))
                    {
                        await WriteLineAsync(pipe, line, ct).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
                Log("link: " + ex.Message);
            }
        }

        /// <summary>
        /// Known message types, used only to word ErrorFor's reply.
        /// </summary>
        private static readonly HashSet<string> Kinds = new HashSet<string>
        {
            "hello", "welcome", "models", "request_sheets", "sheets", "publish",
            "request_inventory", "inventory", "upsert", "delete", "result", "changed",
            "review", "show", "sheet_changed", "export", "created", "error",
        };

        /// <summary>
        /// Returns the text of an error reply, or null when the line is blank, parses, or is itself
        /// an error, so an error line is never answered with another error.
        /// </summary>
        public static string ErrorFor(string line)
        {
            if (string.IsNullOrWhiteSpace(line) || Msg.Parse(line) != null)
            {
                return null;
            }
            // Lines over 4194304 characters skip JSON parsing and are treated as not an object.
            var obj = line.Length <= 4194304 ? J.Parse(line) as Newtonsoft.Json.Linq.JObject : null;
            if (obj == null)
            {
                // A non-object such as [1,2] yields "it isn't a JSON object ([1,2])"; if the text
                // contains "error", no reply is made.
                return line.Contains("\"error\"")
                    ? null
                    : "couldn't read a line from Red Ribbon: it isn't a JSON object (" + Excerpt(line) + ")";
            }
            var typeToken = obj["type"];
            if (typeToken == null || typeToken.Type != Newtonsoft.Json.Linq.JTokenType.String)
            {
                return "couldn't read a line from Red Ribbon: it has no \"type\" (" + Excerpt(line) + ")";
            }
            var type = (string)typeToken;
            if (type == "error")
            {
                return null;
            }
            // {"type":"sheets"} lacking a needed field gives the missing-field text;
            // {"type":"ping"} gives the unknown-type text.
            return Kinds.Contains(type)
                ? "couldn't read a \"" + type + "\" from Red Ribbon: a field it needs is missing or not of its type (" + Excerpt(line) + ")"
                : "couldn't read a line from Red Ribbon: this add-in doesn't know the message type \"" + type + "\"";
        }

        private static string Excerpt(string line)
        {
            // A 200-character line becomes its first 80 characters plus "...".
            return line.Length > 80 ? line.Substring(0, 80) + "..." : line;
        }

        private static Task WriteLineAsync(Stream s, string line, CancellationToken ct)
        {
            // A single '\n' ends each line, matching what LineFramer splits on.
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            return PipeCalls.WriteAsync(s, bytes, ct);
        }

        private async Task DelayOrWakeAsync(int ms, CancellationToken stop)
        {
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                var delay = Task.Delay(ms, cts.Token);
                var wake = _wake.WaitAsync(cts.Token);
                await Task.WhenAny(delay, wake).ConfigureAwait(false);
                // Cancels the loser so no WaitAsync stays pending, which would otherwise consume a
                // later Reconnect release.
                cts.Cancel();
                try
                {
                    // Swallows the cancellation of whichever task lost.
                    await Task.WhenAll(delay, wake).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        private void Raise(Action handler)
        {
            try
            {
                // Handler exceptions are logged so they cannot end a read loop or the session.
                handler?.Invoke();
            }
            catch (Exception ex)
            {
                Log("link: a handler threw " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void Log(string message)
        {
            try
            {
                // Exceptions from the log callback are dropped.
                _options.Log?.Invoke(message);
            }
            catch (Exception)
            {
            }
        }
    }
}
