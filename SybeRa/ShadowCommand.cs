namespace SybeRa;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>
/// The headless shadow command. <c>-AERIALSHADOW</c> is driven
/// one prompt at a time by the CLI, so every prompt answers from that
/// prompt's default when the script sends an empty line. Everything
/// computed is pure, in <see cref="ShadowCommandLine"/> and
/// <see cref="ShadowDrawingInput"/>; this file only walks the document.
/// </summary>
internal static class ShadowCommand
{
    /// <summary>
    /// One stopping condition of the command.
    /// </summary>
    /// <param name="reason">The first key of the result line.</param>
    /// <param name="key">The message key writing the reason.</param>
    private sealed class Stopped(string reason, string key) : Exception
    {
        /// <summary>
        /// Written after reason= in the SHADOW-RESULT line, so scripts match on it.
        /// </summary>
        internal string Reason { get; } = reason;
        internal string Key { get; } = key;
    }

    /// <summary>
    /// Read one prompt. Return and an empty answer both mean the default,
    /// because an empty line is how the requester ACCEPTED a default on a
    /// real command line.
    /// </summary>
    /// <param name="editor">The editor do operate on.</param>
    /// <param name="key">The message key of the prompt.</param>
    /// <param name="defaultValue">The default shown between brackets.</param>
    /// <returns>The trimmed answer or the default.</returns>
    private static string Ask(
        Editor editor, string key, string defaultValue = "")
    {
        // PromptStringOptions puts the default in its OWN <...>, which a
        // script cannot read back. Carry it in the message instead so
        // ReadPrompt can take the last bracketed run as the default: real
        // AutoCAD re-displays the message, so this prompt still reads the
        // same in a user's own command line.
        PromptResult result = editor.GetString(new PromptStringOptions(
            UiText.Format(key, defaultValue))
        {
            // A value with spaces is read as a single word by default, so
            // a drawing file path with spaces in it could not come back.
            AllowSpaces = true,
        });
        // None is how a bare Enter arrives, so it counts as an accepted default. Cancel and every
        // other status stop the command with reason cancel.
        if (result.Status is not (PromptStatus.OK or PromptStatus.None))
        {
            throw new Stopped("cancel", "ShadowCli.Cancel");
        }

        return string.IsNullOrWhiteSpace(result.StringResult)
            ? defaultValue
            : result.StringResult.Trim();
    }

    /// <summary>
    /// Read a prompt whose answer is one of fixed keywords. A blank line
    /// takes the default.
    /// </summary>
    /// <param name="editor">The editor do operate on.</param>
    /// <param name="key">The message key of the prompt.</param>
    /// <param name="choices">The accepted keywords.</param>
    /// <param name="defaultValue">The default shown between brackets.</param>
    /// <returns>The chosen keyword.</returns>
    private static string Choice(
        Editor editor, string key, string choices, string defaultValue)
    {
        // The blank answer is passed through as empty, and ShadowCommandLine.Keyword resolves it
        // against defaultValue. A null from Keyword means the answer matched no choice.
        return ShadowCommandLine.Keyword(
            Ask(editor, key, string.Empty),
            choices,
            defaultValue)
            ?? throw new Stopped("keyword", "ShadowCli.Invalid");
    }

    /// <summary>
    /// Read a prompt whose answer is a number. A blank line takes the
    /// default.
    /// </summary>
    /// <param name="editor">The editor do operate on.</param>
    /// <param name="key">The message key of the prompt.</param>
    /// <param name="defaultValue">the value does pretend to have been typed.</param>
    /// <returns>The number read.</returns>
    private static double Number(
        Editor editor, string key, double defaultValue)
    {
        // G17 with the invariant culture makes the default round-trip to the same double in any
        // locale. For example, 2024 gives "2024" and 0.1 gives "0.10000000000000001".
        return ShadowCommandLine.Number(Ask(
            editor,
            key,
            defaultValue.ToString(
                "G17",
                CultureInfo.InvariantCulture)))
            ?? throw new Stopped("number", "ShadowCli.Invalid");
    }

