/*
 * Turns coast-assessment values into localized phrases and lines shared by the survey table,
 * popups and saved documents. Small formatters for direction, meters and distance feed the
 * shoreline and coast labels. Those in turn feed the roughness, authority and source line
 * builders, and Notes strings all of them together in a fixed order. Text comes from UiText keys,
 * so the output follows whatever text UiText returns at call time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SybeRa.Core;

/// <summary>海から・海からの風と保存文書に書く短い説明。</summary>
public static class CoastText
{
    /// <summary>海が向きをもたない菱形原点で海から・海からの風を使うよう伝える文</summary>
    public static string ProOnly => UiText.Get("CoastText.Text004");
    /// <summary>潮風の期間・範囲の説明(改正対応)</summary>
    public static string SaltNote => UiText.Get("CoastText.Text003");
    /// <summary>地域区分の境界と色で推定した粗さの注意</summary>
    public static string RoughnessNote => UiText.Get("CoastText.Text002");
    /// <summary>OpenStreetMap の地図情報に要する表記(ODbL)</summary>
    public static string OsmCredit => UiText.Get("CoastText.Text001");
    /// <summary>
    /// The 16 labels are rebuilt on each read, starting at index 0 for north and moving clockwise
    /// in 22.5° steps.
    /// </summary>
    private static string[] Directions => [UiText.Get("Document.Text056"), UiText.Get("Document.Text057"), UiText.Get("Document.Text058"), UiText.Get("Document.Text059"), UiText.Get("North.East"), UiText.Get("Document.Text060"), UiText.Get("Document.Text061"), UiText.Get("Document.Text062"), UiText.Get("Document.Text063"), UiText.Get("Document.Text064"), UiText.Get("Document.Text065"), UiText.Get("Document.Text066"), UiText.Get("North.West"), UiText.Get("Document.Text067"), UiText.Get("Document.Text068"), UiText.Get("Document.Text069")];
    /// <summary>方位を16方位の言いかたにする(真北から、北東 22.5°で始まる)</summary>
    public static string Direction(double azimuthDeg)
    {
        // NaN and infinite azimuths throw instead of picking a sector.
        if (!double.IsFinite(azimuthDeg))
        {
            throw new ArgumentException("方位を確かめてください。");
        }
        // This wraps any angle into [0, 360), so -10 becomes 350.
        var a = ((azimuthDeg % 360) + 360) % 360;
        // Adding 11.25 centers each sector on its direction. For example, 350 gives floor(16.05) =
        // 16, which wraps to index 0, and 11.25 lands exactly on index 1.
        return Directions[(int)Math.Floor((a + 11.25) / 22.5) % 16];
    }
    /// <summary>メートルの言いかた(整数にする。四捨五入は 0 から遠いほうへ丸める)</summary>
    public static string Meters(double value)
    {
        // Midpoints round outward, so 2.5 gives 3 and -2.5 gives -3. The invariant culture keeps
        // the digits free of local separators.
        return UiText.Format("Document.Text045", [Math.Round(value, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture)]);
    }
    /// <summary>距離と方位の言いかたを 1 つに合わせる</summary>
    public static string Distance(double value, double azimuth)
    {
        // Below 1 m, a fixed phrase replaces the rounded number, which would otherwise read as 0
        // or 1.
        return (value < 1 ? UiText.Get("Document.Text070") : Meters(value)) + "(" + Direction(azimuth) + ")";
    }
    /// <summary>海から・海からの風の値だけ</summary>
    public static string CoastValue(CoastDistance coast)
    {
        return coast.Touches ? UiText.Get("Document.Text071") : Distance(coast.DistanceM, coast.AzimuthDeg);
    }
    /// <summary>海から=… を含めた 1 行(文書と画面で同じ)</summary>
    public static string CoastLabel(CoastDistance coast)
    {
        // A touching coast uses the bare value, and any other coast is wrapped in the labeled
        // format.
        return coast.Touches ? CoastValue(coast) : UiText.Format("Document.Text046", [CoastValue(coast)]);
    }
    /// <summary>海に入った報告の書いかた</summary>
    public static string ShoreTouchText(CoastShoreline shore)
    {
        return UiText.Format("Document.Text049", [shore.Kind == "lake" ? UiText.Get("Document.Text047") : UiText.Get("Document.Text048")]);
    }
    /// <summary>海から・海からの幅の言いかた(報告と断り書き)</summary>
    public static string Across(CoastShoreline shore)
    {
        if (shore.AcrossM is { } m)
        {
            return UiText.Format("Document.Text050", [Meters(m)]);
        }
        // An exact width is preferred. A lower bound comes next, and with neither a fixed fallback
        // phrase is used.
        return shore.AcrossAtLeastM is { } ge ? UiText.Format("Document.Text051", [ge.ToString("0", CultureInfo.InvariantCulture)]) : UiText.Get("Document.Text072");
    }
    /// <summary>海からの幅の値だけ。縦に並べる画面ごと表で行を分けるために切る</summary>
    public static string Shore(CoastShoreline shore, CoastOrigin origin)
    {
        // Touching and distant shorelines use different leads. A non-blank lake name is appended
        // in parentheses only for lakes. Width and origin text always follow.
        return (shore.Touches ? ShoreTouchText(shore) + (shore.Kind == "lake" && !string.IsNullOrWhiteSpace(shore.LakeName) ? "(" + shore.LakeName + ")" : "") : UiText.Format("Document.Text052", [shore.Kind == "lake" ? (UiText.Get("Document.Text047") + (string.IsNullOrWhiteSpace(shore.LakeName) ? "" : "(" + shore.LakeName + ")")) : UiText.Get("Document.Text048"), Distance(shore.DistanceM, shore.AzimuthDeg)])) + "(" + Across(shore) + ")・" + CoastGeometry.OriginText(origin, shore.From);
    }
    /// <summary>粗さの本文の行(見出し・高さの注記・判定)</summary>
    public static IReadOnlyList<string> ResultLines(CoastRoughness roughness)
    {
        string head = UiText.Get("Document.Text073");
        var height = roughness.HeightM is { } m ? UiText.Format("Document.Text053", [m.ToString("0.###", CultureInfo.InvariantCulture)]) : "";
        var reason = roughness.Reason switch
        {
            "height_13_or_less" => UiText.Get("Document.Text074"),
            "over_200_and_height_31_or_less" => UiText.Get("Document.Text075"),
            "no_shoreline_within_500" => UiText.Get("Document.Text076"),
            "within_500" => UiText.Get("Document.Text077"),
            _ => ""
        };
        if (roughness.HeightM is null)
        {
            // When height is unknown, the distinct outcomes across the height ranges decide
            // whether one line is enough.
            var cases = roughness.HeightCases.Select(c => c.Result).Distinct(StringComparer.Ordinal).ToArray();
            // Because && binds tighter than ||, this reads as "several outcomes, or
            // depends_on_height with no cases". For example, results applies, applies and
            // not_applies give 2 distinct outcomes, so each range gets its own line.
            if (cases.Length > 1 || roughness.Result == "depends_on_height" && cases.Length == 0)
            {
                return [head + UiText.Get("Document.Text078"), .. roughness.HeightCases.Select(c => c.Range + ": " + Outcome(c.Result))];
            }
            // All ranges agree here, so their shared outcome is used, or the overall result when
            // there are no cases.
            return [head + UiText.Get("Document.Text079") + reason + Outcome(cases.Length == 1 ? cases[0] : roughness.Result)];
        }
        return [head + height + reason + Outcome(roughness.Result)];
    }
    private static string Outcome(string result)
    {
        // Any result other than applies or not_applies falls to one shared undetermined text.
        return result switch
        {
            "applies" => UiText.Get("Document.Text080"),
            "not_applies" => UiText.Get("Document.Text081"),
            _ => UiText.Get("Document.Text082")
        };
    }
    /// <summary>規制の本文の行(1 か所ごと)</summary>
    public static IReadOnlyList<string> AuthorityLines(CoastAuthority authority)
    {
        var municipality = authority.Municipality is { } place ? place.Prefecture + place.Name + "・" : "";
        if (authority.Authorities.Count == 0)
        {
            // An empty authority list still yields one line, so the section is never blank.
            return [UiText.Get("Document.Text083") + municipality + UiText.Get("Document.Text082")];
        }
        return [.. authority.Authorities.Select(entry =>
        {
            var rule = entry.Rule;
            var kind = entry.Kind switch
            {
                "limited" => UiText.Get("Document.Text084"),
                "special_ward" => UiText.Get("Document.Text085"),
                _ => ""
            };
            if (!string.IsNullOrWhiteSpace(entry.Condition))
            {
                // A condition is joined after the kind label, with a separator only when a label
                // exists. The default suffix is used only when there is no condition.
                kind = kind + (kind.Length == 0 ? "" : "・") + entry.Condition;
            }
            else if (entry.Kind is "limited" or "special_ward")
            {
                kind += UiText.Get("Document.Text086");
            }
            var detail = rule.Status switch
            {
                "designated" => UiText.Get("Document.Text087") + (rule.Classes.Count > 0 ? UiText.Get("Document.Text088") + string.Join("・", rule.Classes) + ")" : ""),
                "not_designated" => UiText.Get("Document.Text089"),
                _ => UiText.Get("Document.Text090")
            };
            // Only the non-blank regulation, article and URL form the citation trail. An empty
            // trail gets a fixed phrase instead.
            var trail = string.Join("、", (new[] { rule.Regulation, rule.Article, rule.Url }).Where(s => !string.IsNullOrWhiteSpace(s)));
            return UiText.Get("Document.Text083") + municipality + entry.Name + (kind.Length == 0 ? "" : "(" + kind + ")") + ": " + detail + "。" + (string.IsNullOrWhiteSpace(rule.Summary) ? "" : " " + rule.Summary) + (trail.Length == 0 ? UiText.Get("Document.Text091") : UiText.Get("Document.Text092") + trail) + (string.IsNullOrWhiteSpace(rule.CheckedOn) ? UiText.Get("Document.Text093") : UiText.Format("Document.Text054", [rule.CheckedOn]));
        })];
    }
    /// <summary>出典の行(地図情報・制度・条例)</summary>
    public static IReadOnlyList<string> SourceLines(IReadOnlyList<CoastSource> sources)
    {
        return [.. sources.Select(s =>
        {
            var text = UiText.Get("Document.Text094") + s.Title + "・" + s.Attribution + "・" + s.License + "・" + s.Url + (string.IsNullOrWhiteSpace(s.DataDate) ? UiText.Get("Document.Text095") : UiText.Get("Document.Text096") + s.DataDate) + (string.IsNullOrWhiteSpace(s.Note) ? "" : "・" + s.Note);
            // OpenStreetMap sources get extra credit text. Outside Japanese, a processing notice
            // is added first.
            if (s.Id.StartsWith("osm-", StringComparison.Ordinal))
            {
                if (UiText.CurrentLanguage != Language.Japanese)
                {
                    text = text + "・" + UiText.Get("Document.OsmProcessing");
                }
                // Each part of the credit is appended only if the line does not already contain it
                // as an ordinal substring, so an attribution already given is not repeated.
                foreach (var part in OsmCredit.Split('・'))
                {
                    if (!text.Contains(part, StringComparison.Ordinal))
                    {
                        text = text + "・" + part;
                    }
                }
            }
            return text;
        })];
    }
    /// <summary>ポップアップ・説明文書の補足</summary>
    public static IReadOnlyList<string> Notes(CoastAssessment assessment, CoastOrigin origin = null!)
    {
        // The order is fixed: coast, shoreline, narrow shoreline, roughness lines, a heading,
        // authority lines, boundary distance, sources, the assessment's own notes, then the two
        // cautions.
        var notes = new List<string>();
        if (assessment.Coast is { } coast)
        {
            // An absent coast or shoreline still adds a fallback line, so the leading entries are
            // always present.
            notes.Add(CoastLabel(coast) + "・" + CoastGeometry.OriginText(origin, coast.From));
        }
        else
        {
            notes.Add(UiText.Get("Document.Text097"));
        }
        if (assessment.Roughness.Shoreline is { } shore)
        {
            notes.Add(UiText.Get("Document.Text098") + Shore(shore, origin));
        }
        else
        {
            notes.Add(UiText.Get("Document.Text099"));
        }
        if (assessment.Roughness.NarrowShoreline is { } narrow)
        {
            notes.Add(UiText.Get("Document.Text100") + Shore(narrow, origin));
        }
        notes.AddRange(ResultLines(assessment.Roughness));
        notes.Add(UiText.Get("Document.Text101"));
        notes.AddRange(AuthorityLines(assessment.Authority));
        if (assessment.Authority.Municipality is { } located)
        {
            // This appears only when a municipality was located, and the boundary distance is
            // rounded like any other meter value.
            notes.Add(UiText.Format("Document.Text055", [Meters(located.BoundaryDistanceM)]));
        }
        notes.AddRange(SourceLines(assessment.Sources));
        notes.AddRange(assessment.Notes);
        notes.Add(SaltNote);
        notes.Add(RoughnessNote);
        return notes;
    }
}
