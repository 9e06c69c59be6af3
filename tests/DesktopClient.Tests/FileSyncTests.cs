/*
 * Unit tests for two file-sync helpers. BatchPartitioner.Partition cuts a list into fixed-size
 * chunks and leaves a shorter tail. DrsSourcePathResolver.ResolveAvailablePath picks a DRS path
 * through an injected existence check.
 */
using DesktopClient.FileSync;

namespace DesktopClient.Tests;

public class FileSyncTests
{
    [Fact]
    public void PartitionSplitsIntoFullBatchesWithAShortLastOneAndRejectsBadInput()
    {
        var batches = BatchPartitioner.Partition(Enumerable.Range(1, 10).ToList(), 4);

        Assert.Equal([[1, 2, 3, 4], [5, 6, 7, 8], [9, 10]], batches);
        Assert.Throws<ArgumentOutOfRangeException>(() => BatchPartitioner.Partition(new[] { 1 }, 0));
        Assert.Throws<ArgumentNullException>(() => BatchPartitioner.Partition<int>(null!, 1));
    }

    [Fact]
    public void ResolveAvailablePathPrefersAnExistingPrimaryThenTheFallback()
    {
        // The primary path's surrounding spaces are trimmed, and the trimmed value is what gets
        // checked and returned.
        var settings = new DesktopClientSettings { PrimaryDrsPath = " primary ", FallbackDrsPath = "fallback" };

        Assert.Equal("primary", DrsSourcePathResolver.ResolveAvailablePath(settings, path => true));
        Assert.Equal("fallback", DrsSourcePathResolver.ResolveAvailablePath(settings, path => path == "fallback"));
        Assert.Null(DrsSourcePathResolver.ResolveAvailablePath(settings, path => false));
    }
}
