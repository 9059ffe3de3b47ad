using System;
using System.Collections.Generic;
using System.Linq;
using IxlaZo.Shared;

namespace LorleVan.Core.Hosting;

/// <summary>
/// Which backend environment this host uses: the sidecar file names it looks for and the
/// environment applied when none is present. Must be configured before the environment is resolved.
/// </summary>
public static class HostEnvironmentOptions
{
    static readonly object Gate = new();
    /// <summary>
    /// Replaced wholesale by Configure with a trimmed array, never mutated in place, so handing the
    /// reference out under the lock is enough.
    /// </summary>
    static IReadOnlyList<string> _sidecarFileNames = new[] { "environment", "environment.txt" };
    static DeployEnvironment _defaultEnvironment = DeployEnvironment.Production;
    static bool _resolved;

    public static IReadOnlyList<string> SidecarFileNames
    {
        get { lock (Gate) return _sidecarFileNames; }
    }

    /// <summary>
    /// Applied when no sidecar file is present.
    /// </summary>
    public static DeployEnvironment DefaultEnvironment
    {
        get { lock (Gate) return _defaultEnvironment; }
    }

    /// <summary>
    /// Blank or whitespace names are dropped and the rest trimmed; a null or all-blank list throws
    /// before the lock, leaving the previous settings untouched.
    /// </summary>
    public static void Configure(IEnumerable<string> sidecarFileNames, DeployEnvironment defaultEnvironment)
    {
        var names = (sidecarFileNames ?? Enumerable.Empty<string>())
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .ToArray();
        if (names.Length == 0)
            throw new ArgumentException("At least one sidecar file name is required.", nameof(sidecarFileNames));

        lock (Gate)
        {
            // Once the environment is resolved, reconfiguring would leave endpoints already built
            // on the old choice, so late calls throw instead.
            if (_resolved)
                throw new InvalidOperationException(
                    "The backend environment was already resolved; configure it before anything uses ApiEndpoints.");

            _sidecarFileNames = names;
            _defaultEnvironment = defaultEnvironment;
        }
    }

    /// <summary>
    /// One-way switch: nothing here clears it, so Configure is refused for the rest of the process.
    /// </summary>
    internal static void MarkResolved()
    {
        lock (Gate) _resolved = true;
    }
}
