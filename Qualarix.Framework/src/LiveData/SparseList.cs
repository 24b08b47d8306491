/*
 * An immutable list of logical positions where each position either holds a value or is an
 * unloaded hole, stored as an AVL-balanced tree whose nodes each carry one run: a loaded chunk
 * array or a gap length. Every mutator goes through Split, Join and Concat, which rebuild only the
 * nodes along the touched paths and share the rest with the old list. Size, Loaded and Height are
 * cached per node, so index lookups, range checks and the loaded count stay logarithmic. Reads
 * walk the tree by subtree sizes, and GetSegments yields runs in order for scanning and copying.
 */
using System.Diagnostics.CodeAnalysis;

namespace Qualarix.Framework.LiveData;

/// <summary>
/// 不可变的稀疏序列. Count 是逻辑大小; 没有值的位置以空洞表示, 结果以持久化树形方式共享.
/// 真正的值以定长分段保存, 避免为未加载的 Unit 创建对象.
/// </summary>
public sealed class SparseList<T>
{
    /// <summary>
    /// Upper bound on a loaded chunk's length, used by Build and by the boundary merge in Concat;
    /// gap nodes have no such bound, so one hole can cover any number of positions.
    /// </summary>
    internal const int MaxChunk = 64;

    /// <summary>
    /// With MaxChunk at 64 this is 16; Concat merges two adjacent loaded chunks when either is
    /// shorter than this, which keeps repeated small inserts from piling up tiny nodes.
    /// </summary>
    private const int MinChunk = MaxChunk / 4;

    public static SparseList<T> Empty { get; } = new(null);

    /// <summary>
    /// A null root is the empty list; no node with zero length is ever built on purpose, which
    /// Validate enforces.
    /// </summary>
    private readonly Node? _root;

    private SparseList(Node? root)
    {
        _root = root;
    }

    public int Count => _root?.Size ?? 0;

    public int LoadedCount => _root?.Loaded ?? 0;

    /// <summary>
    /// True for an empty list as well, since both counts are then zero.
    /// </summary>
    public bool IsFullyLoaded => LoadedCount == Count;

    public T this[int index]
    {
        get
        {
            // An index outside 0..Count-1 throws ArgumentOutOfRangeException from CheckIndex; an
            // in-range position that lies in a hole throws InvalidOperationException here instead.
            if (!TryGetValue(index, out T? value))
            {
                throw new InvalidOperationException($"位置 {index} 还没有加载.");
            }

            return value;
        }
    }

    public static SparseList<T> Create(IEnumerable<T> values)
    {
        ArgumentNullException.ThrowIfNull(values);

        // The enumerable is materialized once because Build reads it by index many times; Build
        // then copies the items into fresh chunk arrays, so the list keeps no reference to the
        // caller's collection.
        IReadOnlyList<T> snapshot = values as IReadOnlyList<T> ?? values.ToArray();
        return new SparseList<T>(Build(snapshot));
    }

    public static SparseList<T> CreateUnloaded(int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // No zero-length hole: a zero count is the empty list, like InsertUnloaded returns itself.
        return count == 0 ? Empty : new SparseList<T>(Gap(count));
    }

    /// <summary>
    /// Walks down by sizes: for example, with a left subtree of size 10 and a node length of 5,
    /// index 12 becomes 2 inside this node's run, and index 17 becomes 2 in the right subtree.
    /// Landing in a gap returns false instead of throwing.
    /// </summary>
    public bool TryGetValue(int index, [MaybeNullWhen(false)] out T value)
    {
        CheckIndex(index);

        Node? node = _root;
        while (node != null)
        {
            int leftSize = Size(node.Left);
            if (index < leftSize)
            {
                node = node.Left;
                continue;
            }

            index -= leftSize;
            if (index < node.Length)
            {
                T[]? values = node.Values;
                if (values == null)
                {
                    break;
                }

                value = values[index];
                return true;
            }

            index -= node.Length;
            node = node.Right;
        }

        value = default!;
        return false;
    }

    public bool IsLoaded(int index) => TryGetValue(index, out _);

