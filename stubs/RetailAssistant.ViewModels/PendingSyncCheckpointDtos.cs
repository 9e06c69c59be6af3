// Stand-in for the RetailAssistant server's contract library (RetailAssistant.ViewModels), which
// cannot be had here: the store's shared pending-sync checkpoints, as PendingSyncState reads and
// writes them.
namespace RetailAssistant.ViewModels.Api;

public sealed class PendingSyncCheckpointStateDto
{
    public List<PendingSyncCheckpointDto>? Checkpoints { get; set; }
}

public sealed class PendingSyncCheckpointDto
{
    public string? Table { get; set; }
    public int SchemaVersion { get; set; }
    public long Generation { get; set; }
    public long Revision { get; set; }
    public DateTime? LastModifiedUtc { get; set; }
    public string? LastNaturalKey { get; set; }
    public bool? NullPhaseComplete { get; set; }
    public string? NullPhaseColumn { get; set; }
    public string? RoverLastNaturalKey { get; set; }
    public bool? RoverComplete { get; set; }
}
