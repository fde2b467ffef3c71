/*
 * Builds a complete PDF 1.7 file in memory from prepared pages, and measures and wraps text with
 * the same font lookup used when drawing it: first the weight's face, then ForCharacter for each
 * character. Write first works out which font faces the texts need and which characters each face
 * must cover. It then adds numbered objects to a list: fonts, then page images and content
 * streams, then the catalog, page tree and info dictionary. Last, it writes every object followed
 * by a cross-reference table of byte offsets. Deflate produces the zlib data that every
 * FlateDecode stream here carries.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace SybeRa.Core;

/// <summary>
/// ハザード図の PDF を書く。PDF 1.7 を直接書く — 画像は Flate または DCT の DeviceRGB 画像として張り
/// (アルファは SMask)、テキストは使った文字だけのサブセット CID フォント (Identity-H) で埋め込む。
/// </summary>
public static class HazardPdfWriter
{
    /// <summary>
    /// Every object body and content stream goes through this encoding, so text that is not ASCII
    /// enters only as hex strings: glyph IDs, UTF-16BE ActualText and the title.
    /// </summary>
    private static readonly Encoding Ascii = Encoding.ASCII;

    /// <summary>指定書体のテキスト幅 (mm)。</summary>
    public static double Measure(string text, PdfTextStyle style, IPdfFontSource font)
    {
        // The width is each character's advance (em fraction) times Size, plus spacing between
        // characters only. For example, advances 0.6 and 0.7, size 10 and spacing 1 give 6 + 7 + 1
        // = 14.
        IPdfFontSource face = font.ForWeight(style.Weight);
        return text.Sum(c =>
        {
            IPdfFontSource selected = face.ForCharacter(c);
            return selected.Advance(selected.Glyph(c)) * style.Size;
        }) + Math.Max(0, text.Length - 1) * style.CharacterSpacing;
    }

    /// <summary>指定書体の幅に収まる行へ文字単位で分ける。</summary>
    public static IReadOnlyList<string> Wrap(string text, double width, PdfTextStyle style, IPdfFontSource font)
        => Wrap(text, width, style.Size, font.ForWeight(style.Weight), style.CharacterSpacing);

    /// <summary>
    /// Breaks greedily per character, so words are not kept whole. A character that does not fit
    /// starts the next line.
    /// </summary>
    public static IReadOnlyList<string> Wrap(string text, double width, double size, IPdfFontSource font,
        double characterSpacing = 0)
    {
        var lines = new List<string>();
        var line = new StringBuilder();
        double lineWidth = 0;
        foreach (char c in text)
        {
            // Dropping CR means a CRLF pair yields a single break.
            if (c == '\r') continue;
            // A newline is looked up as a space, so a font without a space glyph fails even on
            // line breaks.
            char visible = c == '\n' ? ' ' : c;
            IPdfFontSource selected = font.ForCharacter(visible);
            ushort glyph = selected.Glyph(visible);
            // Glyph 0 is the font's missing glyph. Failing here stops text from rendering as empty
            // boxes.
            if (glyph == 0) throw new PdfFontException();
            double advance = selected.Advance(glyph) * size;
            double spacing = line.Length > 0 ? characterSpacing : 0;
            // The non-empty condition lets a character wider than the whole width sit alone on its
            // own line instead of looping. A newline breaks even on an empty line, so "a\n\nb"
            // gives "a", "", "b".
            if (c == '\n' || (lineWidth + spacing + advance > width && line.Length > 0))
            {
                lines.Add(line.ToString());
                line.Clear();
                lineWidth = 0;
            }
            if (c != '\n')
            {
                lineWidth += (line.Length > 0 ? characterSpacing : 0) + advance;
                line.Append(c);
            }
        }
        // A trailing newline adds no empty last line: "a\n" gives just "a". Empty text gives an
        // empty list.
        if (line.Length > 0) lines.Add(line.ToString());
        return lines;
    }

    /// <summary>
    /// 指定書体で PDF を生成する。使われた文字だけを CID で埋め込み、
    /// <see cref="PdfTextStyle.Weight"/> と代替書体ごとの TrueType CID フォントと ToUnicode を張る。
    /// </summary>
    public static byte[] Write(string title, DateTimeOffset created,
        IReadOnlyList<HazardPdfPage> pages, IPdfFontSource font,
        CancellationToken token = default)
    {
        if (pages.Count == 0) throw new ArgumentException("PDF のページがありません。");
        // Primary faces come first, one for each distinct weight in sorted order. Their resource
        // number is the weight's own value.
        var weights = new List<(PdfFontWeight Weight, IPdfFontSource Face)>();
        foreach (PdfFontWeight weight in pages.SelectMany(p => p.Texts).Select(t => t.Weight).Distinct().OrderBy(w => w))
        {
            weights.Add((weight, font.ForWeight(weight)));
        }
        int primaryCount = weights.Count;
        // Fallback faces returned by ForCharacter are appended in order of first use, unless an
        // equal (weight, face) pair is already listed.
        foreach (var c in pages.SelectMany(p => p.Texts).SelectMany(t =>
        {
            string value = t.Text;
            var chars = new List<char>();
            for (int i = 0; i < value.Length; i++)
                chars.Add(value[i]);
            return chars.Select(c => (t.Weight, c));
        }))
        {
            var face = (c.Weight, font.ForWeight(c.Weight).ForCharacter(c.c));
            if (!weights.Contains(face)) weights.Add(face);
        }
        // For each face, this maps every distinct character of that weight that resolves to this
        // face to its glyph ID.
        var characters = weights.ToDictionary(pair => pair, pair => pages.SelectMany(p => p.Texts)
            .Where(t => t.Weight == pair.Weight).SelectMany(t => t.Text)
            .Distinct()
            .Where(c => font.ForWeight(pair.Weight).ForCharacter(c) == pair.Face)
            .ToDictionary(c => c, c => pair.Face.Glyph(c)));
        // Fallback faces are numbered 2 plus their position after the primaries. With two
        // primaries, the third face overall becomes /F2.
        var faceNumbers = weights.Select((face, index) => (face, index))
            .ToDictionary(p => p.face, p => p.index < primaryCount ? (int)p.face.Weight : 2 + p.index - primaryCount);
        // All glyphs are checked before any object is written, so a missing glyph throws without
        // producing partial output.
        if (characters.Values.Any(chars => chars.Values.Any(g => g == 0))) throw new PdfFontException();

        var objects = new List<byte[]>();
        // Objects 1 and 2 are reserved with empty bodies and filled in once the page object
        // numbers are known. Add returns the 1-based object number.
        int catalog = Add(""), pagesObject = Add("");
        var fonts = new Dictionary<(PdfFontWeight Weight, IPdfFontSource Face), string>();
        foreach (var face in weights)
        {
            token.ThrowIfCancellationRequested();
            IPdfFontSource selected = face.Face;
            var chars = characters[face];
            // A primary face is skipped when all of its weight's characters went to other faces.
            // It is still embedded when nothing else of that weight has characters, so empty texts
            // have a font.
            if (chars.Count == 0 && characters.Any(pair => pair.Key.Weight == face.Weight && pair.Value.Count > 0)) continue;
            // Glyph 0 is always kept in the subset. The sorted IDs also drive the width array.
            var glyphs = chars.Values.Append((ushort)0).Distinct().OrderBy(g => g).ToArray();
            byte[] subset = selected.Subset(glyphs);
            token.ThrowIfCancellationRequested();
            // Length1 is the uncompressed font size that the FontFile2 stream requires.
            int file = AddStream("/Filter /FlateDecode /Length1 " + subset.Length.ToString(CultureInfo.InvariantCulture), Deflate(subset));
            string postScript = (face.Weight == PdfFontWeight.Body ? "AERIAL" : "AERIBD") + "+" +
                new string(selected.PostScriptName.Where(c => char.IsAsciiLetterOrDigit(c) || c == '-').ToArray());
            // Flags, bounding box, ascent and other metrics are fixed values, not read from the
            // font.
            int descriptor = Add($"<< /Type /FontDescriptor /FontName /{postScript} /Flags 4 /FontBBox [-1000 -1000 3000 3000] " +
                $"/ItalicAngle 0 /Ascent 1000 /Descent -250 /CapHeight 1000 /StemV 80 /FontFile2 {file} 0 R >>");
            // With CIDToGIDMap Identity, a CID equals the glyph ID, so widths are keyed by glyph
            // in 1000 units: advance 0.5 for glyph 37 gives "37 [500]".
            string widths = string.Join(" ", glyphs.Select(g =>
                FormattableString.Invariant($"{g} [{selected.Advance(g) * 1000:0.###}]")));
            int descendant = Add($"<< /Type /Font /Subtype /CIDFontType2 /BaseFont /{postScript} " +
                $"/CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> " +
                $"/FontDescriptor {descriptor} 0 R /CIDToGIDMap /Identity /DW 1000 /W [{widths}] >>");
            var cmap = new StringBuilder("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n" +
                "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n/CMapName /AERIAL-UCS def\n" +
                "/CMapType 2 def\n1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            // When several characters share a glyph, only the first one gets a Unicode mapping.
            // Chunks of 100 respect the CMap limit on entries per bfchar block.
            foreach (var chunk in chars.GroupBy(p => p.Value).Select(g => g.First()).ToArray().Chunk(100))
            {
                cmap.Append(chunk.Length).Append(" beginbfchar\n");
                foreach (var pair in chunk) cmap.Append('<').Append(pair.Value.ToString("X4")).Append("> <").Append(((int)pair.Key).ToString("X4")).Append(">\n");
                cmap.Append("endbfchar\n");
            }
            cmap.Append("endcmap\nCMapName currentdict /CMap defineresource pop\nend\nend");
            int cmapObject = AddStream("", Ascii.GetBytes(cmap.ToString())), fontObject = Add(
                $"<< /Type /Font /Subtype /Type0 /BaseFont /{postScript} /Encoding /Identity-H " +
                $"/DescendantFonts [{descendant} 0 R] /ToUnicode {cmapObject} 0 R >>");
            // Every embedded font is listed in every page's resources, whether or not the page
            // uses it.
            fonts.Add(face, $"/F{faceNumbers[face]} {fontObject} 0 R");
        }
        // A single shared graphics state sets 85% fill and stroke opacity. Only the white panels
        // select it.
        int extGraphics = Add("<< /Type /ExtGState /ca 0.85 /CA 0.85 >>");
        var pageObjects = new List<int>();
        foreach (HazardPdfPage page in pages)
        {
            token.ThrowIfCancellationRequested();
            var contents = new StringBuilder();
            var xobjects = new List<string>();
            foreach (PdfPicture picture in page.Pictures)
            {
                // The alpha channel becomes a separate grayscale image with the same size, linked
                // to the colour image through SMask.
                int? mask = picture.Alpha is null ? null : AddStream(
                    $"/Type /XObject /Subtype /Image /Width {picture.Width} /Height {picture.Height} " +
                    $"/ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode", Deflate(picture.Alpha));
                int image = AddStream($"/Type /XObject /Subtype /Image /Width {picture.Width} /Height {picture.Height} " +
                    $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /{(picture.Jpeg ? "DCTDecode" : "FlateDecode")}" +
                    (mask is int value ? $" /SMask {value} 0 R" : ""), picture.Jpeg ? picture.Data : Deflate(picture.Data));
                string name = "Im" + xobjects.Count;
                xobjects.Add($"/{name} {image} 0 R");
                // The cm matrix scales the unit image square to the draw size and moves it to X,
                // Y. Pictures come first, so panels, lines and text paint over them.
                contents.Append(FormattableString.Invariant($"q {picture.DrawWidth:0.###} 0 0 {picture.DrawHeight:0.###} {picture.X:0.###} {picture.Y:0.###} cm /{name} Do Q\n"));
            }
            foreach (PdfWhitePanel panel in page.WhitePanels)
                contents.Append(FormattableString.Invariant($"q /GS85 gs 1 1 1 rg {panel.X:0.###} {panel.Y:0.###} {panel.Width:0.###} {panel.Height:0.###} re f Q\n"));
            // Lines are appended verbatim and must already be content-stream operators.
            contents.Append(page.Lines);
            foreach (PdfText text in page.Texts)
            {
                // The ActualText span lets copy and search return the original string even when it
                // is split across several font runs.
                contents.Append("/Span << /ActualText <FEFF")
                    .Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(text.Text))).Append("> >> BDC\n");
                double x = text.X;
                // Empty text still emits an empty Tj. It uses the primary face when that face was
                // embedded, otherwise the first embedded face of that weight.
                if (text.Text.Length == 0)
                {
                    var empty = (text.Weight, font.ForWeight(text.Weight));
                    int number = fonts.ContainsKey(empty) ? (int)text.Weight : faceNumbers[fonts.Keys.First(face => face.Weight == text.Weight)];
                    contents.Append(FormattableString.Invariant($"BT /F{number} {text.Size:0.###} Tf {text.CharacterSpacing:0.###} Tc 1 0 0 1 {x:0.###} {text.Y:0.###} Tm <> Tj ET\n"));
                }
                // Each run of consecutive characters on one face gets its own BT..ET at the
                // running x position.
                for (int i = 0; i < text.Text.Length;)
                {
                    IPdfFontSource selected = font.ForWeight(text.Weight).ForCharacter(text.Text[i]);
                    int end = i + 1;
                    while (end < text.Text.Length && selected == font.ForWeight(text.Weight).ForCharacter(text.Text[end])) end++;
                    var chunkFace = (text.Weight, selected);
                    // Four hex digits per glyph match the 2-byte codes of Identity-H.
                    string operand = string.Concat(text.Text[i..end].Select(c => characters[chunkFace][c].ToString("X4")));
                    contents.Append(FormattableString.Invariant($"BT /F{faceNumbers[chunkFace]} {text.Size:0.###} Tf {text.CharacterSpacing:0.###} Tc 1 0 0 1 {x:0.###} {text.Y:0.###} Tm <{operand}> Tj ET\n"));
                    // Tc adds spacing after every glyph, so x grows by advance plus spacing per
                    // character: "ab" at 0.5 em each, size 10 and spacing 1 adds 12.
                    x += text.Text[i..end].Sum(c => selected.Advance(selected.Glyph(c)) * text.Size)
                        + (end - i) * text.CharacterSpacing;
                    i = end;
                }
                contents.Append("EMC\n");
            }
            int stream = AddStream("", Ascii.GetBytes(contents.ToString()));
            pageObjects.Add(Add(FormattableString.Invariant(
                $"<< /Type /Page /Parent {pagesObject} 0 R /MediaBox [0 0 {page.Width:0.##} {page.Height:0.##}] /Resources << /ExtGState << /GS85 {extGraphics} 0 R >> /Font << {string.Join(" ", fonts.Values)} >> /XObject << {string.Join(" ", xobjects)} >> >> /Contents {stream} 0 R >>")));
        }
        // The two reserved slots are filled now that the page object numbers exist.
        objects[catalog - 1] = Ascii.GetBytes($"<< /Type /Catalog /Pages {pagesObject} 0 R >>");
        objects[pagesObject - 1] = Ascii.GetBytes($"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(" ", pageObjects.Select(id => $"{id} 0 R"))}] >>");
        // The title is UTF-16BE with a byte order mark. The creation date is converted to UTC and
        // marked Z.
        int info = Add("<< /Title <FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(title)) +
            "> /Producer (SYBERA) /CreationDate (D:" + created.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "Z) >>");

        using var output = new MemoryStream();
        output.Write(Ascii.GetBytes("%PDF-1.7\n%"));
        // These high-bit bytes in a comment mark the file as binary.
        output.Write([0xE2, 0xE3, 0xCF, 0xD3, 0x0A]);
        // The leading 0 stands for object 0, the head of the free list. Skip(1) leaves it out of
        // the in-use entries.
        var offsets = new List<long> { 0 };
        for (int i = 0; i < objects.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            offsets.Add(output.Position);
            output.Write(Ascii.GetBytes($"{i + 1} 0 obj\n"));
            output.Write(objects[i]);
            output.Write(Ascii.GetBytes("\nendobj\n"));
        }
        long xref = output.Position;
        // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, a type letter,
        // and a space plus newline.
        output.Write(Ascii.GetBytes($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n"));
        foreach (long offset in offsets.Skip(1))
            output.Write(Ascii.GetBytes(offset.ToString("D10", CultureInfo.InvariantCulture) + " 00000 n \n"));
        output.Write(Ascii.GetBytes($"trailer\n<< /Size {objects.Count + 1} /Root {catalog} 0 R /Info {info} 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
        return output.ToArray();

        // Object numbers are list positions plus one, so objects must never be removed or
        // reordered.
        int Add(string body)
        {
            objects.Add(Ascii.GetBytes(body));
            return objects.Count;
        }

        // /Length is the byte count of the data as stored, which is the compressed size for
        // deflated data.
        int AddStream(string dictionary, byte[] data)
        {
            using var buffer = new MemoryStream();
            buffer.Write(Ascii.GetBytes("<< " + dictionary + " /Length " +
                data.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n"));
            buffer.Write(data);
            buffer.Write(Ascii.GetBytes("\nendstream"));
            objects.Add(buffer.ToArray());
            return objects.Count;
        }
    }

    internal static byte[] Deflate(byte[] bytes)
    {
        using var content = new MemoryStream();
        // ZLibStream writes the zlib header and checksum that FlateDecode expects. Disposing it
        // before ToArray flushes the final block, and leaveOpen keeps the buffer readable.
        using (var zlib = new ZLibStream(content, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(bytes);
        return content.ToArray();
    }
}
