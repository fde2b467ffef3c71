/*
 * Chooses how a drawing's text item becomes a text entity. Plain single-line text is used when
 * there is neither mask nor fallback, or when masked text is blank; otherwise it becomes
 * multi-line text with escaped contents. NeedsTextBox tells the caller when a measured box must be
 * passed to Create, which then uses MaskLocation to move the insertion point from the baseline to
 * the box's upper left.
 */
namespace SybeRa.Core;

public sealed record ShadowTextEntityPlan(
    ShadowTextEntityKind Kind,
    ShadowTextAttachment Attachment,
    ShadowPoint Location,
    double Height,
    double Rotation,
    string Contents,
    bool FormatFallback,
    bool Mask,
    int? Color,
    double Width = 0);

public sealed record ShadowTextBox(ShadowPoint Min, ShadowPoint Max);

public static class ShadowTextEntity
{
    public static bool NeedsTextBox(ShadowDrawingItem item, bool maskText, bool needsFallback) =>
        item.Kind == ShadowDrawingKind.Text && maskText && !needsFallback && !string.IsNullOrWhiteSpace(item.Text);

    public static ShadowPoint MaskLocation(ShadowPoint baseline, double height, ShadowTextBox box, double rotation = 0)
    {
        if (!double.IsFinite(baseline.X) || !double.IsFinite(baseline.Y) || !double.IsFinite(height) || height <= 0 ||
            !double.IsFinite(rotation) || !double.IsFinite(box.Min.X) || !double.IsFinite(box.Min.Y) ||
            !double.IsFinite(box.Max.X) || !double.IsFinite(box.Max.Y) ||
            box.Max.X <= box.Min.X || box.Max.Y <= box.Min.Y)
            throw new ArgumentException("文字の字の箱を読み取れませんでした。", nameof(box));

        // The offset is found in the unrotated frame, then turned by rotation in radians about the
        // baseline. With rotation 0, baseline (10,5), box left 9.5, top 7 and height 2.5, ascent
        // is max(2.5, 2) and the result is (9.5, 7.5).
        double localX = box.Min.X - baseline.X;
        double ascent = Math.Max(height, box.Max.Y - baseline.Y);
        return new ShadowPoint(
            baseline.X + localX * Math.Cos(rotation) - ascent * Math.Sin(rotation),
            baseline.Y + localX * Math.Sin(rotation) + ascent * Math.Cos(rotation));
    }

    public static ShadowTextEntityPlan Create(ShadowDrawingItem item, bool maskText, bool needsFallback, double rotation = 0,
        ShadowTextBox? textBox = null)
    {
        if (item.Kind != ShadowDrawingKind.Text) throw new ArgumentException("文字の描画項目を指定してください。", nameof(item));
        var location = item.Points[0];

        // Blank masked text drops the mask and needs no box, which is why NeedsTextBox returns
        // false for it.
        if (maskText && string.IsNullOrWhiteSpace(item.Text))
            return new ShadowTextEntityPlan(ShadowTextEntityKind.DbText,
                ShadowTextAttachment.BaselineLeft, location, item.TextHeight, rotation, item.Text, false, false, item.Color);

        if (!maskText && !needsFallback)
            return new ShadowTextEntityPlan(ShadowTextEntityKind.DbText,
                ShadowTextAttachment.BaselineLeft, location, item.TextHeight, rotation, item.Text, false, false, item.Color);

        // Backslashes are doubled first, so the escapes added before braces are not doubled a
        // second time.
        string contents = item.Text.Replace("\\", "\\\\").Replace("{", "\\{").Replace("}", "\\}");
        // The fallback keeps the bottom-left anchor at the baseline point, passes the mask flag
        // through and needs no box.
        if (needsFallback)
            return new ShadowTextEntityPlan(ShadowTextEntityKind.MText,
                ShadowTextAttachment.BottomLeft, location, item.TextHeight, rotation, contents, true, maskText, item.Color);

        // Only masked, non-fallback, non-blank text reaches here, which is exactly the case where
        // NeedsTextBox is true, so a missing box throws.
        var mask = MaskLocation(location, item.TextHeight,
            textBox ?? throw new ArgumentException("文字の字の箱を指定してください。", nameof(textBox)), rotation);
        return new ShadowTextEntityPlan(ShadowTextEntityKind.MText,
            ShadowTextAttachment.TopLeft, mask, item.TextHeight, rotation, contents, false, true, item.Color);
    }
}
