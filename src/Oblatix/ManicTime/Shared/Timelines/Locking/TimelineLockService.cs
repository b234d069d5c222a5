using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>
/// One lock per timeline key, held while a timeline is changed.
/// </summary>
public class TimelineLockService
{
    private readonly AsyncLockWithKey _locks = new(false);

    /// <summary>
    /// Throws TimeoutException when the timeline's lock is not had within the timeout.
    /// </summary>
    public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken) =>
        _locks.LockAsync(timelineKey, timeout, cancellationToken);
}
