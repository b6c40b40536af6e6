/*
 * Adds lazy LINQ-style operators over asynchronous streams: appending a second stream, and
 * substituting a fallback when nothing arrives. Each method returns a local
 * async iterator, so nothing runs until enumeration, and the enumeration token reaches the source
 * through EnumeratorCancellation.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

internal static partial class AsyncEnumerable
{
    public static IAsyncEnumerable<T> Concat<T>(
        this IAsyncEnumerable<T> source,
        IAsyncEnumerable<T> second)
    {
        async IAsyncEnumerable<T> Iterator(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                yield return item;

            // The second stream starts only after the first completes, under the same token.
            await foreach (var item in second.WithCancellation(cancellationToken).ConfigureAwait(false))
                yield return item;
        }

        return Iterator();
    }

    public static IAsyncEnumerable<T> DefaultIfEmpty<T>(
        this IAsyncEnumerable<T> source,
        T defaultValue)
    {
        async IAsyncEnumerable<T> Iterator(
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var isEmpty = true;

            await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                isEmpty = false;
                yield return item;
            }

            // The fallback appears only when the source produced nothing.
            if (isEmpty)
                yield return defaultValue;
        }

        return Iterator();
    }
}
