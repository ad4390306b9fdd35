// Stand-in for Nethermind.Libp2p's pubsub (not served here): messages flood to every connected
// peer, each message id is forwarded once, and a message is delivered on the topics this node
// subscribed to. A node never delivers its own messages back to itself.
using System.Collections.Concurrent;
using System.Text;
using Nethermind.Libp2p.Core;

namespace Nethermind.Libp2p.Protocols.Pubsub;

public interface ITopic
{
    event Action<byte[]>? OnMessage;
    void Publish(byte[] value);
}

public sealed class PubsubRouter : IDisposable
{
    private const int MaxRemembered = 100_000;
    private readonly ConcurrentDictionary<string, Topic> _topics = new();
    private readonly ConcurrentDictionary<Guid, DateTime> _seen = new();
    private LocalPeer? _peer;

    public Task StartAsync(ILocalPeer localPeer, CancellationToken token = default)
    {
        _peer = (LocalPeer)localPeer;
        _peer.FrameReceived += OnFrame;
        return Task.CompletedTask;
    }

    public ITopic GetTopic(string topic, bool subscribe = true)
    {
        var result = _topics.GetOrAdd(topic, name => new Topic(name, this));
        result.Subscribed |= subscribe;
        return result;
    }

    // Frame: 16-byte message id, 2-byte topic length, topic (UTF-8), data.
    internal void Publish(string topic, byte[] data)
    {
        var id = Guid.NewGuid();
        Remember(id);
        var name = Encoding.UTF8.GetBytes(topic);
        byte[] frame = [.. id.ToByteArray(), (byte)(name.Length >> 8), (byte)name.Length, .. name, .. data];
        _peer?.Broadcast(frame, except: null);
    }

    private void OnFrame(Connection from, byte[] frame)
    {
        if (frame.Length < 18 || !Remember(new Guid(frame.AsSpan(0, 16))))
            return;

        _peer?.Broadcast(frame, except: from);
        var nameLength = (frame[16] << 8) | frame[17];
        if (frame.Length < 18 + nameLength)
            return;
        if (_topics.TryGetValue(Encoding.UTF8.GetString(frame, 18, nameLength), out var topic) && topic.Subscribed)
            topic.Deliver(frame[(18 + nameLength)..]);
    }

    /// <summary>False when the id was seen before.</summary>
    private bool Remember(Guid id)
    {
        if (_seen.Count > MaxRemembered)
        {
            var cutoff = DateTime.UtcNow.AddMinutes(-10);
            foreach (var old in _seen.Where(e => e.Value < cutoff))
                _seen.TryRemove(old.Key, out _);
        }
        return _seen.TryAdd(id, DateTime.UtcNow);
    }

    public void Dispose()
    {
        if (_peer != null)
            _peer.FrameReceived -= OnFrame;
    }

    private sealed class Topic(string name, PubsubRouter router) : ITopic
    {
        public bool Subscribed { get; set; }

        public event Action<byte[]>? OnMessage;

        public void Publish(byte[] value) => router.Publish(name, value);

        public void Deliver(byte[] data) => OnMessage?.Invoke(data);
    }
}
