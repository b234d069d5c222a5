using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class Profiler
{
    /// <summary>
    /// Times the named task until the result is disposed, then reports how long it took to the
    /// trace listeners.
    /// </summary>
    public static IDisposable Task([CallerMemberName] string? name = null, string? details = null) =>
        new ProfilerScope(name, details);

    private sealed class ProfilerScope(string? name, string? details) : IDisposable
    {
        private readonly long _started = Stopwatch.GetTimestamp();

        public void Dispose() =>
            Trace.WriteLine($"{name}{(details is null ? "" : " " + details)}: {Stopwatch.GetElapsedTime(_started).TotalMilliseconds:0.0} ms");
    }
}
