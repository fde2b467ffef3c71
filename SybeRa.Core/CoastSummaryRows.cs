/*
 * Builds the labeled rows of the coast-survey table from an assessment, using the same text
 * helpers as the saved notes. Six rows always come first in fixed order. A narrow-shoreline row
 * and a notes row follow only when there is data for them.
 */
using System.Collections.Generic;
using System.Linq;

namespace SybeRa.Core;

/// <summary>画面ごと表や説明文書にそのまま置く表の行(見出し・値)</summary>
/// <remarks>行の並びも中身も共有するから、値が両者で食い違わない。</remarks>
public sealed record CoastSummaryRow(string Heading, string Value);

/// <summary>海岸調査の表の行</summary>
public static class CoastSummaryRows
{
    /// <summary>組めない行を足さない。1 行の中で項目は改行で並べ、項目ごとに改行するための区切りを作らない。</summary>
    public static IReadOnlyList<CoastSummaryRow> Build(CoastAssessment assessment, CoastOrigin origin = null!)
    {
        // Fixed rows are coast distance, roughness result, shoreline, authority, sources and the
        // salt/roughness cautions. When a value is absent, a fallback text is used so the row
        // stays. Multi-item cells are joined with newlines.
        var rows = new List<CoastSummaryRow> { new(UiText.Get("Document.Text102"), assessment.Coast is not { } coast ? UiText.Get("Document.Text103") : CoastText.CoastValue(coast) + "・" + CoastGeometry.OriginText(origin, coast.From)), new(UiText.Get("Document.Text104"), string.Join("\n", CoastText.ResultLines(assessment.Roughness))), new(UiText.Get("Document.Text105"), assessment.Roughness.Shoreline is not { } shore ? UiText.Get("Document.Text106") : CoastText.Shore(shore, origin)), new(UiText.Get("Document.Text107"), string.Join("\n", CoastText.AuthorityLines(assessment.Authority))), new(UiText.Get("Document.Text108"), string.Join("\n", CoastText.SourceLines(assessment.Sources))), new(UiText.Get("Document.Text026"), CoastText.SaltNote + "\n" + CoastText.RoughnessNote) };
        // The narrow-shoreline row is added only when one was found. It is formatted the same way
        // as the main shoreline row.
        if (assessment.Roughness.NarrowShoreline is { } narrow)
        {
            rows.Add(new(UiText.Get("Document.Text109"), CoastText.Shore(narrow, origin)));
        }
        // The notes are joined into one cell, and the row is left out entirely when there are
        // none.
        if (assessment.Notes.Count > 0)
        {
            rows.Add(new(UiText.Get("Document.Text110"), string.Join("\n", assessment.Notes)));
        }
        return rows;
    }
}
