/*
 * Adapts the server client and the file system to the hazard PDF interfaces. The tile adapter
 * forwards hazard and basemap tile requests to ServerClient with the shared device status. The
 * store builds each folder or file under a hidden staged name and then moves it, so the final path
 * appears only once the staged entry is ready.
 */
namespace SybeRa.Core;

public sealed class HazardPdfServerTiles(ServerClient client, DeviceStatus status) : IHazardPdfTiles {
    public Task<IReadOnlyList<HazardLayerTiles>> HazardAsync(
        HazardPlan plan, CancellationToken token) => client.FetchHazardTilesAsync(plan, status, token);

    public Task<IReadOnlyDictionary<(int X, int Y), HazardRaster>> BaseAsync(
        string layer, HazardTileRange range, CancellationToken token) =>
        client.FetchBasemapTilesAsync(layer, range, status, token);
}

public sealed class HazardPdfFileStore : IHazardPdfStore {
    public bool Exists(string path) => Directory.Exists(path) || File.Exists(path);

    public void CreateNewDirectory(string path) {
        var parent = Path.GetDirectoryName(path);
        // A missing parent fails before anything is staged.
        if (!Directory.Exists(parent)) throw new IOException(UiText.Get("HazardPdfWindowxaml.Text003", Language.Japanese));
        // The folder is staged under a unique hidden name beside the target, and Directory.Move
        // fails if the target already exists.
        var staged = Path.Combine(parent!, ".aerial-pdf-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staged);
        try { Directory.Move(staged, path); }
        catch {
            // On a failed move the staging folder is removed and the error reports a duplicate if
            // the target exists, else a creation failure.
            Directory.Delete(staged);
            throw new IOException(Exists(path)
                ? HazardPdfNames.Duplicate : UiText.Get("PdfScreen.CreateFolder", Language.Japanese));
        }
    }

    public void WriteNew(string folder, string name, byte[] bytes,
        CancellationToken token) {
        var staged = Path.Combine(folder, "." + Guid.NewGuid().ToString("N") + ".writing");
        try {
            token.ThrowIfCancellationRequested();
            using (var stream = new FileStream(
                staged, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // Bytes go out in 65536-byte chunks with a cancellation check before each; 150000
                // bytes are written as 65536, 65536 and 18928.
                for (var offset = 0; offset < bytes.Length; offset += 65536) {
                    token.ThrowIfCancellationRequested();
                    stream.Write(bytes, offset, Math.Min(65536, bytes.Length - offset));
                }
                // Flush(true) pushes the data to disk before the move.
                stream.Flush(true);
            }
            token.ThrowIfCancellationRequested();
            // With overwrite false the move fails if a file with that name already exists.
            File.Move(staged, Path.Combine(folder, name), false);
        } finally {
            // Deletes the staged file after cancellation or any failure; after a successful move
            // it no longer exists.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }
}
