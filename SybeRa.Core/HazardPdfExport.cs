// One or more PDF documents for every usable layer. The index and section PDFs are independently readable
// if only part of the expected hazard/legend images fail; the work runs off the desktop UI thread.
namespace SybeRa.Core;


/// <summary>
/// Builds the PDF export for a placed photo: it captures two map views, renders one section PDF per
/// layer that has content, and writes an index PDF that records each layer's outcome. Nothing
/// touches the store until every document is built. Each failure is recorded on the affected
/// layer's row, so the rest of the export can still be written.
/// </summary>
public static class HazardPdfExport
{
    /// <summary>
    /// Key for the index document in the in-memory bytes map. The section-save loop skips this key,
    /// and the index is written separately at the very end.
    /// </summary>
    const string IndexFileName = "00_一覧表.pdf";

    /// <summary>
    /// Looked up through UiText on each read. Inside the worker it therefore follows the document
    /// language set by UiText.Use.
    /// </summary>
    public static string CoastUnavailable => UiText.Get("Document.Text024");

    /// <summary>
    /// Reads UiText.CurrentLanguage on the calling thread before switching to the pool. Progress
    /// messages then stay in the screen language while the document uses r.DocumentLanguage.
    /// Passing the token to Task.Run means a token that is already cancelled stops the worker from
    /// starting.
    /// </summary>
    public static Task<HazardPdfResult> SaveAsync(HazardPdfRequest request, IHazardPdfTiles tiles,
        IPdfFontSource font, Func<HazardLayer, byte[]?> legend, IHazardPdfStore store,
        IProgress<string>? progress, CancellationToken token, Func<CoastOrigin, CancellationToken, Task<CoastAssessment>>? assessCoast = null) =>
        Task.Run(() => SaveWorkerAsync(request, tiles, font, legend, store, progress, token, assessCoast, UiText.CurrentLanguage), token);

    /// <summary>
    /// No-op when progress is null. Otherwise the message is formatted for the given language, not
    /// the language active inside the worker.
    /// </summary>
    static void Report(IProgress<string>? progress, Language language, string key, params object[] arguments) =>
        progress?.Report(UiText.FormatFor(language, key, arguments));