    public SparseList<T> SetItem(int index, T value)
    {
        CheckIndex(index);

        // CheckIndex has already proved Count > 0, so the root is not null. SetLoaded returns null
        // when the position is a hole; the fallback splices a one-element chunk over it, which
        // splits the gap around that slot.
        Node? loaded = SetLoaded(_root!, index, value);
        return loaded == null
            ? Splice(index, 1, Build(new[] { value }))
            : new SparseList<T>(loaded);
    }

    public SparseList<T> SetRange(int index, IReadOnlyList<T> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        CheckRange(index, values.Count);

        // An empty range returns the same instance, and a single value reuses SetItem so an
        // already loaded slot is changed in place without splitting the tree.
        if (values.Count == 0)
        {
            return this;
        }

        if (values.Count == 1)
        {
            return SetItem(index, values[0]);
        }

        return Splice(index, values.Count, Build(values));
    }

    public SparseList<T> Insert(int index, T value) => InsertRange(index, new[] { value });

    public SparseList<T> InsertRange(int index, IReadOnlyList<T> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        CheckInsertIndex(index);

        // Build cuts the values into balanced chunks before splicing, so large inserts still
        // respect MaxChunk.
        return values.Count == 0 ? this : Splice(index, 0, Build(values));
    }

    public SparseList<T> InsertUnloaded(int index, int count)
    {
        CheckInsertIndex(index);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        return count == 0 ? this : Splice(index, 0, Gap(count));
    }

    public SparseList<T> Add(T value) => InsertRange(Count, new[] { value });

    public SparseList<T> AddRange(IReadOnlyList<T> values) => InsertRange(Count, values);

    public SparseList<T> AddUnloaded(int count) => InsertUnloaded(Count, count);

    public SparseList<T> RemoveAt(int index) => RemoveRange(index, 1);

    public SparseList<T> RemoveRange(int index, int count)
    {
        CheckRange(index, count);
        return count == 0 ? this : Splice(index, count, null);
    }

    /// <summary>
    /// 把既有项保持在原长度, 但丢弃真实值并降回未加载状态.
    /// </summary>
    public SparseList<T> Unload(int index, int count)
    {
        CheckRange(index, count);
        // The replaced range becomes one gap of the same length; Concat then fuses it with any
        // neighbouring gap, so unloading next to a hole does not leave two adjacent hole nodes.
        return count == 0 ? this : Splice(index, count, Gap(count));
    }

    /// <summary>
    /// 逻辑意义等同于先移除再插入, 但通过三次树分割和三次拼接完成.
    /// </summary>
    public SparseList<T> Move(int oldIndex, int newIndex)
    {
        // newIndex is checked against the current Count; after the item is taken out the rest has
        // Count-1 positions, and Split with an index at or past the end returns everything as the
        // left part, so moving to the last slot works. For example, [a,b,c,d] with Move(0,2) gives
        // [b,c,d], split at 2 into [b,c] and [d], and the result is [b,c,a,d].
        CheckIndex(oldIndex);
        CheckIndex(newIndex);

        if (oldIndex == newIndex)
        {
            return this;
        }

        (Node? before, Node? afterAndItem) = Split(_root, oldIndex);
        (Node? item, Node? after) = Split(afterAndItem, 1);
        (Node? beforeItem, Node? afterItem) = Split(Concat(before, after), newIndex);
        return new SparseList<T>(Concat(Concat(beforeItem, item), afterItem));
    }

    public SparseList<T> GetRange(int index, int count)
    {
        CheckRange(index, count);
        (_, Node? afterStart) = Split(_root, index);
        (Node? range, _) = Split(afterStart, count);
        // The result shares untouched subtrees with this list; only the nodes on the two split
        // paths are rebuilt, and chunks cut at the edges are copied by the array slicing.
        return new SparseList<T>(range);
    }

    public static SparseList<T> Concat(SparseList<T> left, SparseList<T> right)
    {
        ArgumentNullException.ThrowIfNull(left);
        ArgumentNullException.ThrowIfNull(right);
        // The sum is checked up front so an oversized result fails with InvalidOperationException
        // instead of an OverflowException from the Node constructor.
        CheckTotal(left.Count, right.Count);
        return new SparseList<T>(Concat(left._root, right._root));
    }

