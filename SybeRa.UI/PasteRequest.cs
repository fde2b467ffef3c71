/*
 * Carries what one paste needs, including the image and heading, crop frame, roof points, north
 * symbol and paper placement. It is an immutable record whose variants are made with
 * with-expressions.
 */
using SybeRa.Core;

namespace SybeRa;

/// <summary>
/// 貼り付けで渡す情報をまとめたもの。
/// 作図範囲、座標枠、方位、屋根測定結果を同じ用紙配置へ渡すために使う。
/// </summary>
public sealed record PasteRequest(
    FetchedImage Image,
    double HeadingDeg,
    ImageFileFormat Format = default,
    NorthReference North = default,
    PasteOptions? Storage = null,
    CropFrame? Frame = null,
    IReadOnlyList<RoofPoint>? RoofPoints = null,
    RoofLabelStyle RoofLabelStyle = default,
    bool GroundSpecified = false,
    double? GroundM = null,
    int? RoofLabelPointCount = null,
    NorthSymbolStyle Symbol = default,
    string? PaperSheet = null,
    IReadOnlyList<PaperNorthPosition>? PaperPositions = null,
    HazardPreview? Hazard = null,
    bool DrawCoast = false)
{
    public Language DocumentLanguage { get; init; }

    public HazardCopiesRequest? NewHazardCopies { get; init; }

    /// <summary>災害図の写しへ渡す内容。用紙の再配置先と災害図の指定は外す。</summary>
    public PasteRequest ForHazardCopy() =>
        this with { PaperSheet = null, PaperPositions = null, Hazard = null, NewHazardCopies = null };

    /// <summary>
    /// Builds roof annotations with UiText switched to the document language while they are built,
    /// then stamps that language onto the result.
    /// </summary>
    public RoofAnnotations Annotations()
    {
        using UiText.LanguageScope scope = UiText.Use(DocumentLanguage);
        RoofAnnotations annotations = RoofHeights.Annotations(
            Image, HeadingDeg, Frame, RoofPoints, RoofLabelStyle, GroundSpecified, RoofLabelPointCount);
        // Extremes are added unless a ground height was requested but none was given; GroundM is
        // passed only when a ground height was requested, otherwise null.
        if (!GroundSpecified || GroundM.HasValue)
        {
            annotations = RoofExtremes.AddTo(
                annotations, Image, HeadingDeg, Frame, RoofPoints, RoofLabelStyle,
                GroundSpecified ? GroundM : null);
        }
        // The shared None instance is returned untouched, so reference comparisons against it
        // still hold.
        if (ReferenceEquals(annotations, RoofAnnotations.None))
            return annotations;
        return annotations with { DocumentLanguage = DocumentLanguage };
    }

    public override string ToString() => $"貼り付けの内容({Image})";
}
