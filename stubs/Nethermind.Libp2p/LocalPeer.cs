// Stand-in for Nethermind.Libp2p (not served here): a local peer that listens and dials over plain
// TCP. Each connection starts with both sides sending their PeerId; after that it carries
// length-prefixed frames for the pubsub router. Payloads are end-to-end encrypted and signed by
// the application, so the transport adds no security of its own.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Multiformats.Address;

namespace Nethermind.Libp2p.Core;

/// <summary>
/// Keeps one connection per remote peer id, made by listening or by dialling, and a newer
/// connection to the same id closes the older one. Each read loop raises FrameReceived for every
/// frame, and an ending loop removes only its own connection from the map.
/// </summary>
public interface IPeerFactory
{
    ILocalPeer Create(Identity identity);
}

public interface ILocalPeer
{
    Identity Identity { get; }
    Task StartListenAsync(Multiaddress[] addresses, CancellationToken token = default);
    Task DialAsync(Multiaddress address, CancellationToken token = default);
}

internal sealed class PeerFactory : IPeerFactory, IDisposable
{
    private readonly List<LocalPeer> _peers = new();

    /// <summary>The local peer made last.</summary>
    internal LocalPeer Latest
    {
        get
        {
            lock (_peers) return _peers[^1];
        }
    }

    public ILocalPeer Create(Identity identity)
    {
        var peer = new LocalPeer(identity);
        lock (_peers) _peers.Add(peer);
        return peer;
    }

    public void Dispose()
    {
        lock (_peers) _peers.ForEach(p => p.Dispose());
    }
}

internal sealed class LocalPeer(Identity identity) : ILocalPeer, IDisposable
{
    private readonly ConcurrentDictionary<string, Connection> _connections = new();
    private readonly List<TcpListener> _listeners = new();
    private readonly CancellationTokenSource _stopping = new();

    public Identity Identity { get; } = identity;

    /// <summary>The addresses listened on, with the port each listener bound.</summary>
    internal List<string> BoundAddresses { get; } = new();

    /// <summary>Raised for every frame a connected peer sends.</summary>
    public event Action<Connection, byte[]>? FrameReceived;

    public Task StartListenAsync(Multiaddress[] addresses, CancellationToken token = default)
    {
        foreach (var address in addresses)
        {
            var listener = new TcpListener(IPAddress.Parse(address.Host), address.Port);
            listener.Start();
            _listeners.Add(listener);
            var bound = (IPEndPoint)listener.LocalEndpoint;
            BoundAddresses.Add($"/{(bound.AddressFamily == AddressFamily.InterNetworkV6 ? "ip6" : "ip4")}/{address.Host}/tcp/{bound.Port}");
            _ = AcceptLoopAsync(listener);
        }
        return Task.CompletedTask;
    }

    public async Task DialAsync(Multiaddress address, CancellationToken token = default)
    {
        if (address.PeerId != null && _connections.ContainsKey(address.PeerId))
            return;

        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(address.Host, address.Port, token).ConfigureAwait(false);
            // The remote id is taken just as the other side states it; no key proves it, unlike a
            // libp2p security handshake.
            var remote = await HandshakeAsync(client, token).ConfigureAwait(false);
            if (address.PeerId != null && remote != address.PeerId)
                throw new InvalidOperationException($"Dialled {address.PeerId} but reached {remote}");
            Attach(remote, client);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Sends a frame to every connection except one.</summary>
    public void Broadcast(byte[] frame, Connection? except)
    {
        foreach (var connection in _connections.Values.Where(c => c != except))
            connection.Send(frame);
    }

    private async Task AcceptLoopAsync(TcpListener listener)
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(_stopping.Token).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(10));
                    Attach(await HandshakeAsync(client, timeout.Token).ConfigureAwait(false), client);
                }
                catch
                {
                    client.Dispose();
                }
            });
        }
    }

    private async Task<string> HandshakeAsync(TcpClient client, CancellationToken token)
    {
        var stream = client.GetStream();
        await Connection.WriteFrameAsync(stream, Encoding.UTF8.GetBytes(Identity.PeerId.ToString()), token).ConfigureAwait(false);
        return Encoding.UTF8.GetString(await Connection.ReadFrameAsync(stream, token).ConfigureAwait(false));
    }

    private void Attach(string remotePeerId, TcpClient client)
    {
        var connection = new Connection(remotePeerId, client);
        if (_connections.TryGetValue(remotePeerId, out var old))
            old.Dispose();
        _connections[remotePeerId] = connection;
        _ = connection.ReadLoopAsync(frame => FrameReceived?.Invoke(connection, frame), _stopping.Token)
            .ContinueWith(_ => _connections.TryRemove(new KeyValuePair<string, Connection>(remotePeerId, connection)), TaskScheduler.Default);
    }

    public void Dispose()
    {
        _stopping.Cancel();
        _listeners.ForEach(l => l.Stop());
        foreach (var connection in _connections.Values)
            connection.Dispose();
    }
}

internal sealed class Connection(string remotePeerId, TcpClient client) : IDisposable
{
    private const int MaxFrameBytes = 16 * 1024 * 1024;
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public string RemotePeerId { get; } = remotePeerId;

    public void Send(byte[] frame) => _ = SendAsync(frame);

    private async Task SendAsync(byte[] frame)
    {
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await WriteFrameAsync(client.GetStream(), frame, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            Dispose();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task ReadLoopAsync(Action<byte[]> onFrame, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
                onFrame(await ReadFrameAsync(client.GetStream(), token).ConfigureAwait(false));
        }
        catch
        {
            Dispose();
        }
    }

    public static async Task WriteFrameAsync(Stream stream, byte[] frame, CancellationToken token)
    {
        var length = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, frame.Length);
        await stream.WriteAsync(length, token).ConfigureAwait(false);
        await stream.WriteAsync(frame, token).ConfigureAwait(false);
    }

    public static async Task<byte[]> ReadFrameAsync(Stream stream, CancellationToken token)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, token).ConfigureAwait(false);
        var size = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(length);
        if (size < 0 || size > MaxFrameBytes)
            throw new InvalidDataException("Frame too large");
        var frame = new byte[size];
        await stream.ReadExactlyAsync(frame, token).ConfigureAwait(false);
        return frame;
    }

    public void Dispose() => client.Dispose();
}
