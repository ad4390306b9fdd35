using System.Collections.Generic;
using BraviVex.Network;
using BraviVex.Network.NetworkValidation;

namespace BraviVex.Network.PeerScoring;

/// <summary>
/// Minimal implicit peer scoring for spam-resistant propagation.
/// Good forwards from a peer improve its score; bad forwards reduce it.
/// When a peer's score drops below a threshold, it is banned.
/// </summary>
public interface IPeerScoreManager
{
    /// <summary>Records a good forward from a peer.</summary>
    void RecordGoodForward(string peerId);

    /// <summary>Records a bad forward with a penalty based on rejection reason.</summary>
    /// <param name="peerId">The peer that forwarded the bad message.</param>
    /// <param name="reason">The rejection reason from validation.</param>
    void RecordBadForward(string peerId, NetworkRejectionReason reason);

    /// <summary>Gets the current score for a peer.</summary>
    int GetScore(string peerId);

    /// <summary>Whether a peer is currently banned.</summary>
    bool IsBanned(string peerId);

    /// <summary>Gets the full score state for a peer.</summary>
    PeerScore GetPeerScore(string peerId);

    /// <summary>Gets all currently banned peer IDs.</summary>
    IReadOnlyList<string> GetBannedPeers();

    /// <summary>Removes expired bans.</summary>
    void CleanupExpiredBans();
}
