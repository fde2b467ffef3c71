/*
 * Completes mosaic fetches, opens the current place in outside map services, and moves photo sets
 * in and out of the local cache for the main window. Each method first scopes the UI text to the
 * screen language. OpenMapLinkAsync and OpenCachedSetAsync recheck _closed after their awaits, so
 * no message or view change lands on a closed window. _mosaic is cleared once a mosaic is stitched
 * or a cached set is shown.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using SybeRa.Core;
using static SybeRa.Core.UiText;

namespace SybeRa;

/// <summary>
/// Main window for SybeRa. Owns the XAML controls and view state.
/// </summary>
public partial class MainWindow : Window
{
	private enum CacheOpenResult
	{
		Unavailable = 0,
		Opened = 1,
		Stopped = 2,
	}

	private enum MapLinkProvider
	{
		GoogleMaps = 0,
		GoogleEarth = 1,
		GoogleEarth3D = 2,
		GsiMaps = 3,
		HazardMaps = 4,
	}

	private enum OverlayKind
	{
		None = 0,
		History = 1,
		Detail = 2,
		Account = 3,
		Help = 4,
	}

	private enum PickMode
	{
		None = 0,
		Level = 1,
		Recenter = 2,
		Roof = 3,
		Ground = 4,
	}

	// Fetches the tiles still missing from the mosaic, then stitches it.
	private async Task<FetchedImage> FinishMosaicAsync(MosaicSession mosaic)
	{
		using var language = UiText.Use(_screenLanguage);
		// Reports the counts already on hand before fetching, so a partly fetched mosaic shows its
		// progress at once.
		FetchProgress.Counts(mosaic.Fetched, mosaic.Total);
		// The _closed callback is handed to the fetcher so it can see when the window has closed.
		await MosaicFetcher.FetchMissingAsync(
			mosaic,
			offset => FetchMosaicTileAsync(mosaic, offset),
			(fetched, total) => FetchProgress.Counts(fetched, total),
			() => _closed,
			MosaicFetcher.Parallelism);
		FetchProgress.Work(FetchStageKind.Joining);
		// Stitching runs on a worker thread; _mosaic is cleared only after Build returns, so a
		// failed build leaves the session in place.
		var image = await Task.Run(() => mosaic.Build());
		_mosaic = null;
		return image;
	}

	// One tile of the mosaic, at its offset from the mosaic's centre.
	private Task<FetchedImage> FetchMosaicTileAsync(MosaicSession mosaic, TileOffset offset)
	{
		using var language = UiText.Use(_screenLanguage);
		return FetchTileAsync(mosaic.Center, mosaic.Range, offset);
	}

	// Opens the current place in an outside map service.
	private async Task OpenMapLinkAsync(MapLinkProvider provider)
	{
		using var language = UiText.Use(_screenLanguage);
		// Only the Google Maps link may proceed during a running address search, since that branch
		// never searches.
		if (_closed || Covered || _mapAddressSearchRunning && provider != MapLinkProvider.GoogleMaps)
			return;

		// Records whether this call raised _mapAddressSearchRunning, so the finally block clears
		// the flag only for the call that set it.
		var searching = false;
		try
		{
			try
			{
				var target = MapLinkTarget();
				if (target == null)
					return;

				var edgeMeters = SelectedRange.EdgeMeters;
				Action<ProcessStartInfo> startBrowser = StartBrowser;
				var image = _image;

				// Other providers need coordinates, so a place without a centre is looked up
				// first, unless the window is busy, candidates are showing or a login block reason
				// exists.
				if (provider != MapLinkProvider.GoogleMaps && !target.Center.HasValue)
				{
					if (_busy)
						return;
					if (CandidateList.Visibility == Visibility.Visible)
					{
						_candidatePrompt = MapCandidatePrompt;
						ShowInfo(MapCandidatePrompt);
						return;
					}
					if (_loginRequired)
					{
						var reason = BlockReason;
						if (reason != null)
						{
							ShowError(reason);
							return;
						}
					}

					_mapAddressSearchRunning = searching = true;
					var placeText = PlaceBox.Text;
					var address = PlaceInput.Classify(placeText).Address;
					var found = await SearchAddressAsync(address, placeText, true);
					// The lookup is dropped if the window closed, the place text changed during
					// the search, or nothing was found.
					if (_closed || !string.Equals(PlaceBox.Text, placeText, StringComparison.Ordinal) || !found.HasValue)
						return;
					target = new PlaceInput(found.GetValueOrDefault(), null);
				}

				string url;
				var locationOnly = false;
				if (provider is MapLinkProvider.GoogleEarth or MapLinkProvider.GoogleEarth3D)
				{
					Func<LatLng, CancellationToken, Task<double?>> elevation =
						EarthElevationLookup ?? _client.GetGsiElevationAsync;
					var link = await MapLinks.ResolveEarthAsync(
						target, image, edgeMeters, provider == MapLinkProvider.GoogleEarth3D, elevation);
					url = link.Url;
					locationOnly = link.LocationOnly;
				}
				else
				{
					url = provider == MapLinkProvider.GoogleMaps
						? MapLinks.GoogleMapsUrl(target, edgeMeters)
						: provider == MapLinkProvider.HazardMaps
							? MapLinks.HazardMapsUrl(target, edgeMeters)
							: MapLinks.GsiMapsUrl(target, edgeMeters);
				}

				if (_closed)
					return;
				await LaunchBrowserAsync(url, startBrowser);
				// A location-only Earth link is followed by an error message after the browser is
				// launched.
				if (!_closed && locationOnly)
					ShowError(Get("MainWindowMapLinks.Text009"));
			}
			catch (Exception)
			{
				if (!_closed)
					ShowError(Get("MainWindowMapLinks.Text010"));
			}
		}
		finally
		{
			if (searching)
				_mapAddressSearchRunning = false;
		}
	}

	// Reopens a saved photo set from the local cache.
	private async Task<CacheOpenResult> OpenCachedSetAsync(PhotoSet set, string? imageInput, bool fromList, bool save, string? note)
	{
		using var language = UiText.Use(_screenLanguage);
		// A set picked from the list always shows its own label; otherwise the given input is
		// used, falling back to the label.
		imageInput = fromList ? set.Label : imageInput ?? set.Label;

		var cache = _cache;
		if (cache == null)
			return CacheOpenResult.Unavailable;
		var range = set.Base.Range;
		if (range == null)
			return CacheOpenResult.Unavailable;

		// Heights are loaded when roofs are allowed or no status is known yet.
		var withHeights = RoofAllowed || _status == null;
		(FetchedImage Image, BitmapSource Bitmap)? loaded;
		SetBusy(true, Get("MainWindowxaml.Text100"));
		try
		{
			// The cache rebuilds the photo; the preview bitmap is decoded beside it, off the UI thread.
			loaded = await Task.Run(() => cache.Open(set, range, withHeights) is { } image
				? (image, Decode(image))
				: ((FetchedImage Image, BitmapSource Bitmap)?)null);
		}
		catch (Exception ex) when (ex is MosaicException or IOException or NotSupportedException
			or ArgumentException or InvalidOperationException or OutOfMemoryException)
		{
			loaded = null;
		}
		finally
		{
			SetBusy(false, null);
		}

		if (_closed)
			return CacheOpenResult.Stopped;
		if (!loaded.HasValue)
			return CacheOpenResult.Unavailable;
		var opened = loaded.GetValueOrDefault();

		// Cache state is saved before showing the image; if that fails the set is not displayed
		// and Stopped is returned.
		if (!SaveCacheState())
		{
			ShowError(Get("MainWindowxaml.Text094"));
			return CacheOpenResult.Stopped;
		}

		ShowImage(opened.Image, opened.Bitmap, imageInput);
		_mosaic = null;
		// When saving, the stored set takes the imagery quality of the reopened photo.
		OpenSet = save ? set with { ImageryQuality = opened.Image.ImageryQuality } : set;
		_openedFromCache = true;
		RestoreState(set.State, RoofAllowed && HasRoofTables);
		var saveError = save && !SaveCacheState() ? Get("MainWindowImagery.Text011") : null;

		if (fromList)
		{
			SelectImagery(set.Base.Source, set.Base.Layer, set.Base.Center);
			// The flag is held while the range and place boxes change and cleared in finally even
			// if a setter throws.
			_applyingImagery = true;
			try
			{
				HideCandidates();
				RangeBox.SelectedItem = range;
				PlaceBox.Text = set.Label;
			}
			finally
			{
				_applyingImagery = false;
			}
		}

		RefreshCacheList();
		// The note, the days-left message and any save error are joined into one info message.
		ShowInfo(JoinLines(JoinLines(note, OpenedFromCacheMessage(cache.DaysLeft(OpenSet))), saveError));
		RefreshLabels();
		Redraw();
		await RefreshStatusIfMissingAsync();
		return CacheOpenResult.Opened;
	}

	// Stores a fetched photo in the local cache; keeps the photo as it is when that fails.
	private async Task<FetchedImage> CacheImageAsync(TileRequest request, FetchedImage image, IProgress<FetchStage> progress)
	{
		using var language = UiText.Use(_screenLanguage);
		var cache = _cache;
		if (cache == null)
			return image;

		try
		{
			progress?.Report(new FetchStage(FetchStageKind.Saving, 0L, null));
			// A null id leaves the image without a CacheId; any exception returns the uncached
			// image.
			var cacheId = await Task.Run(() => cache.Save(request, image));
			return cacheId != null ? image with { CacheId = cacheId } : image;
		}
		catch (Exception)
		{
			return image;
		}
	}
}
