using RibbonLink.Views;

namespace RibbonLink.Apply;

/// <summary>The add-in's part of the shared <see cref="MarkApplier"/>: the markup it changed is redrawn in the 3D overlay.</summary>
internal sealed partial class MarkApplier
{
    partial void RefreshOverlay() => Overlay3D.Refresh(Doc);
}
