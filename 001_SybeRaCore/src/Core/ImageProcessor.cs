using System;
using System.Drawing.Drawing2D;

namespace SybeRa.Core;

/// <summary>
/// 処理済み画像の結果。
/// </summary>
/// <param name="HasTransparency">
/// 切り取りまたは回転後も、画像に透過領域が残るか。
/// </param>
public sealed record ProcessedImage(byte[] Bytes, int WidthPx, int HeightPx,
    ImageFileFormat Format = ImageFileFormat.Png, bool HasTransparency = false)
{
    public ImageProcessingPlan? Plan { get; init; }

    /// <summary>保存済み <see cref="Bytes"/> に合わせた拡張子（ドット付き）。</summary>
    public string Extension => ImageProcessor.ExtensionOf(Format);
}

/// <summary>出力画像が安全なサイズ上限を超えた場合の検証失敗。</summary>
public sealed class ImageTooLargeException(Exception inner)
    : Exception(DefaultMessage, inner)
{
    public static string DefaultMessage
        => UiText.Get("ImageProcessor.Text001", Language.Japanese);
}