    static async Task<HazardPdfResult> SaveWorkerAsync(HazardPdfRequest r, IHazardPdfTiles tiles, IPdfFontSource font,
        Func<HazardLayer, byte[]?> legend, IHazardPdfStore store, IProgress<string>? progress,
        CancellationToken token, Func<CoastOrigin, CancellationToken, Task<CoastAssessment>>? assessCoast, Language screenLanguage)
    {
        // Switches UiText to the document language for the rest of the worker. Disposing the
        // handle at the end of the method switches it back.
        using var documentLanguage = UiText.Use(r.DocumentLanguage);
        // The validation messages below are fixed to Japanese rather than the document language.
        // Any of these throws aborts the export before any tiles are fetched.
        if (!r.ProAllowed) throw new InvalidOperationException(UiText.Get("HazardPdfWindowxaml.Text002", Language.Japanese));
        if (!HazardPdfBaseMaps.Choices(r.Photo.Source, true).Single(c => c.Choice == r.Background).Allowed)
            throw new InvalidOperationException(UiText.Get("PdfScreen.MapUnavailable", Language.Japanese));
        // Transparency is accepted from 0 to 90 inclusive. For example, 90 passes and 91 throws.
        if (r.Transparency is < 0 or > 90) throw new ArgumentException(UiText.Get("PdfScreen.Transparency", Language.Japanese));
        // Fails early if the place label cannot be laid out on the page.
        _ = HazardPdfLayout.AddressLines(r.PhotoPlaceLabel, HazardPdfGeometry.Paper(r.Paper).Width - 2 * HazardPdfTypography.Margin, font);
        // Only usable layers get tiles and file names. The rows below still cover every catalog
        // layer.
        HazardLayer[] layers = HazardCatalog.Layers.Where(l => l.IsUsable).ToArray();
        var files = HazardPdfNames.Files(layers);
        string? bad = HazardPdfNames.PathError(r.Parent, r.FolderName, files.Values);
        if (bad is not null) throw new ArgumentException(bad);
        string directory = Path.Combine(r.Parent, r.FolderName);
        // A folder that already exists is refused, so earlier exports are never mixed with or
        // overwritten by this one.
        if (store.Exists(directory)) throw new IOException(HazardPdfNames.Duplicate);

        IReadOnlyList<HazardPdfView> views = HazardPdfGeometry.Views(r.Placement, r.Paper);
        // Reuses the cached photo view in slot 0 but keeps the computed view's name and localizes
        // its error. The wide view in slot 1 is left as computed.
        if (tiles is HazardPdfCachedTiles cached && cached.PhotoView is { } cachedPhoto)
            views = [cachedPhoto with { Name = views[0].Name, Error = cachedPhoto.Error is null ? null : UiText.LocalMessage(cachedPhoto.Error) }, views[1]];
        // Each array has two slots. Slot 0 holds the close capture and slot 1 the wide capture,
        // matching row.Close and row.Wide below.
        var images = new Dictionary<string, HazardLayerImage>[2];
        var errors = new Dictionary<string, string>[2];
        var errorCodes = new Dictionary<string, string>[2];
        var backgrounds = new HazardRaster?[2];
        var bicubic = new bool[2];
        for (int capture = 0; capture < 2; capture++)
        {
            token.ThrowIfCancellationRequested();
            HazardPdfView view = views[capture];
            images[capture] = [];
            errors[capture] = [];
            errorCodes[capture] = [];
            // A view that already carries an error gives that error to every layer and skips tile
            // loading for that capture.
            if (view.Error is not null)
            {
                foreach (var layer in layers) errors[capture][layer.Id] = view.Error;
                continue;
            }
            Report(progress, screenLanguage, "PdfScreen.Tiles", capture + 1);
            // A missing base range aborts the whole export instead of marking layers.
            if (view.BaseRange is null) throw new InvalidOperationException(UiText.Get("PdfScreen.BackgroundLarge", Language.Japanese));
            var baseTiles = await tiles.BaseAsync(HazardPdfBaseMaps.Layer(r.Background), view.BaseRange, token).ConfigureAwait(false);
            backgrounds[capture] = HazardPdfMap.Background(view, baseTiles, out bicubic[capture], token);
            // When the background choice uses the acquired photo, it is drawn over the fetched
            // base map.
            if (HazardPdfBaseMaps.UseAcquired(r.Background, r.Photo.Source))
                backgrounds[capture] = HazardPdfMap.Acquired(backgrounds[capture], view.Extent, r.Photo, r.Placement, token);

            IReadOnlyList<HazardLayerTiles> loaded;
            try
            {
                // Layers whose MinZoom is above the hazard zoom are not requested. For example, a
                // layer with MinZoom 14 at zoom 12 gets the LowZoom error.
                var eligible = layers.Where(l => l.MinZoom <= view.HazardRange.Z).ToArray();
                foreach (var l in layers.Except(eligible)) errors[capture][l.Id] = UiText.Get("PdfScreen.LowZoom", Language.Japanese);
                var plan = new HazardPlan(r.Placement, eligible, view.HazardRange, 1, 1);
                loaded = await tiles.HazardAsync(plan, token).ConfigureAwait(false);
                // A malformed batch is invalid and must not look successful.
                if (loaded.Count != eligible.Length
                    || loaded.Select(s => s.Layer).Distinct().Count() != eligible.Length
                    || loaded.Any(s => !eligible.Contains(s.Layer)))
                    throw new InvalidOperationException();
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                // Server errors keep their own message and code, and a missing code is stored as
                // "". Any other failure stores a generic message with no code, so it is localized
                // later. Either way the error replaces every layer's entry for this capture,
                // including LowZoom ones.
                string message = error is ServerException ? error.Message : UiText.Get("Document.PdfTilesFailure", Language.Japanese);
                foreach (var layer in layers)
                {
                    errors[capture][layer.Id] = message;
                    if (error is ServerException server)
                        errorCodes[capture][layer.Id] = server.HasCode ? server.Code : "";
                }
                continue;
            }
            foreach (var layerTiles in loaded)
            {
                token.ThrowIfCancellationRequested();
                // A rendering failure marks only that layer, and the remaining layers of the
                // capture still render.
                try { images[capture].Add(layerTiles.Layer.Id, HazardPdfMap.Hazard(view, layerTiles, r.Transparency, token)); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { errors[capture][layerTiles.Layer.Id] = UiText.Get("PdfScreen.Image", Language.Japanese); }
            }
        }

        var rows = HazardCatalog.Layers.Select(layer => new HazardPdfRow(layer,
            CellFor(layer, 0), CellFor(layer, 1), null)).ToArray();
        // A cell with an image becomes a successful cell. Otherwise it carries whatever error and
        // code were recorded, and both are null when nothing was.
        HazardPdfCell CellFor(HazardLayer layer, int i) => images[i].TryGetValue(layer.Id, out var image)
            ? HazardPdfCell.From(image)
            : new HazardPdfCell(false, false, errors[i].GetValueOrDefault(layer.Id)) { ErrorCode = errorCodes[i].GetValueOrDefault(layer.Id) };
        var bytes = new Dictionary<string, byte[]>();
        int current = 0;
        // Fixes the denominator of the progress count before any row can change. The count may
        // overstate the number of files that are actually written.
        int expected = rows.Count(row => row.ShouldCreate);
        for (int index = 0; index < rows.Length; index++)
        {
            token.ThrowIfCancellationRequested();
            var row = rows[index];
            if (!row.ShouldCreate) continue;
            var layer = row.Layer;
            Report(progress, screenLanguage, "PdfScreen.Writing", ++current, expected);
            try
            {
                byte[]? legendImage = legend(layer);
                // A layer that declares a legend file but gets no legend bytes fails as a whole,
                // through the document-level catch below.
                if (layer.LegendFileName is not null && legendImage is null) throw new InvalidOperationException();
                var layerPages = new List<HazardPdfPage>();
                // Always adds two pages, close then wide. A capture that cannot draw a map gets an
                // unavailable page instead.
                for (int i = 0; i < 2; i++)
                {
                    var cell = i == 0 ? row.Close : row.Wide;
                    if (cell.Error is null)
                    {
                        try
                        {
                            layerPages.Add(HazardPdfLayout.Map(r.Paper, views[i], r.Placement, images[i][layer.Id],
                                backgrounds[i], legendImage, r.Background, r.Photo.Source, r.Created, font, token, bicubic[i]));
                            continue;
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (PdfFontException) { throw; }
                        catch (Exception) { cell = cell with { Error = UiText.Get("PdfScreen.Page", Language.Japanese), ErrorCode = null };
                            row = i == 0 ? row with { Close = cell } : row with { Wide = cell };
                        }
                    }
                    // A server error code selects its own message; otherwise the stored text is localized.
                    layerPages.Add(HazardPdfLayout.Unavailable(r.Paper, views[i], r.Placement, row.Layer,
                        cell.ErrorCode is null ? UiText.LocalMessage(cell.Error!) : ServerMessageText.For(cell.ErrorCode, cell.Error), r.Background, r.Photo.Source, r.Created, font));
                }
                // Stores the row with any page downgrades, then re-evaluates ShouldCreate with the
                // updated cells before writing.
                rows[index] = row;
                if (!row.ShouldCreate) continue;
                bytes.Add(files[row.Layer.Id], HazardPdfWriter.Write(row.Layer.Name, r.Created, layerPages, font, token));
                // FileName is set only after the bytes exist. The index then links only documents
                // that were generated.
                rows[index] = row with { FileName = files[row.Layer.Id] };
            }
            catch (OperationCanceledException) { throw; }
            catch (PdfFontException) { throw; }
            catch (Exception)
            {
                // Any failure while building this layer's document marks both cells with the
                // document error. The other layers carry on, while cancellation and font errors
                // abort everything.
                rows[index] = row with { Close = row.Close with { Error = UiText.Get("PdfScreen.Document", Language.Japanese), ErrorCode = null },
                    Wide = row.Wide with { Error = UiText.Get("PdfScreen.Document", Language.Japanese), ErrorCode = null } };
            }
        }

        CoastSummaryRow[] coastRows = [];
        if (r.IncludeCoast)
        {
            token.ThrowIfCancellationRequested();
            Report(progress, screenLanguage, "PdfScreen.Coast");
            // The coast check uses the centre of the photo placement (0.5, 0.5) as a single point.
            var origin = new CoastOrigin("point", [r.Placement.ToLatLng(.5, .5)]) { PhotoCenter = true };
            try
            {
                // A missing assessor is treated like a failed assessment, so the index still gets
                // the unavailable rows.
                if (assessCoast is null) throw new InvalidOperationException();
                var assessment = await assessCoast(origin, token).ConfigureAwait(false);
                coastRows = CoastSummaryRows.Build(assessment, origin).ToArray();
                // Without a coast result the first row states that it is unavailable.
                if (assessment.Coast is null)
                    coastRows = [new CoastSummaryRow(UiText.Get("Document.Text025"), HazardPdfExport.CoastUnavailable), .. coastRows.Skip(1)];
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception)
            {
                coastRows = [new CoastSummaryRow(UiText.Get("Document.Text025"), HazardPdfExport.CoastUnavailable),
                    new CoastSummaryRow(UiText.Get("Document.Text026"), string.Concat(CoastText.SaltNote, "\n", CoastText.RoughnessNote))];
            }
        }

        token.ThrowIfCancellationRequested();
        // Combines the images from both captures, so prefectures and the KyotoRemoved flag reflect
        // either view.
        var allImages = images.SelectMany(d => d.Values).ToArray();
        HazardRaster? cover = backgrounds[0];
        // The overview image comes from the close background only. A null background gives empty
        // JPEG bytes and a size of 0 by 0.
        var overview = new HazardPdfOverview(views[0], r.Placement,
            cover is null ? [] : HazardPdfMap.Jpeg(cover, new HazardRaster(1, 1, new byte[4]), token),
            cover?.Width ?? 0, cover?.Height ?? 0);
        IReadOnlyList<HazardPdfPage> pages = HazardPdfLayout.Index(r.Paper, rows, r.Placement.ToLatLng(.5, .5), r.Created,
            r.Background, r.Photo.Source, allImages.SelectMany(im => im.Prefectures),
            allImages.Any(im => im.KyotoRemoved), font, bicubic.Any(m => m),
            coastRows, r.PhotoPlaceLabel, overview);
        // The index is built and written once before anything is saved. A layout or writing error
        // therefore surfaces while the disk is still untouched.
        bytes.Add(IndexFileName, HazardPdfWriter.Write(UiText.Get("Document.Text005"), r.Created, pages, font, token));
        HazardPdfWriter.Wrap(UiText.Get("Document.Text027"), 4096, 10, font);

        token.ThrowIfCancellationRequested();
        Report(progress, screenLanguage, "PdfScreen.Saving");
        // The folder is created only after every document exists in memory, so an earlier failure
        // leaves nothing on disk.
        store.CreateNewDirectory(directory);
        foreach (var document in bytes.Where(d => d.Key != IndexFileName))
        {
            token.ThrowIfCancellationRequested();
            try { store.WriteNew(directory, document.Key, document.Value, token); }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                // File names are per layer, so the key finds exactly the row that produced this
                // document. Clearing FileName removes that document's entry from the index.
                int i = Array.FindIndex(rows, row => row.FileName == document.Key);
                rows[i] = rows[i] with { FileName = null, Close = rows[i].Close with { Error = UiText.Get("PdfScreen.Save", Language.Japanese), ErrorCode = null },
                    Wide = rows[i].Wide with { Error = UiText.Get("PdfScreen.Save", Language.Japanese), ErrorCode = null } };
            }
        }
        // Reflect a failed individual save in the always-attempted index as well.
        pages = HazardPdfLayout.Index(r.Paper, rows, r.Placement.ToLatLng(.5, .5), r.Created, r.Background, r.Photo.Source,
            allImages.SelectMany(im => im.Prefectures), allImages.Any(im => im.KyotoRemoved),
            font, bicubic.Any(m => m), coastRows, r.PhotoPlaceLabel, overview);
        // Unlike the section files, a failure here is not caught and propagates to the caller.
        store.WriteNew(directory, IndexFileName, HazardPdfWriter.Write(UiText.Get("Document.Text005"), r.Created, pages, font, token), token);
        // The returned rows carry the final per-layer state, including save failures.
        return new HazardPdfResult(directory, rows);
    }
}
