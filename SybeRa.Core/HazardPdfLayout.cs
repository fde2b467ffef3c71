/*
 * Builds the pages of the hazard PDF: one page per layer map, a fallback page when a layer image
 * could not be prepared, and an index table that can run over several pages, with an optional
 * overview map and coast summary rows. Map and Unavailable put the title, view name and place line
 * at fixed offsets from the page top. They then lay the notes upward from the bottom margin with
 * NotesAt and treat the notes' top edge as the lower limit for all other content. DrawMap fits a
 * JPEG into a frame, keeping the view extent's aspect ratio, and draws the placement outline,
 * centre cross, north arrow and scale bar in page coordinates, where y grows upward. Index drives
 * a local NewPage closure that shares the current page, the y cursor and the column widths with
 * the row loops, so each new page repeats the header, notes and table heading before rows
 * continue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace SybeRa.Core;

/// <summary>一覧の頁に置く概観図。</summary>
public sealed record HazardPdfOverview(
    HazardPdfView View,
    HazardPhotoPlacement Placement,
    byte[] Jpeg,
    int Width,
    int Height);

/// <summary>
/// Holds no state of its own; every method writes into HazardPdfPage objects that it creates or
/// receives.
/// </summary>
public static class HazardPdfLayout
{
    /// <summary>背景が解決できないときに注記へ加える文。</summary>
    public static string MissingBackgroundNote => UiText.Get("Document.Text001");

    /// <summary>取得できなかった図に添える文言。</summary>
    public static string NoData => UiText.Get("Document.Text002");

    /// <summary>背景の注記と災害図の注記を一つの列に並べる。</summary>
    public static IReadOnlyList<string> Notes(IEnumerable<HazardLayer> layers, IEnumerable<int> prefs, bool kyoto,
                                               HazardPdfBaseMap background, ImagerySource source,
                                               bool backgroundMissing = false) =>
        [.. HazardNotes.Lines(layers, prefs, kyoto), .. HazardPdfBaseMaps.Notes(background, source),
         .. backgroundMissing ? new[] { MissingBackgroundNote } : Array.Empty<string>()];

    /// <summary>入力した地点だけを一行で示す。</summary>
    public static string Place(LatLng center, DateTimeOffset date) =>
        UiText.Format("Document.Text028", center.Lat, center.Lng, date);

    /// <summary>住所の表記を二行までに折り返す。地図 URL や緯度経度は印刷しない。</summary>
    public static IReadOnlyList<string> AddressLines(string label, double width, IPdfFontSource font)
    {
        // A null or blank address yields no lines, so Index prints no address block.
        if (string.IsNullOrWhiteSpace(label)) return Array.Empty<string>();
        // Tabs, newlines and other whitespace become plain spaces, so the wrapper below sees a
        // single line of text.
        var raw = new string(label.Select(c => char.IsWhiteSpace(c) ? ' ' : c).ToArray());
        // 単独のサロゲートは描けないので拒否する。
        if (raw.Where((c, i) => char.IsHighSurrogate(c) ? i + 1 >= raw.Length || !char.IsLowSurrogate(raw[i + 1]) : char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(raw[i - 1]))).Any()) throw new PdfFontException();
        // If MapUrlParser.Parse accepts the text without a FormatException, the label is a map
        // link rather than an address, and nothing is printed; any other exception propagates.
        try { MapUrlParser.Parse(raw); return Array.Empty<string>(); }
        catch (FormatException) { }
        // FormKC folds full-width forms to ASCII, so "３５．６，１３９．７" becomes "35.6,139.7" and matches
        // the coordinate pattern; the normalized text is used only for these tests, and the raw
        // text is what gets printed.
        var normalized = raw.Normalize(NormalizationForm.FormKC).Trim();
        // URL や緯度経度の表記は住所データではないので印刷しない。
        if (Regex.IsMatch(normalized, @"^(https?:|www\.|maps\.|goo\.gl)|://", RegexOptions.IgnoreCase) ||
            Regex.IsMatch(normalized.Replace('、', ','), @"^\s*-?\d+(?:\.\d+)?\s*,\s*-?\d+(?:\.\d+)?\s*$")) return Array.Empty<string>();
        // The address label from UiText is prepended before wrapping, so its width counts against
        // the first line.
        var lines = HazardPdfWriter.Wrap(UiText.Get("Document.Text003") + raw.Trim(), width,
            HazardPdfTypography.Body, font).ToArray();
        // Two lines or fewer fit as they are; otherwise only the first line and a shortened second
        // line are kept, and any later lines are dropped.
        if (lines.Length <= 2) return lines;
        var second = lines[1];
        var marker = HazardPdfWriter.Measure("…", HazardPdfTypography.Body, font);
        var ellipsisFont = font.ForWeight(HazardPdfTypography.Body.Weight).ForCharacter('…');
        // A glyph index of 0 is the font's missing-glyph slot, so the ellipsis could not be drawn
        // with this font.
        if (ellipsisFont.Glyph('…') == 0) throw new PdfFontException();
        // Characters are removed from the end one at a time until the text, the spacing and the
        // ellipsis fit; if the second line empties, the result is just "…".
        while (second.Length > 0)
        {
            // 二行目と字間と省略記号の幅の合計を枠幅と比べる。
            if (HazardPdfWriter.Measure(second, HazardPdfTypography.Body, font) +
                (second.Length > 0 ? HazardPdfTypography.Body.CharacterSpacing : 0) + marker <= width) break;
            second = second[..^1];
        }
        return new[] { lines[0], second + "…" };
    }

    /// <summary>一つの図を描く。取りに行けなかった図には取得失敗の文を添える。</summary>
    /// <param name="backgroundMissing">指定背景が失われたときだけ真。</param>
    public static HazardPdfPage Map(HazardPdfPaper paper, HazardPdfView view, HazardPhotoPlacement placement,
                                    HazardLayerImage image, HazardRaster background, byte[]? legend,
                                    HazardPdfBaseMap baseMap, ImagerySource source, DateTimeOffset date,
                                    IPdfFontSource font, System.Threading.CancellationToken token = default,
                                    bool backgroundMissing = false)
    {
        var page = new HazardPdfPage(paper);
        var uw = page.Width; var uh = page.Height;
        // The three header lines sit at fixed distances below the page top, so they do not depend
        // on the notes or the map.
        page.Text(image.Layer.Name, HazardPdfTypography.Margin, uh - HazardPdfTypography.TitleBaselineFromTop, HazardPdfTypography.Title);
        page.Text(view.Name, HazardPdfTypography.Margin, uh - HazardPdfTypography.MapHeadingBaselineFromTop, HazardPdfTypography.Heading);
        page.Text(Place(placement.ToLatLng(.5, .5), date), HazardPdfTypography.Margin, uh - HazardPdfTypography.MapMetadataBaselineFromTop, HazardPdfTypography.Body);
        // Only this layer's notes are listed, together with the prefectures and Kyoto flag carried
        // by the image.
        var notes = Notes([image.Layer], image.Prefectures, image.KyotoRemoved, baseMap, source, backgroundMissing);
        // 地図と凡例を置く前に注記を置き、その上端を測る。
        var bottom = NotesAt(page, notes, font, HazardPdfTypography.Margin, HazardPdfTypography.Margin, uw - 2 * HazardPdfTypography.Margin);
        // The frame depends on the notes' top edge and on whether the image has data.
        var frame = HazardPdfGeometry.MapFrame(paper, bottom, !image.HasData);
        // The composed JPEG takes its pixel size from the background raster.
        var map = DrawMap(page, view, placement, HazardPdfMap.Jpeg(background, image.Image, token), background.Width, background.Height, frame);
        // 左に地図、右に凡例、下に注記を置く。
        var left = map.X; var mapTop = map.Y; var mapW = map.DrawWidth; var mapH = map.DrawHeight;
        // The legend column starts 16 pt right of the drawn map, and top starts at the map's upper
        // edge (Y plus DrawHeight), then moves down.
        var col = left + mapW + 16; var top = mapTop + mapH;
        // Each wrapped line of the layer name lowers top by one heading line, so the legend starts
        // beneath the last line.
        foreach (var line in HazardPdfWriter.Wrap(image.Layer.Name, HazardPdfTypography.LegendWidth, HazardPdfTypography.Heading, font))
        { page.Text(line, col, top - HazardPdfTypography.Heading.Size, HazardPdfTypography.Heading); top -= HazardPdfTypography.Heading.LineHeight; }
        // 地図の下端に置く出典の直上を凡例の下境界にする。
        if (legend is not null)
        {
            // Labels are not painted into the legend image; the loop below sets them as PDF text
            // at scaled positions.
            var legendJpeg = HazardLegendTranslation.Prepare(legend, image.Layer, UiText.CurrentLanguage, paintLabels: false);
            // 帯は右柱の残りの高さいっぱいに伸ばす。
            var legendBottom = top - 8 - (mapTop + HazardPdfTypography.Note.LineHeight + 8);
            var pict = HazardPdfMap.Legend(legendJpeg, col, top - 8, HazardPdfTypography.LegendWidth, legendBottom, token);
            page.Pictures.Add(pict);
            // JPEG の画素は左上から並び、描画の高さも上縁から下へ伸びている。
            var scale = pict.DrawWidth / pict.Width;
            foreach (var piece in HazardLegendTranslation.Labels(image.Layer, UiText.CurrentLanguage))
            {
                // 文の揃えは描画と同じ幅の削り方で比べ、収まらない行を隣の項目へ無音のうちに渡さない。
                var style = piece.Footnote ? HazardPdfTypography.Note : HazardPdfTypography.Body;
                // Each label is wrapped at its box width scaled to points, using the same
                // measuring that drawing uses.
                var covered = HazardPdfWriter.Wrap(piece.Text, piece.Width * scale, style, font).ToArray();
                // Needed height is one line height per extra line plus 1.25 × font size for the
                // first line. For example, 3 lines at height 12 and size 9 need 35.25 pt; a 30 px
                // box at scale 0.5 gives 15 pt, so over is 20.25 and the layout fails rather than
                // drawing into the next item.
                var over = (covered.Length - 1) * style.LineHeight + style.Size * 1.25 - piece.Height * scale;
                if (over > 0) throw new InvalidOperationException(FormattableString.Invariant(
                    $"凡例 {image.Layer.Id} の説明 ({piece.X},{piece.Y}) が枠から {over:0.###} pt はみ出します。"));
                // Baselines are measured down from the picture's top edge, so the first line sits
                // one font size below the box's scaled top.
                for (var line = 0; line < covered.Length; line++)
                    page.Text(covered[line], col + piece.X * scale,
                        pict.Y + pict.DrawHeight - piece.Y * scale - style.Size - line * style.LineHeight, style);
            }
        }
        // The source line sits 8 pt above the map's lower edge in the right column; this is the
        // space the legend height leaves free.
        page.Text(UiText.Get("Document.Text004"), col, mapTop + 8, HazardPdfTypography.Note);
        // 取れなかった図には説明の文を置く。
        if (!image.HasData)
            foreach (var l in HazardPdfWriter.Wrap(NoData, mapW, HazardPdfTypography.Body, font))
            { page.Text(l, left, mapTop - 16 - HazardPdfTypography.Body.Size, HazardPdfTypography.Body); mapTop -= HazardPdfTypography.Body.LineHeight; }
        return page;
    }

    /// <summary>図を枠へ収めて描き、描いた図を返す。</summary>
    private static PdfPicture DrawMap(HazardPdfPage page, HazardPdfView view, HazardPhotoPlacement placement,
                                      byte[] jpeg, int width, int height, HazardPdfFrame frame)
    {
        // 図の範囲の縦横比を保って枠へ収める。
        var side = Math.Min(frame.Width / view.Extent.Width, frame.Height / view.Extent.Height);
        // The picture is anchored at the frame's lower-left corner, so any height not used by the
        // aspect ratio is left above it. For example, a 500×300 frame and a 2:1 extent give side
        // 250, mw 500 and mh 250.
        var x = frame.X; var y = frame.Y; var mw = view.Extent.Width * side; var mh = view.Extent.Height * side;
        var picture = new PdfPicture(jpeg, width, height, x, y, mw, mh, true);
        page.Pictures.Add(picture);
        var poly = HazardPdfGeometry.Polygon(placement);
        // 投影した座標を頁の座標へ直す。
        (double X, double Y) Map(LatLng point)
        {
            // Projected x runs left to right from Extent.Left. Projected y is measured from
            // Extent.Bottom and flipped, so a point at Extent.Bottom lands on the picture's lower
            // edge.
            var (projectedX, projectedY) = HazardPdfGeometry.Point(point);
            return (x + (projectedX - view.Extent.Left) / view.Extent.Width * mw,
                    y + (view.Extent.Bottom - projectedY) / view.Extent.Height * mh);
        }
        var pts = poly.Select(Map).ToArray();
        // The modulo joins the last vertex back to the first, closing the outline.
        for (var i = 0; i < pts.Length; i++)
        { var a = pts[i]; var b = pts[(i + 1) % pts.Length]; page.Line(a.X, a.Y, b.X, b.Y, red: true, width: 1.6); }
        // A 10 pt red cross marks the centre of the placement.
        var center = Map(placement.ToLatLng(.5, .5));
        page.Line(center.X - 5, center.Y, center.X + 5, center.Y, red: true, width: 1.5);
        page.Line(center.X, center.Y - 5, center.X, center.Y + 5, red: true, width: 1.5);
        // 方位と縮尺を描く。
        var nx = x + mw - 22; var ny = y + mh - 48;
        page.WhitePanel(nx - 12, ny - 6, 24, 50);
        page.Line(nx, ny, nx, ny + 25, red: false, width: 1.5);
        page.Line(nx, ny + 25, nx - 5, ny + 17, red: false, width: 1.0);
        page.Line(nx, ny + 25, nx + 5, ny + 17, red: false, width: 1.0);
        page.Text("N", nx - 4, ny + 30, HazardPdfTypography.Heading);
        var scale = HazardPdfGeometry.ScaleMeters(view.Extent);
        // Bar length is the scale distance divided by the ground width of the extent at its centre
        // latitude, times the drawn width. For example, 1000 m over 4000 m of ground drawn 400 pt
        // wide gives a 100 pt bar.
        var bar = scale / (view.Extent.Width * HazardPdfGeometry.WorldMeters * Math.Cos(view.Extent.Center.Lat * Math.PI / 180)) * mw;
        // The panel is at least 60 pt wide so the label fits beside a short bar.
        page.WhitePanel(x + 7, y + 7, Math.Max(bar + 10, 60), 30);
        page.Line(x + 12, y + 15, x + 12 + bar, y + 15, red: false, width: 2.0); page.Line(x + 12, y + 12, x + 12, y + 18, red: false, width: 1.0); page.Line(x + 12 + bar, y + 12, x + 12 + bar, y + 18, red: false, width: 1.0);
        // The invariant culture keeps the decimal point fixed whatever the UI language is.
        page.Text(scale.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " m", x + 12, y + 23, HazardPdfTypography.Note);
        return picture;
    }

    /// <summary>絵が用意できないときは、取得できなかった理由を書く。</summary>
    public static HazardPdfPage Unavailable(HazardPdfPaper paper, HazardPdfView view, HazardPhotoPlacement placement,
                                            HazardLayer layer, string reason, HazardPdfBaseMap baseMap,
                                            ImagerySource source, DateTimeOffset date, IPdfFontSource font)
    {
        var page = new HazardPdfPage(paper);
        page.Text(layer.Name, HazardPdfTypography.Margin, page.Height - HazardPdfTypography.TitleBaselineFromTop, HazardPdfTypography.Title);
        page.Text(view.Name, HazardPdfTypography.Margin, page.Height - HazardPdfTypography.MapHeadingBaselineFromTop, HazardPdfTypography.Heading);
        page.Text(Place(placement.ToLatLng(.5, .5), date), HazardPdfTypography.Margin, page.Height - HazardPdfTypography.MapMetadataBaselineFromTop, HazardPdfTypography.Body);
        // The fallback page lists notes for the layer alone, with no prefectures and the Kyoto
        // flag off.
        var bottom = NotesAt(page, Notes([layer], [], false, baseMap, source), font, HazardPdfTypography.Margin, HazardPdfTypography.Margin, page.Width - 2 * HazardPdfTypography.Margin);
        // The reason text starts 125 pt below the page top and works downward toward the notes.
        var y = page.Height - 125;
        foreach (var line in HazardPdfWriter.Wrap(UiText.Format("Document.Text029", reason),
            page.Width - 2 * HazardPdfTypography.Margin, HazardPdfTypography.Body, font))
        {
            // A line whose baseline would come within about 12 pt of the notes' top cannot be
            // placed, so the page fails instead of overlapping.
            if (y - 3 <= bottom + 12) throw new InvalidOperationException("失敗の理由と注記を紙に収められません。");
            page.Text(line, HazardPdfTypography.Margin, y, HazardPdfTypography.Body);
            y -= HazardPdfTypography.Body.LineHeight;
        }
        return page;
    }

    /// <summary>注記を枠幅で折り返して置き、注記の上端の位置を返す。</summary>
    private static double NotesAt(HazardPdfPage page, IEnumerable<string> notes, IPdfFontSource font, double x,
                                  double bottom, double width)
    {
        // All notes are wrapped first so that the total height is known before anything is drawn.
        var all = notes.SelectMany(note => HazardPdfWriter.Wrap(note, width, HazardPdfTypography.Note, font)).ToArray();
        // The first baseline is placed so that the last one lands one line above bottom. For
        // example, 3 lines at height 10 with bottom 36 give baselines 66, 56 and 46, and 66 is
        // returned.
        var y = bottom + all.Length * HazardPdfTypography.Note.LineHeight;
        // 注記の行は上から下へ送り、上端を返す。
        var top = y;
        foreach (var line in all)
        { page.Text(line, x, y, HazardPdfTypography.Note, PdfTextRole.Note); y -= HazardPdfTypography.Note.LineHeight; }
        return top;
    }

    /// <summary>見出し・地点・注記を付けた一覧の頁を作る。</summary>
    public static IReadOnlyList<HazardPdfPage> Index(
        HazardPdfPaper paper, IReadOnlyList<HazardPdfRow> rows, LatLng center, DateTimeOffset date,
        HazardPdfBaseMap background, ImagerySource source, IEnumerable<int> prefectures,
        bool kyoto, IPdfFontSource font, bool backgroundMissing = false,
        IReadOnlyList<CoastSummaryRow>? coastRows = null, string? address = null,
        HazardPdfOverview? overview = null)
    {
        // The index notes cover every usable layer in the catalog, not only the layers in rows.
        var notes = Notes(HazardCatalog.Layers.Where(l => l.IsUsable), prefectures, kyoto, background, source,
            backgroundMissing);
        // 注記の行数から一覧の下端を見積もる。
        var paperWidth = HazardPdfGeometry.Paper(paper).Width;
        var addressLines = AddressLines(address, paperWidth - 2 * HazardPdfTypography.Margin, font);
        // The table's lower limit is the bottom margin, one note font size, 16 pt of gap, and one
        // note line per wrapped line; this value is reused on every page.
        var bottom = HazardPdfTypography.Margin + HazardPdfTypography.Note.Size + 16 +
            notes.SelectMany(n => HazardPdfWriter.Wrap(n, paperWidth - 2 * HazardPdfTypography.Margin, HazardPdfTypography.Note, font)).Count() *
            HazardPdfTypography.Note.LineHeight;
        // Assigned by NewPage before any use.
        HazardPdfPage page = null!;
        var pages = new List<HazardPdfPage>();
        // 最後の列は残りの幅を取る。
        var widths = new[] { 52d, 162, 158, 158, 0d };
        double y = 0;
        // Each call adds a page, resets y below the title and redraws the metadata, notes and
        // column heading, so callers continue writing at the new y.
        void NewPage(bool coast = false)
        {
            page = new HazardPdfPage(paper); pages.Add(page);
            var w = page.Width;
            // The first four columns take 52+162+158+158 = 530 pt, and the last takes the rest of
            // the width inside both margins.
            widths[4] = w - 2 * HazardPdfTypography.Margin - widths.Take(4).Sum();
            page.Text(UiText.Get("Document.Text005"), HazardPdfTypography.Margin, page.Height - HazardPdfTypography.TitleBaselineFromTop, HazardPdfTypography.Title);
            // 住所は最初の頁にだけ置く。
            y = page.Height - HazardPdfTypography.TitleBaselineFromTop - HazardPdfTypography.Title.LineHeight;
            // pages.Count is 1 only on the first call, because the new page has just been added.
            if (pages.Count == 1) foreach (var line in addressLines)
            { page.Text(line, HazardPdfTypography.Margin, y, HazardPdfTypography.Body); y -= HazardPdfTypography.Body.LineHeight; }
            page.Text(Place(center, date), HazardPdfTypography.Margin, y, HazardPdfTypography.Body);
            // Single requires exactly one choice matching the background; a missing or duplicate
            // choice throws.
            page.Text(UiText.Get("Document.Text006") + HazardPdfBaseMaps.Choices(source, true).Single(c => c.Choice == background).Name, HazardPdfTypography.Margin, y - HazardPdfTypography.Body.LineHeight, HazardPdfTypography.Body);
            // The notes are redrawn on every page; their top edge is not needed here because
            // bottom was estimated beforehand.
            NotesAt(page, notes, font, HazardPdfTypography.Margin, HazardPdfTypography.Margin, w - 2 * HazardPdfTypography.Margin);
            y -= HazardPdfTypography.IndexMetadataStep;
            // 最初の頁にだけ概観図を置く。取れなかったときは理由を書く。
            if (pages.Count == 1 && overview is not null)
            {
                // The overview band's top edge sits one heading size above the current baseline.
                var markTop = y + HazardPdfTypography.Heading.Size;
                // A view that carries an error gets the failure reason in place of the picture.
                if (overview.View.Error is { } failed)
                {
                    foreach (var line in HazardPdfWriter.Wrap(UiText.Format("Document.Text029", failed), w - 2 * HazardPdfTypography.Margin,
                                                              HazardPdfTypography.Body, font))
                    { page.Text(line, HazardPdfTypography.Margin, y, HazardPdfTypography.Body); y -= HazardPdfTypography.Body.LineHeight; }
                    y -= 16;
                }
                else
                {
                    // The height is capped at 40% of the page and at the space left after
                    // reserving room for three two-line rows, the table heading, the source line
                    // and the gaps below.
                    var fit = Math.Min(page.Height * .4, markTop - bottom -
                        (3 * (2 * HazardPdfTypography.Body.LineHeight + 4) + HazardPdfTypography.TableHeaderStep +
                         HazardPdfTypography.Note.LineHeight + 16 + 16 + HazardPdfTypography.Heading.Size));
                    // 枠幅に収めたときの絵の高さも上限にする。
                    fit = Math.Min(fit, (w - 2 * HazardPdfTypography.Margin) * overview.View.Extent.Height / overview.View.Extent.Width);
                    // Below 60 pt the overview would be too small to use, so layout fails.
                    if (fit < 60) throw new InvalidOperationException("一覧表の絵と注記を紙に収められません。");
                    // The frame's top edge is markTop, and it extends down by the fitted height.
                    var drawn = DrawMap(page, overview.View, overview.Placement, overview.Jpeg,
                        overview.Width, overview.Height, new HazardPdfFrame(HazardPdfTypography.Margin, markTop - fit, w - 2 * HazardPdfTypography.Margin, fit));
                    page.Text(UiText.Get("Document.Text004"), HazardPdfTypography.Margin, drawn.Y - HazardPdfTypography.Note.LineHeight - 8, HazardPdfTypography.Note);
                    // The table continues beneath the source line with a 16 pt gap and room for a
                    // heading.
                    y = drawn.Y - HazardPdfTypography.Note.LineHeight - 8 - 16 - HazardPdfTypography.Heading.Size;
                }
            }
            // 海岸の頁は見出しだけを変える。
            if (coast)
            {
                page.Text(UiText.Get("Document.Text007"), HazardPdfTypography.Margin, y, HazardPdfTypography.Heading);
                page.Text(UiText.Get("Document.Text008"), HazardPdfTypography.Margin, y - HazardPdfTypography.TableHeaderStep, HazardPdfTypography.Heading);
                page.Text(UiText.Get("Document.Text009"), 198, y - HazardPdfTypography.TableHeaderStep, HazardPdfTypography.Heading);
                y -= 2 * HazardPdfTypography.TableHeaderStep;
                return;
            }
            string[] head = [UiText.Get("Document.Text010"), UiText.Get("ShadowWindowxaml.Text065"),
                UiText.Get("Document.Text011"), UiText.Get("Document.Text012"), UiText.Get("Document.Text013")];
            // The column cursor starts at x 28 and advances by each column width.
            var hx = 28d;
            for (var c = 0; c < head.Length; c++)
            { page.Text(head[c], hx, y, HazardPdfTypography.Heading); hx += widths[c]; }
            y -= HazardPdfTypography.TableHeaderStep;
        }
        NewPage();
        foreach (var row in rows)
        {
            string[] cells = [row.Layer.Group, row.Layer.Name,
                row.CloseText, row.WideText, row.FileName ?? UiText.Get("Document.Text014")];
            // For unusable layers the fourth cell is blanked, and the third cell wraps across the
            // width of both columns.
            if (!row.Layer.IsUsable) cells[3] = "";
            var lines = cells.Select((s, i) =>
                HazardPdfWriter.Wrap(s, widths[i] + (!row.Layer.IsUsable && i == 2 ? widths[3] : 0) - 8, HazardPdfTypography.Body, font).ToArray()).ToArray();
            // A row is as tall as its longest wrapped cell; the 4 pt is the gap under the rule.
            var need = lines.Max(c => c.Length);
            var next = 0;
            var height = need * HazardPdfTypography.Body.LineHeight + 4;
            // 一頁に収められる本文の行数を計算し、それを超える行は次の頁に回す。
            var fit = (int)Math.Floor((page.Height - HazardPdfTypography.TitleBaselineFromTop - HazardPdfTypography.Title.LineHeight - HazardPdfTypography.IndexMetadataStep - HazardPdfTypography.TableHeaderStep -
                                       bottom - 4) / HazardPdfTypography.Body.LineHeight);
            if (fit < 1) throw new InvalidOperationException("一覧表の本文と注記を紙に収められません。");
            // A row that fits on a fresh page is moved whole to a new page rather than being
            // split; taller rows are split across pages.
            if (need <= fit && y - height < bottom) NewPage();
            do
            {
                // This is how many whole body lines still fit above the notes on the current page.
                var room = (int)Math.Floor((y - bottom - 4) / HazardPdfTypography.Body.LineHeight);
                // 行数の余りの端数で、次の行の高さが収まらないのに本文を出すと注記と重なる。
                if (room < 1) { NewPage(); room = fit; }
                var take = Math.Min(room, need - next);
                var cx = 28d;
                for (var c = 0; c < cells.Length; c++)
                {
                    for (var l = 0; l < take && next + l < lines[c].Length; l++)
                        page.Text(lines[c][next + l], cx, y - l * HazardPdfTypography.Body.LineHeight, HazardPdfTypography.Body);
                    cx += widths[c];
                }
                // A thin rule is drawn 4 pt under the last line of this chunk.
                var rule = y - (take - 1) * HazardPdfTypography.Body.LineHeight - 4;
                page.Line(HazardPdfTypography.Margin, rule, page.Width - HazardPdfTypography.Margin, rule, false, .3);
                y -= take * HazardPdfTypography.Body.LineHeight + 4;
                next += take;
                // The remaining lines of a split row continue at the top of a new page.
                if (next < need) NewPage();
            } while (next < need);
        }
        if (coastRows is { Count: > 0 })
        {
            NewPage(coast: true);
            // Measured on a fresh coast page, this is the line count each continuation chunk may
            // use.
            var room = (int)Math.Floor((y - bottom - 4) / HazardPdfTypography.Body.LineHeight);
            if (room < 1) throw new InvalidOperationException("一覧表の注記を紙に収められません。");
            foreach (var row in coastRows)
            {
                // Headings wrap at 162 pt; values fill the width from x 198 to the right margin.
                var th = HazardPdfWriter.Wrap(row.Heading, 162, HazardPdfTypography.Body, font).ToArray();
                var tt = HazardPdfWriter.Wrap(row.Value, page.Width - 226, HazardPdfTypography.Body, font).ToArray();
                var n = Math.Max(th.Length, tt.Length); var next = 0;
                // A coast row that fits on a fresh page is moved whole to a new page rather than
                // split.
                if (n <= room && y - (n * HazardPdfTypography.Body.LineHeight + 4) < bottom) NewPage(coast: true);
                do
                {
                    var fit = (int)Math.Floor((y - bottom - 4) / HazardPdfTypography.Body.LineHeight);
                    // The heading lines are repeated in every chunk, so a page must hold at least
                    // all of them.
                    if (fit < Math.Max(1, th.Length)) { NewPage(coast: true); fit = room; }
                    var take = Math.Min(fit, n - next);
                    for (var l = 0; l < th.Length; l++)
                        page.Text(th[l], HazardPdfTypography.Margin, y - l * HazardPdfTypography.Body.LineHeight, HazardPdfTypography.Body);
                    for (var l = 0; l < take && next + l < tt.Length; l++)
                        page.Text(tt[next + l], 198, y - l * HazardPdfTypography.Body.LineHeight, HazardPdfTypography.Body);
                    // The rule and the advance follow whichever is taller, the value chunk or the
                    // repeated heading.
                    var shown = Math.Max(take, th.Length);
                    page.Line(HazardPdfTypography.Margin, y - (shown - 1) * HazardPdfTypography.Body.LineHeight - 4, page.Width - HazardPdfTypography.Margin,
                        y - (shown - 1) * HazardPdfTypography.Body.LineHeight - 4, false, .3);
                    y -= shown * HazardPdfTypography.Body.LineHeight + 4; next += take;
                    if (next < n) NewPage(coast: true);
                } while (next < n);
            }
        }
        // Page numbers are written last, once the total page count is known, 70 pt from the right
        // edge and 16 pt above the bottom.
        for (var i = 0; i < pages.Count; i++)
            pages[i].Text($"{i + 1} / {pages.Count}", pages[i].Width - 70, 16, HazardPdfTypography.Note, PdfTextRole.PageNumber);
        return pages;
    }
}
