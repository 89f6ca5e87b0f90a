namespace RibbonLink.Core.DesignAutomation;

/// <summary>One file inside a bundle, with its path and contents.</summary>
public sealed record BundleEntry(string Path, byte[] Bytes);
