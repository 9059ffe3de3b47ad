using System;
using System.Threading;
using System.Threading.Tasks;

namespace LorleVan.Shared.Security
{
    /// <summary>
    /// A counting system semaphore. It spans processes and has no owning thread, so the
    /// disposer may sit on any continuation thread. The Releaser guard makes release
    /// exactly-once even if dispose races.
    /// </summary>
    public sealed class NamedSemaphoreLock : ICrossProcessLock
    {
        // "Local\" namespace: one user session.
        private readonly string _name;

        public NamedSemaphoreLock(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("A lock name is required.", nameof(name));
            _name = name;
        }

        /// <summary>
        /// One lock per environment, so refreshes against different environments never wait on each
        /// other.
        /// </summary>
        public static NamedSemaphoreLock ForRefresh(string environment) =>
            new NamedSemaphoreLock(@"Local\IxlaZo.Refresh." + environment);

        public async Task<IDisposable> AcquireAsync(TimeSpan timeout)
        {
            // The wait is a bounded-but-blocking kernel call, so it runs on the pool.
            var semaphore = new Semaphore(initialCount: 1, maximumCount: 1, _name);
            bool acquired;
            try
            {
                // A wait that ends because a holder process exited without releasing throws here,
                // and the handle is disposed before rethrowing.
                acquired = await Task.Run(() => semaphore.WaitOne(timeout)).ConfigureAwait(false);
            }
            catch
            {
                semaphore.Dispose();
                throw;
            }

            if (!acquired)
            {
                semaphore.Dispose();
                // Null signals a timeout rather than throwing; CrossProcessRefresh treats it as
                // proceed-without-lock.
                return null;
            }

            return new Releaser(semaphore);
        }

        private sealed class Releaser : IDisposable
        {
            private Semaphore _semaphore;

            public Releaser(Semaphore semaphore) => _semaphore = semaphore;

            public void Dispose()
            {
                // Exchange to null makes a second Dispose a no-op, so the slot is never released
                // twice, which would overflow the maximum count of one.
                var held = Interlocked.Exchange(ref _semaphore, null);
                if (held == null)
                    return;
                try
                {
                    held.Release();
                }
                finally
                {
                    // The handle is closed even if Release throws.
                    held.Dispose();
                }
            }
        }
    }
}
