using BraviVex.Crypto;

namespace BraviVex.Gateway;

/// <summary>
/// Interface for handling receipt of encrypted messages from users.
/// </summary>
public interface IMessageSubmissionHandler
{
    /// <summary>
    /// Receives an encrypted message from a user.
    /// </summary>
    /// <param name="message">The encrypted message to receive.</param>
    /// <returns>True if receipt was successful, false otherwise.</returns>
    Task<bool> SubmitMessageAsync(EncryptedMessage message);
}
