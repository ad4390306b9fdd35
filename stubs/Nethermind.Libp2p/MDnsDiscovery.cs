// Stand-in for Nethermind.Libp2p's mDNS discovery (not served here). Instead of mDNS it sends the
// addresses the local peer listens on (with /p2p/<PeerId>) every two seconds to a UDP multicast
// group of its own on the local link, listens there for other peers' announcements, and dials each
// newly announced address once through the local peer that the same factory made. Only the peer
// with the lower PeerId dials, so two peers that find each other open one connection, not two.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Multiformats.Address;
using Nethermind.Libp2p.Core;

namespace Nethermind.Libp2p.Protocols;

public sealed class MDnsDiscoveryProtocol(IPeerFactory peerFactory)
{
    private static readonly IPEndPoint Group = new(IPAddress.Parse("239.255.42.99"), 47099);

    /// <summary>
    /// Starts announcing and listening until the token is cancelled. The announcement carries the
    /// ports the local peer bound, which differ from localAddresses where those ask for port 0.
    /// </summary>
    public Task StartDiscoveryAsync(Multiaddress[] localAddresses, CancellationToken token = default)
    {
        var peer = ((PeerFactory)peerFactory).Latest;
        var self = peer.Identity.PeerId.ToString();
        var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, Group.Port));
        udp.JoinMulticastGroup(Group.Address);
        token.Register(udp.Dispose);
        var announcement = Encoding.UTF8.GetBytes(string.Join('\n', peer.BoundAddresses.Select(a => $"{a}/p2p/{self}")));
        return Task.WhenAll(AnnounceAsync(udp, announcement, token), ListenAsync(udp, peer, self, token));
    }

    private static async Task AnnounceAsync(UdpClient udp, byte[] announcement, CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            do
            {
                try
                {
                    await udp.SendAsync(announcement, Group, token).ConfigureAwait(false);
                }
                catch (SocketException)
                {
                    // No route for multicast yet; the next tick tries again.
                }
            }
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false));
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
        }
    }

    private static async Task ListenAsync(UdpClient udp, LocalPeer peer, string self, CancellationToken token)
    {
        var dialled = new HashSet<string>();
        while (!token.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await udp.ReceiveAsync(token).ConfigureAwait(false);
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
                return;
            }

            foreach (var line in Encoding.UTF8.GetString(received.Buffer).Split('\n'))
            {
                // A peer listening on every interface is dialled at the address it announced from.
                var text = line.Replace("/ip4/0.0.0.0/", $"/ip4/{received.RemoteEndPoint.Address}/");
                Multiaddress address;
                try
                {
                    address = Multiaddress.Decode(text);
                }
                catch (FormatException)
                {
                    continue;
                }
                if (address.PeerId is null || string.CompareOrdinal(self, address.PeerId) >= 0 || !dialled.Add(text))
                    continue;
                try
                {
                    await peer.DialAsync(address, token).WaitAsync(TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
                }
                catch (Exception) when (!token.IsCancellationRequested)
                {
                    // Unreachable from here (another host's loopback address, say): the address stays dialled.
                }
            }
        }
    }
}