    /// <summary>
    /// One number as a result does print it, using a FIXED invariant
    /// separator because scripts parse the result and the user's own
    /// decimal separator would not survive being read back.
    /// </summary>
    /// <param name="value">the number do print.</param>
    /// <param name="format">the fixed format, "0.######" by default.</param>
    /// <returns>the number to write into the line.</returns>
    private static string F(double value, string format = "0.######")
    {
        return value.ToString(format, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Start the sign-in command from the headless operation when nobody has
    /// signed in yet.
    /// </summary>
    /// <returns>True after it signed in.</returns>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool Login()
    {
        return ShadowCommands.LoginForCommand();
    }

    /// <summary>
    /// Draw the shadow of the requested buildings and leave the result as a
    /// fixed line a script can take apart.
    /// </summary>
    internal static void Run()
    {
        // This command can prompt with message keys before the first
        // drawing command necessarily resolves the requester's code.
        // Set the document screen locale for the whole headless operation,
        // instead of falling back to the operating-system UI language.
        using UiText.LanguageScope lang = UiText.Use(
            LanguagePreference.Load().Screen);
        Editor? editor = null;
        try
        {
            Document? document = Autodesk.AutoCAD.ApplicationServices.Core.Application
                .DocumentManager.MdiActiveDocument;
            // With no active document the command returns without writing any SHADOW-RESULT line.
            if (document is null)
            {
                return;
            }

            editor = document.Editor;
            Database database = document.Database;
            // TileMode is false while a layout is current. Shadows are only drawn from model
            // space.
            if (!database.TileMode)
            {
                throw new Stopped("model", "CoastCommands.Text001");
            }

            Entry.WriteUpdateNotice(editor);

            // The shadow is drawn into tall buildings, not north points:
            // the shared command preflight stops before a floor makes all
            // the work useless.
            if (!Session.IsLoggedIn)
            {
                using Process currentProcess = Process.GetCurrentProcess();
                // A process without a ribbon host stops here with reason login instead of starting
                // the sign-in command.
                if (!RibbonTabKeeper.HasRibbonHost(
                        currentProcess.ProcessName))
                {
                    throw new Stopped("login", "ShadowCli.Login");
                }

                // A sign-in that does not complete reports reason cancel, the same as a cancelled
                // prompt.
                if (!Login())
                {
                    throw new Stopped("cancel", "ShadowCli.Cancel");
                }
            }

            // The handling and entry checks can SHOW placement or sign-in
            // forms. A command-line requester has no desktop state, so state
            // the required input before the first one can block the command.
            editor.WriteMessage(UiText.Get("Commands.Text001"));
            // Flush the message before the blocking preflight call so the requester sees it first.
            editor.UpdateScreen();
            var preflight = PasteService.CommandLinePreflightBlocking();
            if (preflight.StopReason is { } stopped)
            {
                // The preflight and access stops write their own result line and return, rather
                // than going through Failure, so they carry reason preflight or access.
                editor.WriteMessage(
                    $"\n{stopped}\nSHADOW-RESULT ok=0 reason=preflight\n");
                return;
            }

            if (preflight.Notice is { } caution)
            {
                editor.WriteMessage($"\n{caution}");
            }

            if (!ShadowAccess.CanDraw(preflight.Status))
            {
                editor.WriteMessage(
                    $"\n{ShadowAccess.Message(preflight.Status)}\n"
                    + "SHADOW-RESULT ok=0 reason=access\n");
                return;
            }

            // L takes a whole layer (the default), H takes typed handles, and S takes an
            // interactive selection.
            string mode = Choice(
                editor, "ShadowCli.Buildings", "LHS", "L");
            ObjectId[] selected;
            if (mode == "S")
            {
                PromptSelectionResult result = editor.GetSelection();
                if (result.Status != PromptStatus.OK)
                {
                    throw new Stopped("cancel", "ShadowCli.Cancel");
                }

                selected = result.Value.GetObjectIds();
            }
            else if (mode == "H")
            {
                var wanted = ShadowCommandLine.Handles(
                    Ask(editor, "ShadowCli.Handles", string.Empty))
                    ?? throw new Stopped("handles", "ShadowCli.Invalid");
                try
                {
                    // Handles are hexadecimal, so "1A" becomes 26. A handle that fails to parse or
                    // is not found stops with reason handles.
                    selected = [.. wanted.Select(h => database.GetObjectId(
                        false,
                        new Handle(long.Parse(
                            h,
                            System.Globalization.NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture)),
                        0))];
                }
                catch (System.Exception)
                {
                    throw new Stopped("handles", "ShadowCli.Invalid");
                }
            }
            else
            {
                string layerName = Ask(
                    editor, "ShadowCli.Layer", "#10-10.高さのある物");
                using Transaction tr = database.TransactionManager.StartTransaction();
                var space =
                    (BlockTableRecord)tr.GetObject(
                        SymbolUtilityServices.GetBlockModelSpaceId(database),
                        OpenMode.ForRead);
                var layers =
                    (LayerTable)tr.GetObject(
                        database.LayerTableId, OpenMode.ForRead);
                ObjectId layerId = layers.Has(layerName)
                    ? layers[layerName]
                    : ObjectId.Null;
                // A missing layer gives the same empty selection as a layer with no entities in
                // model space. Both end with reason layer.
                selected = layerId.IsNull
                    ? []
                    : [.. space.Cast<ObjectId>().Where(id =>
                        tr.GetObject(id, OpenMode.ForRead) is Entity entity
                        && entity.LayerId == layerId)];
                if (selected.Length == 0)
                {
                    editor.WriteMessage(
                        $"\n{UiText.Format("ShadowCli.EmptyLayer", layerName)}\n"
                        + "SHADOW-RESULT ok=0 reason=layer\n");
                    return;
                }
            }

            IReadOnlyList<ShadowBuildingRow> buildings =
                ShadowDrawingData.Buildings(database, selected, 5.0);
            // Selected objects that do not become building rows are counted. For example, 7
            // selected and 5 rows gives 2 ignored.
            int ignored = selected.Length - buildings.Count;
            if (ignored > 0)
            {
                editor.WriteMessage(
                    $"\n{UiText.Format("ShadowCli.Ignored", ignored)}");
            }

            if (buildings.Count == 0)
            {
                throw new Stopped("buildings", "ShadowCli.NoBuildings");
            }

            IReadOnlyDictionary<string, double> heights =
                ShadowCommandLine.Heights(
                    Ask(editor, "ShadowCli.Heights", "5"),
                    [.. buildings.Select(r => r.SourceId)])
                ?? throw new Stopped("heights", "ShadowCli.InvalidHeights");
            // The heights map is indexed by each row's SourceId. A missing key throws and ends as
            // reason failed.
            foreach (ShadowBuildingRow row in buildings)
            {
                row.HeightText = heights[row.SourceId].ToString(
                    "G17", CultureInfo.InvariantCulture);
            }

            ShadowBuilding[] built = [.. buildings.Select(
                r => new ShadowBuilding(r.Corners, r.Height!.Value))];

            string location = Ask(editor, "ShadowCli.Location", "P");
            ShadowDrawingSnapshot drawing = ShadowDrawingData.Read(database);
            ShadowPhoto? chosenPhoto = null;
            LatLng origin;
            // A blank answer or P takes the location from a photo in the drawing. Any other text
            // is parsed as coordinates.
            if (ShadowCommandLine.Keyword(location, "P", "P") == "P")
            {
                chosenPhoto = ShadowCommandLine.Photo(
                    drawing.Photos, built)
                    ?? throw new Stopped("location", "ShadowCli.NeedLocation");
                origin = chosenPhoto.Location;
            }
            else
            {
                origin = ShadowCommandLine.Location(location)
                    ?? throw new Stopped("location", "ShadowCli.NeedLocation");
            }

            // A typed location has no photo label, so a generic name is shown instead.
            string locationName = chosenPhoto?.Label
                ?? UiText.Get("ShadowCli.Input");

            string northChoice = Ask(editor, "ShadowCli.North", "P");
            double northRadians;
            // Like the location: a blank answer or P measures north from a photo, and anything
            // else is parsed as a direction.
            if (ShadowCommandLine.Keyword(northChoice, "P", "P") == "P")
            {
                (ShadowPhoto photo, ShadowNorthResult measured) =
                    ShadowCommandLine.PhotoNorth(
                        drawing.Photos,
                        built,
                        drawing.Symbols,
                        drawing.Labels)
                    ?? throw new Stopped("north", "ShadowCli.NeedNorth");
                northRadians = measured.Radians;
                editor.WriteMessage($"\n{measured.Description}");
            }
            else
            {
                northRadians = ShadowCommandLine.North(northChoice)
                    ?? throw new Stopped("north", "ShadowCli.NeedNorth");
            }

            double year = Number(
                editor, "ShadowCli.Year", DateTime.Today.Year);
            // The year must be a whole number from 1980 to 2099, so 2024.5 and 1979 are both
            // rejected. The default is the current year.
            if (year is < 1980 or > 2099 || year != Math.Truncate(year))
            {
                throw new Stopped("year", "ShadowCli.Invalid");
            }

            int intYear = (int)year;
            string dayChoice = Ask(editor, "ShadowCli.Day", "S");
            // A blank answer or S draws the seasonal days, with no single date. Anything else is
            // read as a month and day within that year.
            bool season = ShadowCommandLine.Keyword(dayChoice, "S", "S") == "S";
            ShadowMonthDay? day = season
                ? null
                : ShadowCommandLine.MonthDay(dayChoice, intYear)
                ?? throw new Stopped("date", "ShadowCli.Invalid");

            double startHour = Number(editor, "ShadowCli.Start", 10);
            double endHour = Number(editor, "ShadowCli.End", 14);
            double stepHour = Number(editor, "ShadowCli.Step", 1);
            // J selects standard time. The default T selects apparent solar time.
            ShadowTimeBasis basis = Choice(
                editor, "ShadowCli.Basis", "JT", "T") == "J"
                ? ShadowTimeBasis.JapanStandard
                : ShadowTimeBasis.ApparentSolar;
            bool range = Choice(
                editor, "ShadowCli.Range", "YN", "Y") == "Y";

            // The default text height follows the drawing's annotation
            // scale when it has one.
            double? annotationRatio = null;
            try
            {
                AnnotationScale scale = database.Cannoscale;
                // Requiring PaperUnits above zero guards the division. A 1:100 scale, with 100
                // drawing units per 1 paper unit, gives a ratio of 100.
                if (scale.PaperUnits > 0)
                {
                    annotationRatio = scale.DrawingUnits / scale.PaperUnits;
                }
            }
            catch (System.Exception)
            {
                // A database without an annotation plot metadata can still
                // be drawn with an ordinary text height.
            }

            double textHeight = Number(
                editor,
                "ShadowCli.TextHeight",
                ShadowSetup.InitialTextHeight(null, annotationRatio));
            ShadowOptions options = ShadowCommandLine.Options(
                intYear,
                season,
                day,
                startHour,
                endHour,
                stepHour,
                basis,
                range,
                textHeight,
                false)
                ?? throw new Stopped("schedule", "ShadowCli.Invalid");

            // Blank or None places no notes. A point is drawn by the same
            // tab-scale logic as the dialog, so the CLI and GUI cannot grow
            // separate note sizes.
            var notePoint = new PromptPointOptions(
                UiText.Get("ShadowCli.Note"))
            {
                AllowNone = true,
                AppendKeywordsToMessage = false,
            };
            notePoint.Keywords.Add("None", "None", "N");
            PromptPointResult placed = editor.GetPoint(notePoint);
            ShadowPoint? notePosition = null;
            // Enter, or the None keyword, places no notes. Any other non-OK status cancels.
            if (placed.Status == PromptStatus.OK)
            {
                // GetPoint answers in the current UCS. The transform turns it into world
                // coordinates before it reaches the drawing.
                Point3d drawingPoint = placed.Value.TransformBy(
                    editor.CurrentUserCoordinateSystem);
                notePosition = new ShadowPoint(drawingPoint.X, drawingPoint.Y);
            }
            else if (placed.Status != PromptStatus.None
                && !(placed.Status == PromptStatus.Keyword
                    && placed.StringResult == "None"))
            {
                throw new Stopped("cancel", "ShadowCli.Cancel");
            }

            options = options with
            {
                PlaceNotes = notePosition is not null,
                // A numeric character is enough for automation: the CLI
                // may sit in a CP932 or BOM-written environment that does
                // not carry every label's non-ASCII charactrs, while the
                // legacy DrawText path cannot even place those rows.
                MaskText = ShadowCommandLine.ReadTextMask(
                    Environment.GetEnvironmentVariable(
                        "SYBERA_SHADOW_TEXT_MASK")),
            };

            string basisName = UiText.Get(
                basis == ShadowTimeBasis.JapanStandard
                    ? "ShadowBasis.Standard"
                    : "ShadowBasis.Solar");
            // The angle is shifted by a quarter turn before Normalize, so the reported direction
            // is measured from +Y rather than +X.
            double northDegrees = ShadowSetup.Normalize(
                northRadians - (Math.PI / 2.0)) * 180.0 / Math.PI;
            editor.WriteMessage(
                $"\n{UiText.Format(
                        "ShadowCli.Used",
                        F(origin.Lat, "0.######"),
                        F(origin.Lng, "0.######"),
                        locationName,
                        F(northDegrees, "0.#########"),
                        basisName)}");

            var input = new ShadowDrawingInput(
                options,
                origin,
                northRadians,
                buildings)
            {
                DocumentLanguage = LanguagePreference.Load().Document,
            };
            IReadOnlyList<ShadowDrawnDay> drawn = ShadowDrawing.Draw(
                document, input, notePosition, trackRecent: true);
            foreach (ShadowDrawnDay result in drawn)
            {
                double jd0 = ShadowSun.JulianDay0(
                    result.Input.Date.Year,
                    result.Input.Date.Month,
                    result.Input.Date.Day);
                foreach (ShadowLegendEntry entry in result.Plan.Legend)
                {
                    ShadowSunPosition sun = ShadowSun.PositionAt(
                        origin.Lat,
                        origin.Lng,
                        jd0,
                        entry.SolarHour,
                        basis);
                    // The shadow points away from the sun. For example, an azimuth of 135 gives
                    // 315, and 250 gives 70.
                    double shadow = (sun.AzimuthDeg + 180.0) % 360.0;
                    editor.WriteMessage(
                        $"\n{UiText.Format(
                                "ShadowCli.Sun",
                                ShadowText.Label(
                                    entry.SolarHour,
                                    ShadowHourFormat.HoursAndMinutes),
                                F(sun.AzimuthDeg),
                                F(sun.ElevationDeg),
                                F(shadow))}");
                    // Rounding to whole minutes before splitting avoids a 60-minute field. For
                    // example, 10.5 becomes 630, shown as 10:30, and 13.999 becomes 840, shown as
                    // 14:00.
                    int minute = (int)Math.Round(entry.SolarHour * 60.0);
                    editor.WriteMessage(
                        $"\nSHADOW-SUN t={minute / 60:00}:{minute % 60:00} "
                        + $"az={F(sun.AzimuthDeg, "0.000")} "
                        + $"el={F(sun.ElevationDeg, "0.000")} "
                        + $"shadow={F(shadow, "0.000")}");
                }

                editor.WriteMessage(
                    $"\n{UiText.Format(
                        "ShadowCli.Drawn",
                        result.Plan.BlockName,
                        result.Plan.ShadowCount,
                        result.Plan.RangeCount,
                        result.Handle)}");
            }

            // The handle of the first drawn day is reported. If nothing was drawn, the index
            // throws and the command reports reason failed.
            editor.WriteMessage(
                $"\n{ShadowCommandLine.ResultLine(
                    basis,
                    origin,
                    northDegrees,
                    drawn.Count,
                    drawn.Sum(d => d.Plan.ShadowCount),
                    drawn.Sum(d => d.Plan.RangeCount),
                    drawn.Sum(d => d.ShadowLines),
                    drawn.Sum(d => d.RangeLines),
                    options.MaskText,
                    drawn[0].Handle)}\n");
        }
        catch (ShadowNoSunException)
        {
            // These handlers must stay ahead of the System.Exception handler, which would
            // otherwise catch every stop as reason failed.
            Failure(editor, "sun", "ShadowCli.NoSun");
        }
        catch (Stopped stopped)
        {
            Failure(editor, stopped.Reason, stopped.Key);
        }
        catch (System.Exception)
        {
            Failure(editor, "failed", "ShadowCommands.Text002");
        }
    }

    /// <summary>
    /// Write the one line a script reads back when the command cannot
    /// finish, then a message behind it for a person.
    /// </summary>
    /// <param name="editor">The editor, or null before one exists.</param>
    /// <param name="reason">The machine reason.</param>
    /// <param name="key">The message key explaining it.</param>
    private static void Failure(Editor? editor, string reason, string key)
    {
        try
        {
            // A failure before the editor is obtained writes nothing at all.
            editor?.WriteMessage(
                $"\n{UiText.Get(key).Trim()}\n"
                + $"SHADOW-RESULT ok=0 reason={reason}\n");
        }
        catch (System.Exception)
        {
            // Nothing left to do once the editor itself is gone.
        }
    }
}
