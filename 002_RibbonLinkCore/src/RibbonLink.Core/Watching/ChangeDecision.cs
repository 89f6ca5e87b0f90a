namespace RibbonLink.Core.Watching;

using System;
using System.Collections.Generic;
using RibbonLink.Core.Geometry;
using RibbonLink.Core.Protocol;

/// <summary>
/// 登録時の測位から計測したスナップショット。
/// </summary>
/// <param name="Link">相手の UUID。</param>
/// <param name="Sheet">シート名。</param>
/// <param name="Nm">寸法マーク名。</param>
/// <param name="Elements">寸法値が参照している要素の ElementId（Revit の Int64 値）。</param>
/// <param name="Anchor">測位点の座標。無い寸法では <see langword="null"/>。</param>
/// <param name="Text">寸法値の文字列。未記載では <see langword="null"/>。</param>
public sealed record MarkSnapshot(
    string Link,
    string Sheet,
    string Nm,
    IReadOnlyList<long> Elements,
    Pt? Anchor,
    string? Text);

/// <summary>
/// Revit 側を現在の状態で再計測した観測値。
/// </summary>
/// <param name="ElementsLeft">存命の参照要素の数。これが 0 以下になったときにだけ「削除」と判定する。</param>
/// <param name="Anchor">測位点の現在座標。</param>
/// <param name="Text">寸法値の現在の文字列。</param>
public sealed record MarkObservation(
    int ElementsLeft,
    Pt? Anchor,
    string? Text);

/// <summary>
/// 寸法マークの状態変化。
/// 何も変わっていなければ <see langword="null"/>。
/// </summary>
/// <param name="Deleted">参照要素が全滅し、寸法値を削除する。</param>
/// <param name="Moved">測位点の変位。</param>
/// <param name="Text">寸法値の新しい文字列。変わっていなければ <see langword="null"/>。</param>
/// <param name="NewAnchor">更新後の測位点座標。スナップショットに反映して再発火を防ぐ。</param>
/// <param name="NewText">更新後の寸法値文字列。スナップショットに反映して再発火を防ぐ。</param>
public sealed record MarkChange(
    bool Deleted,
    Affine2? Moved,
    string? Text,
    Pt? NewAnchor,
    string? NewText);

/// <summary>
/// 寸法マークのスナップショットと再計測値から状態変化を決める純粋な判定。
/// </summary>
public static class ChangeDecision
{
    /// <summary>
    /// 測位点の変位をノイズとみなす閾値（フィート。ミリ以下の差は引かない）。
    /// </summary>
    public const double MoveToleranceFt = 1e-4;

    /// <summary>
    /// 観測と記録を突き合わせて状態変化を決める。
    /// </summary>
    /// <param name="before">登録時のスナップショット。</param>
    /// <param name="after">再計測した現在の観測値。</param>
    /// <returns>変化があれば内容、無ければ <see langword="null"/>。</returns>
    public static MarkChange? Decide(MarkSnapshot before, MarkObservation after)
    {
        if (after.ElementsLeft <= 0)
        {
            return new MarkChange(true, null, null, null, null);
        }

        Affine2? moved = null;
        Pt? newAnchor = before.Anchor;
        if (before.Anchor.HasValue && after.Anchor.HasValue && AnchorMoved(before.Anchor, after.Anchor))
        {
            moved = Affine2.Translation(
                after.Anchor.Value.U - before.Anchor.Value.U,
                after.Anchor.Value.V - before.Anchor.Value.V);
            newAnchor = after.Anchor;
        }

        string? text = null;
        string? newText = before.Text;
        if (before.Text is not null && after.Text is not null &&
            !string.Equals(before.Text, after.Text, StringComparison.Ordinal))
        {
            text = ToRibbonText(after.Text);
            newText = after.Text;
        }

        return moved is null && text is null
            ? null
            : new MarkChange(false, moved, text, newAnchor, newText);
    }

    /// <summary>
    /// 測位点が動いたとみなすかどうか。
    /// </summary>
    /// <param name="stored">記録された座標。</param>
    /// <param name="now">現在の座標。</param>
    /// <returns>閾値 <see cref="MoveToleranceFt"/> を超えて動いていれば <see langword="true"/>。</returns>
    public static bool AnchorMoved(Pt? stored, Pt? now) =>
        stored.HasValue && now.HasValue && stored.Value.DistanceTo(now.Value) > MoveToleranceFt;

    /// <summary>
    /// Revit（.NET）の文字列の改行をそろえる。CR と CRLF を LF にそろえる。
    /// </summary>
    /// <param name="revitText">Revit の寸法値文字列。</param>
    /// <returns>LF にそろえた文字列。</returns>
    public static string ToRibbonText(string revitText) =>
        revitText.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>
    /// 変化しているスナップショットから、送るメッセージ（<see cref="Changed"/>）を作る。
    /// </summary>
    /// <param name="before">登録時のスナップショット。</param>
    /// <param name="change">判定結果。</param>
    /// <returns>送るメッセージ。</returns>
    public static Changed ToMessage(MarkSnapshot before, MarkChange change) =>
        new(before.Link, before.Sheet, before.Nm, change.Moved, change.Text, change.Deleted);
}
