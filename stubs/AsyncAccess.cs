// Stand-in for the host framework's concurrency helpers (not the real framework): a lock over a whole map whose
// entries are also locked one key at a time, and a plain async lock.
namespace Torritix.TechHub.Sdk.Common.Utilities.Concurrency
{
    /// <summary>Guards a map: take a key's lock to touch its entry, or the whole map's to touch every entry.</summary>
    public class AsyncAccess<TKey, TValue>(IDictionary<TKey, TValue> map, IEqualityComparer<TKey> comparer) : KeyedSemaphore<TKey>(comparer)
        where TKey : notnull
    {
        public IDictionary<TKey, TValue> Map { get; } = map;
    }

    /// <summary>One holder at a time.</summary>
    public class AsyncLock
    {
        private readonly SemaphoreSlim _semaphore = new(1, 1);

        public async Task<IDisposable> AcquireAsync(CancellationToken ct)
        {
            await _semaphore.WaitAsync(ct);
            return new Torritix.TechHub.Sdk.Common.Utilities.Disposable(() => _semaphore.Release());
        }
    }
}
