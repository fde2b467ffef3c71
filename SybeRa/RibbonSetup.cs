/*
 * Keeps a plugin tab on the AutoCAD ribbon by turning several host events into one deferred check.
 * Start subscribes to ribbon item initialization, palette-set creation, workspace loads and
 * changes of WSCURRENT. Each of these calls Schedule, which hooks Application.Idle once until
 * OnIdle asks the keeper to ensure the tab. The nested host reports whether the ribbon and a tab
 * exist and builds the tab from a plan. ButtonHandler runs each button's macro or opens the user
 * page under the saved screen language.
 */
using System;
using System.Linq;
using System.Windows.Input;
using SybeRa.Core;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace SybeRa;

/// <summary>
/// AutoCAD のリボンだけを扱う。TabKeeper の判断に渡すのは ribbon の id と
/// 集めた button だけで、Autodesk.Windows.* はこの層から外へ出さない。
/// </summary>
internal sealed partial class RibbonSetup {
    private readonly RibbonTabKeeper _keeper;
    /// <summary>
    /// True while OnIdle is subscribed to Idle, so a burst of events leads to one Ensure call
    /// instead of several subscriptions.
    /// </summary>
    private bool _pending;
    /// <summary>
    /// The palette set whose WorkspaceLoaded is hooked, kept so the handler can be removed when a
    /// different palette set appears.
    /// </summary>
    private Autodesk.AutoCAD.Ribbon.RibbonPaletteSet? _watchedPaletteSet;

    private RibbonSetup() {
        // The saved screen language is applied through UiText only while the constructor runs,
        // around the creation of the keeper and the current plan.
        using var _ = UiText.Use(LanguagePreference.Load().Screen);
        _keeper = new RibbonTabKeeper(new AutoCadRibbonHost(), RibbonTabPlan.Current());
    }

    public static RibbonSetup Start() {
        var startup = new RibbonSetup();
        Autodesk.Windows.ComponentManager.ItemInitialized += startup.OnItemInitialized;
        Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSetCreated += startup.OnPaletteSetCreated;
        // The palette set may already exist before the creation event fires, so it is watched now
        // as well.
        startup.WatchPaletteSet();
        Application.SystemVariableChanged += startup.OnSystemVariableChanged;
        // The first pass is queued right away, in case the ribbon is already ready at load.
        startup.Schedule();
        return startup;
    }

    private void OnItemInitialized(object? sender, Autodesk.Windows.RibbonItemEventArgs e) {
        Schedule();
    }

    private void OnPaletteSetCreated(object? sender, EventArgs e) {
        WatchPaletteSet();
        Schedule();
    }

    private void OnWorkspaceLoaded(object? sender, EventArgs e) {
        Schedule();
    }

    private void OnSystemVariableChanged(object? sender, Autodesk.AutoCAD.ApplicationServices.SystemVariableChangedEventArgs e) {
        if (string.Equals(e.Name, "WSCURRENT", StringComparison.OrdinalIgnoreCase)) {
            Schedule();
        }
    }

    private void WatchPaletteSet() {
        try {
            var paletteSet = Autodesk.AutoCAD.Ribbon.RibbonServices.RibbonPaletteSet;
            // The reference check makes repeated calls harmless: the same palette set is never
            // subscribed twice.
            if (paletteSet is null || ReferenceEquals(paletteSet, _watchedPaletteSet)) {
                return;
            }
            if (_watchedPaletteSet is not null) {
                _watchedPaletteSet.WorkspaceLoaded -= OnWorkspaceLoaded;
            }
            paletteSet.WorkspaceLoaded += OnWorkspaceLoaded;
            _watchedPaletteSet = paletteSet;
        } catch (Exception) {
            // ワークスペース切替は二次的な保険。受け側がないことは起動失敗ではない。
        }
    }

    /// <summary>
    /// For example, if three events fire before AutoCAD goes idle, the first sets the flag and
    /// subscribes, the other two return, and Ensure runs once.
    /// </summary>
    private void Schedule() {
        if (_pending) {
            return;
        }
        _pending = true;
        Application.Idle += OnIdle;
    }

    private void OnIdle(object? sender, EventArgs e) {
        // The handler is removed and the flag cleared before Ensure, so a Schedule call made while
        // Ensure runs subscribes again for a later idle instead of being lost.
        Application.Idle -= OnIdle;
        _pending = false;
        _keeper.Ensure();
    }

