/*
 * Maps points between image pixels and screen pixels for a rotated preview that can be zoomed and
 * panned inside a host area. SetScene stores the sizes and rotation, builds a box from the rotated
 * image bounds and any content, and derives the base fit scale; until the scene is usable, zoom
 * and pan return false. The zoom multiplies the base fit, and a look point marks what sits at the
 * host centre, held as an offset from the image centre on unrotated image axes. Every change to
 * zoom or look ends in ClampLook.
 */
namespace SybeRa.Core;

/// <summary>ビュー上の点。</summary>
public readonly record struct ViewPoint(double X, double Y);

/// <summary>見せる四角。</summary>
public readonly record struct ViewBox(double Left, double Top, double Right, double Bottom)
{
    /// <summary>
    /// Invariant culture fixes the decimal point, and 0.# prints at most one decimal, so 12.34
    /// shows as 12.3.
    /// </summary>
    public override string ToString() => string.Create(
        System.Globalization.CultureInfo.InvariantCulture,
        $"見せる四角 左 {Left:0.#} 上 {Top:0.#} 右 {Right:0.#} 下 {Bottom:0.#}(画素)");
}

/// <summary>
/// プレビューの拡大と移動を扱うビューポート。
/// </summary>
public sealed class PreviewViewport
{
    public const double WheelStep = 1.25;
    public const double MinZoom = 1.0 / 32.0;
    private const double ZoomTolerance = 0.000001;
    private const double FitsTolerance = 0.000000001;
    public const double MaxScreenPxPerImagePx = 8.0;

    public double Padding { get; init; }

    private double _cos = 1, _hostWidth, _hostHeight, _imageWidth, _imageHeight;
    /// <summary>
    /// _baseFit is screen pixels per image pixel at zoom 1, and zero while the scene is unusable;
    /// _fitsHost is the zoom at which the box fills the host without padding.
    /// </summary>
    private double _sin, _baseFit, _zoom = 1, _fitsHost = 1;
    private double _lookX, _lookY, _boxLeft, _boxTop, _boxRight, _boxBottom;

    public bool IsReady => _baseFit > 0;
    public double Zoom => _zoom;
    public bool IsZoomed => _zoom > 1 + ZoomTolerance;
    public bool IsZoomedOut => _zoom < 1 - ZoomTolerance;
    /// <summary>
    /// With a base fit of 0.5 this is 16, giving Fit 8; a base fit above 8 leaves 1, so no zooming
    /// in is possible.
    /// </summary>
    public double MaxZoom => _baseFit > 0 ? Math.Max(1, MaxScreenPxPerImagePx / _baseFit) : 1;
    public double Fit => _baseFit * _zoom;
    public ViewBox Box => new(_boxLeft, _boxTop, _boxRight, _boxBottom);

    public ViewPoint ImageCenter
    {
        get
        {
            var (x, y) = ToScreenVector(_lookX, _lookY);
            return new(_hostWidth / 2 - x, _hostHeight / 2 - y);
        }
    }

    public void SetScene(double hostWidth, double hostHeight,
        int imageWidth, int imageHeight, double shownDeg,
        double contentWidth = 0, double contentHeight = 0)
        => SetScene(hostWidth, hostHeight, imageWidth, imageHeight, shownDeg,
            contentWidth > 0 || contentHeight > 0
                ? new ViewBox(-contentWidth / 2, -contentHeight / 2,
                    contentWidth / 2, contentHeight / 2)
                : null);

