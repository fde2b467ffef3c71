/*
 * Drives the paste of a fetched aerial photo into the active drawing. Helper methods check that
 * the drawing has been saved, resolve the image folder, switch to model space, and prompt for the
 * origin and the north reference. Paste then rotates and crops the image, attaches it, and prints
 * a summary. Network calls run synchronously: each async client call is wrapped in Task.Run and
 * its result is awaited by blocking. Mosaic ranges are checked against FetchRules before any tile
 * is fetched, and Report turns a failure from any step into a command-line message.
 */
using System.Diagnostics.CodeAnalysis;
using SybeRa.Core;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace SybeRa;

internal static class PasteService
{
    /// <summary>
    /// Succeeds only when DWGTITLED is 1, meaning the drawing has been saved under a name, and the
    /// document name is not empty. Otherwise it prints a message and returns false with the path
    /// left empty.
    /// </summary>
    public static bool TryGetSavedDrawingPath(Document document, [NotNullWhen(true)] out string? drawingPath)
    {
        drawingPath = "";
        if (Convert.ToInt32(Application.GetSystemVariable("DWGTITLED"),
                System.Globalization.CultureInfo.InvariantCulture) != 1 || string.IsNullOrEmpty(document.Name))
        {
            document.Editor.WriteMessage(UiText.Get("PasteService.Text001"));
            return false;
        }

        drawingPath = document.Name;
        return true;
    }

    public static bool TryResolveImageFolder(Editor editor, string drawingPath, PasteOptions? options,
        [NotNullWhen(true)] out ImageFolder? folder)
    {
        try
        {
            // When the caller passes no options, the stored preference is loaded instead. Only
            // ImageFolderException is caught and shown; any other exception reaches the caller.
            folder = ImageFolders.Resolve(drawingPath, options ?? PastePreference.Load());
            return true;
        }
        catch (ImageFolderException exception)
        {
            editor.WriteMessage($"\n{UiText.LocalMessage(exception)}\n");
            folder = null;
            return false;
        }
    }

    public static void EnsureModelSpace()
    {
        // CVPORT is 1 when the paper space viewport of a layout is current. Setting TILEMODE to 1
        // switches to the Model tab so the image is placed in model space.
        if (Convert.ToInt32(Application.GetSystemVariable("CVPORT"),
                System.Globalization.CultureInfo.InvariantCulture) == 1)
        {
            Application.SetSystemVariable("TILEMODE", 1);
        }
    }

    public static Point3d? PromptOrigin(Editor editor)
    {
        // AllowNone lets the user press Enter, which picks the WCS origin. A picked point comes
        // back in the current UCS and is transformed to WCS. A cancel or any other status returns
        // null.
        var prompt = new PromptPointOptions(UiText.Get("PasteService.Text002")) { AllowNone = true };
        PromptPointResult result = editor.GetPoint(prompt);
        return result.Status switch
        {
            PromptStatus.OK => result.Value.TransformBy(editor.CurrentUserCoordinateSystem),
            PromptStatus.None => Point3d.Origin,
            _ => null,
        };
    }

    public static FetchedImage FetchBlocking(LatLng center, SolarRange range,
        Action<int, int>? progress = null)
    {
        ServerClient client = Session.CreateClient();
        if (!range.IsMosaic)
            return Task.Run(() => client.FetchImageAsync(center, range)).GetAwaiter().GetResult();

        DeviceStatus? probe = null;
        // Near a UTM zone boundary the usage probe is skipped and the rules receive null usage. A
        // server error during the probe is treated the same way.
        if (!MosaicLayout.NearUtmZoneBoundary(center, range.ZoneBoundaryMarginM))
        {
            try { probe = Task.Run(() => client.GetDeviceStatusAsync()).GetAwaiter().GetResult(); }
            catch (ServerException) { probe = null; }
        }
        string? reason = FetchRules.MosaicBlockReason(center, range, probe?.Usage, probe?.CompanyUsage);
        if (reason != null)
            throw new MosaicException(reason, false);

        // Missing tiles are fetched one offset at a time through the callback, with progress
        // reported, and the session assembles them into a single image.
        var session = new MosaicSession(center, range);
        MosaicFetcher.FetchMissing(session, offset => Task.Run(() => client.FetchTileAsync(center, range, offset)),
            progress);
        return session.Build();
    }

    public static CommandLinePreflight CommandLinePreflightBlocking()
    {
        Uri siteUrl = Session.Settings.SiteUrl;
        // Session.CreateClient is passed as a factory, so the check creates its own client on the
        // worker thread.
        return Task.Run(() => FetchRules.CommandLineCheckAsync(Session.CreateClient, PluginInfo.Version, siteUrl,
                FetchRules.CommandLineStatusTimeout))
            .GetAwaiter().GetResult();
    }

    public static IReadOnlyList<GeocodeResult> GeocodeBlocking(string address)
    {
        return Task.Run(() => Session.CreateClient().GeocodeAsync(address)).GetAwaiter().GetResult();
    }

