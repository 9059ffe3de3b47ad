using System;
using System.Threading.Tasks;
using NLog;

namespace LorleVan.Shared.Security
{
    /// <summary>The two decisions of the cross-process refresh, separated from the I/O so
    /// they are testable without a lock or a file.</summary>
    public static class SharedRefreshProtocol
    {
        /// <summary>
        /// The token a winner presents. If another process refreshed while this one waited,
        /// the observation is stale, and the winner must present what the other rotated to.
        /// An empty stored token leaves the observed one in place.
        /// </summary>
        public static string ChooseTokenToPresent(string observed, string stored) =>
            string.IsNullOrWhiteSpace(stored) ? observed : stored;

        /// <summary>
        /// A process may erase the shared state only for the exact token it presented. A
        /// stored token that differs from the one rejected means another process rotated it
        /// between the read and the clear - the re-read token must survive.
        /// </summary>
        public static bool MayClearStored(string rejected, string stored) =>
            string.IsNullOrWhiteSpace(stored) ||
            string.Equals(rejected, stored, StringComparison.Ordinal);
    }

    /// <summary>
    /// Runs one refresh-token exchange under a cross-process lock. Every exchange rotates
    /// the refresh token, so under the lock the stored token is re-read and the newest one
    /// is presented. The lock is taken with a timeout; on timeout, or when the lock cannot
    /// be taken at all, a warning is logged and the exchange still runs rather than
    /// blocking.
    /// </summary>
    public sealed class CrossProcessRefresh
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly ICrossProcessLock _lock;
        private readonly Func<string> _loadStored;
        private readonly TimeSpan _timeout;

        public CrossProcessRefresh(ICrossProcessLock crossProcessLock, Func<string> loadStored, TimeSpan timeout)
        {
            _lock = crossProcessLock ?? throw new ArgumentNullException(nameof(crossProcessLock));
            _loadStored = loadStored ?? throw new ArgumentNullException(nameof(loadStored));
            _timeout = timeout;
        }

        public async Task<bool> RunAsync(
            string observed,
            Func<string, Task<bool>> exchange,
            Action<string> adopt)
        {
            if (exchange == null)
                throw new ArgumentNullException(nameof(exchange));

            IDisposable held = null;
            try
            {
                // A null result means the wait timed out; that is handled inside the using block,
                // which accepts null.
                held = await _lock.AcquireAsync(_timeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any locking failure must not take every refresh down: the exchange still runs.
                Logger.Warn(ex, "Could not take the cross-process refresh lock; refreshing without it");
            }

            using (held)
            {
                if (held == null)
                    Logger.Warn("Timed out waiting for another LorleVan process to finish refreshing; refreshing anyway");

                // Every token rotates, so the newest is whatever another holder of the
                // lock persisted while this process waited.
                string stored = null;
                try
                {
                    // Read under the lock, so a token another process rotated to and persisted
                    // while this one waited is seen here.
                    stored = _loadStored();
                }
                catch (Exception ex)
                {
                    Logger.Debug(ex, "Could not re-read the stored refresh token; using this process's copy");
                }

                var presented = SharedRefreshProtocol.ChooseTokenToPresent(observed, stored);
                // Ordinal comparison: tokens are opaque, and any difference means the in-memory
                // copy is stale.
                if (!string.Equals(presented, observed, StringComparison.Ordinal))
                {
                    Logger.Info("Another LorleVan process rotated the session; refreshing with the stored token");
                    // The caller adopts the stored token before the exchange, so its in-memory
                    // copy matches what was presented.
                    adopt?.Invoke(presented);
                }

                // Runs whether or not the lock was held; the lock is released only after the
                // exchange completes.
                return await exchange(presented).ConfigureAwait(false);
            }
        }
    }
}
