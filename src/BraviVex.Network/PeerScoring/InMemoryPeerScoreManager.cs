/*
 * Keeps a reputation score for each peer in a concurrent dictionary and bans peers that forward
 * too many bad messages. RecordGoodForward and RecordBadForward find or create the peer's entry.
 * They update its counters under a lock on that entry and recompute Score from the counters. Only
 * a bad forward can start a ban. A ban's expiry grows with each repeat ban and is lifted lazily
 * when IsBanned, GetBannedPeers or CleanupExpiredBans finds it has passed, which also zeroes the
 * counters. GetScore and GetPeerScore return the stored state without checking expiry.
 */
using System.Collections.Concurrent;
using BraviVex.Network.NetworkValidation;
using Microsoft.Extensions.Logging;

namespace BraviVex.Network.PeerScoring;

/// <summary>
/// In-memory peer scoring implementation.
/// </summary>
public sealed class InMemoryPeerScoreManager : IPeerScoreManager
{
    /// <summary>
    /// Mutable per-peer state, guarded by locking on the instance itself. ToImmutable gives callers
    /// a PeerScore copy instead of the live object.
    /// </summary>
    private sealed class MutablePeerScore
    {
        public string PeerId { get; }
        public int GoodForwards { get; set; }
        public int BadForwards { get; set; }
        public int Score { get; set; }
        public bool IsBanned { get; set; }
        public DateTimeOffset LastActivity { get; set; }
        public DateTimeOffset? BannedAt { get; set; }
        public DateTimeOffset? BanExpiry { get; set; }
        public int BanCount { get; set; }

        public MutablePeerScore(string peerId)
        {
            PeerId = peerId;
            LastActivity = DateTimeOffset.UtcNow;
        }

        public PeerScore ToImmutable()
        {
            return new PeerScore
            {
                PeerId = PeerId,
                GoodForwards = GoodForwards,
                BadForwards = BadForwards,
                Score = Score,
                IsBanned = IsBanned,
                LastActivity = LastActivity,
                BannedAt = BannedAt,
                BanExpiry = BanExpiry,
                BanCount = BanCount
            };
        }
    }

    private readonly ConcurrentDictionary<string, MutablePeerScore> _scores = new();
    private readonly ILogger<InMemoryPeerScoreManager> _logger;
    private readonly int _badForwardPenalty;
    private readonly int _banThreshold;
    private readonly TimeSpan _baseBanDuration;
    /// <summary>
    /// Upper clamp for Score, fixed to 100 in the constructor; the lower clamp is fixed at -100 in
    /// RecalculateScore.
    /// </summary>
    private readonly int _maxScore;

    /// <summary>
    /// Creates a new peer score manager.
    /// </summary>
    public InMemoryPeerScoreManager(
        int badForwardPenalty = 10,
        int banThreshold = -50,
        TimeSpan? baseBanDuration = null,
        ILogger<InMemoryPeerScoreManager>? logger = null)
    {
        _badForwardPenalty = badForwardPenalty;
        _banThreshold = banThreshold;
        _baseBanDuration = baseBanDuration ?? TimeSpan.FromHours(24);
        _maxScore = 100;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<InMemoryPeerScoreManager>.Instance;
    }

    /// <inheritdoc />
    public void RecordGoodForward(string peerId)
    {
        // Under a race GetOrAdd may run the factory more than once, but only one instance is
        // stored and returned to every caller, so all callers lock the same object.
        var score = _scores.GetOrAdd(peerId, _ => new MutablePeerScore(peerId));

        lock (score)
        {
            score.GoodForwards++;
            score.LastActivity = DateTimeOffset.UtcNow;
            RecalculateScore(score);
        }

        _logger.LogTrace("Peer {PeerId} recorded good forward (total: {Good}, score: {Score})",
            peerId, score.GoodForwards, score.Score);
    }

    /// <inheritdoc />
    public void RecordBadForward(string peerId, NetworkRejectionReason reason)
    {
        var score = _scores.GetOrAdd(peerId, _ => new MutablePeerScore(peerId));

        lock (score)
        {
            score.BadForwards++;
            score.LastActivity = DateTimeOffset.UtcNow;
            RecalculateScore(score);

            // Check if should be banned
            if (score.Score <= _banThreshold && !score.IsBanned)
            {
                // Bans happen only on the transition into banned state: a banned peer keeps adding
                // bad forwards without extending its expiry or raising BanCount. With the defaults
                // (penalty 10, threshold -50) and no good forwards, the fifth bad forward gives
                // -50 and bans.
                BanPeer(score);
            }
        }

        _logger.LogDebug("Peer {PeerId} recorded bad forward ({Reason}) - total bad: {Bad}, score: {Score}, banned: {Banned}",
            peerId, reason, score.BadForwards, score.Score, score.IsBanned);
    }

