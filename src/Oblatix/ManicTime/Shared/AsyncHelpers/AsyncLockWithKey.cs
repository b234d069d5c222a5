namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One asynchronous lock per key: work under different keys runs side by side.
/// </summary>
public class AsyncLockWithKey
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks;

    public AsyncLockWithKey(bool ignoreCase)
    {
        // With ignoreCase, "A" and "a" share one lock.
        _locks = new Dictionary<string, (SemaphoreSlim, int)>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    }

    public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken) =>
        LockAsync(key, Timeout.InfiniteTimeSpan, cancellationToken);

    /// <summary>
    /// Waits for the key's lock; throws TimeoutException when it is not had within the timeout.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            // A new key gets a semaphore that admits one holder at a time.
            var entry = _locks.TryGetValue(key, out var found) ? found : (new SemaphoreSlim(1, 1), 0);
            // The count is raised before waiting, so the entry stays while anyone holds or waits
            // for the key.
            _locks[key] = (entry.Item1, entry.Item2 + 1);
            semaphore = entry.Item1;
        }

        try
        {
            // With InfiniteTimeSpan this waits until the lock is free or the token is cancelled.
            if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            {
                throw new TimeoutException($"The lock on {key} was not had within {timeout}.");
            }
        }
        catch
        {
            // On timeout or cancellation the lock was never acquired, so only the count is lowered
            // and the semaphore is not released.
            Leave(key);
            throw;
        }

        return new Releaser(() =>
        {
            semaphore.Release();
            // The entry is removed when the last user leaves, so keys that are no longer used do
            // not build up.
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1)
            {
                _locks.Remove(key);
            }
            else
            {
                _locks[key] = (entry.Semaphore, entry.Users - 1);
            }
        }
    }

    private sealed class Releaser(Action release) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // The exchange makes the release run once, even when Dispose is called twice or from
            // two threads.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                release();
            }
        }
    }
}
