// Stand-in for the host framework's utilities (not the real framework): locks, timing, error collection and
// extension methods.
using System.Collections.Concurrent;
using System.Diagnostics;
using Torritix.TechHub.Sdk.Common.Utilities;

namespace Torritix.TechHub.Sdk.Common.Utilities.Concurrency
{
    /// <summary>One async lock per key, and one over every key.</summary>
    public class KeyedSemaphore<TKey> where TKey : notnull
    {
        private readonly ConcurrentDictionary<TKey, SemaphoreSlim> _locks;
        private readonly SemaphoreSlim _all = new(1, 1);

        public KeyedSemaphore() : this(EqualityComparer<TKey>.Default)
        {
        }

        protected KeyedSemaphore(IEqualityComparer<TKey> comparer)
        {
            _locks = new(comparer);
        }

        public async Task<IDisposable> AcquireAsync(TKey key, CancellationToken ct)
        {
            var semaphore = await GetAsync(key, ct);
            await semaphore.WaitAsync(ct);
            return new Disposable(() => semaphore.Release());
        }

        /// <summary>Takes every key's lock: no key can be taken until it is released.</summary>
        public async Task<IDisposable> AcquireAsync(CancellationToken ct)
        {
            await _all.WaitAsync(ct);
            var held = new List<SemaphoreSlim>();
            try
            {
                foreach (var semaphore in _locks.Values)
                {
                    await semaphore.WaitAsync(ct);
                    held.Add(semaphore);
                }
            }
            catch
            {
                held.ForEach(s => s.Release());
                _all.Release();
                throw;
            }

            return new Disposable(() =>
            {
                held.ForEach(s => s.Release());
                _all.Release();
            });
        }

        /// <summary>Takes the key's lock only when it is free at once.</summary>
        public bool TryAcquire(TKey key, out IDisposable? locked)
        {
            locked = null;
            if (!_all.Wait(0))
            {
                return false;
            }

            var semaphore = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            _all.Release();
            locked = semaphore.Wait(0) ? new Disposable(() => semaphore.Release()) : null;
            return locked is not null;
        }

        /// <summary>The key's semaphore, made while no one holds every key.</summary>
        private async Task<SemaphoreSlim> GetAsync(TKey key, CancellationToken ct)
        {
            await _all.WaitAsync(ct);
            try
            {
                return _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            }
            finally
            {
                _all.Release();
            }
        }
    }

    /// <summary>A lock for async code.</summary>
    public class AsyncSpinLock
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        public async Task<IDisposable> SpinAsync(TimeSpan? timeout = null, CancellationToken ct = default)
        {
            if (!await _semaphore.WaitAsync(timeout ?? Timeout.InfiniteTimeSpan, ct))
            {
                throw new TimeoutException("The lock was not released in time");
            }

            return new Disposable(() => _semaphore.Release());
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities
{
    /// <summary>Adds up the time spent in the operations it measures.</summary>
    public class Performance
    {
        private readonly Stopwatch _stopwatch = new();
        private string _timer = "";

        public TimeSpan ExecutionTimeSpan => _stopwatch.Elapsed;

        public T MeasureExecution<T>(Func<T> operation)
        {
            _stopwatch.Start();
            try
            {
                return operation();
            }
            finally
            {
                _stopwatch.Stop();
            }
        }

        public async Task<T> MeasureExecutionAsync<T>(Func<Task<T>> operation)
        {
            _stopwatch.Start();
            try
            {
                return await operation();
            }
            finally
            {
                _stopwatch.Stop();
            }
        }

        public void TimerStart(string name)
        {
            _timer = name;
            _stopwatch.Start();
        }

        public void TimerStop() => _stopwatch.Stop();

        public override string ToString() => $"{_timer} {ExecutionTimeSpan:hh\\:mm\\:ss\\.fff}".Trim();
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>Runs operations, keeps their exceptions and throws them together at the end.</summary>
    public class ExceptionAggregator
    {
        private readonly List<Exception> _exceptions = [];

        public async Task ExecuteAsync(Func<Task> operation)
        {
            try
            {
                await operation();
            }
            catch (Exception e)
            {
                _exceptions.Add(e);
            }
        }

        public void ThrowIfExceptionsPresent(string message)
        {
            if (_exceptions.Count > 0)
            {
                throw new AggregateException(message, _exceptions);
            }
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Extensions
{
    public static class EventExtensions
    {
        /// <summary>Calls every handler; one that throws does not stop the others.</summary>
        public static void SafeInvoke<T>(this EventHandler<T> handler, object? sender, T args)
        {
            foreach (EventHandler<T> h in handler.GetInvocationList())
            {
                try
                {
                    h(sender, args);
                }
                catch (Exception e)
                {
                    Trace.WriteLine($"An event handler failed: {e}");
                }
            }
        }

        public static Task SafeInvokeAsync<T>(this EventHandler<T> handler, object? sender, T args)
            => Task.Run(() => handler.SafeInvoke(sender, args));
    }

    public static class TaskExtensions
    {
        public static CancellationTokenSource LinkToken(this CancellationTokenSource source, CancellationToken ct)
            => CancellationTokenSource.CreateLinkedTokenSource(source.Token, ct);

        /// <summary>Waits for the semaphore; disposing the result releases it.</summary>
        public static async Task<IDisposable> DisposableWaitAsync(this SemaphoreSlim semaphore, CancellationToken ct)
        {
            await semaphore.WaitAsync(ct);
            return new Disposable(() => semaphore.Release());
        }
    }

    public static class DateExtensions
    {
        /// <summary>The local time zone's offset from UTC at this time.</summary>
        public static TimeSpan GetLocalUtcOffset(this DateTimeOffset time) => TimeZoneInfo.Local.GetUtcOffset(time);

        public static DateTimeOffset ToLocalMidnight(this DateOnly date, TimeSpan offset)
            => new(date.ToDateTime(TimeOnly.MinValue), offset);
    }

    public static class EnumValidator
    {
        public static bool IsValid<T>(T value) where T : struct, Enum => Enum.IsDefined(value);
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class EnumerableExtensions
    {
        /// <summary>Projects each element and keeps the projections that match.</summary>
        public static IEnumerable<TResult> SelectWhere<T, TResult>(this IEnumerable<T> source, Func<T, TResult> selector, Func<TResult, bool> predicate)
            => source.Select(selector).Where(predicate);

        public static DateOnly ToDateOnly(this DateTimeOffset time) => DateOnly.FromDateTime(time.Date);
    }
}