    /// <summary>
    /// 在完全已加载序列中按升序二分查找. 未找到时返回按位取反的插入点; 找到但有重复时返回任意一个.
    /// 结果含义与 ImmutableList&lt;T&gt;.BinarySearch 一致.
    /// </summary>
    public int BinarySearch<TState>(TState state, Func<T, TState, int> compare)
    {
        // Descends by comparing the state with each node's first and last element, then searches
        // inside the one chunk that could hold it. For example, with root chunk [5,7] and left
        // chunk [1,3], searching 4 goes left and then passes [1,3], so offset becomes 2 and the
        // result is ~2. Any hole met on the path throws.
        ArgumentNullException.ThrowIfNull(compare);

        Node? node = _root;
        int offset = 0;
        while (node != null)
        {
            T[]? chunk = node.Values;
            if (chunk == null)
            {
                throw new InvalidOperationException("二分查找要求序列没有空洞.");
            }

            // A chunk whose first element is already greater than the state puts the target in the
            // left subtree; one whose last element is smaller puts it to the right, after the left
            // size and this chunk's length have been added to offset.
            if (compare(chunk[0], state) > 0)
            {
                node = node.Left;
            }
            else if (compare(chunk[^1], state) < 0)
            {
                offset += Size(node.Left) + node.Length;
                node = node.Right;
            }
            else
            {
                // localBase is the absolute index of chunk[0], so both the match and the
                // ~(insertion point) are in list coordinates; lo ends at the first element greater
                // than the state.
                int localBase = offset + Size(node.Left);
                int lo = 0;
                int hi = chunk.Length - 1;
                while (lo <= hi)
                {
                    int middle = lo + ((hi - lo) >> 1);
                    int c = compare(chunk[middle], state);
                    if (c == 0)
                    {
                        return localBase + middle;
                    }

                    if (c < 0)
                    {
                        lo = middle + 1;
                    }
                    else
                    {
                        hi = middle - 1;
                    }
                }

                return ~(localBase + lo);
            }
        }

        // Reached after falling off the tree; offset counts every element known to be smaller,
        // which is the insertion point.
        return ~offset;
    }

    /// <summary>
    /// 仅在已加载区间进行线性查找; 遇到空洞会跳过它, 调用方可以补加载后继续查找.
    /// </summary>
    public int FindIndex<TState>(TState state, Func<T, TState, bool> match)
    {
        ArgumentNullException.ThrowIfNull(match);

        // Holes are skipped, so a -1 result only means no loaded item matched; a hole earlier in
        // the list may still contain a match once loaded.
        foreach (SparseSegment<T> segment in GetSegments(0, Count))
        {
            if (!segment.IsLoaded)
            {
                continue;
            }

            ReadOnlySpan<T> values = segment.Values.Span;
            for (int i = 0; i < values.Length; i++)
            {
                if (match(values[i], state))
                {
                    return segment.Index + i;
                }
            }
        }

        return -1;
    }

    public IEnumerable<SparseSegment<T>> GetSegments(int index, int count)
    {
        CheckRange(index, count);
        // The range is checked here, eagerly, because Enumerate is an iterator whose body would
        // not run until the first MoveNext.
        return count == 0 ? Array.Empty<SparseSegment<T>>() : Enumerate(_root, 0, index, index + count);
    }

    public T[] ToArray()
    {
        if (!IsFullyLoaded)
        {
            throw new InvalidOperationException("序列里还有没加载的位置.");
        }

        T[] result = new T[Count];
        int offset = 0;
        foreach (SparseSegment<T> segment in GetSegments(0, Count))
        {
            // Every segment is loaded once IsFullyLoaded holds, so each one has a real span, and
            // the segments together cover exactly Count items in order.
            segment.Values.Span.CopyTo(result.AsSpan(offset));
            offset += segment.Count;
        }

        return result;
    }

    internal int ChunkCount => CountNodes(_root);

    internal void Validate()
    {
        Validate(_root);
    }

