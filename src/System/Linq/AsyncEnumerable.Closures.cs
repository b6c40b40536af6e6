/*
 * Each iterator enumerates its source only when the caller iterates it, and passes the caller's
 * cancellation token on to the source; none of them share state.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq
{
    internal static partial class AsyncEnumerable
    {
        private sealed partial class PrependClosure<T>
        {
            public T element;
            public IAsyncEnumerable<T> source;

            internal async IAsyncEnumerable<T> EnumerateAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
            {
                // This element is yielded without checking the token, so it still comes out even
                // if cancellation was already requested.
                yield return element;

                await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    yield return item;
                }
            }
        }

        private sealed class ReverseClosure<T>
        {
            public IAsyncEnumerable<T> source;

            internal async IAsyncEnumerable<T> EnumerateAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
            {
                // The whole source is buffered before anything is yielded, so an endless source
                // never yields and an empty one yields nothing.
                List<T> list = await ToListAsync(source, cancellationToken).ConfigureAwait(false);

                // With a count of 3, indices 2, 1, 0 are yielded.
                for (int index = list.Count - 1; index >= 0; index--)
                {
                    yield return list[index];
                }
            }
        }

        private sealed partial class SelectClosure<T, TResult>
        {
            public IAsyncEnumerable<T> source;

            /// <summary>
            /// Receives the item, its position and the cancellation token.
            /// </summary>
            public Func<T, int, CancellationToken, ValueTask<TResult>> selector;

            internal async IAsyncEnumerable<TResult> EnumerateAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
            {
                var index = 0;
                await foreach (var item in source.WithCancellation(cancellationToken).ConfigureAwait(false))
                {
                    yield return await selector(item, index++, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
