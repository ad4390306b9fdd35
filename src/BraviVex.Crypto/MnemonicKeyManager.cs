/*
 * Turns a BIP39 mnemonic into a post-quantum identity. NBitcoin derives a BIP39 seed from the
 * mnemonic and optional passphrase. Two HKDF-SHA256 calls with different info strings split that
 * seed into separate 32-byte seeds, and the injected PostQuantumKeyManager expands them into the
 * signing and encryption key pairs. The intermediate seeds are zeroed after use.
 */
using System.Security.Cryptography;
using System.Text;

namespace BraviVex.Crypto;

/// <summary>
/// Manages deterministic key generation from BIP39 mnemonics.
/// Uses HKDF for domain separation to derive independent keys for ML-DSA-65 and ML-KEM-768.
/// </summary>
public sealed class MnemonicKeyManager
{
    private readonly PostQuantumKeyManager _pqKeyManager;

    /// <summary>
    /// Changing the salt or either info string changes every key derived from existing mnemonics.
    /// </summary>
    private const string HKDF_SALT = "BraviVex-v1-PQ-Keys";
    private const string HKDF_INFO_ML_DSA = "BRAVIVEX_ML_DSA_65";
    private const string HKDF_INFO_ML_KEM = "BRAVIVEX_ML_KEM_768";

    public MnemonicKeyManager(PostQuantumKeyManager pqKeyManager)
    {
        _pqKeyManager = pqKeyManager ?? throw new ArgumentNullException(nameof(pqKeyManager));
    }

    /// <summary>
    /// Generate a 12-word BIP39 mnemonic phrase (128-bit entropy).
    /// </summary>
    public NBitcoin.Mnemonic GenerateMnemonic(int wordCount = 12)
    {
        // Any other count throws ArgumentException before NBitcoin is reached.
        var wordCountEnum = wordCount switch
        {
            12 => NBitcoin.WordCount.Twelve,
            15 => NBitcoin.WordCount.Fifteen,
            18 => NBitcoin.WordCount.Eighteen,
            21 => NBitcoin.WordCount.TwentyOne,
            24 => NBitcoin.WordCount.TwentyFour,
            _ => throw new ArgumentException("Word count must be 12, 15, 18, 21, or 24", nameof(wordCount))
        };

        return new NBitcoin.Mnemonic(NBitcoin.Wordlist.English, wordCountEnum);
    }

    /// <summary>
    /// Derive deterministic PQ keypairs from mnemonic + optional passphrase.
    /// Same mnemonic + passphrase always produces the same keypairs.
    /// </summary>
    public IdentityKeyPair DeriveKeyPairFromMnemonic(NBitcoin.Mnemonic mnemonic, string? passphrase = null)
    {
        if (mnemonic is null)
            throw new ArgumentNullException(nameof(mnemonic));

        // A null and an empty passphrase give the same seed, and both leave HasPassphrase false.
        var bip39Seed = mnemonic.DeriveSeed(passphrase ?? string.Empty);

        try
        {
            // The distinct info strings make the two seeds independent, so the signing and
            // encryption keys share no derived material.
            var mlDsaSeed = DeriveKeySeedWithHKDF(bip39Seed, HKDF_INFO_ML_DSA);
            var mlKemSeed = DeriveKeySeedWithHKDF(bip39Seed, HKDF_INFO_ML_KEM);

            var (mlDsaPublicKey, mlDsaPrivateKey) = _pqKeyManager.GenerateMlDsaKeyPair(mlDsaSeed);
            var (mlKemPublicKey, mlKemPrivateKey) = _pqKeyManager.GenerateMlKemKeyPair(mlKemSeed);

            CryptographicOperations.ZeroMemory(mlDsaSeed);
            CryptographicOperations.ZeroMemory(mlKemSeed);
            CryptographicOperations.ZeroMemory(bip39Seed);

            // The keys repeat for the same inputs, but Id and CreatedAt are new on every call, so
            // repeated derivations differ in those fields.
            return new IdentityKeyPair
            {
                Id = Guid.NewGuid(),
                SigningPublicKey = mlDsaPublicKey,
                SigningPrivateKey = mlDsaPrivateKey,
                EncryptionPublicKey = mlKemPublicKey,
                EncryptionPrivateKey = mlKemPrivateKey,
                CreatedAt = DateTimeOffset.UtcNow,
                Mnemonic = new MnemonicMetadata
                {
                    IsMnemonicDerived = true,
                    HasPassphrase = !string.IsNullOrEmpty(passphrase),
                    Created = DateTime.UtcNow,
                    EncryptedMnemonic = null
                }
            };
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bip39Seed);
        }
    }

    /// <summary>
    /// Validate a mnemonic phrase (checks checksum and word validity).
    /// </summary>
    public bool ValidateMnemonic(string phrase)
    {
        // Blank input, unknown words or a bad checksum all give false; any exception from NBitcoin
        // is swallowed.
        if (string.IsNullOrWhiteSpace(phrase))
            return false;

        try
        {
            var mnemonic = new NBitcoin.Mnemonic(phrase, NBitcoin.Wordlist.English);
            return mnemonic.IsValidChecksum;
        }
        catch
        {
            return false;
        }
    }

    private static byte[] DeriveKeySeedWithHKDF(byte[] bip39Seed, string info)
    {
        // Only the first 32 bytes of the BIP39 seed feed HKDF as input key material, and that copy
        // is zeroed after derivation.
        var ikm = bip39Seed.AsSpan(0, 32).ToArray();
        var salt = Encoding.UTF8.GetBytes(HKDF_SALT);
        var infoBytes = Encoding.UTF8.GetBytes(info);

        using var hkdf = new HKDF(HashAlgorithmName.SHA256, ikm, salt);
        var okm = new byte[32];
        // The info string is what separates the ML-DSA and ML-KEM outputs; the 32-byte okm goes
        // back to the caller, which zeroes it after key generation.
        hkdf.DeriveKey(infoBytes, okm, ReadOnlySpan<byte>.Empty);

        CryptographicOperations.ZeroMemory(ikm);
        return okm;
    }
}
