// Stand-in for Red Ribbon's link server, the pipe the add-in's LinkClient connects to (002 RibbonLink.Core/Link/):
// newline-framed UTF-8 JSON, the client's `hello` answered with `welcome` (v 1, the only version the client
// speaks, see LinkClient.SessionAsync), every line received printed to stdout, every line read from stdin sent
// to the client. Lines typed while no client is connected wait for the next one. Serves client after client.
using System.IO.Pipes;
using System.Text;
using System.Threading.Channels;
using Newtonsoft.Json.Linq;

namespace RedRibbon;

public static class PipeServer
{
    public static int Run(Args args)
    {
        // The client takes the name without the Windows prefix, too (PipeNames.For).
        var name = (args["--pipe"] ?? "").Trim();
        if (name.StartsWith(@"\\.\pipe\", StringComparison.OrdinalIgnoreCase)) name = name.Substring(9);
        if (name.Length == 0) return Program.Main([]);

        var outbound = Channel.CreateUnbounded<string>();
        var stdin = new Thread(() =>
        {
            string? line;
            while ((line = Console.In.ReadLine()) != null)
                if (line.Trim().Length > 0) outbound.Writer.TryWrite(line.Trim());
        }) { IsBackground = true };
        stdin.Start();

        Console.Error.WriteLine("ribbon: serving on pipe " + name);
        while (true)
        {
            using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipe.WaitForConnection();
            Console.Error.WriteLine("ribbon: a client connected");
            try { Session(pipe, outbound.Reader).GetAwaiter().GetResult(); }
            catch (IOException ex) { Console.Error.WriteLine("ribbon: " + ex.Message); }
            Console.Error.WriteLine("ribbon: the client left, waiting for the next one");
        }
    }

    private static async Task Session(Stream pipe, ChannelReader<string> outbound)
    {
        var utf8 = new UTF8Encoding(false);
        var reader = new StreamReader(pipe, utf8);
        var writer = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };

        var hello = await reader.ReadLineAsync();
        if (hello == null) return;
        Console.Out.WriteLine(hello);
        if (TypeOf(hello) != "hello")
        {
            await writer.WriteLineAsync(new JObject { ["type"] = "error", ["message"] = "the first line must be a hello" }.ToString(Newtonsoft.Json.Formatting.None));
            return;
        }
        await writer.WriteLineAsync(new JObject { ["type"] = "welcome", ["v"] = 1, ["ribbon"] = "stand-in" }.ToString(Newtonsoft.Json.Formatting.None));

        using var gone = new CancellationTokenSource();
        var send = Task.Run(async () =>
        {
            await foreach (var line in outbound.ReadAllAsync(gone.Token))
                await writer.WriteLineAsync(line);
        });

        string? received;
        while ((received = await reader.ReadLineAsync()) != null)
            if (received.Length > 0) Console.Out.WriteLine(received);

        gone.Cancel();
        try { await send; }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { }
    }

    private static string? TypeOf(string line)
    {
        try { return JObject.Parse(line)["type"]?.ToString(); }
        catch (Newtonsoft.Json.JsonException) { return null; }
    }
}
