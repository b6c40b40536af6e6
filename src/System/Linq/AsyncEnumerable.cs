/*
 * Extension methods that run query operators over IAsyncEnumerable sequences, pulling items one at
 * a time with the caller's cancellation token and awaiting each predicate, key or element selector
 * with ConfigureAwait(false). Each operator has one core overload that takes asynchronous,
 * token-aware delegates. The other overloads wrap synchronous delegates in completed ValueTasks,
 * or substitute identity selectors, always-true predicates and default values, and then forward to
 * that core. Scalar operators (first, last, count, max, min) await the source directly and return
 * a ValueTask. Sequence operators (group, index, intersect, join) check their arguments at once
 * and return a lazy local iterator that does the work only when enumerated.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    /// <summary>
    /// Core first-match lookup: it stops pulling from the source as soon as the predicate returns
    /// true, so later items are never produced. It returns defaultValue when the sequence ends with
    /// no match, including when it is empty.
    /// </summary>
    public static async ValueTask<T> FirstOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        T defaultValue,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(predicate);

        // The enumerator comes from a ConfigureAwait(false) wrapper, so MoveNextAsync below needs
        // no ConfigureAwait of its own. The await using disposes the enumerator on every exit,
        // including the early return on a match and exceptions thrown by the predicate.
        await using var e = source.WithCancellation(cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();

        while (await e.MoveNextAsync())
        {
            var item = e.Current;
            // The predicate receives the same token as the enumeration, so cancelling can stop
            // both the pull and any awaited predicate work.
            if (await predicate(item, cancellationToken).ConfigureAwait(false))
                return item;
        }

        return defaultValue;
    }

    /// <summary>
    /// Wraps the synchronous predicate in an already-completed ValueTask so it can flow through the
    /// asynchronous core; the token handed to the wrapper is ignored.
    /// </summary>
    public static async ValueTask<T> FirstOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate,
        T defaultValue,
        CancellationToken cancellationToken = default)
    {
        return await source.FirstOrDefaultAsync((item, _) => new ValueTask<bool>(predicate(item)),
            defaultValue,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An always-true predicate makes this return the first item, or defaultValue for an empty
    /// sequence.
    /// </summary>
    public static async ValueTask<T> FirstOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        T defaultValue,
        CancellationToken cancellationToken = default)
    {
        return await source.FirstOrDefaultAsync(_ => true,
            defaultValue,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// default! is null for reference types and zero-like for value types, so a matching item equal
    /// to the default cannot be told apart from no match by the result alone.
    /// </summary>
    public static async ValueTask<T> FirstOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        return await source.FirstOrDefaultAsync(predicate,
            default!,
            cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<T> FirstOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate,
        CancellationToken cancellationToken = default)
    {
        return await source.FirstOrDefaultAsync((item, _) => new ValueTask<bool>(predicate(item)),
            default!,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the first item, or default(T) when the source yields nothing.
    /// </summary>
    public static async ValueTask<T> FirstOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        CancellationToken cancellationToken = default)
    {
        return await source.FirstOrDefaultAsync(_ => true,
            default!,
            cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Core grouping reads the whole source before yielding any group, so every group is complete
    /// when it is seen and an endless source yields nothing. A null comparer means the dictionary
    /// uses the default equality for TKey.
    /// </summary>
    public static IAsyncEnumerable<IGrouping<TKey, TElement>> GroupBy<T, TKey, TElement>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        Func<T, CancellationToken, ValueTask<TElement>> elementSelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(keySelector);

        ArgumentNullException.ThrowIfNull(elementSelector);

        // Only the local iterator is lazy, so the null checks above run when GroupBy is called,
        // not when enumeration begins. Because the parameter carries EnumeratorCancellation, the
        // default token here is replaced by the one given to WithCancellation or
        // GetAsyncEnumerator.
        return GroupByAsync(default);

        async IAsyncEnumerable<IGrouping<TKey, TElement>> GroupByAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Keys go into a Dictionary, so a key selector that returns null makes the lookup
            // below throw ArgumentNullException.
            var groups = new Dictionary<TKey, IAsyncGrouping<TKey, TElement>>(comparer);
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                var groupKey = await keySelector(item, cancellationToken).ConfigureAwait(false);
                // For the first item with a given key, elementSelector is applied here and its
                // result seeds a new grouping. Later items with the same key are passed
                // unprojected to AddAsync, together with elementSelector and the token.
                if (!groups.TryGetValue(groupKey, out var grouping))
                {
                    var groupElement = await elementSelector(item, cancellationToken).ConfigureAwait(false);
                    groups[groupKey] = new AsyncGrouping<TKey, TElement>(groupKey, groupElement);
                }
                else
                {
                    await grouping.AddAsync(item, elementSelector, cancellationToken).ConfigureAwait(false);
                }
            }

            foreach (var group in groups.Values)
                yield return group;
        }
    }

    /// <summary>
    /// Each finished group goes through resultSelector, with the group itself passed as the
    /// IEnumerable of its elements. The Select delegate takes the group, an ignored second argument
    /// and the token.
    /// </summary>
    public static IAsyncEnumerable<TResult> GroupBy<T, TKey, TElement, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        Func<T, CancellationToken, ValueTask<TElement>> elementSelector,
        Func<TKey, IEnumerable<TElement>, CancellationToken, ValueTask<TResult>> resultSelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.GroupBy(keySelector, elementSelector, comparer)
            .Select((group, _, ct) => resultSelector(group.Key, group, ct));
    }

    /// <summary>
    /// All three synchronous delegates are wrapped in completed ValueTasks and run through the
    /// asynchronous overload above, so the first result still waits for the whole source.
    /// </summary>
    public static IAsyncEnumerable<TResult> GroupBy<T, TKey, TElement, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, TKey> keySelector,
        Func<T, TElement> elementSelector,
        Func<TKey, IEnumerable<TElement>, TResult> resultSelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.GroupBy(
            (item, _) => new ValueTask<TKey>(keySelector(item)),
            (item, _) => new ValueTask<TElement>(elementSelector(item)),
            (key, elements, _) => new ValueTask<TResult>(resultSelector(key, elements)),
            comparer);
    }

    public static IAsyncEnumerable<IGrouping<TKey, TElement>> GroupBy<T, TKey, TElement>(
        this IAsyncEnumerable<T> source,
        Func<T, TKey> keySelector,
        Func<T, TElement> elementSelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.GroupBy(
            (item, _) => new ValueTask<TKey>(keySelector(item)),
            (item, _) => new ValueTask<TElement>(elementSelector(item)),
            comparer);
    }

    /// <summary>
    /// An identity element selector makes each group hold the source items themselves.
    /// </summary>
    public static IAsyncEnumerable<TResult> GroupBy<T, TKey, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        Func<TKey, IEnumerable<T>, CancellationToken, ValueTask<TResult>> resultSelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.GroupBy(keySelector, (item, _) => new ValueTask<T>(item), resultSelector, comparer);
    }

    public static IAsyncEnumerable<TResult> GroupBy<T, TKey, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, TKey> keySelector,
        Func<TKey, IEnumerable<T>, TResult> resultSelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.GroupBy(
            (item, _) => new ValueTask<TKey>(keySelector(item)),
            (key, items, _) => new ValueTask<TResult>(resultSelector(key, items)),
            comparer);
    }

    /// <summary>
    /// Shortest asynchronous form: groups hold the items themselves and there is no result
    /// projection.
    /// </summary>
    public static IAsyncEnumerable<IGrouping<TKey, T>> GroupBy<T, TKey>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.GroupBy(keySelector, (item, _) => new ValueTask<T>(item), comparer);
    }

    public static IAsyncEnumerable<IGrouping<TKey, T>> GroupBy<T, TKey>(
        this IAsyncEnumerable<T> source,
        Func<T, TKey> keySelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.GroupBy((item, _) => new ValueTask<TKey>(keySelector(item)), comparer);
    }

    /// <summary>
    /// Pairs each item with its zero-based position in the order the source produces it. The
    /// counter belongs to one enumeration, so every new enumeration starts again at 0.
    /// </summary>
    public static IAsyncEnumerable<(int index, T element)> Index<T>(this IAsyncEnumerable<T> source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return IndexAsync(default);

        async IAsyncEnumerable<(int index, T element)> IndexAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var index = 0;
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                yield return (index, item);
                // The increment comes after the yield, so the first pair is (0, first item) and
                // the counter advances only when the consumer asks for the next item.
                index++;
            }
        }
    }

    /// <summary>
    /// Yields source items whose key occurs in second, in source order. second holds keys, not
    /// items, and a null comparer means the default equality for TKey.
    /// </summary>
    public static IAsyncEnumerable<T> IntersectBy<T, TKey>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TKey> second,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(second);

        ArgumentNullException.ThrowIfNull(keySelector);

        return IntersectByAsync(default);

        async IAsyncEnumerable<T> IntersectByAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Materialize all keys from the second sequence
            var secondKeys = new HashSet<TKey>(comparer);
            // second is read to the end before any source item is pulled, so a second sequence
            // that never completes means no output. Duplicate keys in second collapse into one set
            // entry.
            await foreach (var item in second.WithCancellation(cancellationToken).ConfigureAwait(false))
                secondKeys.Add(item);

            // Stream the first sequence, filtering against the materialized keys
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                var key = await keySelector(item, cancellationToken).ConfigureAwait(false);
                // Remove is used instead of Contains so that each key matches at most once, and
                // only the first source item with a given key is yielded. Example: source keys a,
                // b, a and second a, c yield just the first a item, because the later a finds its
                // key already removed.
                if (secondKeys.Remove(key))
                    yield return item;
            }
        }
    }

    public static IAsyncEnumerable<T> IntersectBy<T, TKey>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TKey> second,
        Func<T, TKey> keySelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.IntersectBy(
            second,
            (item, _) => new ValueTask<TKey>(keySelector(item)),
            comparer);
    }

    /// <summary>
    /// The synchronous IntersectBy overload uses each item as its own key, so the output is the
    /// source items found in second, each distinct value at most once.
    /// </summary>
    public static IAsyncEnumerable<T> Intersect<T>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<T> second,
        IEqualityComparer<T>? comparer = null)
    {
        return source.IntersectBy(second, item => item, comparer);
    }

    /// <summary>
    /// Core inner join: for every source item, in source order, it yields one result per matching
    /// inner item, in inner order. Source items without a match produce nothing.
    /// </summary>
    public static IAsyncEnumerable<TResult> Join<T, TInner, TKey, TResult>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TInner> inner,
        Func<T, CancellationToken, ValueTask<TKey>> outerKeySelector,
        Func<TInner, CancellationToken, ValueTask<TKey>> innerKeySelector,
        Func<T, TInner, CancellationToken, ValueTask<TResult>> resultSelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(inner);

        ArgumentNullException.ThrowIfNull(outerKeySelector);

        ArgumentNullException.ThrowIfNull(innerKeySelector);

        ArgumentNullException.ThrowIfNull(resultSelector);

        return JoinAsync(default);

        async IAsyncEnumerable<TResult> JoinAsync([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Materialize all items from the inner sequence
            var innerItems = new List<TInner>();
            // The inner sequence is buffered in full before the source is read, because it is
            // scanned once per source item. An inner sequence that never completes means no
            // results.
            await foreach (var innerItem in inner.WithCancellation(cancellationToken).ConfigureAwait(false))
                innerItems.Add(innerItem);

            // Stream the first sequence, producing a result for each match
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                var outerKey = await outerKeySelector(item, cancellationToken).ConfigureAwait(false);
                // Inner keys are not cached, so innerKeySelector runs again for every pair. With 3
                // source items and 4 inner items it is called 12 times, and the work of the join
                // grows with the product of the two sizes.
                foreach (var innerItem in innerItems)
                {
                    var innerKey = await innerKeySelector(innerItem, cancellationToken).ConfigureAwait(false);
                    // Without a comparer, the default equality for TKey decides; under it two null
                    // keys count as equal, so they join with each other.
                    var areKeysEqual = comparer is not null
                        ? comparer.Equals(outerKey, innerKey)
                        : EqualityComparer<TKey>.Default.Equals(outerKey, innerKey);

                    if (areKeysEqual)
                    {
                        // resultSelector runs only for matching pairs, and it is awaited before
                        // that pair's result is yielded.
                        var result = await resultSelector(item, innerItem, cancellationToken).ConfigureAwait(false);
                        yield return result;
                    }
                }
            }
        }
    }

    /// <summary>
    /// The synchronous selectors are wrapped in completed ValueTasks and sent to the asynchronous
    /// core, so the same buffering and per-pair key calls apply.
    /// </summary>
    public static IAsyncEnumerable<TResult> Join<T, TInner, TKey, TResult>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TInner> inner,
        Func<T, TKey> outerKeySelector,
        Func<TInner, TKey> innerKeySelector,
        Func<T, TInner, TResult> resultSelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.Join(
            inner,
            (outerItem, _) => new ValueTask<TKey>(outerKeySelector(outerItem)),
            (innerItem, _) => new ValueTask<TKey>(innerKeySelector(innerItem)),
            (outerItem, innerItem, _) => new ValueTask<TResult>(resultSelector(outerItem, innerItem)),
            comparer);
    }

    /// <summary>
    /// Without a result selector, each match comes out as a tuple of the source item and the inner
    /// item.
    /// </summary>
    public static IAsyncEnumerable<(T, TInner)> Join<T, TInner, TKey>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TInner> inner,
        Func<T, CancellationToken, ValueTask<TKey>> outerKeySelector,
        Func<TInner, CancellationToken, ValueTask<TKey>> innerKeySelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.Join(
            inner,
            outerKeySelector,
            innerKeySelector,
            (outerItem, innerItem, _) => new ValueTask<(T, TInner)>((outerItem, innerItem)),
            comparer);
    }

    public static IAsyncEnumerable<(T, TInner)> Join<T, TInner, TKey>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TInner> inner,
        Func<T, TKey> outerKeySelector,
        Func<TInner, TKey> innerKeySelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        return source.Join(
            inner,
            (outerItem, _) => new ValueTask<TKey>(outerKeySelector(outerItem)),
            (innerItem, _) => new ValueTask<TKey>(innerKeySelector(innerItem)),
            comparer);
    }

    /// <summary>
    /// This must read the whole sequence, since a later item may still match, and the last matching
    /// item seen wins.
    /// </summary>
    public static async ValueTask<T> LastAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(predicate);

        // hasValue is tracked apart from last because a matching item may itself equal default(T),
        // so last alone cannot show whether anything matched.
        var hasValue = false;
        var last = default(T);
        await using var e = source.WithCancellation(cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();

        while (await e.MoveNextAsync())
        {
            var item = e.Current;
            if (await predicate(item, cancellationToken).ConfigureAwait(false))
            {
                last = item;
                hasValue = true;
            }
        }

        // Both an empty source and a source with no matching item end here with
        // InvalidOperationException.
        if (!hasValue)
            throw new InvalidOperationException("Sequence contains no matching element.");

        return last!;
    }

    public static async ValueTask<T> LastAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate,
        CancellationToken cancellationToken = default)
    {
        return await source.LastAsync((item, _) => new ValueTask<bool>(predicate(item)),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An always-true predicate gives the last item of the sequence, with the same exception when
    /// the sequence is empty.
    /// </summary>
    public static async ValueTask<T> LastAsync<T>(
        this IAsyncEnumerable<T> source,
        CancellationToken cancellationToken = default)
    {
        return await source.LastAsync(_ => true,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same full scan as LastAsync, but a sequence with no match returns defaultValue
    /// instead of throwing.
    /// </summary>
    public static async ValueTask<T> LastOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        T defaultValue,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(predicate);

        var hasValue = false;
        var last = default(T);
        await using var e = source.WithCancellation(cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();

        while (await e.MoveNextAsync())
        {
            var item = e.Current;
            if (await predicate(item, cancellationToken).ConfigureAwait(false))
            {
                last = item;
                hasValue = true;
            }
        }

        // Example: items 1, 4, 7 with an even-number predicate give 4; with a greater-than-10
        // predicate, defaultValue is returned.
        return hasValue ? last! : defaultValue;
    }

    public static async ValueTask<T> LastOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate,
        T defaultValue,
        CancellationToken cancellationToken = default)
    {
        return await source.LastOrDefaultAsync(
            (item, _) => new ValueTask<bool>(predicate(item)),
            defaultValue,
            cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<T> LastOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        T defaultValue,
        CancellationToken cancellationToken = default)
    {
        return await source.LastOrDefaultAsync(
            _ => true,
            defaultValue,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// default! gives null for reference types, so a null result can mean either no match or a
    /// matching null item.
    /// </summary>
    public static async ValueTask<T> LastOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        return await source.LastOrDefaultAsync(
            predicate,
            default!,
            cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<T> LastOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate,
        CancellationToken cancellationToken = default)
    {
        return await source.LastOrDefaultAsync(
            (item, _) => new ValueTask<bool>(predicate(item)),
            default!,
            cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<T> LastOrDefaultAsync<T>(
        this IAsyncEnumerable<T> source,
        CancellationToken cancellationToken = default)
    {
        return await source.LastOrDefaultAsync(
            _ => true,
            default!,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Counts matching items as a long, awaiting the predicate for every item of the whole
    /// sequence; an empty source gives 0.
    /// </summary>
    public static async ValueTask<long> LongCountAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(predicate);

        var count = 0L;
        await using var e = source.WithCancellation(cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();

        while (await e.MoveNextAsync())
        {
            var item = e.Current;
            if (await predicate(item, cancellationToken).ConfigureAwait(false))
                checked { count++; }
        }

        return count;
    }

    public static async ValueTask<long> LongCountAsync<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate,
        CancellationToken cancellationToken = default)
    {
        return await source.LongCountAsync((item, _) => new ValueTask<bool>(predicate(item)),
            cancellationToken).ConfigureAwait(false);
    }

    public static async ValueTask<long> LongCountAsync<T>(
        this IAsyncEnumerable<T> source,
        CancellationToken cancellationToken = default)
    {
        return await source.LongCountAsync(_ => true,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the item with the greatest key; a null comparer uses the default ordering for TKey.
    /// </summary>
    public static async ValueTask<T> MaxByAsync<T, TKey>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IComparer<TKey>? comparer = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(keySelector);

        var hasItem = false;
        var hasKey = false;
        var result = default(T);
        var resultKey = default(TKey);
        comparer ??= Comparer<TKey>.Default;
        await using var e = source.WithCancellation(cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();

        while (await e.MoveNextAsync())
        {
            var item = e.Current;
            var currentKey = await keySelector(item, cancellationToken).ConfigureAwait(false);
            // The first item is kept as a fallback result before its key is examined, so when
            // every key is null the first item is returned rather than default(T).
            if (!hasItem)
            {
                result = item;
                hasItem = true;
            }

            // Null keys never take part in a comparison and never replace a result that has a key.
            // For a non-nullable value-type TKey this test is always true.
            if (currentKey is not null)
            {
                // The strict greater-than keeps the earliest of equal keys. Example: keys 3, null,
                // 5, 5 pick the item with the first 5, at position 2; keys null, null pick the
                // first item.
                if (!hasKey || comparer.Compare(currentKey, resultKey) > 0)
                {
                    result = item;
                    resultKey = currentKey;
                    hasKey = true;
                }
            }
        }

        // An empty source throws only when T is a non-nullable value type; for a reference or
        // nullable T it returns null instead.
        if (!hasItem)
        {
            if (default(T) is not null)
                throw new InvalidOperationException("Sequence contains no elements.");
        }

        return result!;
    }

    /// <summary>
    /// The synchronous key selector is wrapped in a completed ValueTask, so the null, tie and empty
    /// rules of the core apply unchanged.
    /// </summary>
    public static async ValueTask<T> MaxByAsync<T, TKey>(
        this IAsyncEnumerable<T> source,
        Func<T, TKey> keySelector,
        IComparer<TKey>? comparer = null,
        CancellationToken cancellationToken = default)
    {
        return await source.MaxByAsync((item, _) => new ValueTask<TKey>(keySelector(item)),
            comparer,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Each item is used as its own key, so this returns the greatest item by comparer, with the
    /// same handling of nulls, ties and empty sources as MaxByAsync.
    /// </summary>
    public static async ValueTask<T> MaxAsync<T>(
        this IAsyncEnumerable<T> source,
        IComparer<T>? comparer = null,
        CancellationToken cancellationToken = default)
    {
        return await source.MaxByAsync(item => item,
            comparer,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Mirrors MaxByAsync with the comparison reversed: it returns the item with the smallest
    /// non-null key. Example: keys 4, 2, 2 pick the item at position 1; an empty source returns
    /// null for a reference or nullable T and throws otherwise.
    /// </summary>
    public static async ValueTask<T> MinByAsync<T, TKey>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IComparer<TKey>? comparer = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        ArgumentNullException.ThrowIfNull(keySelector);

        var hasItem = false;
        var hasKey = false;
        var result = default(T);
        var resultKey = default(TKey);
        comparer ??= Comparer<TKey>.Default;
        await using var e = source.WithCancellation(cancellationToken).ConfigureAwait(false).GetAsyncEnumerator();

        while (await e.MoveNextAsync())
        {
            var item = e.Current;
            var currentKey = await keySelector(item, cancellationToken).ConfigureAwait(false);
            // As in MaxByAsync, the first item is the fallback result when no item has a non-null
            // key.
            if (!hasItem)
            {
                result = item;
                hasItem = true;
            }

            if (currentKey is not null)
            {
                // The strict less-than keeps the first of tied keys, and the !hasKey test lets the
                // first non-null key win even when an earlier item had a null key.
                if (!hasKey || comparer.Compare(currentKey, resultKey) < 0)
                {
                    result = item;
                    resultKey = currentKey;
                    hasKey = true;
                }
            }
        }

        if (!hasItem)
        {
            if (default(T) is not null)
                throw new InvalidOperationException("Sequence contains no elements.");
        }

        return result!;
    }
}
