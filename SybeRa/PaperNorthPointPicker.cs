/*
 * Prompts the user for a point on a named layout's paper space and returns its world X and Y, or
 * null when the prompt is not completed. Before prompting it switches to that layout and, if a
 * viewport is active there, to paper space. Afterwards it tries to restore the original layout,
 * paper or model space, and active viewport. The stage string names the step in progress for
 * diagnostics. The inner catch logs an exception and marks it as recorded, and the outer filter
 * logs only exceptions not yet recorded, so the inner and outer catches do not log the same
 * exception twice.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using SybeRa.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace SybeRa;

/// <summary>
/// Collects a paper-space point without publishing WPF, layout, or paper-space state.
/// </summary>
sealed class PaperNorthPointPicker(Document document, PaperNorthDiagnostics? log = null) : IPaperNorthPointPicker
{
    private readonly Document _document = document;
    /// <summary>
    /// Without a supplied log, a new PaperNorthDiagnostics is used.
    /// </summary>
    private readonly PaperNorthDiagnostics _log = log ?? new PaperNorthDiagnostics();

    public PaperNorthPoint? Pick(System.Windows.Window mainWindow, string sheet)
    {
        string stage = "start-interaction";
        Exception? original = null;
        Exception? recorded = null;
        try
        {
            Editor editor = _document.Editor;
            LayoutManager manager = LayoutManager.Current;
            // The layout, TileMode and active viewport (CVPORT) are captured before the switch, so
            // that the finally block can restore them. A CVPORT of 1 means paper space is active.
            string originalLayout = manager.CurrentLayout;
            bool tileMode = _document.Database.TileMode;
            int originalViewport = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
            int modelViewport = 1;
            bool restoreTarget = false;
            using (editor.StartUserInteraction(new System.Windows.Interop.WindowInteropHelper(mainWindow).Handle))
            {
                try
                {
                    stage = "switch-layout";
                    manager.CurrentLayout = sheet;
                    stage = "paper-space";
                    // A CVPORT other than 1 means a model viewport is active on the target layout.
                    // The code then moves to paper space so the point is picked in sheet
                    // coordinates, and remembers that viewport number to reactivate it.
                    modelViewport = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
                    if (modelViewport != 1)
                    {
                        restoreTarget = true;
                        editor.SwitchToPaperSpace();
                    }
                    stage = "get-point";
                    var prompt = new PromptPointOptions(UiText.Format("PaperNorthPointPicker.Text001", sheet));
                    PromptPointResult result = editor.GetPoint(prompt);
                    if (result.Status != PromptStatus.OK)
                    {
                        // A cancelled or failed prompt returns null, and the restore steps in
                        // finally still run.
                        return null;
                    }
                    stage = "world-coordinate";
                    // GetPoint returns a point in the current UCS, so it is transformed to world
                    // coordinates before X and Y are returned.
                    Point3d world = result.Value.TransformBy(editor.CurrentUserCoordinateSystem);
                    return new PaperNorthPoint(world.X, world.Y);
                }
                catch (Exception exception)
                {
                    _log.Write(stage, exception);
                    original = exception;
                    recorded = exception;
                    // Setting recorded keeps the outer catch from logging this exception again.
                    throw;
                }
                finally
                {
                    try
                    {
                        if (restoreTarget)
                        {
                            try
                            {
                                // The target layout's model viewport is reactivated before leaving
                                // the layout. A failure here is logged and not thrown.
                                editor.SwitchToModelSpace();
                                Application.SetSystemVariable("CVPORT", modelViewport);
                            }
                            catch (Exception exception)
                            {
                                _log.Write("restore-target", exception);
                            }
                        }
                        bool restored = false;
                        try
                        {
                            manager.CurrentLayout = originalLayout;
                            restored = true;
                        }
                        catch (Exception exception)
                        {
                            _log.Write("restore-layout", exception);
                            // A failure to restore the layout is rethrown only when no earlier
                            // exception is propagating. Otherwise it is logged and the first
                            // exception continues outward.
                            if (original == null)
                            {
                                recorded = exception;
                                throw;
                            }
                        }
                        // The viewport is restored only after the layout is back, and only when
                        // the drawing was not on the Model tab at the start.
                        if (restored && !tileMode)
                        {
                            try
                            {
                                int postViewport = Convert.ToInt32(Application.GetSystemVariable("CVPORT"));
                                // If paper space was active at the start, paper space is made
                                // active again. Otherwise the code enters model space and
                                // reactivates the original viewport number.
                                if (originalViewport == 1)
                                {
                                    if (postViewport != 1)
                                    {
                                        editor.SwitchToPaperSpace();
                                    }
                                }
                                else
                                {
                                    if (postViewport == 1)
                                    {
                                        editor.SwitchToModelSpace();
                                    }
                                    Application.SetSystemVariable("CVPORT", originalViewport);
                                }
                            }
                            catch (Exception exception)
                            {
                                _log.Write("restore-original", exception);
                            }
                        }
                    }
                    finally
                    {
                        stage = "end-interaction";
                    }
                }
            }
        }
        catch (Exception exception) when (!ReferenceEquals(recorded, exception))
        {
            // This logs failures that happened outside the inner try, such as reading CVPORT or
            // starting the interaction.
            _log.Write(stage, exception);
            throw;
        }
    }
}
