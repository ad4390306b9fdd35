// Stand-in for the Multiformats.Address package (not served here): the Multiaddress members
// LibP2pNetworkAdapter uses, for /ip4|ip6|dns/<host>/tcp/<port>[/p2p/<PeerId>] addresses.
namespace Multiformats.Address;

/// <summary>
/// A p2p value is kept as any non-empty text and never decoded as a peer-id multihash, and any
/// protocol outside these five is refused.
/// </summary>
public sealed class Multiaddress
{
    private static readonly HashSet<string> HostProtocols = ["ip4", "ip6", "dns", "dns4", "dns6"];
    private readonly List<(string Protocol, string Value)> _parts;

    private Multiaddress(List<(string Protocol, string Value)> parts) => _parts = parts;

    public string Host => _parts.First(p => HostProtocols.Contains(p.Protocol)).Value;
    public int Port => int.Parse(_parts.First(p => p.Protocol == "tcp").Value);
    public string? PeerId => _parts.FirstOrDefault(p => p.Protocol == "p2p").Value;

    public static Multiaddress Decode(string address)
    {
        var tokens = address.Split('/');
        if (tokens.Length < 5 || tokens[0] != "" || tokens.Length % 2 == 0)
            throw new FormatException($"Invalid multiaddress: {address}");

        var parts = new List<(string, string)>();
        for (var i = 1; i < tokens.Length; i += 2)
        {
            var (protocol, value) = (tokens[i], tokens[i + 1]);
            var valid = protocol switch
            {
                "ip4" => System.Net.IPAddress.TryParse(value, out var v4) && v4.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork,
                "ip6" => System.Net.IPAddress.TryParse(value, out var v6) && v6.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6,
                "dns" or "dns4" or "dns6" or "p2p" => value.Length > 0,
                "tcp" => ushort.TryParse(value, out _),
                _ => false
            };
            if (!valid)
                throw new FormatException($"Invalid multiaddress: {address}");
            parts.Add((protocol, value));
        }

        if (!HostProtocols.Contains(parts[0].Item1) || parts[1].Item1 != "tcp")
            throw new FormatException($"Multiaddress must start with a host and a TCP port: {address}");
        return new Multiaddress(parts);
    }

    public override string ToString() => string.Concat(_parts.Select(p => $"/{p.Protocol}/{p.Value}"));
}
