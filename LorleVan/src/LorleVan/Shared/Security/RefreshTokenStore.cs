using System;
using LorleVan.Core.Hosting;

namespace LorleVan.Shared.Security
{
    /// <summary>
    /// The single seam where the stored-refresh-token transaction is expressed - read the current state,
    /// replace it, persist, and roll back on a failed persist. Injected primitives make the sequence
    /// testable without mutating the real per-user store.
    /// </summary>
    public static class RefreshTokenPersistence
    {
        public static void Replace(
            string replacement,
            Func<string> readCurrent,
            Action<string> writeCurrent,
            Action persist)
        {
            if (readCurrent == null) throw new ArgumentNullException(nameof(readCurrent));
            if (writeCurrent == null) throw new ArgumentNullException(nameof(writeCurrent));
            if (persist == null) throw new ArgumentNullException(nameof(persist));

            // The previous value is captured before the write, so a failed persist can restore it.
            var previous = readCurrent();
            writeCurrent(replacement);

            try
            {
                persist();
            }
            catch
            {
                try
                {
                    // The rollback is persisted as well, so the stored value does not stay at the
                    // replacement that failed to save.
                    writeCurrent(previous);
                    persist();
                }
                catch
                {
                    // The original persist failure takes precedence.
                }
                // A bare throw rethrows the original persist exception with its stack, not any
                // rollback failure.
                throw;
            }
        }
    }

    /// <summary>
    /// The one place the saved-login refresh token is serialised, protected for the current user
    /// in the per-user settings store.
    /// </summary>
    public static class RefreshTokenStore
    {
        private const string Setting = "RefreshToken";

        private static IUserSettingsStore Store => UserSettingsStore.Current;

        public static void Save(string refreshToken) => Save(Store, refreshToken);

        public static string Load() => Load(Store);

        public static void Clear() => Clear(Store);

        /// <summary>
        /// Clears the stored token only if it is empty or still the rejected one, so a token
        /// another process rotated in survives.
        /// </summary>
        public static bool ClearIfCurrent(string rejectedToken) => ClearIfCurrent(Store, rejectedToken);

        internal static void Save(IUserSettingsStore store, string refreshToken) =>
            RefreshTokenPersistence.Replace(
                ProtectedSetting.Protect(refreshToken) ?? string.Empty,
                () => store.Read(Setting, string.Empty),
                value => store.Write(Setting, value),
                store.Save);

        internal static string Load(IUserSettingsStore store) =>
            ProtectedSetting.Unprotect(store.Read(Setting, string.Empty));

        internal static void Clear(IUserSettingsStore store) =>
            RefreshTokenPersistence.Replace(
                string.Empty,
                () => store.Read(Setting, string.Empty),
                value => store.Write(Setting, value),
                store.Save);

        /// <summary>
        /// SharedRefreshProtocol's "still current" predicate, applied to the token read from
        /// the store at the moment of the clear.
        /// </summary>
        internal static bool ClearIfCurrent(IUserSettingsStore store, string rejectedToken)
        {
            // Load unprotects the stored value, so the comparison is between plaintext tokens; an
            // unreadable value counts as empty and may be cleared.
            if (!SharedRefreshProtocol.MayClearStored(rejectedToken, Load(store)))
                return false;

            Clear(store);
            return true;
        }
    }
}
