/*
 * Keeps decoded thumbnails for the history list. Start reads each entry's thumbnail one after
 * another in the background, decodes it off the calling code, and stores it only if the cache
 * still reports it current, present and unexpired. Callers read images through Get, which drops
 * expired ones, and can ask for a presence check that removes thumbnails the cache no longer
 * holds. Each Start cancels the previous session through a fresh token. Tasks from earlier
 * sessions stay in _readers, so DrainAsync can await them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SybeRa.Core;

namespace SybeRa;

/// <summary>
/// Thumbnails for the photo history list, read in the background and dropped
/// once the cache no longer holds them.
/// </summary>
internal sealed class HistoryThumbnailSession
{
    /// <summary>
    /// Keyed by set id with ordinal comparison; each image keeps the thumbnail it came from, so
    /// expiry and presence can be asked of the cache later.
    /// </summary>
    private readonly Dictionary<string, (PhotoThumbnail Thumbnail, BitmapSource Image)> _images = new(StringComparer.Ordinal);
    /// <summary>
    /// Background tasks, including ones from stopped sessions; finished tasks are pruned whenever a
    /// new one is added.
    /// </summary>
    private readonly List<Task> _readers = new();
    private CancellationTokenSource? _stop;
    private PhotoCache? _cache;
    private Task _presenceCheck = Task.CompletedTask;
    /// <summary>
    /// Set when a presence check is asked for; a running check loops again while it is set, so
    /// requests made during a check merge into one more pass.
    /// </summary>
    private bool _presenceRequested;

    internal Task Running { get; private set; } = Task.CompletedTask;

    internal int Count => _images.Count;

    /// <summary>How long until the first shown thumbnail runs out, at most one second.</summary>
    internal TimeSpan NextCheck
    {
        get
        {
            // Takes the smallest time left over held thumbnails, starting from the one-second cap;
            // e.g. 300 ms and -50 ms left gives -50 ms, which is raised to 1 ms so a timer never
            // gets zero or a negative span.
            var next = TimeSpan.FromSeconds(1);
            if (_cache is not null)
            {
                foreach (var (thumbnail, _) in _images.Values)
                {
                    var left = _cache.ThumbnailTimeLeft(thumbnail);
                    if (left < next) next = left;
                }
            }
            return next > TimeSpan.Zero ? next : TimeSpan.FromMilliseconds(1);
        }
    }

    internal void Start(PhotoCache cache, IReadOnlyList<PhotoSetSummary> entries, Action changed,
        Func<string, CancellationToken, Task<PhotoThumbnail>>? load = null)
    {
        // Cancels and clears any earlier session first; its reader checks the cancelled token
        // after each await and so never stores into the dictionary again.
        Stop();
        _cache = cache;
        var stop = new CancellationTokenSource();
        _stop = stop;
        _presenceCheck = Task.CompletedTask;
        _presenceRequested = false;
        // Without a custom loader, the cache's own loader runs on the thread pool with this
        // session's token.
        Running = ReadAsync(cache, entries, stop.Token, changed,
            load ?? ((id, token) => Task.Run(() => cache.LoadThumbnail(id, token), token)));
        _readers.RemoveAll(task => task.IsCompleted);
        _readers.Add(Running);
    }

    internal Task DrainAsync() => Task.WhenAll(_readers.ToArray());

    internal void Stop()
    {
        _stop?.Cancel();
        _stop?.Dispose();
        _stop = null;
        _cache = null;
        _presenceRequested = false;
        _images.Clear();
    }

    internal ImageSource? Get(string id)
    {
        if (!_images.TryGetValue(id, out var held)) return null;
        // A stopped session (no cache) or an expired thumbnail removes the entry, so Get also
        // serves as cleanup.
        if (_cache is null || _cache.ThumbnailTimeLeft(held.Thumbnail) <= TimeSpan.Zero)
        {
            _images.Remove(id);
            return null;
        }
        return held.Image;
    }

    /// <summary>Drops every thumbnail that has run out.</summary>
    internal void Validate()
    {
        // Iterates a copy of the keys because Get may remove entries.
        foreach (var id in new List<string>(_images.Keys)) Get(id);
    }

    internal Task ValidatePresenceAsync(Action changed)
    {
        // After Stop there is no session to check, so an already finished task is returned.
        if (_cache is null || _stop is null) return Task.CompletedTask;
        _presenceRequested = true;
        // Only one check runs at a time; a request while it runs just sets the flag and gets the
        // same task back.
        if (_presenceCheck.IsCompleted)
        {
            _readers.RemoveAll(task => task.IsCompleted);
            _presenceCheck = CheckPresenceAsync(_cache, _stop.Token, changed);
            _readers.Add(_presenceCheck);
        }
        return _presenceCheck;
    }

    private async Task CheckPresenceAsync(PhotoCache cache, CancellationToken token, Action changed)
    {
        try
        {
            while (_presenceRequested && !token.IsCancellationRequested)
            {
                _presenceRequested = false;
                // Copies the entries so the background scan does not walk the dictionary while it
                // can change.
                var snapshot = _images.ToArray();
                if (snapshot.Length == 0) return;
                var gone = await Task.Run(() => snapshot.Where(pair =>
                {
                    token.ThrowIfCancellationRequested();
                    return !cache.IsThumbnailPresent(pair.Value.Thumbnail);
                }).ToArray(), token);
                token.ThrowIfCancellationRequested();
                foreach (var pair in gone)
                {
                    // Only drop the entry if it was not replaced while checking.
                    if (_images.TryGetValue(pair.Key, out var held)
                        && ReferenceEquals(held.Thumbnail, pair.Value.Thumbnail))
                        _images.Remove(pair.Key);
                }
                // Also drops expired entries before the list is told to refresh.
                Validate();
                changed();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Any other failure while the session is live clears every thumbnail rather than keep
            // ones whose presence is unknown.
            if (!token.IsCancellationRequested)
            {
                _images.Clear();
                changed();
            }
        }
    }

    private async Task ReadAsync(PhotoCache cache, IReadOnlyList<PhotoSetSummary> entries, CancellationToken token,
        Action changed, Func<string, CancellationToken, Task<PhotoThumbnail>> load)
    {
        foreach (var entry in entries)
        {
            try
            {
                token.ThrowIfCancellationRequested();
                var thumbnail = await load(entry.Id, token);
                token.ThrowIfCancellationRequested();
                // A missing thumbnail or one for a different set is skipped.
                if (thumbnail is null || thumbnail.Set.Id != entry.Id) continue;
                var image = await Task.Run<BitmapSource?>(() =>
                {
                    // Currency is checked before decoding to spare the work, and presence after it
                    // because the cache may drop the thumbnail meanwhile.
                    if (!cache.IsThumbnailCurrent(thumbnail)) return null;
                    var decoded = Decode(thumbnail.Png);
                    return cache.IsThumbnailPresent(thumbnail) ? decoded : null;
                }, token);
                token.ThrowIfCancellationRequested();
                // Expiry is checked last, right before storing, after the final cancellation
                // check.
                if (image is null || cache.ThumbnailTimeLeft(thumbnail) <= TimeSpan.Zero) continue;
                _images[entry.Id] = (thumbnail, image);
                changed();
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the whole read, while other failures skip only the one entry.
                return;
            }
            catch (Exception)
            {
                // A thumbnail that cannot be read is left out.
            }
        }
    }

    private static BitmapSource Decode(byte[] png)
    {
        using var stream = new MemoryStream(png, false);
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes everything during EndInit, so the stream can be disposed when the method
        // returns.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        // Freezing lets the image, decoded on a pool thread, be used from another thread.
        image.Freeze();
        return image;
    }
}
