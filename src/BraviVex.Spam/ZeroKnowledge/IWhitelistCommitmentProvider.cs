namespace BraviVex.Spam.ZeroKnowledge;

/// <summary>
/// Interface for providing whitelist commitments for recipients.
/// </summary>
public interface IWhitelistCommitmentProvider
{
    /// <summary>
    /// Gets a whitelist commitment for a recipient.
    /// </summary>
    /// <param name="recipientKeyHash">20-byte recipient key hash.</param>
    /// <returns>Task returning the commitment, or null if not available.</returns>
    Task<WhitelistCommitment?> GetCommitmentAsync(byte[] recipientKeyHash);

    /// <summary>
    /// Stores a whitelist commitment for a recipient.
    /// </summary>
    /// <param name="recipientKeyHash">20-byte recipient key hash.</param>
    /// <param name="commitment">The commitment to store.</param>
    /// <returns>Task.</returns>
    Task StoreCommitmentAsync(byte[] recipientKeyHash, WhitelistCommitment commitment);
}
