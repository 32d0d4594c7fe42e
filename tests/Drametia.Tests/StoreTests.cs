/*
 * Tests HistoryStore and ResumeStateStore. Both are built without arguments and so work in the
 * test data folder set up by TestEnvironment. They round-trip through that folder: history entries
 * in order and per-direction clearing, and resume state with its verified chunks and deletion.
 */
using Drametia.Models;
using Drametia.Services.Implementation;

namespace Drametia.Tests;

public class StoreTests
{
    /// <summary>
    /// Each entry gets a new TransferId, a fixed TotalBytes of 10 and an empty file list; only
    /// direction and code vary.
    /// </summary>
    private static DownloadHistoryEntry Entry(TransferDirection direction, string code) => new()
    {
        TransferId = Guid.NewGuid(),
        HumanCode = code,
        Direction = direction,
        CompletedAtUtc = DateTimeOffset.UtcNow,
        TotalBytes = 10,
        Files = []
    };

    [Fact]
    public async Task HistoryStore_AppendsNewestFirst_AndClearsOneDirection()
    {
        var store = new HistoryStore();
        // Clearing first removes entries other tests left in the same data folder; otherwise the
        // Single and order asserts would fail.
        await store.ClearAsync(default);
        await store.AppendAsync(Entry(TransferDirection.Sending, "AAAA1111"), default);
        await store.AppendAsync(Entry(TransferDirection.Receiving, "BBBB2222"), default);

        var all = await store.LoadAsync(default);
        // The entry appended last comes first.
        Assert.Equal(new[] { "BBBB2222", "AAAA1111" }, all.Select(e => e.HumanCode));

        await store.ClearDirectionAsync(TransferDirection.Receiving, default);
        Assert.Equal("AAAA1111", Assert.Single(await store.LoadAsync(default)).HumanCode);
    }

    [Fact]
    public async Task ResumeStateStore_RoundTripsVerifiedChunks_AndDeletes()
    {
        var store = new ResumeStateStore();
        var id = Guid.NewGuid();
        var state = new PersistedTransferState
        {
            TransferId = id,
            HumanCode = "CODE1234",
            Direction = TransferDirection.Receiving,
            ChunkSizeBytes = 100,
            TotalBytes = 250,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Files = [new TransferFileState { FileIndex = 0, RelativePath = "a.bin", FileName = "a.bin", TotalSize = 250, VerifiedChunks = [0, 2] }]
        };
        await store.SaveAsync(state, default);

        var back = await store.LoadAsync(id, default);
        Assert.NotNull(back);
        Assert.Equal(new long[] { 0, 2 }, back!.Files[0].VerifiedChunks.Order());
        // Worked: chunk 0 is 100 bytes, and chunk 2 covers bytes 200..249 of the 250, so 50 more
        // gives 150.
        Assert.Equal(150, back.VerifiedBytes); // 100 + el último trozo de 50

        // Delete is synchronous; loading afterwards returns null.
        store.Delete(id);
        Assert.Null(await store.LoadAsync(id, default));
    }
}