    public void SetScene(double hostWidth, double hostHeight,
        int imageWidth, int imageHeight, double shownDeg, ViewBox? content)
    {
        var sameImage = imageWidth == _imageWidth && imageHeight == _imageHeight;
        var oldBaseFit = _baseFit;
        _hostWidth = hostWidth;
        _hostHeight = hostHeight;
        _imageWidth = imageWidth;
        _imageHeight = imageHeight;
        var radians = shownDeg * Math.PI / 180;
        _cos = Math.Cos(radians);
        _sin = Math.Sin(radians);

        // Sizes and rotation are stored even here, so a later call with the same image skips the
        // reset and just clamps the old zoom.
        if (hostWidth <= 0 || hostHeight <= 0 || imageWidth <= 0 || imageHeight <= 0)
        {
            _baseFit = 0;
            return;
        }

        var (width, height) = ImageGeometry.RotatedBoundsPx(imageWidth, imageHeight, shownDeg);
        _boxLeft = -width / 2;
        _boxRight = width / 2;
        _boxTop = -height / 2;
        _boxBottom = height / 2;
        if (content is { } drawing)
        {
            _boxLeft = Math.Min(_boxLeft, double.IsFinite(drawing.Left) ? drawing.Left : _boxLeft);
            _boxRight = Math.Max(_boxRight, double.IsFinite(drawing.Right) ? drawing.Right : _boxRight);
            _boxTop = Math.Min(_boxTop, double.IsFinite(drawing.Top) ? drawing.Top : _boxTop);
            _boxBottom = Math.Max(_boxBottom, double.IsFinite(drawing.Bottom) ? drawing.Bottom : _boxBottom);
        }

        // Padding is applied only when the host is large enough for it.
        var margin = hostWidth > 4 * Padding && hostHeight > 4 * Padding ? Padding : 0;
        // Example: host 1000x800, padding 20 and box 500x400 give min(960/500, 760/400) = 1.9.
        _baseFit = Math.Min((hostWidth - 2 * margin) / (_boxRight - _boxLeft),
            (hostHeight - 2 * margin) / (_boxBottom - _boxTop));
        var oldFitsHost = _fitsHost;
        // Without margins the same case gives 2, so _fitsHost is 2/1.9, about 1.053.
        var newFitsHost = Math.Min(hostWidth / (_boxRight - _boxLeft),
            hostHeight / (_boxBottom - _boxTop)) / _baseFit;
        _fitsHost = newFitsHost;

        // A new image starts from the fit. For the same image, a resize keeps
        // the on-screen scale where the old zoom allows it.
        if (!sameImage)
        {
            Reset();
            return;
        }
        // The zoom is rescaled to keep the old screen scale: an old base fit of 2 at zoom 2 is 4,
        // so a new base fit of 1 gives zoom 4. A view that fitted the host keeps that scale only
        // if it still fits, else returns to 1; a larger view keeps it but not below 1.
        if (oldBaseFit > 0 && (IsZoomed || IsZoomedOut))
        {
            var oldScreenZoom = _zoom * oldBaseFit;
            if (_zoom <= oldFitsHost * (1 + FitsTolerance))
                _zoom = oldScreenZoom / _baseFit <= newFitsHost * (1 + FitsTolerance)
                    ? oldScreenZoom / _baseFit
                    : 1;
            else
                _zoom = Math.Max(1, oldScreenZoom / _baseFit);
        }
        _zoom = Math.Clamp(_zoom, MinZoom, MaxZoom);
        ClampLook();
    }

    public void Reset()
    {
        _zoom = 1;
        _lookX = 0;
        _lookY = 0;
        ClampLook();
    }

    /// <summary>Positive notches zoom in. The image point under the pointer stays still.</summary>
    public bool ZoomAt(double screenX, double screenY, double notches)
    {
        if (!IsReady) return false;
        // Each notch multiplies by 1.25: from zoom 1.25, two notches out ask for 0.8, which
        // crosses 1 and stops at the fit.
        var requested = _zoom * Math.Pow(WheelStep, notches);
        // A step that crosses the fit level stops at it.
        if ((IsZoomed && requested < 1) || (IsZoomedOut && requested > 1) ||
            Math.Abs(requested - 1) < FitsTolerance)
            requested = 1;
        var next = Math.Clamp(requested, MinZoom, MaxZoom);
        // No change, as when already at MaxZoom and zooming in, returns false.
        if (Math.Abs(next - _zoom) < FitsTolerance) return false;

        var before = ImageCenter;
        var (beforeX, beforeY) = ToImageVector(screenX - before.X, screenY - before.Y);
        _zoom = next;
        var (vectorX, vectorY) = ToImageVector(
            screenX - _hostWidth / 2, screenY - _hostHeight / 2);
        // Setting the look so the host-centre-to-pointer vector ends at the same image point keeps
        // that point under the pointer, unless ClampLook moves it; at the fit level it recentres.
        _lookX = beforeX - vectorX;
        _lookY = beforeY - vectorY;
        ClampLook();
        return true;
    }

