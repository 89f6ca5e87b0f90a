/*
 * Holds the pipe naming and tuning values for LinkClient. PipeNames turns a chosen name into a
 * bare pipe name, with a per-SID default. LinkClientOptions carries the timeouts, backoff bounds,
 * the hello factory and the callbacks.
 */
namespace RibbonLink.Core.Link;

using System;
using RibbonLink.Core.Protocol;

public static class PipeNames
{
    private const string Prefix = "\\\\.\\pipe\\";

    public static string ForSid(string sid) => "ribbon-link-" + sid;

    /// <summary>
    /// " \\.\pipe\foo " becomes "foo" (prefix matched case-insensitively); a null or blank choice
    /// gives "ribbon-link-" plus the sid.
    /// </summary>
    public static string For(string sid, string chosen)
    {
        var name = (chosen ?? string.Empty).Trim();
        if (name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(Prefix.Length);
        }

        return name.Length != 0 ? name : ForSid(sid);
    }
}

public sealed class LinkClientOptions
{
    public string PipeName { get; set; } = string.Empty;

    public int ConnectTimeoutMs { get; set; } = 500;

    public int MinBackoffMs { get; set; } = 250;

    public int MaxBackoffMs { get; set; } = 10_000;

    public int HandshakeTimeoutMs { get; set; } = 5_000;

    /// <summary>
    /// Called once per session to build the hello line.
    /// </summary>
    public Func<Hello> Hello { get; set; } =
        () => new Hello(1, string.Empty, 0, Array.Empty<ModelInfo>());

    public Action? Inbound { get; set; }

    public Action<string>? Log { get; set; }
}
