namespace RibbonLink.Auto;

/// <summary>Whether a script drives this session: then no window waits for a person.</summary>
internal static class AutoMode
{
    public static bool Active { get; set; }
}