    /// <summary>
    /// Shared by every edit: split off the prefix before index, drop removeCount positions, then
    /// join the prefix, the inserted subtree (null when only removing) and the suffix.
    /// </summary>
    private SparseList<T> Splice(int index, int removeCount, Node? insert)
    {
        CheckTotal(Count - removeCount, Size(insert));
        (Node? before, Node? afterStart) = Split(_root, index);
        (_, Node? after) = Split(afterStart, removeCount);
        return new SparseList<T>(Concat(Concat(before, insert), after));
    }

    private void CheckIndex(int index)
    {
        // The unsigned cast makes negative indexes huge, so one comparison rejects both ends of
        // the range.
        if ((uint)index >= (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"位置超出 0..{Count - 1}.");
        }
    }

    private void CheckInsertIndex(int index)
    {
        if ((uint)index > (uint)Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index), index, $"插入位置超出 0..{Count}.");
        }
    }

    private void CheckRange(int index, int count)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfNegative(count);
        // Written as Count - count rather than index + count so large arguments cannot overflow;
        // count is already known not to be negative.
        if (index > Count - count)
        {
            throw new ArgumentOutOfRangeException(nameof(count), count, $"区间 {index}+{count} 超出长度 {Count}.");
        }
    }

    private static void CheckTotal(int a, int b)
    {
        // Widening to long makes the sum exact even when both counts are near int.MaxValue.
        if ((long)a + b > int.MaxValue)
        {
            throw new InvalidOperationException("序列长度超出 int 范围.");
        }
    }

    private static int Size(Node? node) => node?.Size ?? 0;
    private static int Height(Node? node) => node?.Height ?? 0;

    /// <summary>
    /// A hole is a leaf with no values array; its length alone adds to Size while adding nothing to
    /// Loaded.
    /// </summary>
    private static Node Gap(int count) => new(null, null, count, null);

    private static Node? Build(IReadOnlyList<T> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        // The item count is spread as evenly as possible over the fewest chunks of at most
        // MaxChunk: for 130 items, chunkCount is 3, quotient 43 and remainder 1, so the lengths
        // are 44, 43 and 43.
        int chunkCount = (values.Count + MaxChunk - 1) / MaxChunk;
        T[][] chunks = new T[chunkCount][];
        int quotient = values.Count / chunkCount;
        int remainder = values.Count % chunkCount;
        int next = 0;
        for (int i = 0; i < chunkCount; i++)
        {
            int length = quotient + (i < remainder ? 1 : 0);
            T[] chunk = new T[length];
            for (int j = 0; j < length; j++)
            {
                chunk[j] = values[next + j];
            }

            chunks[i] = chunk;
            next += length;
        }

        return BuildBalanced(chunks, 0, chunkCount);
    }

    private static Node? BuildBalanced(T[][] chunks, int start, int end)
    {
        if (start >= end)
        {
            return null;
        }

        // Taking the middle chunk as the root of each range gives subtree heights that differ by
        // at most one, which satisfies the balance rule Validate checks.
        int middle = start + ((end - start) >> 1);
        return new Node(
            BuildBalanced(chunks, start, middle),
            chunks[middle],
            chunks[middle].Length,
            BuildBalanced(chunks, middle + 1, end));
    }

    /// <summary>
    /// Path-copying update: only the nodes from the root down to the chunk are recreated. A null
    /// return means the position is in a gap, and every caller on the way up passes that null along
    /// instead of building new nodes.
    /// </summary>
    private static Node? SetLoaded(Node node, int index, T value)
    {
        int leftSize = Size(node.Left);
        if (index < leftSize)
        {
            Node? left = SetLoaded(node.Left!, index, value);
            return left == null ? null : node.WithLeft(left);
        }

        index -= leftSize;
        if (index < node.Length)
        {
            T[]? values = node.Values;
            if (values == null)
            {
                return null;
            }

            // The chunk is cloned before writing because it may be shared with earlier lists and
            // with memory handed out by GetSegments.
            T[] replacement = (T[])values.Clone();
            replacement[index] = value;
            return node.WithValues(replacement);
        }

        Node? right = SetLoaded(node.Right!, index - node.Length, value);
        return right == null ? null : node.WithRight(right);
    }

    /// <summary>
    /// Builds a node from left, one run and right while keeping AVL balance; when the heights
    /// differ by more than one, the run is hung lower on the taller side's inner spine. The run can
    /// be a loaded chunk or a gap.
    /// </summary>
    private static Node Join(Node? left, T[]? values, int length, Node? right)
    {
        if (Height(left) > Height(right) + 1)
        {
            return JoinRight(left!, values, length, right);
        }

        if (Height(right) > Height(left) + 1)
        {
            return JoinLeft(left, values, length, right!);
        }

        return new Node(left, values, length, right);
    }

    /// <summary>
    /// Goes down the right spine of the taller left tree until that subtree is at most one level
    /// taller than right, attaches the new node there, and rotates on the way back up if that side
    /// has grown two levels above its sibling.
    /// </summary>
    private static Node JoinRight(Node left, T[]? values, int length, Node? right)
    {
        if (Height(left.Right) <= Height(right) + 1)
        {
            Node middle = new(left.Right, values, length, right);
            // If the new middle node is too tall for its slot, a right then left rotation restores
            // the balance at this level.
            if (Height(middle) > Height(left.Left) + 1)
            {
                return RotateLeft(left.WithRight(RotateRight(middle)));
            }

            return left.WithRight(middle);
        }

        Node replacedRight = JoinRight(left.Right!, values, length, right);
        Node replaced = left.WithRight(replacedRight);
        return Height(replacedRight) > Height(left.Left) + 1 ? RotateLeft(replaced) : replaced;
    }

    /// <summary>
    /// Mirror of JoinRight for the case where right is taller: it goes down the left spine of
    /// right.
    /// </summary>
    private static Node JoinLeft(Node? left, T[]? values, int length, Node right)
    {
        if (Height(right.Left) <= Height(left) + 1)
        {
            Node middle = new(left, values, length, right.Left);
            if (Height(middle) > Height(right.Right) + 1)
            {
                return RotateRight(right.WithLeft(RotateLeft(middle)));
            }

            return right.WithLeft(middle);
        }

        Node replacedLeft = JoinLeft(left, values, length, right.Left!);
        Node replaced = right.WithLeft(replacedLeft);
        return Height(replacedLeft) > Height(right.Right) + 1 ? RotateRight(replaced) : replaced;
    }

    /// <summary>
    /// Both rotations rebuild only two nodes, and the Node constructor recomputes their Size,
    /// Loaded and Height from the new children.
    /// </summary>
    private static Node RotateLeft(Node node)
    {
        Node right = node.Right!;
        return right.WithLeft(node.WithRight(right.Left));
    }

    private static Node RotateRight(Node node)
    {
        Node left = node.Left!;
        return left.WithRight(node.WithLeft(left.Right));
    }

    /// <summary>
    /// Cuts the tree into positions [0,index) and [index,Size). A cut inside a gap splits its
    /// length in two, and a cut inside a chunk slices the array, so a single node can turn into two
    /// shorter runs.
    /// </summary>
    private static (Node? Before, Node? After) Split(Node? node, int index)
    {
        if (node == null)
        {
            return (null, null);
        }

        if (index <= 0)
        {
            return (null, node);
        }

        if (index >= node.Size)
        {
            return (node, null);
        }

        int leftSize = Size(node.Left);
        if (index < leftSize)
        {
            (Node? before, Node? after) = Split(node.Left, index);
            return (before, Join(after, node.Values, node.Length, node.Right));
        }

        index -= leftSize;
        // A cut exactly at this run's start needs no slicing; the run and the right subtree are
        // rejoined as the after part.
        if (index == 0)
        {
            return (node.Left, Join(null, node.Values, node.Length, node.Right));
        }

        if (index < node.Length)
        {
            T[]? values = node.Values;
            // A gap is split by length alone: 10 hole positions cut at 3 become holes of 3 and 7.
            if (values == null)
            {
                return (
                    Join(node.Left, null, index, null),
                    Join(null, null, node.Length - index, node.Right));
            }

            // Range slicing on arrays copies, so the two halves do not share storage with the
            // original chunk.
            T[] before = values[..index];
            T[] after = values[index..];
            return (
                Join(node.Left, before, before.Length, null),
                Join(null, after, after.Length, node.Right));
        }

        index -= node.Length;
        if (index == 0)
        {
            return (Join(node.Left, node.Values, node.Length, null), node.Right);
        }

        (Node? rightBefore, Node? rightAfter) = Split(node.Right, index);
        return (Join(node.Left, node.Values, node.Length, rightBefore), rightAfter);
    }

    /// <summary>
    /// Joins two trees by taking the last run off left and the first run off right, so the two runs
    /// that become neighbours can be fused before they are joined back in between the remaining
    /// parts.
    /// </summary>
    private static Node? Concat(Node? left, Node? right)
    {
        if (left == null)
        {
            return right;
        }

        if (right == null)
        {
            return left;
        }

        (Node? prefix, T[]? last, int lastLength) = RemoveLast(left);
        (T[]? first, int firstLength, Node? suffix) = RemoveFirst(right);
        // Two neighbouring holes always become one gap node with the summed length.
        if (last == null && first == null)
        {
            return Join(prefix, null, lastLength + firstLength, suffix);
        }

        if (last != null && first != null)
        {
            int total = lastLength + firstLength;
            // Two loaded chunks are merged only if one of them is below MinChunk; for example 10
            // and 60 make 70, which is over MaxChunk, so they are split again into 35 and 35.
            if (lastLength < MinChunk || firstLength < MinChunk)
            {
                T[] merged = new T[total];
                last.CopyTo(merged, 0);
                first.CopyTo(merged, lastLength);
                if (total <= MaxChunk)
                {
                    return Join(prefix, merged, total, suffix);
                }

                int split = total / 2;
                return Join(prefix, merged[..split], split, Join(null, merged[split..], total - split, suffix));
            }
        }

        // Reached when one side is a hole and the other loaded, or when both chunks are at least
        // MinChunk; the two runs stay separate nodes.
        return Join(prefix, last, lastLength, Join(null, first, firstLength, suffix));
    }

    /// <summary>
    /// Detaches the rightmost run and rebuilds the spine with Join so the rest stays balanced;
    /// RemoveFirst does the same on the left spine.
    /// </summary>
    private static (Node? Remaining, T[]? Value, int Length) RemoveLast(Node node)
    {
        if (node.Right == null)
        {
            return (node.Left, node.Values, node.Length);
        }

        (Node? rest, T[]? value, int length) = RemoveLast(node.Right);
        return (Join(node.Left, node.Values, node.Length, rest), value, length);
    }

    private static (T[]? Value, int Length, Node? Remaining) RemoveFirst(Node node)
    {
        if (node.Left == null)
        {
            return (node.Values, node.Length, node.Right);
        }

        (T[]? value, int length, Node? rest) = RemoveFirst(node.Left);
        return (value, length, Join(rest, node.Values, node.Length, node.Right));
    }

    /// <summary>
    /// In-order traversal with an explicit stack, where offset is the first list position covered
    /// by the subtree under inspection. Subtrees that end at or before start are never pushed, and
    /// traversal stops at the first run that begins at or after end.
    /// </summary>
    private static IEnumerable<SparseSegment<T>> Enumerate(Node? root, int rootOffset, int start, int end)
    {
        var stack = new Stack<(Node Node, int Offset)>();
        Node? node = root;
        int offset = rootOffset;
        while (node != null || stack.Count > 0)
        {
            while (node != null)
            {
                // The whole subtree ends at or before start, so neither it nor its left
                // descendants are pushed.
                if (offset + node.Size <= start)
                {
                    break;
                }

                stack.Push((node, offset));
                node = node.Left;
            }

            if (stack.Count == 0)
            {
                yield break;
            }

            (Node current, int currentOffset) = stack.Pop();
            int valueStart = currentOffset + Size(current.Left);
            if (valueStart >= end)
            {
                yield break;
            }

            int valueEnd = valueStart + current.Length;
            if (valueEnd > start)
            {
                int copyStart = Math.Max(start, valueStart);
                int copyEnd = Math.Min(end, valueEnd);
                // Runs that straddle start or end are clipped. Loaded segments wrap the node's own
                // array without copying; this is sound because chunk arrays are never written
                // after a node holds them, as SetLoaded clones before writing.
                yield return current.Values == null
                    ? new SparseSegment<T>(copyStart, copyEnd - copyStart, ReadOnlyMemory<T>.Empty, isLoaded: false)
                    : new SparseSegment<T>(
                        copyStart,
                        copyEnd - copyStart,
                        current.Values.AsMemory(copyStart - valueStart, copyEnd - copyStart),
                        isLoaded: true);
            }

            // The right subtree begins right after this run, so its offset is valueEnd.
            offset = valueEnd;
            node = current.Right;
        }
    }

    private static int CountNodes(Node? node)
    {
        return node == null ? 0 : 1 + CountNodes(node.Left) + CountNodes(node.Right);
    }

    /// <summary>
    /// Checks every cached field bottom-up: positive lengths, each chunk's array length equals its
    /// Length and stays within MaxChunk, AVL heights, and the Size and Loaded sums. MinChunk is not
    /// checked, so short chunks left by Split are valid.
    /// </summary>
    private static void Validate(Node? node)
    {
        if (node == null)
        {
            return;
        }

        Validate(node.Left);
        Validate(node.Right);

        if (node.Length <= 0)
        {
            throw new InvalidOperationException("分段长度必须为正.");
        }

        if (node.Values != null && (node.Values.Length != node.Length || node.Length > MaxChunk))
        {
            throw new InvalidOperationException("值分段长度不一致或超限.");
        }

        if (node.Height != 1 + Math.Max(Height(node.Left), Height(node.Right)))
        {
            throw new InvalidOperationException("高度不一致.");
        }

        if (Math.Abs(Height(node.Left) - Height(node.Right)) > 1)
        {
            throw new InvalidOperationException("树失去平衡.");
        }

        if (node.Size != Size(node.Left) + node.Length + Size(node.Right))
        {
            throw new InvalidOperationException("位置计数不一致.");
        }

        int loaded = (node.Left?.Loaded ?? 0) + (node.Values == null ? 0 : node.Length) + (node.Right?.Loaded ?? 0);
        if (node.Loaded != loaded)
        {
            throw new InvalidOperationException("已加载计数不一致.");
        }
    }

    /// <summary>
    /// Immutable tree node holding one run: Values is null for a hole, otherwise an array of
    /// exactly Length items; the With methods produce changed copies instead of changing a node.
    /// </summary>
    private sealed class Node
    {
        public Node(Node? left, T[]? values, int length, Node? right)
        {
            Left = left;
            Values = values;
            Length = length;
            Right = right;
            // Checked arithmetic turns an oversized tree into an OverflowException instead of a
            // wrapped negative size.
            Size = checked(SparseList<T>.Size(left) + length + SparseList<T>.Size(right));
            Loaded = (left?.Loaded ?? 0) + (values == null ? 0 : length) + (right?.Loaded ?? 0);
            Height = 1 + Math.Max(SparseList<T>.Height(left), SparseList<T>.Height(right));
        }

        public Node? Left { get; }
        public Node? Right { get; }
        public T[]? Values { get; }
        public int Length { get; }
        public int Size { get; }
        public int Loaded { get; }
        public int Height { get; }

        public Node WithLeft(Node? left) => new(left, Values, Length, Right);
        public Node WithRight(Node? right) => new(Left, Values, Length, right);
        public Node WithValues(T[]? values) => new(Left, values, Length, Right);
    }
}

/// <summary>
/// One contiguous run handed out by GetSegments: Index and Count are list positions, and Values is
/// empty when IsLoaded is false.
/// </summary>
public readonly struct SparseSegment<T>
{
    public SparseSegment(int index, int count, ReadOnlyMemory<T> values, bool isLoaded)
    {
        Index = index;
        Count = count;
        Values = values;
        IsLoaded = isLoaded;
    }

    public int Index { get; }
    public int Count { get; }
    public ReadOnlyMemory<T> Values { get; }
    public bool IsLoaded { get; }
}
