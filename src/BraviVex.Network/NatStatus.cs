namespace BraviVex.Network;

/// <summary>
/// What NAT detection found out about this node's reachability.
/// </summary>
public sealed record NatStatus
{
    public NatType Type { get; init; } = NatType.Unknown;
    public string? ExternalAddress { get; init; }
    public int? ExternalPort { get; init; }
    public DateTimeOffset LastUpdated { get; init; }

    /// <summary>For example "Private (external 198.51.100.7)".</summary>
    public string Description => ExternalAddress is null
        ? $"NAT: {Type}"
        : $"NAT: {Type} (external {ExternalAddress}{(ExternalPort is { } port ? $":{port}" : "")})";
}
