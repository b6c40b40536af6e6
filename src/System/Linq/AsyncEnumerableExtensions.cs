/*
 * Wraps synchronous collections and filters asynchronous streams, with closure classes whose
 * fields hold the arguments that their EnumerateAsync iterators read lazily when enumerated.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    private sealed partial class ExceptByAwaitClosure<T, TKey>
    {
        public IAsyncEnumerable<T> source;
        public IAsyncEnumerable<TKey> second;
        public Func<T, CancellationToken, ValueTask<TKey>> keySelector;
        public IEqualityComparer<TKey> comparer;

        internal async IAsyncEnumerable<T> EnumerateAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default
        )
        {
            // The excluded keys are fully loaded before any source item is read, so each item is
            // checked against the complete set.
            var seenKeys = await ToHashSetAsync(second, comparer, cancellationToken)
                .ConfigureAwait(false);

            await foreach (
                var item in source.WithCancellation(cancellationToken).ConfigureAwait(false)
            )
            {
                var key = await keySelector(item, cancellationToken).ConfigureAwait(false);
                // Add returns false for excluded or already-seen keys, so only the first item per
                // key passes; excluded {a} with source keys a,b,b,c yields b and c.
                if (seenKeys.Add(key))
                    yield return item;
            }
        }
    }

    private sealed class ToAsyncEnumerableClosure<T>
    {
        public IEnumerable<T> source;

        internal async IAsyncEnumerable<T> EnumerateAsync(
            [EnumeratorCancellation] CancellationToken cancellationToken = default
        )
        {
            foreach (var item in source)
            {
                // Checked before each item, so cancellation stops even a synchronous collection
                // between yields.
                cancellationToken.ThrowIfCancellationRequested();
                yield return item;
            }
        }
    }

    private sealed partial class KeyElementSelectorClosure<T, TKey, TElement>
    {
        public IAsyncEnumerable<T> source;
        public Func<T, CancellationToken, ValueTask<TKey>> keySelector;
        public Func<T, CancellationToken, ValueTask<TElement>> elementSelector;
        public IEqualityComparer<TKey> comparer;
    }
}
