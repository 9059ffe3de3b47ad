using System.Globalization;
using System.Threading;

namespace IxlaZo.Shared.Assistant;

/// <summary>
/// Injectable display-string resolver for assistant chat chrome. Shell apps configure
/// this at startup so shared renderers and the tool dispatcher can resolve localized
/// wording without referencing a specific UI framework.
/// </summary>
public static class AssistantDisplayStrings
{
    /// <summary>
    /// <see cref="AsyncLocal{T}"/> scoped override for unit tests that need a pinned locale map
    /// without changing the process-wide resolver.
    /// Production code only reads <see cref="_resolver"/>; tests opt in via <see cref="OverrideForTests"/>.
    /// </summary>
    private static readonly AsyncLocal<Func<string, string>> ScopedResolver = new AsyncLocal<Func<string, string>>();

    /// <summary>
    /// Read with Volatile.Read and written with Interlocked.Exchange so a resolver set on one
    /// thread is seen on others.
    /// </summary>
    private static Func<string, string> _resolver;

    /// <summary>
    /// Replaces the process-wide resolver used by shared UI and tool-dispatcher copy.
    /// Shells call this once at startup; tests may call it before exercising shared code.
    /// </summary>
    public static void Configure(Func<string, string> resolver)
    {
        Interlocked.Exchange(ref _resolver, resolver);
    }

    /// <summary>
    /// Resolves <paramref name="key"/> via the configured resolver, or
    /// <paramref name="englishFallback"/> when no resolver is installed or the lookup
    /// misses (returns null/whitespace or the key itself).
    /// </summary>
    public static string Get(string key, string englishFallback)
    {
        // The async-local test override wins over the process-wide resolver.
        var resolver = ScopedResolver.Value ?? Volatile.Read(ref _resolver);
        if (resolver == null) return englishFallback;
        var localized = resolver(key);
        // A resolver returning the key itself is treated as a miss, so raw keys never reach the
        // UI.
        if (string.IsNullOrWhiteSpace(localized) || string.Equals(localized, key, StringComparison.Ordinal))
            return englishFallback;
        return localized;
    }

    /// <summary>
    /// <see cref="string.Format(IFormatProvider, string, object[])"/> over a resolved
    /// template, using <paramref name="culture"/> when non-null and the current culture otherwise.
    /// </summary>
    public static string Format(string key, string englishFallback, CultureInfo culture, params object[] args)
    {
        // The fallback template must hold placeholders matching args, or string.Format throws
        // FormatException.
        return string.Format(culture ?? CultureInfo.CurrentCulture, Get(key, englishFallback), args);
    }

    /// <summary>
    /// Installs a resolver for the current async flow until the returned handle is disposed.
    /// Tests only — does not touch process-wide <see cref="Configure"/> state.
    /// </summary>
    internal static IDisposable OverrideForTests(Func<string, string> resolver)
    {
        // Previous value is kept so nested overrides restore the outer one in turn.
        var previous = ScopedResolver.Value;
        ScopedResolver.Value = resolver;
        return new ResolverScope(previous);

    }

    /// <summary>
    /// Restores the override that was active before this scope began.
    /// </summary>
    private sealed class ResolverScope : IDisposable
    {
        private readonly Func<string, string> _previous;

        private bool _disposed;

        public ResolverScope(Func<string, string> previous)
        {
            _previous = previous;
        }

        public void Dispose()
        {
            // Repeat Dispose calls do nothing, so an outer override restored later is not
            // overwritten again.
            if (_disposed) return;

            _disposed = true;
            // Disposing out of nesting order restores this scope's saved value, not the latest
            // one.
            ScopedResolver.Value = _previous;
        }
    }
}
