/*
 * Presents a dataset as a list whose pages are fetched on demand, keeping the shown list while a
 * reload is prepared. Each Restart creates a numbered Generation that counts the dataset and then
 * loads pages into its own sparse list. Once the pages the view demands are loaded, Promote makes
 * that generation current and resets the editor with its list. Count and page results are posted
 * back to Executor, where Counted, Loaded and Failed ignore any generation that is neither current
 * nor staged. Pump starts every page load: it cancels out-of-window loads, starts the nearest
 * missing pages under a concurrency cap and evicts far pages past a memory cap.
 */
namespace Qualarix.Framework.LiveData
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// A range-based <see cref="ListSource{T}"/> that loads pages on demand. Loads outside the
    /// demanded range may be cancelled, and a restarted generation replaces the visible one only
    /// once its demanded pages have loaded.
    /// </summary>
    public sealed class PagedListSource<T> : ListSource<T>
    {
        private readonly PagedListOptions _options;
        private Func<CancellationToken, Task<int>> _count;
        private Generation? _current;
        /// <summary>
        /// Counter that numbers each generation, so Status updates name the generation that
        /// produced them.
        /// </summary>
        private long _generations;
        private bool _disposed;
        /// <summary>
        /// A newer generation still counting or loading its demanded pages, while _current keeps
        /// serving the view.
        /// </summary>
        private Generation? _staging;
        private Func<int, int, CancellationToken, Task<IReadOnlyList<T>>> _load;
        private readonly ValueSource<PagedListStatus> _status =
            new ValueSource<PagedListStatus>(new PagedListStatus(PagedListState.Loading));

        /// <summary>
        /// Initializes a paged source. <paramref name="count"/> supplies the current dataset count;
        /// <paramref name="load"/> supplies an exactly-sized page starting at an absolute index.
        /// </summary>
        public PagedListSource(Func<CancellationToken, Task<int>> count,
            Func<int, int, CancellationToken, Task<IReadOnlyList<T>>> load,
            PagedListOptions? options = null)
        {
            ArgumentNullException.ThrowIfNull(count);
            ArgumentNullException.ThrowIfNull(load);
            _count = count;
            _load = load;
            _options = options ?? new PagedListOptions();
            // A zero PageSize would divide by zero in Pump, and a zero MaxConcurrentLoads would
            // stop any page from starting.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(_options.PageSize);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(_options.MaxLoadedPages);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(_options.MaxConcurrentLoads);
        }

        /// <summary>Loading, readiness, or page-load failure.</summary>
        public IValueSource<PagedListStatus> Status => _status;

        /// <summary>Counts the dataset and lets the view request pages.</summary>
        public void Start()
        {
            Restart();
        }

        /// <summary>
        /// Reloads the dataset count and first pages. The staged generation replaces the visible one
        /// only after its current view demand is satisfied, so the visible one survives until then.
        /// </summary>
        public void Restart(Func<CancellationToken, Task<int>>? count = null,
            Func<int, int, CancellationToken, Task<IReadOnlyList<T>>>? load = null)
        {
            Executor.Post(() =>
            {
                if (_disposed) return;
                if (count is not null) _count = count;
                if (load is not null) _load = load;
                // Cancelling the older staged generation also cancels its page loads through their
                // linked tokens; the current generation is untouched.
                _staging?.Cancel();
                // New functions apply only to generations created from here on; existing
                // generations keep the loader they captured.
                Generation generation = new(_load, ++_generations);
                _staging = generation;
                _status.Set(new PagedListStatus(PagedListState.Loading, Generation: generation.Number));
                _ = CountAsync(generation, _count);
            });
        }

        /// <summary>Disposes the source and all generations and page loaders.</summary>
        public override ValueTask DisposeAsync()
        {
            Executor.Post(() =>
            {
                _disposed = true;
                _current?.Cancel();
                _staging?.Cancel();
                // Both are dropped, so a cancelled page load finds no generation left to pump.
                _current = null;
                _staging = null;
            });
            return base.DisposeAsync();
        }

        /// <summary>Reprioritizes loads and cache pressure by demand.</summary>
        protected override void OnDemandChanged(ListDemand demand)
        {
            if (_current is not null) Pump(_current);
            // A staged generation is pumped only once its count has produced a list, since Pump
            // reads List for any non-current generation.
            if (_staging?.List is not null) Pump(_staging);
        }

        private async Task CountAsync(Generation generation, Func<CancellationToken, Task<int>> count)
        {
            try
            {
                // A Restart or dispose that cancels this generation ends the count, and that
                // cancellation is swallowed; any other error goes to Failed.
                int total = await count(generation.Token).ConfigureAwait(false);
                Executor.Post(() => Counted(generation, total));
            }
            catch (OperationCanceledException) when (generation.Token.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                Executor.Post(() => Failed(generation, error));
            }
        }

        private void Counted(Generation generation, int total)
        {
            // A count for a superseded generation is ignored. If no generation is current, as
            // after the first Start, the all-unloaded list is shown at once; otherwise it stays
            // hidden while its demanded pages load.
            if (!ReferenceEquals(generation, _staging)) return;
            ArgumentOutOfRangeException.ThrowIfNegative(total);
            generation.List = SparseList<T>.CreateUnloaded(total);
            if (_current is null) Promote(generation);
            else Pump(generation);
        }

        private void Promote(Generation generation)
        {
            // The old generation's remaining loads are cancelled, and their results are later
            // ignored because it is neither current nor staged.
            _current?.Cancel();
            _current = generation;
            _staging = null;
            Editor.Reset(generation.List!);
            AfterPublish(() => _status.Set(new PagedListStatus(PagedListState.Ready,
                Generation: generation.Number)));
            Pump(generation);
        }

        private void Pump(Generation generation)
        {
            // The current generation's contents live in Working, because its edits go through
            // Editor rather than into List.
            SparseList<T> list = ReferenceEquals(generation, _current)
                ? Working : generation.List!;
            // Ceiling division: 250 items with PageSize 100 give 3 pages. An empty staged dataset
            // has nothing to wait for, so it is promoted at once.
            int pageCount = (list.Count + _options.PageSize - 1) / _options.PageSize;
            if (pageCount == 0)
            {
                if (ReferenceEquals(generation, _staging)) Promote(generation);
                return;
            }

            ListDemand demand = Feed.Demand;
            // With no demand, the first page is treated as demanded so loading can begin.
            if (demand.IsEmpty) demand = new ListDemand(0, Math.Min(list.Count, _options.PageSize));
            // Example with 1000 items, PageSize 100, PrefetchPages 1 and demand 250 to 430 (End
            // exclusive): first = 2 - 1 = 1, last = 429 / 100 + 1 = 5, center = 340 / 100 = 3.
            int first = Math.Max(0, Math.Min(demand.Start, list.Count - 1) / _options.PageSize
                - _options.PrefetchPages);
            int last = Math.Min(pageCount - 1, (Math.Min(demand.End, list.Count) - 1)
                / _options.PageSize + _options.PrefetchPages);
            int center = (demand.Start + demand.End) / 2 / _options.PageSize;

            // A demand change makes old speculative work useless and can starve pages the user is
            // about to see. A cancelled in-flight page reloads when its range reenters demand.
            foreach (int page in generation.Loading.Keys.Where(page => page < first || page > last).ToArray())
                generation.CancelLoad(page);

            if (ReferenceEquals(generation, _staging))
            {
                // A staged generation waits only for the demanded pages, not prefetch: pages 2 to
                // 4 in the example. Promote then pumps it again as current.
                int firstRequired = Math.Min(demand.Start, list.Count - 1) / _options.PageSize;
                int lastRequired = (Math.Min(demand.End, list.Count) - 1) / _options.PageSize;
                if (Enumerable.Range(firstRequired, lastRequired - firstRequired + 1)
                    .All(generation.Loaded.Contains))
                {
                    Promote(generation);
                    return;
                }
            }

            // The visible page goes first. Nearby pages keep scrolling immediate, while the cap
            // bounds speculative work and memory across arbitrarily large source datasets.
            foreach (int page in Enumerable.Range(first, last - first + 1)
                .Where(page => !generation.Loaded.Contains(page) && !generation.Loading.ContainsKey(page))
                .OrderBy(page => Math.Abs(page - center)))
            {
                // Pages are ordered by distance from the center, ties ascending, so the example
                // starts 3, 2, 4, 1, 5. In-flight loads, including cancelled ones not yet ended,
                // count toward the cap and are not restarted.
                if (generation.Loading.Count >= _options.MaxConcurrentLoads) break;
                int start = page * _options.PageSize;
                // The last page may be short: with 250 items, page 2 starts at 200 with length 50,
                // which Loaded checks against the result.
                int length = Math.Min(_options.PageSize, list.Count - start);
                _ = LoadAsync(generation, page, start, length, generation.BeginLoad(page));
            }

            // Only the current generation evicts. Candidates are pages outside the window,
            // farthest first, so the loaded count can stay above the cap when the window alone
            // exceeds it.
            if (!ReferenceEquals(generation, _current) || generation.Loaded.Count <= _options.MaxLoadedPages) return;
            foreach (int page in generation.Loaded.Where(page => page < first || page > last)
                .OrderByDescending(page => Math.Abs(page - center))
                .Take(generation.Loaded.Count - _options.MaxLoadedPages).ToArray())
            {
                generation.Loaded.Remove(page);
                int start = page * _options.PageSize;
                // A page dropped from Loaded and unloaded from Working is loaded again if it
                // reenters the window.
                Editor.Unload(start, Math.Min(_options.PageSize, Working.Count - start));
            }
        }

        private async Task LoadAsync(Generation generation, int page, int start, int length,
            CancellationToken token)
        {
            try
            {
                IReadOnlyList<T> values = await generation.Load(start, length, token).ConfigureAwait(false);
                Executor.Post(() => Loaded(generation, page, start, length, values));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // A cancelled load frees its slot and, if its generation is still live, pumps
                // again to refill the budget and reload the page if it is demanded again.
                Executor.Post(() =>
                {
                    generation.EndLoad(page);
                    if (ReferenceEquals(generation, _current) ||
                        (ReferenceEquals(generation, _staging) && generation.List is not null))
                        Pump(generation);
                });
            }
            catch (Exception error)
            {
                Executor.Post(() =>
                {
                    generation.EndLoad(page);
                    Failed(generation, error);
                });
            }
        }

        private void Loaded(Generation generation, int page, int start, int length,
            IReadOnlyList<T> values)
        {
            // The slot is freed before the staleness check, so even an ignored result releases its
            // token source.
            generation.EndLoad(page);
            bool visible = ReferenceEquals(generation, _current);
            if (!visible && !ReferenceEquals(generation, _staging)) return;
            // A page whose size differs from the requested length is not stored; the whole source
            // restarts with a fresh count.
            if (values.Count != length)
            {
                Restart();
                return;
            }

            generation.Loaded.Add(page);
            // A staged generation keeps the list returned by SetRange as its new List.
            if (visible) Editor.SetRange(start, values);
            else generation.List = generation.List!.SetRange(start, values);
            // Pumping after each page promotes a staged generation once its last demanded page
            // arrives.
            Pump(generation);
        }

        private void Failed(Generation generation, Exception error)
        {
            // A failed staged generation is cancelled and dropped so the current one stays shown.
            // A failing current generation keeps its pages and other loads. Either way, Status
            // becomes Failed with that generation's number.
            if (!ReferenceEquals(generation, _current) && !ReferenceEquals(generation, _staging)) return;
            ReportError(error);
            if (ReferenceEquals(generation, _staging))
            {
                generation.Cancel();
                _staging = null;
            }
            _status.Set(new PagedListStatus(PagedListState.Failed, error, generation.Number));
        }

        private sealed class Generation
        {
            private readonly CancellationTokenSource _cancellation = new();

            public Generation(Func<int, int, CancellationToken, Task<IReadOnlyList<T>>> load, long number)
            {
                Load = load;
                Number = number;
                Loaded = new HashSet<int>();
                Loading = new Dictionary<int, CancellationTokenSource>();
            }

            public Func<int, int, CancellationToken, Task<IReadOnlyList<T>>> Load { get; }
            public long Number { get; }
            public CancellationToken Token => _cancellation.Token;
            public SparseList<T>? List { get; set; }
            public HashSet<int> Loaded { get; }
            public Dictionary<int, CancellationTokenSource> Loading { get; }

            /// <summary>
            /// Each page token is linked to the generation token, so Cancel stops all page loads
            /// and CancelLoad stops one. The entry stays until EndLoad, so Pump cannot start a
            /// duplicate while a cancelled load unwinds.
            /// </summary>
            public CancellationToken BeginLoad(int page)
            {
                CancellationTokenSource source = CancellationTokenSource
                    .CreateLinkedTokenSource(_cancellation.Token);
                Loading[page] = source;
                return source.Token;
            }

            public void EndLoad(int page)
            {
                if (Loading.Remove(page, out CancellationTokenSource? source)) source.Dispose();
            }

            public void CancelLoad(int page)
            {
                if (Loading.TryGetValue(page, out CancellationTokenSource? source)) source.Cancel();
            }

            public void Cancel()
            {
                _cancellation.Cancel();
            }
        }
    }
}
