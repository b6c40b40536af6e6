/*
 * The groups that GroupBy builds: a key and the projected elements in source order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace System.Linq;

/// <summary>
/// Lets a group take later elements through an asynchronous selector that also receives a
/// cancellation token.
/// </summary>
internal interface IAsyncGrouping<TKey, TElement> : IGrouping<TKey, TElement>
{
    ValueTask AddAsync<T>(
        T item,
        Func<T, CancellationToken, ValueTask<TElement>> elementSelector,
        CancellationToken cancellationToken);
}

internal sealed class AsyncGrouping<TKey, TElement> : IAsyncGrouping<TKey, TElement>
{
    private readonly List<TElement> elements;

    /// <summary>
    /// A group is created only with its first element, so its list never starts empty.
    /// </summary>
    public AsyncGrouping(TKey key, TElement firstElement)
    {
        Key = key;
        elements = new List<TElement> { firstElement };
    }

    public TKey Key { get; }

    /// <summary>
    /// The selector is awaited before the add, so elements land in the order the AddAsync calls
    /// complete; a caller that awaits each call in turn keeps source order.
    /// </summary>
    public async ValueTask AddAsync<T>(
        T item,
        Func<T, CancellationToken, ValueTask<TElement>> elementSelector,
        CancellationToken cancellationToken) =>
        elements.Add(await elementSelector(item, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Enumerates the live list.
    /// </summary>
    public IEnumerator<TElement> GetEnumerator() => elements.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
