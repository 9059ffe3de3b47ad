namespace LorleVan.Shared.Security;

public interface ICrossProcessLock
{
    /// <summary>
    /// The result is nullable, and null means the lock was not obtained within the timeout. The
    /// caller disposes a non-null handle to release the lock.
    /// </summary>
    Task<IDisposable?> AcquireAsync(TimeSpan timeout);
}