    public static NorthReference? PromptNorth(Editor editor)
    {
        // Each keyword is shown with its first letter in parentheses. The automatic keyword list
        // is turned off so only this display text appears in the prompt.
        var prompt = new PromptKeywordOptions(UiText.Get("PasteService.Text003")) { AllowNone = true };
        foreach (NorthReference choice in NorthReferences.Choices)
        {
            string keyword = choice.ToString();
            prompt.Keywords.Add(keyword, keyword, $"{NorthReferences.Name(choice)}({keyword[0]})");
        }

        prompt.AppendKeywordsToMessage = false;
        PromptResult result = editor.GetKeywords(prompt);
        // An unrecognised keyword and a bare Enter both give the default reference. A cancel
        // returns null so the caller can stop.
        return result.Status switch
        {
            PromptStatus.OK => NorthReferences.FromKeyword(result.StringResult) ?? NorthReferences.Default,
            PromptStatus.None => NorthReferences.Default,
            _ => null,
        };
    }

    public static AttachResult Paste(Document document, string drawingPath, ImageFolder folder,
        FetchedImage image, double headingDeg, Point3d origin, RoofAnnotations roof,
        ImageFileFormat format = ImageFileFormat.Jpeg, NorthReference north = NorthReference.True,
        CropFrame? frame = null, NorthSymbolStyle symbol = NorthSymbolStyle.ArrowN,
        string? paperSheet = null, IReadOnlyList<PaperNorthPosition>? paperPositions = null,
        ProcessedImage? preparedPhoto = null)
    {
        // The requested north can be replaced by another reference for this image centre. When
        // that happens the user is told, and the replacement is used for everything below.
        NorthReference effective = NorthReferences.Effective(north, image.Center);
        if (effective != north)
        {
            document.Editor.WriteMessage(UiText.Format("PasteService.Text004", NorthReferences.Name(north),
                NorthReferences.Name(effective)));
            north = effective;
        }

        // A photo that was prepared earlier is reused unchanged. Otherwise the raw bytes are
        // rotated by the heading and cropped to the frame.
        ProcessedImage processed = preparedPhoto ?? ImageProcessor.RotateAndCrop(
            image.ImageBytes, headingDeg, format, frame, image.Coverage);
        IReadOnlyList<RoofMark> marks = roof.Marks;
        string disclaimer = roof.Disclaimer;
        AttachResult result;
        // The Attach overload depends on which options were given. A prepared photo also marks its
        // zones as photo-proportional. Paper options pass the sheet and positions. The default
        // symbol uses the shortest call.
        if (preparedPhoto != null)
            result = ImageAttacher.Attach(document.Database, drawingPath, folder, processed, image, headingDeg,
                origin, north, roof, symbol, paperSheet, paperPositions, zonesArePhotoProportional: true);
        else if (paperPositions != null || paperSheet != null)
            result = ImageAttacher.Attach(document.Database, drawingPath, folder, processed, image, headingDeg,
                origin, north, roof, symbol, paperSheet, paperPositions);
        else if (symbol == NorthSymbols.Default)
            result = ImageAttacher.Attach(document.Database, drawingPath, folder, processed, image, headingDeg,
                origin, north, roof);
        else
            result = ImageAttacher.Attach(document.Database, drawingPath, folder, processed, image, headingDeg,
                origin, north, roof, symbol);
        // True north needs no offset text. Any other reference shows its offset, derived from grid
        // convergence at the image centre.
        string offset = north == NorthReference.True
            ? ""
            : $"({NorthReferences.OffsetText(north, image.GridConvergenceDeg, image.Center)})";
        string factorText = marks.Count > 0
            ? UiText.Format("PasteService.Text005", marks.Count, disclaimer)
            : "";
        IReadOnlyList<string>? summary = roof.SummaryLines;
        if (summary is { Count: > 0 })
            factorText += $"\n  {string.Join(" / ", summary)}";
        // The pixel size is held in metres and printed times 100, so 0.25 m prints as 25.
        document.Editor.WriteMessage(UiText.Get("PasteService.Text006")
            + UiText.Format("PasteService.Text007", result.WidthMm, result.HeightMm,
                image.PixelSizeM * 100)
            + UiText.Format("PasteService.Text008", headingDeg)
            + UiText.Format("PasteService.Text009", NorthReferences.DrawingLabel(north), offset,
                result.NorthRotationDeg)
            + UiText.Format("PasteService.Text010", image.Center) + factorText
            + UiText.Format("PasteService.Text011", result.ImagePath));
        return result;
    }

    public static void Report(Editor editor, Exception exception, DeviceStatus? status = null)
    {
        // Server errors get guidance built from the site URL, device status and the current UTC
        // time. The listed known exception types show only their localized message. Any other
        // exception also shows its type name.
        string message = exception is ServerException server
            ? ServerGuidance.Compose(server, Session.Settings.SiteUrl, status, DateTimeOffset.UtcNow)
            : exception is MosaicException or FormatException or ImageFolderException or ImageTooLargeException
                ? UiText.LocalMessage(exception)
            : UiText.Format("PasteService.Text012", exception.GetType().Name, UiText.LocalMessage(exception));
        editor.WriteMessage($"\n{message}\n");
    }
}
