/*
 * Extension methods that consume asynchronous sequences, either by draining them into a collection
 * or a single number, or by wrapping them in new lazy sequences that filter, merge, pair or
 * convert items. The draining methods await every item and return once the source ends. The lazy
 * ones check their arguments when called but do no work until enumerated. Most overloads that take
 * plain delegates wrap them into completed ValueTasks and forward to one asynchronous core
 * overload, so each behaviour lives in one method. Every method passes its CancellationToken both
 * to the enumeration and to any asynchronous selector, and awaits with ConfigureAwait(false).
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    /// <summary>
    /// Core dictionary builder that the other ToDictionaryAsync overloads forward to. For each item
    /// the key selector is awaited first and then the element selector, one item at a time.
    /// Dictionary.Add throws ArgumentException on a repeated key and ArgumentNullException on a
    /// null key, so both end the whole call. A null comparer gives the dictionary's default key
    /// equality.
    /// </summary>
    public static async ValueTask<Dictionary<TKey, TElement>>
        ToDictionaryAsync<T, TKey, TElement>(
            this IAsyncEnumerable<T> source,
            Func<T, CancellationToken, ValueTask<TKey>> keySelector,
            Func<T, CancellationToken, ValueTask<TElement>> elementSelector,
            IEqualityComparer<TKey>? comparer = null,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(keySelector);
        ArgumentNullException.ThrowIfNull(elementSelector);

        var dictionary = new Dictionary<TKey, TElement>(comparer);

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            var key = await keySelector(item, cancellationToken).ConfigureAwait(false);
            var element = await elementSelector(item, cancellationToken).ConfigureAwait(false);

            dictionary.Add(key, element);
        }

        return dictionary;
    }

    /// <summary>
    /// Wraps the plain selectors in already-completed ValueTasks and ignores the token inside them,
    /// so each item costs no extra await.
    /// </summary>
    public static async ValueTask<Dictionary<TKey, TElement>>
        ToDictionaryAsync<T, TKey, TElement>(
            this IAsyncEnumerable<T> source,
            Func<T, TKey> keySelector,
            Func<T, TElement> elementSelector,
            IEqualityComparer<TKey>? comparer = null,
            CancellationToken cancellationToken = default) =>
        await source.ToDictionaryAsync(
            (item, _) => new ValueTask<TKey>(keySelector(item)),
            (item, _) => new ValueTask<TElement>(elementSelector(item)),
            comparer,
            cancellationToken
        ).ConfigureAwait(false);

    /// <summary>
    /// Uses each item itself as the element, so the dictionary maps key to item.
    /// </summary>
    public static async ValueTask<Dictionary<TKey, T>> ToDictionaryAsync<T, TKey>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IEqualityComparer<TKey>? comparer = null,
        CancellationToken cancellationToken = default) =>
        await source.ToDictionaryAsync(keySelector, (item, _) => new ValueTask<T>(item), comparer, cancellationToken).ConfigureAwait(false);

    public static async ValueTask<Dictionary<TKey, T>>
        ToDictionaryAsync<T, TKey>(
            this IAsyncEnumerable<T> source,
            Func<T, TKey> keySelector,
            IEqualityComparer<TKey>? comparer = null,
            CancellationToken cancellationToken = default) =>
        await source.ToDictionaryAsync(
            (item, _) => new ValueTask<TKey>(keySelector(item)),
            comparer,
            cancellationToken
        ).ConfigureAwait(false);

    /// <summary>
    /// Repeated items are dropped without error: HashSet.Add returns false and keeps the first
    /// occurrence, so the source order decides which equal item survives.
    /// </summary>
    public static async ValueTask<HashSet<T>> ToHashSetAsync<T>(
        this IAsyncEnumerable<T> source,
        IEqualityComparer<T>? comparer = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var set = new HashSet<T>(comparer);

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            set.Add(item);

        return set;
    }

    public static async ValueTask<List<T>> ToListAsync<T>(
        this IAsyncEnumerable<T> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var list = new List<T>();

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            list.Add(item);

        return list;
    }

    /// <summary>
    /// Buffers the whole stream into a list first, because the final length is only known once the
    /// stream ends, then copies it into an exact-size array.
    /// </summary>
    public static async ValueTask<T[]> ToArrayAsync<T>(
        this IAsyncEnumerable<T> source,
        CancellationToken cancellationToken = default) =>
        (await source.ToListAsync(cancellationToken).ConfigureAwait(false)).ToArray();

    /// <summary>
    /// Yields the items of both streams whose key has not been seen yet, in order: all of the first
    /// stream, then the second. The argument checks run at call time because Impl is a separate
    /// iterator; Impl(default) is safe because [EnumeratorCancellation] supplies the token given to
    /// WithCancellation when the caller enumerates.
    /// </summary>
    public static IAsyncEnumerable<T> UnionBy<T, TKey>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<T> second,
        Func<T, CancellationToken, ValueTask<TKey>> keySelector,
        IEqualityComparer<TKey>? comparer = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(second);
        ArgumentNullException.ThrowIfNull(keySelector);

        return Impl(default);

        async IAsyncEnumerable<T> Impl([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The set is created on each enumeration and shared by both loops, so duplicates
            // inside one stream are dropped too. Example: first yields a1, b and second yields a2,
            // c with keys a, b, a, c; the output is a1, b, c.
            var set = new HashSet<TKey>(comparer);

            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                var key = await keySelector(item, cancellationToken).ConfigureAwait(false);
                if (set.Add(key))
                    yield return item;
            }

            await foreach (var item in second.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                var key = await keySelector(item, cancellationToken).ConfigureAwait(false);
                if (set.Add(key))
                    yield return item;
            }
        }
    }

    public static IAsyncEnumerable<T> UnionBy<T, TKey>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<T> second,
        Func<T, TKey> keySelector,
        IEqualityComparer<TKey>? comparer = null) =>
        source.UnionBy(
            second,
            (item, _) => new ValueTask<TKey>(keySelector(item)),
            comparer);

    /// <summary>
    /// Compares whole items by using each item as its own key.
    /// </summary>
    public static IAsyncEnumerable<T> Union<T>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<T> second,
        IEqualityComparer<T>? comparer = null) =>
        source.UnionBy(second, item => item, comparer);

    /// <summary>
    /// Core filter that the other Where overloads forward to. The index passed to the predicate
    /// counts every source item, not only those kept, so the third item gets 2 even if the first
    /// two were rejected.
    /// </summary>
    public static IAsyncEnumerable<T> Where<T>(
        this IAsyncEnumerable<T> source,
        Func<T, int, CancellationToken, ValueTask<bool>> predicate)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(predicate);

        return Impl(default);

        async IAsyncEnumerable<T> Impl([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Starts at -1 so the first item gets index 0. The addition is done in long and then
            // narrowed in a checked cast, so the 2,147,483,649th item throws OverflowException
            // instead of wrapping to a negative index.
            var index = -1;
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                index = checked((int)(index + 1L));

                if (await predicate(item, index, cancellationToken).ConfigureAwait(false))
                    yield return item;
            }
        }
    }

    public static IAsyncEnumerable<T> Where<T>(
        this IAsyncEnumerable<T> source,
        Func<T, int, bool> predicate) =>
        source.Where((item, index, _) => new ValueTask<bool>(predicate(item, index)));

    /// <summary>
    /// Drops the index but keeps the token, so an asynchronous predicate can still observe
    /// cancellation.
    /// </summary>
    public static IAsyncEnumerable<T> Where<T>(
        this IAsyncEnumerable<T> source,
        Func<T, CancellationToken, ValueTask<bool>> predicate) =>
        source.Where((item, _, ct) => predicate(item, ct));

    public static IAsyncEnumerable<T> Where<T>(
        this IAsyncEnumerable<T> source,
        Func<T, bool> predicate) =>
        source.Where((item, _, _) => new ValueTask<bool>(predicate(item)));

    /// <summary>
    /// Core projection that the plain Select overload forwards to. The selector receives each
    /// item, its zero-based position and the token.
    /// </summary>
    public static IAsyncEnumerable<TResult> Select<T, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, int, CancellationToken, ValueTask<TResult>> selector) =>
        new SelectClosure<T, TResult> { source = source, selector = selector }.EnumerateAsync();

    public static IAsyncEnumerable<TResult> Select<T, TResult>(
        this IAsyncEnumerable<T> source,
        Func<T, TResult> selector) =>
        source.Select((item, _, _) => new ValueTask<TResult>(selector(item)));

    /// <summary>
    /// Pairs items by position and stops as soon as either stream ends. With three items in the
    /// first stream and two in the second, two results are produced.
    /// </summary>
    public static IAsyncEnumerable<TResult> Zip<T, TSecond, TResult>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TSecond> second,
        Func<T, TSecond, CancellationToken, ValueTask<TResult>> resultSelector)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(second);
        ArgumentNullException.ThrowIfNull(resultSelector);

        return Impl(default);

        async IAsyncEnumerable<TResult> Impl([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Both enumerators are disposed by await using when the loop ends, throws or the
            // consumer stops early, in reverse order of creation.
            await using var firstEnumerator = source.GetAsyncEnumerator(cancellationToken);
            await using var secondEnumerator = second.GetAsyncEnumerator(cancellationToken);

            // The && short-circuits: when the first stream ends, the second is not advanced. When
            // the first advances but the second has ended, that first item is read and then
            // dropped.
            while (await firstEnumerator.MoveNextAsync().ConfigureAwait(false) &&
                   await secondEnumerator.MoveNextAsync().ConfigureAwait(false))
            {
                // The selector is awaited before yielding, so results come out in order and one at
                // a time.
                yield return await resultSelector(
                    firstEnumerator.Current,
                    secondEnumerator.Current,
                    cancellationToken
                ).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Same positional pairing as the selector overload, over three streams, yielding tuples. It
    /// stops at the shortest stream, and the earlier streams may be advanced one extra time before
    /// a later one reports its end.
    /// </summary>
    public static IAsyncEnumerable<(T First, TSecond Second, TThird Third)> Zip<T, TSecond, TThird>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TSecond> second,
        IAsyncEnumerable<TThird> third)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(second);
        ArgumentNullException.ThrowIfNull(third);

        return Impl(default);

        async IAsyncEnumerable<(T First, TSecond Second, TThird Third)> Impl([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await using var firstEnumerator = source.GetAsyncEnumerator(cancellationToken);
            await using var secondEnumerator = second.GetAsyncEnumerator(cancellationToken);
            await using var thirdEnumerator = third.GetAsyncEnumerator(cancellationToken);

            while (await firstEnumerator.MoveNextAsync().ConfigureAwait(false) &&
                   await secondEnumerator.MoveNextAsync().ConfigureAwait(false) &&
                   await thirdEnumerator.MoveNextAsync().ConfigureAwait(false))
            {
                yield return (firstEnumerator.Current,
                              secondEnumerator.Current,
                              thirdEnumerator.Current);
            }
        }
    }

    public static IAsyncEnumerable<TResult> Zip<T, TSecond, TResult>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TSecond> second,
        Func<T, TSecond, TResult> resultSelector) =>
        source.Zip(second, (a, b, _) => new ValueTask<TResult>(resultSelector(a, b)));

    /// <summary>
    /// Builds a value tuple from each pair through the synchronous selector overload.
    /// </summary>
    public static IAsyncEnumerable<(T First, TSecond Second)> Zip<T, TSecond>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<TSecond> second) =>
        source.Zip(second, (a, b) => (a, b));

    /// <summary>
    /// Casts every item. It throws InvalidCastException when an item has another type, and unboxing
    /// a null item to a non-nullable value type throws NullReferenceException. The error surfaces
    /// during enumeration, not when Cast is called.
    /// </summary>
    public static IAsyncEnumerable<TResult> Cast<TResult>(this IAsyncEnumerable<object> source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return Impl(default);

        async IAsyncEnumerable<TResult> Impl([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                yield return (TResult)item;
        }
    }

    /// <summary>
    /// Unlike Cast, items of other types are skipped. A null item never matches the type pattern,
    /// so nulls are always dropped.
    /// </summary>
    public static IAsyncEnumerable<TResult> OfType<TResult>(this IAsyncEnumerable<object> source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return Impl(default);

        async IAsyncEnumerable<TResult> Impl([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                if (item is TResult castedItem)
                    yield return castedItem;
            }
        }
    }

    /// <summary>
    /// Turns a stream of key-value pairs back into a dictionary; repeated keys throw as in the core
    /// overload.
    /// </summary>
    public static async ValueTask<Dictionary<TKey, TValue>> ToDictionaryAsync<TKey, TValue>(
        this IAsyncEnumerable<KeyValuePair<TKey, TValue>> source,
        IEqualityComparer<TKey>? comparer = null,
        CancellationToken cancellationToken = default) =>
        await source.ToDictionaryAsync(pair => pair.Key, pair => pair.Value, comparer, cancellationToken).ConfigureAwait(false);

    public static async ValueTask<Dictionary<TKey, TValue>> ToDictionaryAsync<TKey, TValue>(
        this IAsyncEnumerable<(TKey, TValue)> source,
        IEqualityComparer<TKey>? comparer = null,
        CancellationToken cancellationToken = default) =>
        await source.ToDictionaryAsync(pair => pair.Item1, pair => pair.Item2, comparer, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Null items are ignored and not counted. Example: 2, null, 5 gives sum 7 and count 2, so the
    /// result is 3.5. An empty or all-null stream returns null.
    /// </summary>
    public static async ValueTask<double?> AverageAsync(
        this IAsyncEnumerable<int?> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        // The sum is kept in long, so no overflow can occur before about 2^32 items of
        // int.MaxValue. The checked addition still throws OverflowException if it would exceed
        // long.
        var sum = 0L;
        var count = 0L;

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (item is not null)
            {
                sum = checked(sum + item.Value);
                count++;
            }
        }

        // Converting count to double makes the division floating-point; integer division would
        // turn 7 / 2 into 3.
        return count > 0 ? sum / (double)count : null;
    }

    /// <summary>
    /// Reuses the nullable version; since no item is null, a null result can only mean the stream
    /// was empty, which throws InvalidOperationException.
    /// </summary>
    public static async ValueTask<double> AverageAsync(
        this IAsyncEnumerable<int> source,
        CancellationToken cancellationToken = default) =>
        (await source.Select(item => (int?)item).AverageAsync(cancellationToken).ConfigureAwait(false)) ??
        throw new InvalidOperationException("Sequence contains no elements.");

    /// <summary>
    /// Same as the int? version, except that long values can overflow the long sum sooner, throwing
    /// OverflowException from the checked addition.
    /// </summary>
    public static async ValueTask<double?> AverageAsync(
        this IAsyncEnumerable<long?> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var sum = 0L;
        var count = 0L;

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (item is not null)
            {
                sum = checked(sum + item.Value);
                count++;
            }
        }

        return count > 0 ? sum / (double)count : null;
    }

    public static async ValueTask<double> AverageAsync(
        this IAsyncEnumerable<long> source,
        CancellationToken cancellationToken = default) =>
        (await source.Select(item => (long?)item).AverageAsync(cancellationToken).ConfigureAwait(false)) ??
        throw new InvalidOperationException("Sequence contains no elements.");

    public static async ValueTask<double?> AverageAsync(
        this IAsyncEnumerable<double?> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Double addition is not checked, so a huge total becomes infinity and a NaN item makes
        // the result NaN instead of throwing.
        var sum = 0d;
        var count = 0L;

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (item is not null)
            {
                sum += item.Value;
                count++;
            }
        }

        // The long count converts implicitly to double, so this is floating-point division.
        return count > 0 ? sum / count : null;
    }

    public static async ValueTask<double> AverageAsync(
        this IAsyncEnumerable<double> source,
        CancellationToken cancellationToken = default) =>
        (await source.Select(item => (double?)item).AverageAsync(cancellationToken).ConfigureAwait(false)) ??
        throw new InvalidOperationException("Sequence contains no elements.");

    /// <summary>
    /// Sums float values in double to limit rounding error over many items, and narrows to float
    /// only for the final quotient.
    /// </summary>
    public static async ValueTask<float?> AverageAsync(
        this IAsyncEnumerable<float?> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var sum = 0d;
        var count = 0L;

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (item is not null)
            {
                sum += item.Value;
                count++;
            }
        }

        return count > 0 ? (float)(sum / count) : null;
    }

    public static async ValueTask<float> AverageAsync(
        this IAsyncEnumerable<float> source,
        CancellationToken cancellationToken = default) =>
        (await source.Select(item => (float?)item).AverageAsync(cancellationToken).ConfigureAwait(false)) ??
        throw new InvalidOperationException("Sequence contains no elements.");

    /// <summary>
    /// Decimal addition throws OverflowException on overflow even outside a checked block, so no
    /// checked keyword is needed here.
    /// </summary>
    public static async ValueTask<decimal?> AverageAsync(
        this IAsyncEnumerable<decimal?> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var sum = 0m;
        var count = 0L;

        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            if (item is not null)
            {
                sum += item.Value;
                count++;
            }
        }

        // Decimal division by the long count keeps decimal precision; example 1, 2 gives 1.5
        // exactly.
        return count > 0 ? sum / count : null;
    }

    public static async ValueTask<decimal> AverageAsync(
        this IAsyncEnumerable<decimal> source,
        CancellationToken cancellationToken = default) =>
        (await source.Select(item => (decimal?)item).AverageAsync(cancellationToken).ConfigureAwait(false)) ??
        throw new InvalidOperationException("Sequence contains no elements.");

    /// <summary>
    /// An empty stream sums to 0. The checked addition throws OverflowException once the running
    /// total leaves the int range, even if later items would bring it back.
    /// </summary>
    public async static ValueTask<int> SumAsync(
        this IAsyncEnumerable<int> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var sum = 0;
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            sum = checked(sum + item);

        return sum;
    }

    /// <summary>
    /// Treats null items as 0, so the result is never null and an empty or all-null stream gives 0.
    /// </summary>
    public static async ValueTask<int?> SumAsync(
        this IAsyncEnumerable<int?> source,
        CancellationToken cancellationToken = default) =>
        await source.Select(item => item ?? 0).SumAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Like the int version, but checked against the long range.
    /// </summary>
    public async static ValueTask<long> SumAsync(
        this IAsyncEnumerable<long> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var sum = 0L;
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            sum = checked(sum + item);

        return sum;
    }

    public static async ValueTask<long?> SumAsync(
        this IAsyncEnumerable<long?> source,
        CancellationToken cancellationToken = default) =>
        await source.Select(item => item ?? 0).SumAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Double addition is unchecked, so overflow yields infinity and the order of items can change
    /// the rounded total.
    /// </summary>
    public async static ValueTask<double> SumAsync(
        this IAsyncEnumerable<double> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var sum = 0d;
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            sum += item;

        return sum;
    }

    public static async ValueTask<double?> SumAsync(
        this IAsyncEnumerable<double?> source,
        CancellationToken cancellationToken = default) =>
        await source.Select(item => item ?? 0).SumAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Accumulates in double and converts to float once at the end, so the running total rounds
    /// less than float addition would.
    /// </summary>
    public async static ValueTask<float> SumAsync(
        this IAsyncEnumerable<float> source,
        CancellationToken cancellationToken = default) =>
        (float)await source.Select(item => (double)item).SumAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Nulls become 0 and the non-nullable float overload does the summing in double; the float
    /// result is then widened to float?.
    /// </summary>
    public static async ValueTask<float?> SumAsync(
        this IAsyncEnumerable<float?> source,
        CancellationToken cancellationToken = default) =>
        await source.Select(item => item ?? 0).SumAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// An empty stream sums to 0m; overflow throws OverflowException because decimal arithmetic is
    /// always checked.
    /// </summary>
    public async static ValueTask<decimal> SumAsync(
        this IAsyncEnumerable<decimal> source,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var sum = 0m;
        await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            sum += item;

        return sum;
    }
}
