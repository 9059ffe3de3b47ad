using System;
using IxlaZo.Shared;

using NLog;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// Typed accessor over the store: a missing or wrongly-typed value reads as the fallback.
    /// </summary>
    public static class UserSettingsStoreExtensions
    {
        public static T Read<T>(this IUserSettingsStore store, string name, T fallback)
            => store.Read(name) is T typed ? typed : fallback;
    }

    /// <summary>
    /// Process-wide holder for the user settings store.
    /// </summary>
    /// <remarks>
    /// Static so that code without a host instance in hand can reach the running session's
    /// store. Until a host sets <see cref="Current"/>, the first read builds a default: the
    /// shared session store over in-memory settings for the active environment, or the
    /// in-memory settings alone when the shared store cannot be set up.
    /// </remarks>
    public static class UserSettingsStore
    {
        private static readonly object Gate = new object();
        private static IUserSettingsStore _current;

        public static IUserSettingsStore Current
        {
            get
            {
                // Lock-free after first publish.
                var fast = _current;
                if (fast != null) return fast;
                lock (Gate)
                {
                    // Re-checked under the lock so racing first reads build only one default.
                    return _current ?? (_current = CreateDefault());
                }
            }
            set
            {
                lock (Gate)
                {
                    // Null is refused here, but Exchange can set null, after which the next read
                    // rebuilds the default.
                    _current = value ?? throw new ArgumentNullException(nameof(value));
                }
            }
        }

        /// <summary>
        /// Reads the current store and swaps <paramref name="store"/> in, atomically under the
        /// same Gate Current's getter takes.
        /// </summary>
        internal static IUserSettingsStore Exchange(IUserSettingsStore store)
        {
            // The swap shares the lock with the getter, so a concurrent first read cannot
            // overwrite the incoming store with a default.
            lock (Gate)
            {
                var previous = _current;
                _current = store;
                return previous;
            }
        }

        private static IUserSettingsStore CreateDefault()
        {
            // The in-memory store is both the legacy half of the shared store and the whole
            // fallback, so non-identity settings last only for the process.
            IUserSettingsStore ephemeral = new InMemoryUserSettingsStore();
            try
            {
                var shared = new SharedSessionStore(SharedSessionStore.DefaultRoot);
                // The default never migrates; its environment is the active API environment.
                DeployEnvironment environment = ApiEndpoints.ActiveEnvironment;
                return new SharedIdentityUserSettingsStore(
                    shared,
                    ephemeral,
                    environment.ToString(),
                    migrateFromLegacy: false);
            }
            catch (Exception ex)
            {
                // Fallback for an unreachable store: this host runs with ephemeral settings and
                // cannot share the fleet's sign-in.
                TryLog(ex);
                // On this path identity settings are not shared with other hosts.
                return ephemeral;
            }
        }

        private static void TryLog(Exception ex)
        {
            try
            {
                LogManager.GetCurrentClassLogger().Error(ex, "Shared session store unavailable; using the host's own settings");
            }
            catch
            {
                // Logging must not be the thing that breaks in here.
            }
        }
    }
}
