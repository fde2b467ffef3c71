/*
 * Builds and drives the per-layer thumbnail previews that appear only in preview mode.
 * AddThumbnail gives each layer a clickable preview that toggles its checkbox, plus a state band,
 * a note and a Retry button, all recorded in _thumbnails. On the first Loaded event the base photo
 * is shown on usable rows. For pro users, tiles are then fetched into the context cache and
 * RenderThumbnailsAsync draws each layer at the current transparency. Slider changes re-render
 * after a 120 ms delay. A version counter and linked cancellation sources let only the latest
 * render touch the UI, and closing the window cancels all of it through StopThumbnails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SybeRa.Core;

namespace SybeRa;

public partial class HazardWindow
{
    private void AddThumbnail(HazardLayer layer, StackPanel content)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Builds nothing outside preview mode. The initial band text marks the layer as
        // unavailable, loading, or needing pro access.
        if (!_previewMode) return;
        var image = new Image
        {
            Width = HazardThumbnails.Edge, Height = HazardThumbnails.Edge, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed
        };
        var state = new TextBlock
        {
            Text = !layer.IsUsable ? UiText.Get("HazardWindowThumbnails.Text001") : _proAllowed ? UiText.Get("HazardWindowThumbnails.Text002")
                : UiText.Get("Import.ProBadge"),
            TextWrapping = TextWrapping.Wrap,
            Foreground = AerialVisuals.Brush(this, "TextBrush"), FontSize = AerialVisuals.Size(this, "NoteFontSize"),
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(4), MaxWidth = 136
        };
        var caption = new Border
        {
            Child = state, Background = AerialVisuals.Brush(this, "ThumbnailBandBrush"),
            VerticalAlignment = VerticalAlignment.Bottom
        };
        // The caption band is hidden for an unusable layer.
        if (!layer.IsUsable) caption.Visibility = Visibility.Collapsed;
        var preview = new Grid { Width = HazardThumbnails.Edge, Height = HazardThumbnails.Edge };
        preview.Children.Add(image);
        preview.Children.Add(caption);
        // With the overlay blocked, the caption moves to a second row and a notice that the sample
        // is hidden takes row 0, over the image.
        if (_overlayBlocked)
        {
            preview.RowDefinitions.Add(new RowDefinition());
            preview.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(caption, 1);
            preview.Children.Add(new TextBlock
            {
                Text = UiText.Get("GoogleMap.HazardSampleHidden"), TextWrapping = TextWrapping.Wrap,
                Foreground = AerialVisuals.Brush(this, "TextBrush"), FontSize = AerialVisuals.Size(this, "NoteFontSize"),
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4)
            });
        }

        var choose = new Button
        {
            Content = preview, IsEnabled = _proAllowed && layer.IsUsable,
            Height = double.NaN, Padding = new Thickness(0), Margin = new Thickness(0),
            ToolTip = layer.IsUsable ? UiText.Get("HazardWindowThumbnails.Text003") : layer.UnavailableReason
        };
        ToolTipService.SetShowOnDisabled(choose, true);
        AutomationProperties.SetName(choose, UiText.Format("HazardWindowThumbnails.Text004", layer.Name));
        // Toggles the layer's checkbox: null or false becomes true, true becomes false. The
        // checkbox events then run Refresh.
        choose.Click += (_, _) => _checks[layer.Id].IsChecked = _checks[layer.Id].IsChecked != true;
        var selection = new Border
        {
            Child = choose, BorderBrush = AerialVisuals.Brush(this, "EdgeBrush"),
            BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 5, 0, 0)
        };
        var note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap, FontSize = AerialVisuals.Size(this, "NoteFontSize"),
            Foreground = AerialVisuals.Brush(this, "WarningBrush"), Margin = new Thickness(0, 3, 0, 0)
        };
        var retry = new Button
        {
            Content = UiText.Get("HazardWindowThumbnails.Text005"), HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Collapsed
        };
        // Ignored while a load is running.
        retry.Click += (_, _) => { if (!_thumbnailLoading) LastThumbnails = LoadThumbnailsAsync(); };
        content.Children.Add(selection);
        content.Children.Add(note);
        content.Children.Add(retry);
        _thumbnails.Add(layer.Id, new(selection, choose, image, caption, state, note, retry));
    }

    private void InitializeThumbnails(HazardThumbnailContext? context)
    {
        using var _ = UiText.Use(_screenLanguage);
        _thumbnailContext = context;
        // The flag makes the work start only on the first Loaded event. For users without pro
        // access, LastThumbnails just mirrors the photo task.
        Loaded += (_, _) =>
        {
            if (_thumbnailStarted) return;
            _thumbnailStarted = true;
            if (_previewMode && context is not null)
            {
                LastThumbnailPhoto = ShowThumbnailPhotoAsync(context);
                LastThumbnails = _proAllowed ? LoadThumbnailsAsync() : LastThumbnailPhoto;
            }
        };
        Closed += (_, _) => StopThumbnails();
    }

    /// <summary>
    /// OnLoad makes EndInit read the whole stream, so the stream can be disposed on return. Freeze
    /// makes the bitmap immutable, so one instance can be shared.
    /// </summary>
    private static BitmapImage ReadThumbnail(byte[] png)
    {
        using var stream = new MemoryStream(png);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async Task ShowThumbnailPhotoAsync(HazardThumbnailContext context)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Skipped when the map rules reject a non-Google map for this photo.
        if (!GoogleMapRules.AllowsNonGoogleMap(context.Photo)) return;
        try
        {
            var png = await Task.Run(() => HazardThumbnails.Photo(context.Photo,
                context.Heading, context.Frame, _thumbnailLifetime.Token), _thumbnailLifetime.Token);
            // Drops the result if the window has closed or the cache no longer holds this photo.
            // One frozen bitmap is then shared by every usable row.
            if (_thumbnailClosed || !context.Cache.IsCurrent(context.Photo)) return;
            var photo = ReadThumbnail(png);
            foreach (var row in _thumbnails.Where(p =>
                ((HazardLayer)_checks[p.Key].Tag!).IsUsable))
            {
                row.Value.Image.Source = photo;
                row.Value.Image.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Shows the error with Retry only for pro users, who can reload.
            if (!_thumbnailClosed && _proAllowed) SetThumbnailState(UiText.Get("HazardWindowThumbnails.Text006"), true);
        }
    }

    internal void StopThumbnails()
    {
        using var _ = UiText.Use(_screenLanguage);
        _thumbnailClosed = true;
        // Bumping the version makes an in-flight render discard its result even if it finishes
        // before it sees the cancellation.
        _thumbnailVersion++;
        _thumbnailLifetime.Cancel();
        _thumbnailRender?.Cancel();
    }

    internal async Task LoadThumbnailsAsync()
    {
        using var _ = UiText.Use(_screenLanguage);
        // A null context, a closed window, no pro access or a running load all make this a no-op.
        if (_thumbnailClosed || !_proAllowed || _thumbnailContext is null || _thumbnailLoading)
            return;
        _thumbnailLoading = true;
        SetThumbnailState(UiText.Get("HazardWindowThumbnails.Text002"), false);
        try
        {
            try
            {
                // Lets the base-photo step finish before the fetch. That task catches its own
                // failures, so awaiting it does not throw them.
                await LastThumbnailPhoto;
                _thumbnailLifetime.Token.ThrowIfCancellationRequested();
                var plan = HazardPlaceTiles.ThumbnailPlan(
                    _thumbnailContext.Photo, _thumbnailContext.Heading, _thumbnailContext.Frame);
                await _thumbnailContext.Cache.FetchAsync(plan, _proAllowed,
                    _thumbnailContext.Fetch, _thumbnailLifetime.Token);
                // Set before rendering, so later slider changes can re-render.
                _thumbnailReady = true;
                await RenderThumbnailsAsync();
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                // After a failed fetch the rows show an error with Retry and a render still runs.
                // If that render succeeds, it replaces the error text and hides Retry.
                if (!_thumbnailClosed)
                {
                    SetThumbnailState(UiText.Get("HazardWindowThumbnails.Text006"), true);
                    _thumbnailReady = true;
                    await RenderThumbnailsAsync();
                }
            }
        }
        finally
        {
            // Cleared in every case, so Retry works again.
            _thumbnailLoading = false;
        }
    }

    private void SetThumbnailState(string text, bool retry)
    {
        using var _ = UiText.Use(_screenLanguage);
        // Updates only usable rows. Unusable rows keep their unavailable state.
        foreach (var row in _thumbnails.Where(p =>
            ((HazardLayer)_checks[p.Key].Tag!).IsUsable).Select(p => p.Value))
        {
            row.State.Text = text;
            row.Band.Visibility = Visibility.Visible;
            row.Retry.Visibility = retry ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void QueueThumbnailRender()
    {
        using var _ = UiText.Use(_screenLanguage);
        // Only after the first load attempt, for pro users, while the window is open.
        if (_thumbnailStarted && _thumbnailReady && _thumbnailContext is not null
            && !_thumbnailClosed && _proAllowed)
            LastThumbnails = RenderThumbnailsAsync(true);
    }

    private async Task RenderThumbnailsAsync(bool delay = false)
    {
        using var _languageScope = UiText.Use(_screenLanguage);
        if (_thumbnailClosed || _thumbnailContext is null) return;
        // Cancels the previous render. The new source is linked to the lifetime token, so closing
        // the window cancels it too.
        _thumbnailRender?.Cancel();
        using var render = CancellationTokenSource.CreateLinkedTokenSource(_thumbnailLifetime.Token);
        _thumbnailRender = render;
        var version = ++_thumbnailVersion;
        // Read before any await, so the render uses the value at the time it was queued.
        var transparency = (int)Math.Round(TransparencySlider.Value);
        try
        {
            // The delay lets a slider drag cancel earlier renders before they do any work.
            if (delay)
                await Task.Delay(120, render.Token);
            var thumbnails = await _thumbnailRenderer.RenderAsync(
                _thumbnailContext, transparency, render.Token);
            // Discards the result if the window closed, a newer render started, or the cache photo
            // changed.
            if (_thumbnailClosed || version != _thumbnailVersion
                || !_thumbnailContext.Cache.IsCurrent(_thumbnailContext.Photo)) return;
            foreach (var thumbnail in thumbnails)
            {
                var row = _thumbnails[thumbnail.Hazard.Layer.Id];
                row.Note.Text = thumbnail.Note;
                row.Retry.Visibility = Visibility.Collapsed;
                // The band shows the no-data text only when the layer has no data, and is
                // collapsed otherwise.
                row.State.Text = thumbnail.Hazard.HasData ? "" : HazardThumbnail.NoData;
                row.Band.Visibility = thumbnail.Hazard.HasData
                    ? Visibility.Collapsed : Visibility.Visible;
                var photoAllowed = GoogleMapRules.AllowsNonGoogleMap(
                    _thumbnailContext.Photo);
                row.Image.Source = photoAllowed ? ReadThumbnail(thumbnail.Png) : null;
                row.Image.Visibility = photoAllowed ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Errors are shown only for the latest render.
            if (!_thumbnailClosed && version == _thumbnailVersion)
                SetThumbnailState(UiText.Get("HazardWindowThumbnails.Text006"), true);
        }
        finally
        {
            // Clears the field only if no newer render has replaced it. The source itself is
            // disposed when the using scope ends.
            if (ReferenceEquals(_thumbnailRender, render)) _thumbnailRender = null;
        }
    }

    private void RefreshThumbnailSelection()
    {
        using var _ = UiText.Use(_screenLanguage);
        foreach (var (id, row) in _thumbnails)
        {
            var selected = _checks[id].IsChecked == true;
            // A selected layer gets a thicker border in the active colour: 3 instead of 1.
            row.Border.BorderBrush = selected ? AerialVisuals.Brush(this, "ActiveBrush")
                : AerialVisuals.Brush(this, "EdgeBrush");
            row.Border.BorderThickness = new Thickness(selected ? 3d : 1d);
        }
    }

    private sealed record ThumbnailRow(
        Border Border, Button Select, Image Image, Border Band,
        TextBlock State, TextBlock Note, Button Retry);

    private void OnNewCopiesClick(object sender, RoutedEventArgs e)
    {
        using var _ = UiText.Use(_screenLanguage);
        if (!_previewMode || !_proAllowed || _overlayBlocked) return;
        try
        {
            // The request is built first to count the layers for the confirmation message. Confirm
            // then rebuilds it and saves the preference.
            var request = BuildRequest();
            var message = UiText.Format("HazardWindowThumbnails.Text007", request.Layers.Count);
            // Falls back to an OK/Cancel message box when no confirmation hook is set. Only OK
            // counts as confirmed.
            var confirmed = ConfirmNewCopies?.Invoke(message)
                ?? MessageBox.Show(this, message, UiText.Get("HazardWindowThumbnails.Text008"),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
            if (!confirmed) return;
            Confirm();
            UseNewCopies = true;
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            ErrorText.Text = UiText.LocalMessage(ex);
            ErrorText.Visibility = Visibility.Visible;
        }
    }
}
