using System;
using System.Collections.Generic;
using LorleVan.Core.Hosting;
using LorleVan.Core.Inbox;

namespace LorleVan.UI.Wpf.Chat;

/// <summary>
/// What a host client supplies to dock the Wise chat: session, document
/// navigation, capture, selection, host services, tool providers and options.
/// </summary>
public sealed class WiseDockHost
{
    /// <summary>
    /// Everything except the tool providers is required; a null list of tool providers becomes an
    /// empty one.
    /// </summary>
    public WiseDockHost(
        IHostSession session,
        IClashNavigator navigator,
        IViewCapture capture,
        ISelectionReader selection,
        IDockHostServices services,
        IReadOnlyList<IClientToolProvider> toolProviders)
    {
        Session = session ?? throw new ArgumentNullException(nameof(session));
        Navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        Capture = capture ?? throw new ArgumentNullException(nameof(capture));
        Selection = selection ?? throw new ArgumentNullException(nameof(selection));
        Services = services ?? throw new ArgumentNullException(nameof(services));
        ToolProviders = toolProviders ?? Array.Empty<IClientToolProvider>();
    }

    /// <summary>Dock construction options.</summary>
    public WiseDockOptions Options { get; set; } = new WiseDockOptions();

    /// <summary>Identity: signed-in user and session.</summary>
    public IHostSession Session { get; }

    /// <summary>Drives the document.</summary>
    public IClashNavigator Navigator { get; }

    /// <summary>View capture producer.</summary>
    public IViewCapture Capture { get; }

    /// <summary>Document-selection reader.</summary>
    public ISelectionReader Selection { get; }

    /// <summary>Things the host provides for the client-menu switches.</summary>
    public IDockHostServices Services { get; }

    /// <summary>Tool providers of this host.</summary>
    public IReadOnlyList<IClientToolProvider> ToolProviders { get; }

}

/// <summary>
/// Dock construction options.
/// </summary>
public sealed class WiseDockOptions
{
    public bool InboxFollowsDocument { get; set; }

    /// <summary>The tenant's inbox data source.</summary>
    public IInboxDataSource InboxDataSource { get; set; }

    /// <summary>Optional presenting surface of the same tenant.</summary>
    public IPresentingDataSource PresentingDataSource { get; set; }

    public bool CanPresent { get; set; }

    /// <summary>Inbox refresh interval.</summary>
    public TimeSpan InboxRefreshInterval { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>The clash-set list the dock reads.</summary>
    public IClashSetList ClashSetList { get; set; }

    /// <summary>Where the shown-clash display settings live.</summary>
    public IClashDisplayPreference ClashDisplay { get; set; }

    /// <summary>Optional debounce for inbox selection updates.</summary>
    public TimeSpan? InboxSelectionDebounce { get; set; }

    /// <summary>
    /// Availability of the Wise side, owned by the host and observed by the dock.
    /// </summary>
    public WiseAvailability WiseAvailability { get; set; }

    /// <summary>
    /// Declares this dock as one half of a coordinated pair with a sibling surface.
    /// </summary>
    public bool CoordinatorView { get; set; }

    /// <summary>Optional verifier of clash results.</summary>
    public IClashVerifier ClashVerifier { get; set; }

    /// <summary>
    /// Initial mode when nothing is saved.
    /// </summary>
    public DockMode DefaultMode { get; set; } = DockMode.Wise;

    /// <summary>
    /// Where the last-chosen mode is saved for a surface.
    /// </summary>
    public IDockModeStore ModeStore { get; set; }
}