    /// <summary>リボンのあるアプリ以外 (accoremgd だけが読める場合) ではリボンを出さない。</summary>
    private sealed partial class AutoCadRibbonHost : IRibbonHost {
        public bool IsReady => Autodesk.Windows.ComponentManager.Ribbon is not null;

        public bool HasTab(string tabId) {
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            // Tabs are matched by exact, case-sensitive Id.
            return ribbon is not null && ribbon.Tabs.Any(tab => tab.Id == tabId);
        }

        public void AddTab(RibbonTabPlan plan) {
            var ribbon = Autodesk.Windows.ComponentManager.Ribbon
                ?? throw new InvalidOperationException("リボンがありません。");
            var panelSource = new Autodesk.Windows.RibbonPanelSource { Title = plan.PanelTitle };
            var rowPanel = new Autodesk.Windows.RibbonRowPanel();
            // Large buttons go straight into the panel in plan order, and standard buttons stack
            // in one row panel with row breaks between them, placed after all large ones. For
            // example, large A, small b, small c, large D gives A, D, then a row of b and c.
            foreach (var button in plan.Buttons) {
                var item = CreateButton(button);
                if (button.Large) {
                    panelSource.Items.Add(item);
                } else {
                    if (rowPanel.Items.Count > 0) {
                        rowPanel.Items.Add(new Autodesk.Windows.RibbonRowBreak());
                    }
                    rowPanel.Items.Add(item);
                }
            }
            if (rowPanel.Items.Count > 0) {
                panelSource.Items.Add(rowPanel);
            }
            var tab = new Autodesk.Windows.RibbonTab { Id = plan.TabId, Title = plan.Title };
            tab.Panels.Add(new Autodesk.Windows.RibbonPanel { Source = panelSource });
            ribbon.Tabs.Add(tab);
        }
    }

    private static Autodesk.Windows.RibbonItem CreateButton(RibbonButtonPlan plan) {
        var button = new Autodesk.Windows.RibbonButton {
            Id = plan.Id,
            Text = plan.Label,
            ShowText = true,
            ShowImage = true,
            ToolTip = plan.ToolTip,
            Size = plan.Large ? Autodesk.Windows.RibbonItemSize.Large : Autodesk.Windows.RibbonItemSize.Standard,
            CommandHandler = new ButtonHandler(plan),
        };
        try {
            SetIcons(button, plan.Icon);
        } catch (System.IO.FileNotFoundException) {
            // 絵は WPF で描く。WPF の無いホストでも、文字だけのボタンは出す。
        }
        return button;
    }

    /// <summary>
    /// Kept out of line so that a missing WPF assembly fails when this method is compiled, at the
    /// call inside the try in CreateButton.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void SetIcons(Autodesk.Windows.RibbonButton button, RibbonIcon icon) {
        // Renders the same icon at 16 and 32 pixels for the standard and large sizes.
        button.Image = RibbonIcons.Render(icon, 16);
        button.LargeImage = RibbonIcons.Render(icon, 32);
    }

    private sealed class ButtonHandler : ICommand {
        private readonly RibbonButtonPlan _plan;

        public ButtonHandler(RibbonButtonPlan plan) {
            _plan = plan;
        }

        /// <summary>
        /// CanExecute is always true, so handlers are ignored and the event is never raised.
        /// </summary>
        public event EventHandler? CanExecuteChanged {
            add { }
            remove { }
        }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) {
            using var _ = UiText.Use(LanguagePreference.Load().Screen);
            try {
                switch (_plan.Action) {
                    case RibbonAction.Command:
                        // The macro is sent to the active document without echo. A null macro or
                        // no open document does nothing.
                        if (_plan.Macro is { } macro) {
                            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(macro, true, false, false);
                        }
                        break;
                    case RibbonAction.OpenUserPage:
                        OpenUserPage();
                        break;
                }
            } catch (Exception ex) {
                // Any failure is reported only by its exception type name on the command line.
                Write(UiText.Format("RibbonSetup.Text001", ex.GetType().Name));
            }
        }

        private static void OpenUserPage() {
            var url = PluginSettings.Load().UserPageUrl;
            try {
                // Shell execution opens the URL with the system's default handler, and the
                // returned process, if any, is disposed at once.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri) {
                    UseShellExecute = true,
                })?.Dispose();
            } catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) {
                Write(UiText.Format("RibbonSetup.Text002", url));
            }
        }

        private static void Write(string message) {
            // With no active document the message is dropped.
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message);
        }
    }
}
