using System.Drawing;
using System.Drawing.Imaging;
using SybeRa.Core;
using Xunit;

namespace SybeRa.Tests;

public sealed class PhotoCacheTests : IDisposable
{
    static readonly LatLng Place = new(35.681236, 139.767125);

    /// <summary>
    /// The GUID gives each test instance its own root, so tests never share cache files.
    /// </summary>
    readonly string _root = Path.Combine(Path.GetTempPath(), "sybera-cache-" + Guid.NewGuid().ToString("N"));
    readonly PhotoCache _cache;

    public PhotoCacheTests() => _cache = new PhotoCache(_root);

    public void Dispose()
    {
        // Checked first because Cleanup_NeverThrows deletes the root itself.
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    static TileRequest Request(LatLng center, double pixelSizeM = 0.1) =>
        new(center, pixelSizeM, 100, default);

    static byte[] Png(int width, int height)
    {
        using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.DarkGreen);
        return ImageProcessor.EncodeBitmapFile(bitmap);
    }

    /// <summary>
    /// A 4 × 4 grid whose 16 heights run 0, 10, …, 150. The faces job stays pending while a job id
    /// is given.
    /// </summary>
    static HeightTable Table(string? facesJob) =>
        new(500_000, 4_000_040, 54, 1.0, 4, 4, Enumerable.Range(0, 16).Select(v => (short)(v * 10)).ToArray(),
            false, "HIGH", FacesJob: facesJob, FacesFetchedAt: facesJob is null ? null : DateTimeOffset.UtcNow,
            SlopesMissing: facesJob is null ? null : "pending");

    /// <summary>
    /// A 40 × 40 px photo at 0.1 m a pixel. Without a table the heights are marked as not allowed.
    /// </summary>
    static FetchedImage Photo(DateTimeOffset fetchedAt, HeightTable? table = null) =>
        new(Png(40, 40), 40, 40, 0.1, 0.2, "HIGH", "2024-05", "test", Place,
            OriginEastingM: 500_000, OriginNorthingM: 4_000_040, UtmZone: 54,
            Heights: table is null ? null : [table], HeightsMissing: table is null ? "not-allowed" : null!)
        { FetchedAt = fetchedAt };

    /// <summary>
    /// Each set gets a new id from the cache, so sets built here never collide.
    /// </summary>
    PhotoSet Set(params string[] tileIds) => new(_cache.NewId(), "東京駅", DateTimeOffset.UtcNow, "HIGH",
        new PhotoSetBase(Place, 100, 0.1, 1, tileIds), [], PhotoWorkState.Empty);

    string SaveSet(PhotoSet set)
    {
        Assert.True(_cache.SaveSet(set, out var failure), failure);
        return set.Id;
    }

    [Fact]
    public void FindTile_TakesTheNewestPhotoOfTheSamePlaceAndConditions()
    {
        // Saving the same request twice keeps both photos under different ids.
        var older = _cache.Save(Request(Place), Photo(DateTimeOffset.UtcNow.AddDays(-2)))!;
        var newer = _cache.Save(Request(Place), Photo(DateTimeOffset.UtcNow.AddDays(-1)))!;
        Assert.NotEqual(older, newer);

        // Half a metre away is the same place; another pixel size is not.
        var nearby = new LatLng(Place.Lat + 0.5 / 111320d, Place.Lng);
        // One degree of latitude is about 111 320 m, so 0.5 / 111320 degrees is about half a metre
        // north.
        Assert.Equal(newer, _cache.FindTile(Request(nearby))?.Id);
        // A pixel size of 0.25 instead of 0.1 is a different photo, even at the same place.
        Assert.Null(_cache.FindTile(Request(Place, 0.25)));
        Assert.Equal(2, _cache.Tiles().Count);
    }

