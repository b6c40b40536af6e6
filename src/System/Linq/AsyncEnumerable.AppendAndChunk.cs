/*
 * Extension methods for IAsyncEnumerable, each returning a local async iterator, so nothing runs
 * until the result is enumerated. A token given through WithCancellation on the result reaches
 * Impl via EnumeratorCancellation and is passed on to the source.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Sources;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    public static IAsyncEnumerable<T> Append<T>(this IAsyncEnumerable<T> source, T element)
    {
        return Impl();

        async IAsyncEnumerable<T> Impl([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (T item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                yield return item;
            }

            // Yielded only after the source finishes normally; cancellation or an exception from
            // the source means it is never produced.
            yield return element;
        }
    }

    /// <summary>
    /// A size of zero or less puts every element in its own batch, since Count &gt;= size holds
    /// after each Add.
    /// </summary>
    public static IAsyncEnumerable<List<T>> Chunk<T>(this IAsyncEnumerable<T> source, int size)
    {
        return Impl();

        async IAsyncEnumerable<List<T>> Impl([EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var buffer = new List<T>();

            await foreach (T element in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                buffer.Add(element);
                cancellationToken.ThrowIfCancellationRequested();

                if (buffer.Count >= size)
                {
                    yield return buffer;
                    // A fresh list follows each yield, so a batch the caller holds is never
                    // changed afterwards.
                    buffer = new List<T>();
                }
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Emits the final partial batch: 5 items with size 2 give batches of 2, 2 and 1.
            if (buffer.Any())
            {
                yield return buffer;
            }
        }
    }
}
