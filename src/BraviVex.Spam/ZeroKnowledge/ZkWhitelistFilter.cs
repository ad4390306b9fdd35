/*
 * Maintains a whitelist of contact addresses as a Merkle tree and classifies senders as
 * Whitelisted or Unknown. RebuildAsync loads the contact book and replaces the tree, creating a
 * new commitment only when an owner key was set beforehand. A sender is trusted if a witness
 * stored for its address verifies against the commitment it arrived with, or if its UTF-8 address
 * is a leaf of the local tree. One lock guards the tree, commitment, owner key and received
 * witnesses, and every read or write of them happens inside it.
 */
using BraviVex.Identity;

namespace BraviVex.Spam.ZeroKnowledge;

public sealed class ZkWhitelistFilter : IWhitelistFilter
{
    private readonly IContactBook _contactBook;
    private readonly object _lock = new();
    private readonly Dictionary<string, (MembershipWitness Witness, WhitelistCommitment Commitment)> _receivedWitnesses = new();
    private MerkleWhitelistTree? _tree;
    private WhitelistCommitment? _commitment;
    private byte[]? _ownerPublicKey;

    public ZkWhitelistFilter(IContactBook contactBook)
    {
        _contactBook = contactBook ?? throw new ArgumentNullException(nameof(contactBook));
    }

    public void SetOwnerPublicKey(byte[] publicKey)
    {
        lock (_lock)
        {
            _ownerPublicKey = publicKey;
        }
    }

    public TrustLevel GetTrustLevel(string senderAddress)
    {
        if (string.IsNullOrEmpty(senderAddress))
        {
            return TrustLevel.Unknown;
        }

        lock (_lock)
        {
            // Witnesses are keyed by the exact address string; verification rehashes that address,
            // so a witness made for another value fails.
            if (_receivedWitnesses.TryGetValue(senderAddress, out (MembershipWitness Witness, WhitelistCommitment Commitment) stored))
            {
                byte[] senderBytes = System.Text.Encoding.UTF8.GetBytes(senderAddress);
                if (MerkleWhitelistTree.VerifyMembership(senderBytes, stored.Witness, stored.Commitment.Root))
                {
                    return TrustLevel.Whitelisted;
                }
            }

            if (_tree != null)
            {
                byte[] senderBytes = System.Text.Encoding.UTF8.GetBytes(senderAddress);
                // A non-null witness means the address is a leaf, which is all this check needs.
                MembershipWitness? witness = _tree.GenerateWitness(senderBytes);
                if (witness != null)
                {
                    return TrustLevel.Whitelisted;
                }
            }
        }

        return TrustLevel.Unknown;
    }

    public TrustLevel GetTrustLevel(byte[] senderSigningKey)
    {
        if (senderSigningKey == null || senderSigningKey.Length == 0)
        {
            return TrustLevel.Unknown;
        }

        // Any exception while deriving the address from the key yields Unknown instead of
        // propagating.
        try
        {
            var senderAddress = new BraviVexAddress(senderSigningKey);
            return GetTrustLevel(senderAddress.Address);
        }
        catch
        {
            return TrustLevel.Unknown;
        }
    }

    public bool MightBeWhitelisted(string senderAddress)
    {
        return GetTrustLevel(senderAddress) is TrustLevel.Whitelisted;
    }

    public bool MightBeWhitelisted(byte[] senderSigningKey)
    {
        return GetTrustLevel(senderSigningKey) is TrustLevel.Whitelisted;
    }

    public async Task RebuildAsync()
    {
        // Contacts are fetched before taking the lock, since a lock statement cannot contain an
        // await.
        IReadOnlyList<Contact> contacts = await _contactBook.GetAllContactsAsync().ConfigureAwait(false);

        lock (_lock)
        {
            if (contacts.Count == 0)
            {
                // An empty contact book drops both tree and commitment, so trust lookups fall back
                // to received witnesses only.
                _tree = null;
                _commitment = null;
                return;
            }

            // Contacts without an address are skipped; more addresses than the tree's fixed size
            // make FromAddresses throw.
            List<string> addresses = [
                .. contacts.Where(c => !string.IsNullOrEmpty(c.Address)).Select(c => c.Address),
            ];

            _tree = MerkleWhitelistTree.FromAddresses(addresses);

            if (_ownerPublicKey != null)
            {
                // Versions count up from the previous commitment: with none yet the first gets 1,
                // the next 2.
                int newVersion = (_commitment?.Version ?? 0) + 1;
                _commitment = new WhitelistCommitment(
                    _tree.Root,
                    _tree.Depth,
                    _ownerPublicKey,
                    DateTimeOffset.UtcNow,
                    newVersion);
            }
        }
    }

    /// <summary>
    /// Membership is decided by exact hash comparison, so no probabilistic error rate is reported.
    /// </summary>
    public double EstimatedFalsePositiveRate => 0.0;

    public int WhitelistCount
    {
        get
        {
            lock (_lock)
            {
                return _tree?.EntryCount ?? 0;
            }
        }
    }

    public WhitelistCommitment? GetCommitment()
    {
        lock (_lock)
        {
            return _commitment;
        }
    }

    public MembershipWitness? GenerateWitness(string contactAddress)
    {
        lock (_lock)
        {
            if (_tree == null || string.IsNullOrEmpty(contactAddress))
            {
                return null;
            }

            byte[] value = System.Text.Encoding.UTF8.GetBytes(contactAddress);
            return _tree.GenerateWitness(value);
        }
    }

    public void StoreReceivedWitness(string recipientAddress, MembershipWitness witness, WhitelistCommitment commitment)
    {
        if (string.IsNullOrEmpty(recipientAddress))
        {
            throw new ArgumentNullException(nameof(recipientAddress));
        }

        lock (_lock)
        {
            // A later witness for the same address replaces the earlier one.
            _receivedWitnesses[recipientAddress] = (witness, commitment);
        }
    }

    public (MembershipWitness Witness, WhitelistCommitment Commitment)? GetStoredWitness(string recipientAddress)
    {
        lock (_lock)
        {
            if (_receivedWitnesses.TryGetValue(recipientAddress, out (MembershipWitness Witness, WhitelistCommitment Commitment) stored))
            {
                return stored;
            }
        }

        return null;
    }

    public bool VerifyMembership(string senderAddress, MembershipWitness witness)
    {
        lock (_lock)
        {
            // Without both a tree and a published commitment there is no root to check against, so
            // the witness is rejected.
            if (_tree == null || _commitment == null)
            {
                return false;
            }

            byte[] senderBytes = System.Text.Encoding.UTF8.GetBytes(senderAddress);
            return MerkleWhitelistTree.VerifyMembership(senderBytes, witness, _commitment.Root);
        }
    }

    /// <summary>
    /// Checks against a caller-supplied commitment and touches no instance state, so it takes no
    /// lock.
    /// </summary>
    public static bool VerifyMembership(string senderAddress, MembershipWitness witness, WhitelistCommitment commitment)
    {
        byte[] senderBytes = System.Text.Encoding.UTF8.GetBytes(senderAddress);
        return MerkleWhitelistTree.VerifyMembership(senderBytes, witness, commitment.Root);
    }
}
