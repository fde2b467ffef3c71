/*
 * Pastes one copy of a rotated and cropped photo for each selected hazard layer, and lays the
 * copies out in a row along the photo's U axis. Paste checks the request and processes the image
 * once. It picks one tile zoom for every layer and may fetch missing tiles. For each layer it
 * pastes through the caller's callbacks, then moves the origin past that copy's bounds with
 * NextOrigin. Bounds are merged per axis by CombinedBounds and Union. HazardDisplayInfo builds
 * badge, tooltip and message text from layer images.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace SybeRa.Core
{
    public static class HazardCopies
    {
        /// The next copy sits beyond BOTH rectangles, along the placement's own
        /// U axis away from the photo, so overlays and photos never cross.
        public static HazardVector3 NextOrigin(HazardOrientation photo, HazardViewBounds occupied, HazardViewBounds? nextPhotoBounds = null)
        {
            // Both axes must have a finite, positive length, because U is divided by its own
            // length on the next line.
            if (!double.IsFinite(photo.U.Length) || photo.U.Length <= 0 || !double.IsFinite(photo.V.Length) || photo.V.Length <= 0)
                throw new ArgumentException(UiText.Get("HazardCopies.Text001", Language.Japanese));
            var unit = photo.U * (1 / photo.U.Length);
            // Signed distance of a point from the photo origin along unit U, taken as a dot
            // product.
            double along(HazardVector3 p)
            {
                var d = p - photo.Origin;
                return d.X * unit.X + d.Y * unit.Y + d.Z * unit.Z;
            }
            // Projects all eight corners of a box (two X by two Y by two Z values) onto U.
            double[] corners(HazardViewBounds bounds) =>
                [.. new[] { bounds.Lower.X, bounds.Upper.X }.SelectMany(x => new[] { bounds.Lower.Y, bounds.Upper.Y }, (x, y) => (x, y))
                    .SelectMany(a => new[] { bounds.Lower.Z, bounds.Upper.Z }, (a, z) => along(new HazardVector3(a.x, a.y, z)))];
            double occupiedTop = corners(occupied).Max();
            // How far the next photo's items reach behind its origin. It is clamped at 0, so items
            // that start ahead of the origin never pull the copy closer: a minimum of -3 gives -3,
            // a minimum of 2 gives 0.
            double nextBottom = nextPhotoBounds is null ? 0 : Math.Min(0, corners(nextPhotoBounds).Min());
            // With U length 4, occupiedTop 10 and nextBottom -3, the origin moves 10 + 3 + 1 = 14
            // along unit U, leaving a gap of a quarter of U's length.
            return photo.Origin + unit * (occupiedTop - nextBottom + photo.U.Length * 0.25);
        }
        public static HazardViewBounds CombinedBounds(HazardOrientation photo, HazardViewBounds photoItems, HazardViewBounds hazard)
        {
            // OfType drops null entries, so missing item or hazard bounds are left out of the
            // union.
            return Union(new[] { HazardZoomWindow.Calculate(photo), photoItems, hazard }.OfType<HazardViewBounds>());
        }
        public static HazardViewBounds Union(IEnumerable<HazardViewBounds> bounds)
        {
            var all = bounds.ToArray();
            // An empty input throws, since Min and Max have no value over nothing.
            if (all.Length == 0) throw new ArgumentException(UiText.Get("HazardCopies.Text002", Language.Japanese));
            // The result is the smallest box that holds every input box: the lowest lower corner
            // and the highest upper corner on each axis.
            return new(new(all.Min(b => b.Lower.X), all.Min(b => b.Lower.Y), all.Min(b => b.Lower.Z)),
                       new(all.Max(b => b.Upper.X), all.Max(b => b.Upper.Y), all.Max(b => b.Upper.Z)));
        }
        /// Pastes each selected layer as its own object in the same viewport,
        /// spaced so nothing slides behind a previous label.
        public static HazardCopiesOutcome<T> Paste<T>(HazardCopiesRequest request, bool proAllowed, double heading, CropFrame frame, ImageFileFormat format,
            HazardVector3 origin, Func<HazardCopyItem, T> pastePhoto, Func<T, HazardOrientation> orientation, Func<T, HazardPreview, HazardPasteOutcome<T>> attach,
            Func<HazardPlan, CancellationToken, Task<IReadOnlyList<HazardLayerTiles>>>? fetchMissing = null, Func<T, HazardViewBounds>? photoBounds = null)
        {
            // Four checks run before any image work: the pro gate, usable layers, whether the
            // source map is allowed, and whether the tiles are current.
            if (!proAllowed) throw new InvalidOperationException(HazardText.ProOnly + UiText.Get("Common.FullStop"));
            HazardCatalog.RequireUsable(request.Selection.Layers);
            if (!GoogleMapRules.AllowsNonGoogleMap(request.Source)) throw new InvalidOperationException(GoogleMapRules.HazardBlocked);
            if (!request.Tiles.IsCurrent(request.Source)) throw new InvalidOperationException(UiText.Get("HazardCopies.Text003", Language.Japanese));
            // One decoded photo, and from it the ONE controlling plan. Every
            // overlay resamples this same plan at the zoom the layers collectively
            // allow, so the objects stay perfectly coincident however far apart
            // their individual ceilings reach.
            var processed = Task.Run(() => ImageProcessor.RotateAndCrop(request.Source.ImageBytes, heading, format,
                frame, request.Source.Coverage)).GetAwaiter().GetResult();
            var placement = HazardPhotoPlacement.TryCreate(request.Source, processed.Plan)
                ?? throw new InvalidOperationException(HazardText.MissingPlacement);
            // Uses the zoom the cached tiles already cover for these layers, and falls back to the
            // planner's zoom.
            int zoom = request.Tiles.CoveredZoom(placement, request.Selection.Layers)
                ?? HazardTilePlanner.Plan(placement, request.Selection.Layers).Range.Z;
            string? fetchFailure = null;
            // A failed fetch does not stop the paste. Its message is kept and used later, only for
            // copies whose tiles cannot be read.
            if (fetchMissing != null)
            {
                try
                {
                    var plan = HazardTilePlanner.AtZoom(placement, request.Selection.Layers, zoom);
                    // Blocks until the fetch ends, with no way to cancel it.
                    request.Tiles.FetchAsync(plan, proAllowed, fetchMissing, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (ServerException ex) { fetchFailure = ServerMessageText.For(ex); }
                catch (Exception) { fetchFailure = UiText.Get("HazardPasteWorkflow.Text003"); }
            }

            var copies = new List<HazardCopyOutcome<T>>();
            foreach (var layer in request.Selection.Layers)
            {
                // Each copy gets a request for its single layer that keeps the shared
                // transparency.
                var selection = new HazardPasteRequest(true, [layer], request.Selection.TransparencyPercent);
                var preview = new HazardPreview(request.Source, selection, zoom, []) { PlaceTiles = request.Tiles };
                // Fills the preview from the tile store at the shared zoom, so every copy lines up
                // with the others.
                preview = request.Tiles.Apply(preview, HazardTilePlanner.AtZoom(placement, selection.Layers, zoom));
                var item = new HazardCopyItem(layer, request.Source, processed, origin);
                var result = HazardPasteWorkflow.PasteTogether(() => pastePhoto(item), photo =>
                {
                    // The photo still pastes, but when the fetch failed and this layer's tiles are
                    // unreadable, the copy is marked unavailable with the fetch message.
                    if (fetchFailure != null && !request.Tiles.TryRead(HazardTilePlanner.AtZoom(placement, selection.Layers, zoom), out var _))
                        return HazardPasteWorkflow.Unavailable<T>(photo, fetchFailure);
                    return attach(photo, preview);
                });
                var photoOrientation = orientation(result.Photo);
                var photoItems = photoBounds?.Invoke(result.Photo);
                // Covers the zoom window, any photo items and any attached hazard bounds.
                var bounds = CombinedBounds(photoOrientation, photoItems, result.Attachment?.Bounds);
                copies.Add(new(layer, result, bounds));
                // Space the next copy beyond EVERYTHING already pasted, so an
                // earlier copy's label or legend never slides behind this one.
                origin = NextOrigin(photoOrientation, bounds, photoItems);
            }
            // Also returns the union of all copies' bounds; with no layers selected, Union throws.
            return new(copies, Union(copies.Select(c => c.Bounds)));
        }
    }
    public sealed record HazardDisplayInfo(string Badge, string ToolTip,
        IReadOnlyList<string> Missing, IReadOnlyList<string> Conditions)
    {
        public static HazardDisplayInfo Create(IReadOnlyList<HazardLayerImage> images)
        {
            // The validated list is what later code indexes, and the badge reads layers[0], so it
            // needs at least one layer.
            IReadOnlyList<HazardLayer> layers = HazardCatalog.RequireUsable(images.Select(image => image.Layer));
            var missing = images.Where(image => !image.HasData).Select(image => HazardNotes.NoData(image.Layer)).ToArray();
            var conditions = HazardNotes.Lines(layers, images.SelectMany(image => image.Prefectures), images.Any(image => image.KyotoRemoved));
            // Tooltip lines are the joined layer names, a fixed line, the condition lines, then
            // the no-data notes.
            string toolTip = string.Join("\n",
                new[] { string.Join(UiText.Get("Common.ListSeparator"), layers.Select(layer => layer.Name)), UiText.Get("HazardDisplayInfo.Text057") }
                    .Concat(conditions)
                    .Concat(missing));
            // The badge is a prefix plus the first layer's short name, plus a suffix counting the
            // others when there are more; three layers give a count of 2. Only the condition lines
            // after the first three are stored.
            return new(UiText.Get("HazardDisplayInfo.Text056") + layers[0].ShortName + (layers.Count > 1 ? UiText.Format("HazardDisplayInfo.Text055", layers.Count - 1) : ""), toolTip,
                Array.AsReadOnly(missing), Array.AsReadOnly(conditions.Skip(3).ToArray()));
        }
        /// <summary>
        /// A headline chosen by whether count is positive, followed by the stored Missing and
        /// Conditions lines.
        /// </summary>
        public string AttachedMessage(int count) => string.Join("\n",
            new[] { count > 0 ? UiText.Format("HazardDisplayInfo.Text054", count) : UiText.Get("HazardDisplayInfo.Text053") }
                .Concat(Missing)
                .Concat(Conditions));
    }
    public readonly record struct HazardVector3(double X, double Y, double Z)
    {
        /// <summary>
        /// Euclidean length. NextOrigin divides by it, so it must be non-zero there.
        /// </summary>
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static HazardVector3 operator +(HazardVector3 a, HazardVector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static HazardVector3 operator -(HazardVector3 a, HazardVector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static HazardVector3 operator *(HazardVector3 a, double scale) => new(a.X * scale, a.Y * scale, a.Z * scale);
    }
    public sealed record HazardOrientation(HazardVector3 Origin, HazardVector3 U, HazardVector3 V);
    public sealed record HazardLegendSize(int Width, int Height);
}
