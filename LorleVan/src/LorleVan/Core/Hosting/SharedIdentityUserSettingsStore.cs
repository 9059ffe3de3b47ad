using System;
using System.Collections.Generic;
using System.Linq;

using NLog;

namespace LorleVan.Core.Hosting
{
    /// <summary>
    /// The user-scoped host configuration seen through the shared session store, so the
    /// Home window, LorleVan Chat and the Updater are one identity on one machine.
    /// Everything else is delegated to the host's own store.
    /// </summary>
    /// <remarks>
    /// Reads of the shared names come from one file that every host reads and writes, so a
    /// sign-in, token refresh or sign-out over there is the truth everywhere, immediately.
    ///
    /// Writes go the same way. A sign-out writes empty, and the empty lands in the shared
    /// store too; any process-local copy of that name is cleared alongside the write.
    /// </remarks>
    public sealed class SharedIdentityUserSettingsStore : IUserSettingsStore
    {
        /// <summary>The settings that identify the subscriber — and only these.</summary>
        public static readonly IReadOnlyList<string> SharedNames = new[]
        {
            "RefreshToken",
            "EntitlementToken",
            "EntitlementHighWaterMarkUtc",
            "Email"
        };

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly HashSet<string> Shared = new HashSet<string>(SharedNames, StringComparer.Ordinal);

        private readonly SharedSessionStore _shared;
        private readonly IUserSettingsStore _legacy;
        private readonly string _environment;
        private readonly bool _migrateFromLegacy;
        private volatile bool _migrationChecked;
        private readonly object _migrationGate = new object();

        /// <param name="environment">The deployment environment. Required.</param>
        /// <param name="migrateFromLegacy">
        /// True for the primary host: its existing sign-in moves into the shared store once.
        /// The companions pass false.
        /// </param>
        public SharedIdentityUserSettingsStore(
            SharedSessionStore shared, IUserSettingsStore legacy, string environment, bool migrateFromLegacy)
        {
            _shared = shared ?? throw new ArgumentNullException(nameof(shared));
            _legacy = legacy ?? throw new ArgumentNullException(nameof(legacy));
            if (string.IsNullOrWhiteSpace(environment))
                throw new ArgumentException("An environment is required.", nameof(environment));
            _environment = environment;
            _migrateFromLegacy = migrateFromLegacy;
        }

        /// <summary>True for the settings that identify the subscriber.</summary>
        public static bool IsSharedSetting(string name)
            => name != null && Shared.Contains(name);

        /// <summary>The environment this instance is scoped to.</summary>
        public string Environment => _environment;

        /// <inheritdoc />
        public object Read(string name)
        {
            // Only the identity names go to the shared file; every other setting stays with the
            // host's own store.
            if (!IsSharedSetting(name)) return _legacy.Read(name);
            // Migration must run before the first shared read, or a primary host would read an
            // empty branch while its sign-in still sits in the legacy store.
            EnsureMigrated();
            try
            {
                return _shared.Read(_environment, name);
            }
            catch (Exception ex)
            {
                // Reads are best-effort: a corrupt or briefly locked shared file reads as nothing.
                Logger.Warn(ex, "Could not read {Setting} from the shared LorleVan session store", name);
                return null;
            }
        }

        /// <inheritdoc />
        public void Write(string name, object value)
        {
            if (!IsSharedSetting(name))
            {
                _legacy.Write(name, value);
                return;
            }

            // No name lands unmigrated: migrating after a single name was written would
            // silently discard the sibling tokens.
            EnsureMigrated();
            // Non-string values are stored as their text; null becomes the empty string, so a null
            // write behaves like a sign-out.
            var text = value is string s ? s : (value?.ToString() ?? string.Empty);
            // This write persists immediately to the shared file; it does not wait for Save.
            _shared.Write(_environment, name, text);

            // Backstop only a sign-out (empty): clear any process-local copy, so the signed-out
            // identity cannot be resurrected from it. Non-empty writes are not copied back.
            if (text.Length == 0) ClearLegacy(name);
        }

        /// <inheritdoc />
        public void Save()
        {
            // Every shared write already persisted to its own file.
            _legacy.Save();
        }

        /// <summary>
        /// Clearing only writes when the legacy copy is non-empty, avoiding a needless write on
        /// hosts that never held it.
        /// </summary>
        private void ClearLegacy(string name)
        {
            try
            {
                var existing = _legacy.Read(name) as string;
                if (existing != null && existing.Length > 0)
                    _legacy.Write(name, string.Empty);
            }
            catch (Exception ex)
            {
                // A failed clear is logged at debug level only, because the shared store already
                // holds the empty value.
                Logger.Debug(ex, "Could not clear the legacy copy of {Setting}", name);
            }
        }

        /// <summary>
        /// Moves the shared names out of the legacy store into the shared store, once per
        /// process for the primary host.
        /// </summary>
        private void EnsureMigrated()
        {
            // Companions never migrate, and after one successful check the volatile flag skips the
            // lock on every later call.
            if (!_migrateFromLegacy || _migrationChecked) return;

            // Double-checked under the lock so concurrent first calls within this process migrate
            // once.
            lock (_migrationGate)
            {
                if (_migrationChecked) return;
                try
                {
                    // Nothing to migrate when some host has already migrated or there is no
                    // legacy sign-in to migrate.
                    if (!_shared.IsMigrated &&
                        SharedNames.Any(n => !string.IsNullOrEmpty(ReadLegacy(n))) &&
                        _shared.MigrateOnce(_environment, SharedNames, ReadLegacy))
                    {
                        Logger.Info(
                            "Moved the saved LorleVan sign-in into the shared session store ({Environment})",
                            _environment);
                    }
                    // Set only when no exception occurred, so a failure leaves the check open and
                    // the next read or write retries.
                    _migrationChecked = true;
                }
                catch (Exception ex)
                {
                    // File still being written by a sibling right now: retry on the next call.
                    Logger.Warn(ex, "Could not migrate the saved sign-in into the shared session store; will retry");
                }
            }
        }

        /// <summary>
        /// Legacy read failures count as "no value", so one unreadable setting cannot abort the
        /// migration.
        /// </summary>
        private string ReadLegacy(string name)
        {
            try
            {
                return _legacy.Read(name) as string;
            }
            catch
            {
                return null;
            }
        }
    }
}
