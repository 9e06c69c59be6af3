namespace DesktopClient.FileSync;

/// <summary>Splits a list of file paths into fixed-size batches.</summary>
public static class BatchPartitioner
{
    /// <summary>Partitions <paramref name="source"/> into sequential lists of at most
    /// <paramref name="batchSize"/> elements each.</summary>
    /// <typeparam name="T">Element type.</typeparam>
    /// <param name="source">Input list (not null).</param>
    /// <param name="batchSize">Maximum items per batch; must be positive.</param>
    /// <returns>List of batches, each containing at most <paramref name="batchSize"/> elements.
    /// Never returns an empty list when source has at least one element.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="source"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">Thrown when <paramref name="batchSize"/> is zero or negative.</exception>
    public static List<List<T>> Partition<T>(IReadOnlyList<T> source, int batchSize)
    {
        // Both checks run before any allocation, so bad input throws without returning a partial
        // result.
        if (source == null) throw new ArgumentNullException(nameof(source));
        if (batchSize <= 0) throw new ArgumentOutOfRangeException(nameof(batchSize));

        var result = new List<List<T>>();
        // Each step advances by a full batch, so only the final batch can be short: 10 items with
        // batchSize 4 give batches of 4, 4 and 2.
        for (var i = 0; i < source.Count; i += batchSize)
        {
            // Capacity matches the batch's exact size, so the short final batch does not reserve
            // unused slots.
            var items = new List<T>(Math.Min(batchSize, source.Count - i));
            for (var j = 0; j < Math.Min(batchSize, source.Count - i); j++)
                items.Add(source[i + j]);
            result.Add(items);
        }
        return result;
    }
}
