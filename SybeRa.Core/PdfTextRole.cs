/*
 * Options and contracts for hazard PDF output. IHazardPdfStore checks paths, makes directories and
 * writes byte content under a cancellation token. IHazardPdfTiles fetches hazard layer tiles for a
 * plan, and base raster tiles for a layer and range keyed by (X, Y).
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace SybeRa.Core;


public enum PdfTextRole { Content, Note, PageNumber }

public enum PdfFontWeight { Body, Emphasis }

public enum HazardPdfBaseMap { Photo, Pale, Acquired }

public enum HazardPdfPaper { A4, A3 }

public interface IHazardPdfStore
{
    bool Exists(string path);
    void CreateNewDirectory(string path);
    void WriteNew(string folder, string name, byte[] bytes, CancellationToken token);
}

public interface IHazardPdfTiles
{
    Task<IReadOnlyList<HazardLayerTiles>> HazardAsync(HazardPlan plan, CancellationToken token);
    Task<IReadOnlyDictionary<(int X, int Y), HazardRaster>> BaseAsync(string layer, HazardTileRange range, CancellationToken token);
}
