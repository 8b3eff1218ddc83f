// Stand-in for the nopCommerce host: async projection of plain sequences, written from the plug-in's calls.
namespace Nop.Core;

/// <summary>
/// Async LINQ over plain sequences
/// </summary>
public static class AsyncEnumerableExtensions
{
    /// <summary>
    /// Projects each item with an async selector, one after another
    /// </summary>
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
        Func<TSource, ValueTask<TResult>> predicate)
    {
        foreach (var item in source)
            yield return await predicate(item);
    }
}
