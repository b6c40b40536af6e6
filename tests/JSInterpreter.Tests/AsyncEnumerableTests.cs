/*
 * Checks the asynchronous LINQ operators against small fixed sequences, asserting both the results
 * and their order. Each test builds its inputs with Items, which awaits a yield before every
 * element so the operators meet a truly asynchronous stream. The test then awaits the operator's
 * task or collects its output with ToListAsync. The later tests pin the edge cases: empty sources,
 * repeated keys, ties, null keys and overflow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace YoutubeExplode.Tests;

public class AsyncEnumerableTests
{
    /// <summary>
    /// Yields each given element only after Task.Yield, so no element is available synchronously;
    /// calling it with no arguments gives an empty stream.
    /// </summary>
    private static async IAsyncEnumerable<T> Items<T>(params T[] items)
    {
        foreach (var item in items)
        {
            await Task.Yield();
            yield return item;
        }
    }

    [Fact]
    public async Task Element_lookup_finds_the_first_and_last_match()
    {
        // In 1, 4, 6, 7 the even items are 4 and 6, so the first match is 4 and the last is 6; in
        // 1, 4, 7 the only even item, 4, is also the last.
        Assert.Equal(4, await Items(1, 4, 6, 7).FirstOrDefaultAsync(x => x % 2 == 0));
        Assert.Equal(6, await Items(1, 4, 6, 7).LastAsync(x => x % 2 == 0));
        Assert.Equal(4, await Items(1, 4, 7).LastOrDefaultAsync(x => x % 2 == 0));
    }

    [Fact]
    public async Task Aggregates_count_compare_sum_and_average()
    {
        // Only 3 and 4 exceed 2, giving a count of 2 as a long.
        Assert.Equal(2L, await Items(1, 2, 3, 4).LongCountAsync(x => x > 2));
        Assert.Equal("ccc", await Items("a", "ccc", "bb").MaxByAsync(s => s.Length));
        Assert.Equal(7, await Items(3, 7, 5).MaxAsync());
        // This selector takes a cancellation token and returns a ValueTask; the shortest string,
        // "a", wins.
        Assert.Equal("a", await Items("bb", "a", "ccc").MinByAsync((s, _) => new ValueTask<int>(s.Length)));
        Assert.Equal(15, await Items(3, 7, 5).SumAsync());
        // The null is skipped: the sum is 2 + 5 = 7 and the average is 7 / 2 = 3.5, so the null
        // also stays out of the divisor.
        Assert.Equal(7, await Items<int?>(2, null, 5).SumAsync());
        Assert.Equal(3.5, await Items<int?>(2, null, 5).AverageAsync());
        Assert.Equal(2.5, await Items(1, 2, 3, 4).AverageAsync());
    }

    [Fact]
    public async Task Collecting_gathers_the_items()
    {
        // List and array keep duplicates and order, while the set reduces 3, 1, 3 to two members.
        Assert.Equal(new[] { 3, 1, 3 }, await Items(3, 1, 3).ToListAsync());
        Assert.Equal(new[] { 3, 1, 3 }, await Items(3, 1, 3).ToArrayAsync());
        Assert.Equal(new HashSet<int> { 1, 3 }, await Items(3, 1, 3).ToHashSetAsync());
        // Keys are string lengths, so key 2 maps to "bb".
        Assert.Equal("bb", (await Items("a", "bb").ToDictionaryAsync(s => s.Length))[2]);
    }

    [Fact]
    public async Task GroupBy_collects_projected_elements_per_key_in_source_order()
    {
        // Keys come out in order of first appearance, 2 before 1, and group 2 holds the
        // upper-cased "ab", "de" and "fg" in source order.
        var groups = await Items("ab", "c", "de", "fg").GroupBy(s => s.Length, s => s.ToUpper()).ToListAsync();
        Assert.Equal(new[] { 2, 1 }, groups.Select(g => g.Key));
        Assert.Equal(new[] { "AB", "DE", "FG" }, groups[0]);

        // The result selector sees each key with its elements: key 2 has "ab" and "de", and key 1
        // has only "c".
        var counts = await Items("ab", "c", "de").GroupBy(s => s.Length, (key, items) => $"{key}:{items.Count()}").ToListAsync();
        Assert.Equal(new[] { "2:2", "1:1" }, counts);
    }

    [Fact]
    public async Task Set_operations_intersect_and_unite()
    {
        // The second stream supplies keys, not elements: only "bb" has length 2.
        Assert.Equal(new[] { "bb" }, await Items("a", "bb", "c").IntersectBy(Items(2), s => s.Length).ToListAsync());
        // Output follows the first stream's order, 1 then 3, not the second stream's 3 then 1.
        Assert.Equal(new[] { 1, 3 }, await Items(1, 2, 3).Intersect(Items(3, 1, 5)).ToListAsync());
        // "c" is dropped because its length, 1, already came from "a".
        Assert.Equal(new[] { "a", "bb", "ddd" }, await Items("a", "bb").UnionBy(Items("c", "ddd"), s => s.Length).ToListAsync());
        Assert.Equal(new[] { 1, 2, 3 }, await Items(1, 2, 2).Union(Items(3, 1)).ToListAsync());
    }

    [Fact]
    public async Task Join_pairs_matching_keys_in_source_then_inner_order()
    {
        // The inner key is the digit at index 1, so 1 matches "y1" and 2 matches "x2" then "z2",
        // each outer item listing its matches in inner order.
        var pairs = await Items(1, 2, 3).Join(Items("x2", "y1", "z2"), n => n, s => s[1] - '0', (n, s) => $"{n}{s[0]}").ToListAsync();
        Assert.Equal(new[] { "1y", "2x", "2z" }, pairs);
    }

    [Fact]
    public async Task Filtering_and_projection()
    {
        // The predicate sees the zero-based index, keeping positions 0 and 2.
        Assert.Equal(new[] { 1, 3 }, await Items(1, 2, 3, 4).Where((x, i) => i % 2 == 0).ToListAsync());
        Assert.Equal(new[] { "0:a", "1:b" }, await Items("a", "b").Select((s, i, _) => new ValueTask<string>($"{i}:{s}")).ToListAsync());
        Assert.Equal(new[] { "a", "b" }, await Items<object>("a", "b").Cast<string>().ToListAsync());
        // Both the string and the null are filtered out; only the boxed 2 is an int.
        Assert.Equal(new[] { 2 }, await Items<object>("a", 2, null).OfType<int>().ToListAsync());
        Assert.Equal(new[] { (0, "a"), (1, "b") }, await Items("a", "b").Index().ToListAsync());
    }

    [Fact]
    public async Task Shaping_appends_concatenates_defaults_pairs_and_batches()
    {
        Assert.Equal(new[] { 1, 2, 3 }, await Items(1, 2).Append(3).ToListAsync());
        Assert.Equal(new[] { 1, 2, 3 }, await Items(1).Concat(Items(2, 3)).ToListAsync());
        Assert.Equal(new[] { 9 }, await Items<int>().DefaultIfEmpty(9).ToListAsync());
        Assert.Equal(new[] { 1, 2 }, await Items(1, 2).DefaultIfEmpty(9).ToListAsync());
        // Zip stops at the shorter stream, so 3 has no partner and is dropped.
        Assert.Equal(new[] { "1a", "2b" }, await Items(1, 2, 3).Zip(Items("a", "b"), (n, s) => $"{n}{s}").ToListAsync());
        // Five items in chunks of two leave a last chunk holding only 5.
        var chunks = await Items(1, 2, 3, 4, 5).Chunk(2).ToListAsync();
        Assert.Equal(new[] { "1,2", "3,4", "5" }, chunks.Select(c => string.Join(",", c)));
    }

    [Fact]
    public async Task Empty_source_throws_or_gives_the_default()
    {
        // For value types with no items, LastAsync, MaxAsync and AverageAsync throw, while a
        // reference or nullable type yields null and the OrDefault forms give 0 or the supplied
        // -1.
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await Items<int>().LastAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await Items<int>().MaxAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await Items<int>().AverageAsync());
        Assert.Null(await Items<string>().MaxAsync());
        Assert.Null(await Items<int?>().AverageAsync());
        Assert.Equal(0, await Items<int>().FirstOrDefaultAsync());
        Assert.Equal(-1, await Items<int>().LastOrDefaultAsync(-1));
    }

    [Fact]
    public async Task IntersectBy_matches_each_key_once()
    {
        // Keys 1, 2, 1 match "a" and "bb"; "c" also has length 1, but key 1 was already used.
        Assert.Equal(new[] { "a", "bb" }, await Items("a", "bb", "c").IntersectBy(Items(1, 2, 1), s => s.Length).ToListAsync());
    }

    [Fact]
    public async Task SumAsync_throws_once_the_running_total_overflows()
    {
        // int.MaxValue + 1 overflows at the second item, before the -1 could bring the total back
        // into range.
        await Assert.ThrowsAsync<OverflowException>(async () => await Items(int.MaxValue, 1, -1).SumAsync());
    }

    [Fact]
    public async Task MaxBy_and_MinBy_keep_the_first_of_tied_keys_and_skip_null_keys()
    {
        // b and d tie at 5 and the earlier b wins; the null key of c is never compared.
        Assert.Equal("b", (await Items(("a", (int?)3), ("b", 5), ("c", null), ("d", 5)).MaxByAsync(p => p.Item2)).Item1);
        // The null key of a is skipped, and b beats c at the tied key 2.
        Assert.Equal("b", (await Items(("a", (int?)null), ("b", 2), ("c", 2)).MinByAsync((p, _) => new ValueTask<int?>(p.Item2))).Item1);
        // With every key null, the first element is returned.
        Assert.Equal("a", (await Items(("a", (int?)null), ("b", null)).MaxByAsync(p => p.Item2)).Item1);
    }

    [Fact]
    public async Task ToDictionaryAsync_throws_on_a_repeated_key()
    {
        // "a" and "b" both have length 1, so the second insert repeats the key.
        await Assert.ThrowsAsync<ArgumentException>(async () => await Items("a", "b").ToDictionaryAsync(s => s.Length));
    }
}
