using LorleVan.Core.Hosting;
using LorleVan.UI.Wpf.Chat;
using IxlaZo.Shared;
using NLog;

namespace LorleVan.Revit.Dock;

/// <summary>
/// Decides whether the Wise chat is live in Revit by asking the SERVER whether it is surface aware,
/// combined with whether the Revit tools were registered.
///
/// An environment variable can override the decision: true/false forces the state, absent (or any
/// other value) derives it from the server.
/// </summary>
internal sealed class RevitWiseGate
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    public const string OverrideVariable = "LORLEVAN_REVIT_WISE";

    public const string ComingSoonMessage =
        "Wise in Revit is coming soon. Until then, use the Clashes tab to see, show and update the clashes in your model.";

    /// <summary>
    /// One shared instance whose IsAvailable flag is changed in place, never replaced.
    /// </summary>
    public WiseAvailability Availability { get; } = new(false, ComingSoonMessage);

    /// <summary>
    /// Set this before RefreshAsync; a server-derived decision reads it, while an override ignores
    /// it.
    /// </summary>
    public bool ToolsRegistered { get; set; }

    /// <summary>The server's live answer; null until a probe completes or when it fails.</summary>
    public bool? ServerReady { get; private set; }

    public async Task RefreshAsync()
    {
        var forced = ReadOverride();
        // A valid override skips the server probe entirely and leaves ServerReady unchanged.
        if (forced is not null)
        {
            Apply(forced.Value, "override " + OverrideVariable);
            return;
        }

        try
        {
            ServerReady = await ServerSurfaceProbe
                .IsSurfaceAwareAsync(ApiEndpoints.BaseUrl)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Debug(ex, "The Wise availability probe failed");
            // A failed probe counts as unknown, which Decide treats as not live.
            ServerReady = null;
        }

        var available = Decide(ServerReady, ToolsRegistered);
        Apply(available, $"server {(ServerReady is { } r ? r.ToString() : "unknown")}");
    }

    /// <summary>Live when the server switch is on AND there are tools to register.</summary>
    internal static bool Decide(bool? serverReady, bool toolsRegistered) => serverReady == true && toolsRegistered;

    /// <summary>
    /// Case and surrounding spaces are ignored, so " ON " forces true; empty, null or unknown text
    /// gives null and falls back to the server.
    /// </summary>
    internal static bool? ParseOverride(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "1" or "true" or "on" => true,
        "0" or "false" or "off" => false,
        _ => null,
    };

    private static bool? ReadOverride()
    {
        // A failure reading the variable behaves as if it were absent.
        try { return ParseOverride(Environment.GetEnvironmentVariable(OverrideVariable)); }
        catch (Exception) { return null; }
    }

    private void Apply(bool available, string reason)
    {
        Logger.Info("Wise in Revit: {State} ({Reason}; tools registered {Tools})",
            available ? "available" : "coming soon", reason, ToolsRegistered);
        Availability.IsAvailable = available;
    }
}
