/*
 * Wraps IPC messages for exchange between two endpoints, which each hold their own key pair and
 * the other's public key. A sender signs a message with the local key, then encrypts its JSON
 * under a symmetric key derived from both public keys plus the agreement with the remote key,
 * producing a random nonce followed by the ciphertext. A receiver decrypts, checks the signature
 * against the remote public key, and calls ValidateMessage to reject stale, future-dated or
 * repeated messages. The nonce cache used by that check is shared with a timer that prunes old
 * entries every minute.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using NSec.Cryptography;

namespace BraviVex.SecureIPC
{
    /// <summary>
    /// Manages signed and encrypted communication between IPC endpoints
    /// </summary>
    public sealed class SecureChannel : IDisposable
    {
        private readonly IpcKeyPair _localKeyPair;
        /// <summary>
        /// The caller's array reference is stored as is and used for both signature checks and key
        /// derivation.
        /// </summary>
        private readonly byte[] _remotePublicKey;
        /// <summary>
        /// Maps each accepted message nonce to the message's own timestamp, not to the time it was
        /// received.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _seenNonces;
        private readonly Timer _nonceCleanupTimer;
        /// <summary>
        /// This must stay well above MaxMessageAgeSeconds: a pruned nonce is already too old to
        /// pass the timestamp check again.
        /// </summary>
        private const int MaxNonceAgeSeconds = 300; // 5 minutes
        private const int MaxNonceCacheSize = 10000;
        private const int MaxMessageAgeSeconds = 30; // 30 seconds

        public SecureChannel(IpcKeyPair localKeyPair, byte[] remotePublicKey)
        {
            _localKeyPair = localKeyPair ?? throw new ArgumentNullException(nameof(localKeyPair));
            _remotePublicKey = remotePublicKey ?? throw new ArgumentNullException(nameof(remotePublicKey));
            _seenNonces = new ConcurrentDictionary<string, DateTime>();
            // The first pruning runs one minute after construction and then every minute, on a
            // pool thread that runs alongside ValidateMessage.
            _nonceCleanupTimer = new Timer(CleanupExpiredNonces, null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Signs an IPC message with the local private key
        /// </summary>
        public void SignMessage(IpcMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            var dataToSign = message.GetDataToSign();
            message.Signature = _localKeyPair.Sign(dataToSign);
        }

        /// <summary>
        /// Verifies the signature of an IPC message against the remote public key
        /// </summary>
        public bool VerifySignature(IpcMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // Unsigned messages give false rather than an exception, so callers can treat them
            // like a bad signature.
            if (message.Signature == null || message.Signature.Length == 0)
                return false;

            var dataToSign = message.GetDataToSign();
            return IpcKeyPair.Verify(_remotePublicKey, dataToSign, message.Signature);
        }

        /// <summary>
        /// Encrypts an IPC message using XChaCha20-Poly1305
        /// Returns: Nonce (24 bytes) + Ciphertext + Authentication Tag (16 bytes)
        /// </summary>
        public byte[] EncryptMessage(IpcMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // Only null is refused here; the signature is carried inside the encrypted JSON, so it
            // has to be set before serializing.
            if (message.Signature == null)
                throw new InvalidOperationException("Message must be signed before encryption");

            // Serialize message to JSON
            var json = message.ToJson();
            var plaintext = Encoding.UTF8.GetBytes(json);

            // Create AEAD algorithm instance
            var aead = AeadAlgorithm.XChaCha20Poly1305;

            // Generate random nonce (24 bytes for XChaCha20)
            var nonce = new byte[aead.NonceSize];
            // Every call uses a fresh random nonce under the same derived key.
            RandomNumberGenerator.Fill(nonce);

            // Derive shared secret from keys
            var sharedKey = DeriveSharedKey(_remotePublicKey);

            // Import key into NSec
            using var key = Key.Import(aead, sharedKey, KeyBlobFormat.RawSymmetricKey);

            // Encrypt with AEAD
            var ciphertext = aead.Encrypt(key, nonce, associatedData: null, plaintext);

            // Clear sensitive key material
            Array.Clear(sharedKey);

            // Combine: nonce + ciphertext (includes auth tag)
            var result = new byte[nonce.Length + ciphertext.Length];
            Array.Copy(nonce, 0, result, 0, nonce.Length);
            Array.Copy(ciphertext, 0, result, nonce.Length, ciphertext.Length);

            return result;
        }

        /// <summary>
        /// Decrypts an IPC message
        /// Expects: Nonce (24 bytes) + Ciphertext + Authentication Tag (16 bytes)
        /// </summary>
        public IpcMessage DecryptMessage(byte[] encryptedData)
        {
            if (encryptedData == null)
                throw new ArgumentNullException(nameof(encryptedData));

            var aead = AeadAlgorithm.XChaCha20Poly1305;

            // Validate minimum length
            if (encryptedData.Length < aead.NonceSize)
                throw new ArgumentException("Encrypted data too short to contain nonce");

            // Extract nonce and ciphertext
            var nonce = new byte[aead.NonceSize];
            Array.Copy(encryptedData, 0, nonce, 0, aead.NonceSize);

            var ciphertext = new byte[encryptedData.Length - aead.NonceSize];
            Array.Copy(encryptedData, aead.NonceSize, ciphertext, 0, ciphertext.Length);

            // Derive shared secret from keys
            var sharedKey = DeriveSharedKey(_remotePublicKey);

            // Import key into NSec
            using var key = Key.Import(aead, sharedKey, KeyBlobFormat.RawSymmetricKey);

            // Decrypt with AEAD
            byte[]? plaintext;
            // Whatever the failure (a null result, a CryptographicException or any other error),
            // the caller always sees InvalidOperationException, and the key bytes are cleared on
            // each path before it is thrown.
            try
            {
                plaintext = aead.Decrypt(key, nonce, associatedData: null, ciphertext);
                if (plaintext == null)
                {
                    Array.Clear(sharedKey);
                    throw new InvalidOperationException("Failed to decrypt message - authentication failed");
                }
            }
            catch (CryptographicException ex)
            {
                Array.Clear(sharedKey);
                throw new InvalidOperationException("Failed to decrypt message - authentication failed", ex);
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                Array.Clear(sharedKey);
                throw new InvalidOperationException($"Failed to decrypt message: {ex.Message}", ex);
            }

            // Clear sensitive key material
            Array.Clear(sharedKey);

            // Deserialize message
            var json = Encoding.UTF8.GetString(plaintext);
            return IpcMessage.FromJson(json);
        }

        /// <summary>
        /// Validates a message for replay attacks and temporal constraints
        /// </summary>
        public bool ValidateMessage(IpcMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            // Check timestamp
            var now = DateTime.UtcNow;
            // Math.Abs rejects both directions: a timestamp 40 seconds old fails, and so does one
            // 40 seconds in the future, while 20 seconds either way passes.
            if (Math.Abs((now - message.Timestamp).TotalSeconds) > MaxMessageAgeSeconds)
                return false;

            // Check if nonce was already seen
            if (_seenNonces.ContainsKey(message.Nonce))
                return false;

            // If cache is getting too large, do cleanup before adding new nonce
            if (_seenNonces.Count >= MaxNonceCacheSize)
            {
                // Pruning drops only entries more than 300 seconds old, so the count can still be
                // at or above the limit afterwards.
                CleanupExpiredNonces(null);
            }

            // Add nonce to cache
            return _seenNonces.TryAdd(message.Nonce, message.Timestamp);
        }

        /// <summary>
        /// Gets nonce cache statistics for monitoring
        /// </summary>
        public (int CacheSize, int MaxCacheSize) GetNonceStats()
        {
            return (_seenNonces.Count, MaxNonceCacheSize);
        }

        private void CleanupExpiredNonces(object? state)
        {
            var cutoff = DateTime.UtcNow.AddSeconds(-MaxNonceAgeSeconds);
            // The list is built first so that entries are removed after the enumeration ends, not
            // during it.
            var expiredKeys = _seenNonces
                .Where(kvp => kvp.Value < cutoff)
                .Select(kvp => kvp.Key)
                .ToList();

            foreach (var key in expiredKeys)
            {
                _seenNonces.TryRemove(key, out _);
            }
        }

        /// <summary>
        /// Derives a symmetric key by X25519 agreement with the remote key, bound to both public keys
        /// </summary>
        private byte[] DeriveSharedKey(byte[] remotePublicKey)
        {
            var localPublicKey = _localKeyPair.PublicKey;

            // Combine keys in a deterministic order (min, max)
            byte[] firstKey, secondKey;
            // Ordering the keys makes both endpoints build the same bytes: keys starting 0x05 and
            // 0x09 always give the 0x05 key first, whichever side is local.
            if (CompareBytes(localPublicKey, remotePublicKey) < 0)
            {
                firstKey = localPublicKey;
                secondKey = remotePublicKey;
            }
            else
            {
                firstKey = remotePublicKey;
                secondKey = localPublicKey;
            }

            var combined = new byte[firstKey.Length + secondKey.Length];
            Array.Copy(firstKey, 0, combined, 0, firstKey.Length);
            Array.Copy(secondKey, 0, combined, firstKey.Length, secondKey.Length);

            // The combined keys go in as the second argument alongside the remote key, so the
            // result depends on both public keys as well as on the agreement.
            return _localKeyPair.AgreeSharedKey(remotePublicKey, combined);
        }

        /// <summary>
        /// Compares bytes unsigned and in order, and where one array is a prefix of the other the
        /// shorter sorts first: [1,2] against [1,2,0] gives -1.
        /// </summary>
        private static int CompareBytes(byte[] a, byte[] b)
        {
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                if (a[i] != b[i])
                    return a[i].CompareTo(b[i]);
            }
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// Disposes of the secure channel and cleans up resources
        /// </summary>
        public void Dispose()
        {
            _nonceCleanupTimer?.Dispose();
            // The channel owns the key pair passed to its constructor and disposes it here, so the
            // caller must not reuse it afterwards.
            _localKeyPair?.Dispose();
        }
    }
}