    [Fact]
    public void LoadTile_GivesBackThePhotoAndItsHeightsOnlyWhenAsked()
    {
        var image = Photo(DateTimeOffset.UtcNow, Table("job-1"));
        var id = _cache.Save(Request(Place), image)!;

        var loaded = _cache.LoadTile(id, withHeights: true)!;
        Assert.Equal(image.ImageBytes, loaded.ImageBytes);
        Assert.Equal(id, loaded.CacheId);
        Assert.Equal((500_000d, 4_000_040d, 54), (loaded.OriginEastingM!.Value, loaded.OriginNorthingM!.Value, loaded.UtmZone!.Value));
        Assert.Equal(image.FetchedAt, loaded.FetchedAt);
        var table = Assert.Single(loaded.Heights!);
        Assert.Equal(image.Heights![0].Values, table.Values);
        Assert.Equal("job-1", table.FacesJob);
        // The stored job id keeps the tile pending until StoreFacesResult completes it.
        Assert.True(RoofFacesContinuation.IsPending(loaded));

        var plain = _cache.LoadTile(id, withHeights: false)!;
        Assert.Null(plain.Heights);
        // Loaded without heights, the reason is NotRequested, not whatever was stored.
        Assert.Equal(RoofHeightAbsence.NotRequested, plain.HeightsMissing);
        // An id that climbs out of the cache folder loads nothing.
        Assert.Null(_cache.LoadTile("../" + id, true));
    }

    [Fact]
    public void ExpiredPhotos_AreNotUsed_AndCleanupRemovesThemWithTheirSets()
    {
        // One hour past the lifetime is enough to count as expired.
        var stale = _cache.Save(Request(Place), Photo(DateTimeOffset.UtcNow - PhotoCache.Lifetime - TimeSpan.FromHours(1)))!;
        var fresh = _cache.Save(Request(new LatLng(35.0, 139.0)), Photo(DateTimeOffset.UtcNow))!;
        var staleSet = SaveSet(Set(stale));
        var freshSet = SaveSet(Set(fresh));

        Assert.Null(_cache.FindTile(Request(Place)));
        Assert.Null(_cache.LoadTile(stale, true));
        var listed = Assert.Single(_cache.ListSets());
        Assert.Equal(freshSet, listed.Id);
        // A set saved moments ago already reports 29 days left.
        Assert.Equal(29, listed.DaysLeft);

        // Cleanup changes Version, so anything holding the old value can tell the cache changed.
        var version = _cache.Version;
        _cache.Cleanup();
        Assert.NotEqual(version, _cache.Version);
        Assert.Null(_cache.LoadSet(staleSet));
        Assert.NotNull(_cache.LoadSet(freshSet));
        Assert.False(Directory.Exists(Path.Combine(_root, "tiles", stale)));
        Assert.NotNull(_cache.LoadTile(fresh, false));
    }

    [Fact]
    public void PhotosInUse_OutliveTheirExpiry()
    {
        var stale = _cache.Save(Request(Place), Photo(DateTimeOffset.UtcNow - PhotoCache.Lifetime - TimeSpan.FromHours(1)))!;
        // SetInUse replaces the whole in-use list, and an empty list releases every photo.
        _cache.SetInUse([stale]);

        _cache.Cleanup();

        Assert.NotNull(_cache.LoadTile(stale, false));
        _cache.SetInUse([]);
        _cache.Cleanup();
        Assert.Null(_cache.LoadTile(stale, false));
    }

    [Fact]
    public void Cleanup_NeverThrows()
    {
        // First the root is missing, then a plain file stands in its place. Cleanup must survive
        // both.
        Directory.Delete(_root, true);
        _cache.Cleanup();

        File.WriteAllText(_root, "not a folder");
        _cache.Cleanup();
        File.Delete(_root);
    }

    [Fact]
    public void Sets_RoundTripAndAreFoundByTheirPhotos()
    {
        var tile = _cache.Save(Request(Place), Photo(DateTimeOffset.UtcNow))!;
        var set = Set(tile) with
        {
            State = new PhotoWorkState(12.5, new CropFrame(-10, -8, 10, 8), [new ImagePoint(3, 4)], []),
            Fills = [new PhotoSetFill([tile], new PixelRect(1, 2, 3, 4))],
        };
        SaveSet(set);

        var loaded = _cache.LoadSet(set.Id)!;
        Assert.Equal(set.State.Frame, loaded.State.Frame);
        Assert.Equal(set.State.RoofPoints, loaded.State.RoofPoints);
        Assert.Equal(set.Base.TileIds, loaded.Base.TileIds);
        Assert.Equal(new PixelRect(1, 2, 3, 4), loaded.Fills[0].Canvas);
        Assert.Equal(set.Id, _cache.FindSet([tile])?.Id);
        Assert.Null(_cache.FindSet(["other"]));
        Assert.Equal(29, _cache.DaysLeft(loaded));

        // A set id that escapes the cache folder is refused with a message, not saved.
        Assert.False(_cache.SaveSet(set with { Id = "../escape" }, out var failure));
        Assert.False(string.IsNullOrEmpty(failure));
    }