    /// <inheritdoc />
    public int GetScore(string peerId)
    {
        if (_scores.TryGetValue(peerId, out var score))
        {
            lock (score)
            {
                return score.Score;
            }
        }
        // Unknown peers read as score 0 and, in IsBanned, as not banned; lookups never create
        // entries.
        return 0;
    }

    /// <inheritdoc />
    public bool IsBanned(string peerId)
    {
        if (_scores.TryGetValue(peerId, out var score))
        {
            lock (score)
            {
                // Check ban expiry
                if (score.IsBanned && score.BanExpiry.HasValue && score.BanExpiry.Value <= DateTimeOffset.UtcNow)
                {
                    // Expiry is enforced lazily, so an expired ban is lifted the first time it is
                    // queried.
                    UnbanPeer(score);
                }
                return score.IsBanned;
            }
        }
        return false;
    }

    /// <inheritdoc />
    public PeerScore? GetPeerScore(string peerId)
    {
        if (_scores.TryGetValue(peerId, out var score))
        {
            lock (score)
            {
                return score.ToImmutable();
            }
        }
        return null;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetBannedPeers()
    {
        var banned = new List<string>();

        // Enumerating a ConcurrentDictionary does not block writers, so peers added or banned
        // during the loop may or may not be seen.
        foreach (var kvp in _scores)
        {
            lock (kvp.Value)
            {
                if (kvp.Value.IsBanned)
                {
                    // Check expiry
                    if (kvp.Value.BanExpiry.HasValue && kvp.Value.BanExpiry.Value <= DateTimeOffset.UtcNow)
                    {
                        UnbanPeer(kvp.Value);
                        // A peer whose ban has just expired is unbanned and left out of the
                        // result.
                        continue;
                    }
                    banned.Add(kvp.Key);
                }
            }
        }

        return banned.AsReadOnly();
    }

    /// <summary>
    /// Cleans up expired bans.
    /// </summary>
    public void CleanupExpiredBans()
    {
        var now = DateTimeOffset.UtcNow;

        foreach (var kvp in _scores)
        {
            lock (kvp.Value)
            {
                if (kvp.Value.IsBanned && kvp.Value.BanExpiry.HasValue)
                {
                    if (kvp.Value.BanExpiry.Value <= now)
                    {
                        UnbanPeer(kvp.Value);
                    }
                }
            }
        }
    }

    private void RecalculateScore(MutablePeerScore score)
    {
        var newScore = score.GoodForwards - (score.BadForwards * _badForwardPenalty);
        // Example: 5 good and 3 bad with penalty 10 gives 5 - 30 = -25. Good forwards keep
        // counting past the cap, so 200 good and 10 bad still clamps to 100. Because of the -100
        // floor, a threshold below -100 is never reached.
        score.Score = Math.Clamp(newScore, -100, _maxScore);
    }

    private void BanPeer(MutablePeerScore score)
    {
        score.BanCount++;
        score.IsBanned = true;
        score.BannedAt = DateTimeOffset.UtcNow;

        // Exponential backoff: base * 2^(banCount-1)
        var banMultiplier = (long)Math.Pow(2, score.BanCount - 1);
        // BanCount is incremented before this, so the first ban uses multiplier 1. With the
        // 24-hour default, bans 1 to 5 last 24, 48, 96, 192 and 384 hours, and the sixth (768
        // hours) is capped to 30 days.
        var banDuration = TimeSpan.FromTicks(_baseBanDuration.Ticks * banMultiplier);

        // Cap at 30 days
        if (banDuration > TimeSpan.FromDays(30))
        {
            banDuration = TimeSpan.FromDays(30);
        }

        score.BanExpiry = score.BannedAt.Value + banDuration;

        _logger.LogWarning("Peer {PeerId} BANNED (ban #{BanCount}, duration: {Duration}, expires: {Expiry})",
            score.PeerId, score.BanCount, banDuration, score.BanExpiry);
    }

    private void UnbanPeer(MutablePeerScore score)
    {
        _logger.LogInformation("Peer {PeerId} ban expired, resetting score to 0", score.PeerId);
        // Callers hold the entry's lock. BanCount and LastActivity are kept, so the next ban still
        // gets the longer duration.
        score.IsBanned = false;
        score.BannedAt = null;
        score.BanExpiry = null;
        // GoodForwards and BadForwards start again too, or the next recorded forward would recompute
        // Score from the old counters and ban the peer again at once.
        score.GoodForwards = 0;
        score.BadForwards = 0;
        score.Score = 0; // Give a chance to reform
    }
}
