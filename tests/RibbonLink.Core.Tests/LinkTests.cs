using System.IO.Pipes;
using System.Text;
using RibbonLink.Core.Link;
using RibbonLink.Core.Protocol;

namespace RibbonLink.Core.Tests;

public class LinkTests
{
  private static readonly ModelInfo Model = new(null, ModelKind.File, "file:C:\\a.rvt", "a", null, null, false);

  // Red Ribbon's side: a pipe server of its own name, read and written by lines.
  private sealed class Server : IDisposable
  {
    public readonly string Name = "rl-test-" + Guid.NewGuid().ToString("N");
    private readonly NamedPipeServerStream _pipe;
    private StreamReader? _in;
    private StreamWriter? _out;
    public Server() => _pipe = new(Name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    public async Task Accept(CancellationToken ct)
    {
      await _pipe.WaitForConnectionAsync(ct);
      _in = new StreamReader(_pipe, new UTF8Encoding(false));
      _out = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }
    public async Task<Msg?> Read(CancellationToken ct) => Msg.Parse((await _in!.ReadLineAsync(ct))!);
    public Task Write(string line) => _out!.WriteLineAsync(line);
    public void Dispose() => _pipe.Dispose();
  }

  private static LinkClient Client(string pipe, List<string> log, Action? inbound = null) => new(new LinkClientOptions
  {
    PipeName = pipe, ConnectTimeoutMs = 200, MinBackoffMs = 20, MaxBackoffMs = 100, HandshakeTimeoutMs = 1000,
    Hello = () => new Hello(1, "2027", 42, new[] { Model }), Inbound = inbound, Log = l => { lock (log) log.Add(l); },
  });

  private static async Task Until(Func<bool> done, CancellationToken ct)
  {
    while (!done()) await Task.Delay(10, ct);
  }

  [Fact]
  public async Task HandshakesAndCarriesMessagesBothWays()
  {
    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
    using var server = new Server();
    int inbound = 0, connected = 0, disconnected = 0;
    using var client = Client(server.Name, new List<string>(), () => Interlocked.Increment(ref inbound));
    client.Connected += () => Interlocked.Increment(ref connected);
    client.Disconnected += () => Interlocked.Increment(ref disconnected);
    client.Start();
    await server.Accept(cts.Token);

    var hello = Assert.IsType<Hello>(await server.Read(cts.Token));
    Assert.Equal((42, Model), (hello.Pid, Assert.Single(hello.Models)));
    Assert.False(client.Send(new SheetChanged("L", "S"))); // nothing goes out before the welcome
    await server.Write(new Welcome(1, "3.1").ToLine());
    await Until(() => connected == 1, cts.Token);
    Assert.Equal((true, "3.1"), (client.IsConnected, client.RibbonVersion));

    Assert.True(client.Send(new SheetChanged("L", "S")));
    Assert.Equal(new SheetChanged("L", "S"), await server.Read(cts.Token));
    await server.Write(new Show("L", "S", "m1").ToLine());
    Msg? got = null;
    await Until(() => inbound == 1, cts.Token); // the host is told, then it takes the message
    Assert.True(client.TryDequeue(out got));
    Assert.Equal(new Show("L", "S", "m1"), got);

    // A line that is no message is counted and answered with an error; the link stays up.
    await server.Write("{\"type\":\"shout\"}");
    Assert.Contains("\"shout\"", Assert.IsType<Error>(await server.Read(cts.Token)).Message);
    Assert.Equal((1, true), (client.IgnoredLines, client.IsConnected));

    server.Dispose(); // Red Ribbon goes away
    await Until(() => disconnected == 1, cts.Token);
    Assert.False(client.IsConnected);
  }

  [Theory]
  [InlineData("{\"type\":\"welcome\",\"v\":2,\"ribbon\":\"x\"}", "protocol version 2")]
  [InlineData("{\"type\":\"error\",\"message\":\"busy\"}", "refused: busy")]
  [InlineData("{\"type\":\"show\",\"link\":\"L\",\"sheet\":\"S\"}", "wasn't a welcome")]
  public async Task RefusesASessionWithoutAWelcomeItCanSpeak(string answer, string logged)
  {
    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
    using var server = new Server();
    var log = new List<string>();
    using var client = Client(server.Name, log);
    client.Start();
    await server.Accept(cts.Token);
    await server.Read(cts.Token);
    await server.Write(answer);
    await Until(() => { lock (log) return log.Any(l => l.Contains(logged)); }, cts.Token);
    Assert.False(client.Send(new SheetChanged("L", "S")));
  }

  [Fact]
  public void FramesLinesAcrossChunksAndRefusesOverlongOnes()
  {
    var framer = new LineFramer(maxBytes: 8);
    var lines = new List<string>();
    foreach (var chunk in new[] { "ab\r\n\ncd", "é\n" })
      Assert.True(framer.Feed(Encoding.UTF8.GetBytes(chunk), 0, Encoding.UTF8.GetByteCount(chunk), lines));
    Assert.Equal(new[] { "ab", "cdé" }, lines);
    Assert.False(framer.Feed(Encoding.UTF8.GetBytes("123456789\n"), 0, 10, lines));
  }
}