    public bool PanBy(double screenDx, double screenDy)
    {
        if (!IsReady) return false;
        var beforeX = _lookX;
        var beforeY = _lookY;
        var (dx, dy) = ToImageVector(screenDx, screenDy);
        _lookX -= dx;
        _lookY -= dy;
        ClampLook();
        // At the fit level ClampLook pins the look to the box centre, so a pan there normally
        // reports false.
        return _lookX != beforeX || _lookY != beforeY;
    }

    public ViewPoint ToScreen(ViewPoint imagePoint)
    {
        var c = ImageCenter;
        // Image points are measured from the top-left corner, so half the image size shifts them
        // to the centre-based frame.
        var (x, y) = ToScreenVector(imagePoint.X - _imageWidth / 2, imagePoint.Y - _imageHeight / 2);
        return new(c.X + x, c.Y + y);
    }

    public ViewPoint ToImage(ViewPoint screenPoint)
    {
        var c = ImageCenter;
        var (x, y) = ToImageVector(screenPoint.X - c.X, screenPoint.Y - c.Y);
        return new(_imageWidth / 2 + x, _imageHeight / 2 + y);
    }

    private (double X, double Y) ToScreenVector(double imageX, double imageY)
        => ((imageX * _cos + imageY * _sin) * Fit,
            (-imageX * _sin + imageY * _cos) * Fit);

    /// <summary>
    /// Inverse of ToScreenVector, using the transposed rotation divided by Fit; when not ready it
    /// gives zero instead of dividing by a zero Fit.
    /// </summary>
    private (double X, double Y) ToImageVector(double screenX, double screenY)
        => IsReady
            ? ((screenX * _cos - screenY * _sin) / Fit,
               (screenX * _sin + screenY * _cos) / Fit)
            : (0, 0);

    // At the fit level the view is centred on the box; otherwise the look
    // point is kept so the visible area stays within the box.
    private void ClampLook()
    {
        if (!IsReady) return;
        var x = _lookX * _cos + _lookY * _sin;
        var y = -_lookX * _sin + _lookY * _cos;
        double clampedX;
        double clampedY;

        if (!IsZoomed && !IsZoomedOut)
        {
            clampedX = (_boxLeft + _boxRight) / 2;
            clampedY = (_boxTop + _boxBottom) / 2;
        }
        else
        {
            var halfVisibleX = _hostWidth / (2 * Fit);
            var halfVisibleY = _hostHeight / (2 * Fit);
            // When the view is wider than the box the bounds cross; Between swaps them, so the box
            // then stays inside the view.
            clampedX = Between(x, _boxLeft + halfVisibleX, _boxRight - halfVisibleX);
            clampedY = Between(y, _boxTop + halfVisibleY, _boxBottom - halfVisibleY);
        }
        if (clampedX == x && clampedY == y) return;
        _lookX = clampedX * _cos - clampedY * _sin;
        _lookY = clampedX * _sin + clampedY * _cos;
    }

    private static double Between(double value, double first, double second)
    {
        var low = Math.Min(first, second);
        var high = Math.Max(first, second);
        return !double.IsNaN(low) && !double.IsNaN(high) && !double.IsNaN(value)
            ? Math.Min(Math.Max(value, low), high) : 0;
    }
}