    [Fact]
    public void DeleteSet_RemovesThePhotosNoOtherSetUses()
    {
        var own = _cache.Save(Request(Place), Photo(DateTimeOffset.UtcNow))!;
        var shared = _cache.Save(Request(new LatLng(35.0, 139.0)), Photo(DateTimeOffset.UtcNow))!;
        var deleted = SaveSet(Set(own, shared));
        SaveSet(Set(shared));

        // The shared photo stays because the second set still lists it.
        Assert.True(_cache.DeleteSet(deleted));

        Assert.Null(_cache.LoadSet(deleted));
        Assert.Null(_cache.LoadTile(own, false));
        Assert.NotNull(_cache.LoadTile(shared, false));
    }

    [Fact]
    public void StoreFacesResult_CompletesTheTileThatWaitedForTheJob()
    {
        var id = _cache.Save(Request(Place), Photo(DateTimeOffset.UtcNow, Table("job-1")))!;
        var faces = new RoofSlopeTable(Enumerable.Repeat((short)0, 16).ToArray(), [new RoofSlope(30)]);
        var done = Table(null) with { Slopes = faces };

        // A result for another job id stores nothing and returns false.
        Assert.False(_cache.StoreFacesResult("job-2", new RoofFacesResult(done)));
        Assert.True(_cache.StoreFacesResult("job-1", new RoofFacesResult(done)));

        var table = Assert.Single(_cache.LoadTile(id, true)!.Heights!);
        // Once the result is stored the job id is cleared, so the tile is no longer pending.
        Assert.Null(table.FacesJob);
        Assert.Equal(30, table.Slopes!.ById[0]!.Value.SlopeDeg);
    }

    [Fact]
    public void Open_BuildsTheSetFromItsPhotos_OrNothingWhenOneIsGone()
    {
        var tile = _cache.Save(Request(Place), Photo(DateTimeOffset.UtcNow))!;
        var set = Set(tile);
        // The 100 m range matches the set's 100 m edge.
        var range = SolarRange.Choices.First(choice => choice.EdgeMeters == 100);

        Assert.Equal(tile, _cache.Open(set, range, false)?.CacheId);
        // A set asking for GSI photos cannot be built from this photo.
        Assert.Null(_cache.Open(set with { Base = set.Base with { Source = ImagerySource.Gsi } }, range, false));
        Directory.Delete(Path.Combine(_root, "tiles", tile), true);
        Assert.Null(_cache.Open(set, range, false));
    }

    [Fact]
    public void Thumbnail_FollowsItsSetAndPhotos()
    {
        var tile = _cache.Save(Request(Place), Photo(DateTimeOffset.UtcNow))!;
        var set = Set(tile);
        SaveSet(set);

        var thumbnail = _cache.LoadThumbnail(set.Id, CancellationToken.None)!;
        Assert.True(ImageProcessor.IsPng(thumbnail.Png));
        Assert.True(_cache.IsThumbnailCurrent(thumbnail));
        Assert.True(_cache.IsThumbnailPresent(thumbnail));
        Assert.InRange(_cache.ThumbnailTimeLeft(thumbnail), PhotoCache.Lifetime - TimeSpan.FromMinutes(5), PhotoCache.Lifetime);

        // Saving the work state keeps the thumbnail; other photos make it stale.
        Thread.Sleep(20);
        // The sleep lets this save get a later time than the thumbnail, so "still current" is not
        // passing on equal timestamps.
        SaveSet(set with { State = set.State with { HeadingDeg = 30 } });
        Assert.True(_cache.IsThumbnailCurrent(thumbnail));
        SaveSet(set with { Base = set.Base with { TileIds = ["other"] } });
        Assert.False(_cache.IsThumbnailCurrent(thumbnail));

        File.Delete(Path.Combine(_root, "tiles", tile, "image.png"));
        Assert.False(_cache.IsThumbnailPresent(thumbnail));
    }
}
