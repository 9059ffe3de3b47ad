/*
 * Starts and stops the add-in inside Revit. OnStartup sets up the assembly bridge, environment and
 * logging first, then builds one API executor that the session, navigator, tool provider and dock
 * composer share, registers the dockable pane and builds the ribbon. Theme and initialization
 * events are hooked at startup: initialization reads the sign-in id and starts the account and
 * update checks, and an account reaching Ready refreshes the gate. The pane provider builds the
 * dock view from the objects OnStartup created. OnShutdown unhooks the events, disposes the
 * session and flushes the logs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using LorleVan.Revit.Dock;
using LorleVan.Revit.Hosting;
using LorleVan.Revit.Navigation;
using LorleVan.Revit.Resolution;
using LorleVan.Revit.Ribbon;
using LorleVan.Revit.Session;
using LorleVan.Revit.Tools;
using LorleVan.Revit.Ui;
using IxlaZo.Shared;
using Microsoft.Win32;
using NLog;

namespace LorleVan.Revit;

/// <summary>
/// Revit add-in application: ribbon entry, dockable panel.
/// </summary>
public sealed class LorleVanRevitApp : IExternalApplication
{
    /// <summary>
    /// Passed to ClientHostInfo as the product token next to the "Revit" host name.
    /// </summary>
    public const string ProductToken = "LorleVanRevit";

    /// <summary>
    /// The pane is registered under this fixed id, so changing the GUID makes Revit see a different
    /// pane.
    /// </summary>
    public static readonly DockablePaneId PaneId = new(new Guid("4F7A2C1E-8B3D-4E6F-9A15-2C7D8E0B3F64"));

    /// <summary>
    /// Static so the nested PaneProvider can log. It stays null until OnStartup creates it, which
    /// is why OnShutdown uses ?. on it.
    /// </summary>
    private static Logger? _logger;

    internal static LorleVanRevitApp? Instance { get; private set; }
    /// <summary>
    /// Null while the dock view builds; otherwise the failure text written in SetupDockablePane.
    /// </summary>
    internal string? ViewError { get; private set; }
    /// <summary>
    /// Counts every ThemeChanged event since startup and is never reset.
    /// </summary>
    internal int ThemeChangedCount { get; private set; }
    /// <summary>
    /// Written once the application is initialized. Dock services read it through a lambda, so a
    /// dock created earlier sees null until then.
    /// </summary>
    private string? _autodeskUserId;

    internal RevitApiExecutor? Executor { get; private set; }
    internal RevitHostSession? Session { get; private set; }
    internal RevitAccount? Account { get; private set; }
    internal RevitRibbon? Ribbon { get; private set; }
    internal RevitDockView? View { get; private set; }
    internal RevitClashNavigator? Navigator { get; private set; }
    internal LorleVan.UI.Wpf.Chat.JsonChatPreferences? Preferences { get; private set; }
    internal RevitToolProvider? Tools { get; private set; }
    internal RevitWiseGate? WiseGate { get; private set; }

    /// <summary>
    /// If any step inside the try throws, Revit gets Result.Failed and the properties assigned
    /// before the throw stay set.
    /// </summary>
    public Result OnStartup(UIControlledApplication application)
    {
        // Runs before any other LorleVan type is touched, so the assembly bridge and logging are
        // in place before dependent assemblies load or the logger is created.
        AssemblyBridge.Install();
        RevitEnvironment.Configure();
        RevitLogging.Configure();
        _logger = LogManager.GetCurrentClassLogger();

        try
        {
            Instance = this;
            // Falls back to "unknown" when the assembly has no version.
            var version = typeof(LorleVanRevitApp).Assembly.GetName().Version?.ToString() ?? "unknown";
            var revitVersion = application.ControlledApplication.VersionNumber;
            LorleVan.Core.Hosting.HostInfo.Current = new LorleVan.Core.Hosting.ClientHostInfo(
                "Revit", ProductToken, version, revitVersion);
            _logger.Info(
                "LorleVan for Revit {Version} starting in Revit {Year} ({Build}); environment {Environment}; load context {Context}; language {Language}, UI culture {Culture}",
                version, revitVersion, application.ControlledApplication.VersionBuild,
                IxlaZo.Shared.ApiEndpoints.EnvironmentTag, AssemblyBridge.LoadContextName,
                application.ControlledApplication.Language, System.Threading.Thread.CurrentThread.CurrentUICulture.Name);

            // Created first because the session, navigator, resolution, tool provider and verifier
            // all take this same executor.
            Executor = new RevitApiExecutor();
            Session = new RevitHostSession(application, Executor);
            Preferences = new LorleVan.UI.Wpf.Chat.JsonChatPreferences(
                LorleVan.UI.Wpf.Chat.JsonChatPreferences.DefaultPath, "Revit");
            Navigator = new RevitClashNavigator(Executor, new RevitClashResolution(Executor),
                new RevitNavigatorSettings(Preferences));
            Tools = new RevitToolProvider(Executor, Navigator, UploadImageAsync,
                new LorleVan.Core.Tools.ClashCardLookup(FetchCardAsync),
                new RevitClashVerifier(Executor, Navigator));
            Account = new RevitAccount();
            // Tools was assigned just above, so this sets ToolsRegistered to true here.
            WiseGate = new RevitWiseGate { ToolsRegistered = Tools != null };
            // Runs on every account change, but only the Ready state refreshes the gate. The
            // refresh task is discarded, so the handler does not wait for it.
            Account.Changed += (_, _) =>
            {
                if (Account.State == AccountState.Ready)
                    _ = WiseGate.RefreshAsync();
            };

            application.RegisterDockablePane(PaneId, "LorleVan", new PaneProvider(this));

            Ribbon = new RevitRibbon();
            // The ribbon's first build uses the theme that is current at startup; later changes go
            // through OnThemeChanged.
            Ribbon.Build(application, IsDark());

            application.ThemeChanged += OnThemeChanged;
            application.ControlledApplication.ApplicationInitialized += OnApplicationInitialized;

            Smoke.RevitSmoke.TryArm(application, this);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "LorleVan for Revit failed to start");
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        // Undoes the two subscriptions made in OnStartup.
        application.ThemeChanged -= OnThemeChanged;
        application.ControlledApplication.ApplicationInitialized -= OnApplicationInitialized;
        // Session is null if startup failed before it was created.
        Session?.Dispose();
        _logger?.Info("LorleVan for Revit shut down");
        // Writes out buffered log entries before Revit exits.
        LogManager.Flush();
        return Result.Succeeded;
    }

    /// <summary>The assistant tools' image dependency; null while signed out.</summary>
    private static Task<string?> UploadImageAsync(byte[] bytes, string fileName)
        => Global.ApiClient is { } client
            ? client.UploadImageAsync(bytes, fileName)
            : Task.FromResult<string?>(null);

    /// <summary>The card tool's fetch dependency — the card tool's preview query.</summary>
    private static async Task<IxlaZo.Shared.Assistant.ClashCardDto?> FetchCardAsync(
        string clashSetId, string clashGuid)
    {
        // When signed out there is no client, so null comes back without a query.
        if (Global.ApiClient is not { } client) return null;
        // Asks for a single card by restricting to one GUID with a page size of 1. A null page or
        // card list yields null.
        var page = await client.QueryClashCardsAsync(new LorleVan.Shared.Models.ClashCardQueryRequest
        {
            ClashSetId = clashSetId, ClashGuids = [clashGuid], PageSize = 1,
        }).ConfigureAwait(false);
        return page?.Cards?.FirstOrDefault();
    }

    /// <summary>One live view instance; the composer injects Revit's tools, navigation and confirmation UI.</summary>
    internal LorleVan.UI.Wpf.Chat.WiseDockView CreateWiseDock()
    {
        // Each lambda reads its value on every call, so the dock sees later changes to the theme
        // and the sign-in id.
        var services = new RevitDockServices(
            () => _autodeskUserId,
            () => CurrentTheme,
            () => _ = Account!.CheckAccessAsync(),
            Preferences);
        // The null-forgiving operators assume OnStartup got past creating all five objects.
        return new LorleVan.Revit.Dock.RevitDockComposer(
            Session!, Executor!, Navigator!, Tools!, WiseGate!, services).Create();
    }

    /// <summary>
    /// Only Dark maps to the dark palette; every other Revit theme maps to Light.
    /// </summary>
    internal static LorleVan.UI.Wpf.Themes.CwTheme CurrentTheme =>
        UIThemeManager.CurrentTheme == UITheme.Dark ? LorleVan.UI.Wpf.Themes.CwTheme.Dark : LorleVan.UI.Wpf.Themes.CwTheme.Light;

    private static bool IsDark() => CurrentTheme == LorleVan.UI.Wpf.Themes.CwTheme.Dark;

    /// <summary>Reads the Revit sign-in id, starts the account check, then starts the update check.</summary>
    private void OnApplicationInitialized(object? sender, ApplicationInitializedEventArgs e)
    {
        string? autodeskUserId = null;
        // Yields null if the sender is not a Revit Application. A throw is logged at debug level
        // and the id stays null.
        try { autodeskUserId = (sender as Autodesk.Revit.ApplicationServices.Application)?.LoginUserId; }
        catch (Exception ex) { _logger?.Debug(ex, "Could not read the Revit Autodesk sign-in id"); }
        _autodeskUserId = autodeskUserId;

        // Not awaited, so initialization goes on to the update check at once.
        Account!.StartAsync(autodeskUserId);

        // The version string may be null when the assembly carries none.
        LorleVan.Revit.Hosting.RevitUpdateCheck.Start(typeof(LorleVanRevitApp).Assembly.GetName().Version?.ToString());
    }

    private void OnThemeChanged(object? sender, ThemeChangedEventArgs e)
    {
        ThemeChangedCount++;
        var theme = CurrentTheme;
        _logger!.Info("Revit theme changed ({Type}) → {Theme}", e.ThemeChangedType, theme);
        try
        {
            // View is null until Revit has asked for the pane; the ribbon takes only a dark/light
            // flag.
            View?.ApplyTheme(theme);
            Ribbon?.ApplyTheme(theme == LorleVan.UI.Wpf.Themes.CwTheme.Dark);
        }
        catch (Exception ex)
        {
            _logger!.Error(ex, "Applying the Revit theme failed");
        }
    }

    /// <summary>Builds the docked pane once; theme changes update it in place.</summary>
    private sealed class PaneProvider : IDockablePaneProvider
    {
        private readonly LorleVanRevitApp _app;

        public PaneProvider(LorleVanRevitApp app) => _app = app;

        /// <summary>
        /// The dock view needs Account and Session, so this relies on OnStartup having finished.
        /// </summary>
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            System.Windows.FrameworkElement element;
            try
            {
                // CreateWiseDock is passed as a factory, so the inner dock is built by the view
                // rather than here.
                _app.View = new RevitDockView(_app.Account!, _app.Session!, CurrentTheme, _app.CreateWiseDock);
                element = _app.View;
                _logger!.Info("LorleVan dock created ({Theme}); paper {Paper}; bridged: {Bridged}",
                    _app.View.Theme, _app.View.ResolvedPaperHex,
                    string.Join(", ", AssemblyBridge.BridgedNames));
            }
            catch (Exception ex)
            {
                // Joins the outer and inner exception, for example
                // "System.IO.FileNotFoundException: msg | System.InvalidOperationException:
                // inner", and exposes it through ViewError.
                _app.ViewError = ex.GetType().FullName + ": " + ex.Message
                    + (ex.InnerException is { } inner ? " | " + inner.GetType().FullName + ": " + inner.Message : string.Empty);
                _logger!.Error(ex, "The LorleVan dock failed to load");
                // The fallback text keeps the pane usable and points to the log file instead of
                // leaving it empty.
                element = new System.Windows.Controls.TextBlock
                {
                    Text = "LorleVan couldn't load its panel. Details are in %TEMP%\\LorleVanLogs\\Revit\\AppLog.Log.",
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(12),
                };
            }

            data.FrameworkElement = element;
            // The pane opens as a tab behind the Properties palette.
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Tabbed,
                TabBehind = DockablePanes.BuiltInDockablePanes.PropertiesPalette,
                // Revit ignores out-of-range widths and takes its own last-used
                // size; the floor is what guarantees the chat always has room.
                MinimumWidth = 450,
            };
            data.VisibleByDefault = true;
        }
    }
}
