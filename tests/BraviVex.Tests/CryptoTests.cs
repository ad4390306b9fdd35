/*
 * Checks the keystore round trip, mnemonic derivation and storage, and MessageCrypto's encryption
 * to several recipients along with its signature, tamper and timestamp checks. Every key pair is
 * freshly generated inside its test.
 */
using System.Security.Cryptography;
using BraviVex.Crypto;

namespace BraviVex.Tests;

public class CryptoTests
{
    [Fact]
    public void KeystoreStoresAndLoadsKeyPairAndRefusesWrongPassword()
    {
        var home = TestHome.Create();
        var keyManager = new KeyManager();
        var keyPair = keyManager.GenerateIdentityKeyPair();
        // 1952 and 1184 bytes are the ML-DSA-65 and ML-KEM-768 public-key sizes, so these pin the
        // parameter sets the key manager uses.
        Assert.Equal(1952, keyPair.SigningPublicKey.Length);
        Assert.Equal(1184, keyPair.EncryptionPublicKey.Length);
        var path = Path.Combine(home, "keystore");

        keyManager.StoreKeyPair(keyPair, path, "correct horse");
        var loaded = keyManager.LoadKeyPair(path, "correct horse");

        Assert.Equal(keyPair.SigningPrivateKey, loaded.SigningPrivateKey);
        Assert.Equal(keyPair.EncryptionPrivateKey, loaded.EncryptionPrivateKey);
        // A wrong password must surface as a CryptographicException or a subclass, never as wrong
        // keys.
        Assert.ThrowsAny<CryptographicException>(() => keyManager.LoadKeyPair(path, "wrong"));
        // No .lock file may be left beside the keystore once storing and loading have finished.
        Assert.False(File.Exists(path + ".lock"));
        // Two key pairs alone give ML-KEM no secret both sides could derive.
        Assert.Throws<NotSupportedException>(() =>
            keyManager.DeriveSharedSecret(keyPair.EncryptionPrivateKey, loaded.EncryptionPublicKey));
    }

    [Fact]
    public void MnemonicDerivesSameKeysAndSurvivesKeystore()
    {
        var home = TestHome.Create();
        var mnemonicKeys = new MnemonicKeyManager(new PostQuantumKeyManager());
        var mnemonic = mnemonicKeys.GenerateMnemonic();
        // An arbitrary sentence of words must fail validation.
        Assert.True(mnemonicKeys.ValidateMnemonic(mnemonic.ToString()));
        Assert.False(mnemonicKeys.ValidateMnemonic("not a real mnemonic phrase"));

        // Derivation is deterministic: the same mnemonic gives equal public keys both times, while
        // adding a passphrase changes the signing key.
        var first = mnemonicKeys.DeriveKeyPairFromMnemonic(mnemonic);
        var second = mnemonicKeys.DeriveKeyPairFromMnemonic(mnemonic);
        Assert.Equal(first.SigningPublicKey, second.SigningPublicKey);
        Assert.Equal(first.EncryptionPublicKey, second.EncryptionPublicKey);
        Assert.NotEqual(first.SigningPublicKey, mnemonicKeys.DeriveKeyPairFromMnemonic(mnemonic, "passphrase").SigningPublicKey);

        var keyManager = new KeyManager();
        var path = Path.Combine(home, "keystore");
        // The keystore holds the mnemonic beside the key pair, and loading must return both, the
        // mnemonic non-null.
        keyManager.StoreKeyPairWithMnemonic(first, mnemonic, path, "pw-1");
        var (loaded, loadedMnemonic) = keyManager.LoadKeyPairWithMnemonic(path, "pw-1");
        Assert.Equal(first.SigningPublicKey, loaded.SigningPublicKey);
        Assert.Equal(mnemonic.ToString(), loadedMnemonic!.ToString());
    }

    [Fact]
    public void MessageEncryptsForTwoRecipientsAndDetectsTampering()
    {
        var keyManager = new KeyManager();
        var crypto = new MessageCrypto();
        var sender = keyManager.GenerateIdentityKeyPair();
        var alice = keyManager.GenerateIdentityKeyPair();
        var bob = keyManager.GenerateIdentityKeyPair();
        var eve = keyManager.GenerateIdentityKeyPair();
        var message = new PlaintextMessage
        {
            Subject = "Hello",
            Body = "Grüße",
            Attachments = [new Attachment { Filename = "a.bin", ContentType = "application/octet-stream", Data = [1, 2, 3] }]
        };

        // Recipients are given as two parallel lists, encryption keys and signing keys, both in
        // the order alice then bob.
        var encrypted = crypto.Encrypt(message, sender,
            [alice.EncryptionPublicKey, bob.EncryptionPublicKey], [alice.SigningPublicKey, bob.SigningPublicKey]);

        Assert.True(crypto.VerifySignature(encrypted));
        Assert.True(crypto.ValidateTimestamp(encrypted));
        // Both recipients must recover the same subject, the non-ASCII body and the attachment
        // bytes from one ciphertext.
        foreach (var recipient in new[] { alice, bob })
        {
            var decrypted = crypto.Decrypt(encrypted, recipient);
            Assert.Equal("Grüße", decrypted.Body);
            Assert.Equal("Hello", decrypted.Subject);
            Assert.Equal(new byte[] { 1, 2, 3 }, decrypted.Attachments.Single().Data);
        }
        // eve is not a recipient, so decrypting must fail with a cryptographic error.
        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt(encrypted, eve));

        // Cloning leaves the original body intact. Flipping the low bit of the first ciphertext
        // byte, with every other field copied, must break both the signature check and decryption.
        var tamperedBody = (byte[])encrypted.EncryptedBody.Clone();
        tamperedBody[0] ^= 1;
        var tampered = new EncryptedMessage
        {
            Id = encrypted.Id, SenderSigningKey = encrypted.SenderSigningKey, SenderEncryptionKey = encrypted.SenderEncryptionKey,
            Recipients = encrypted.Recipients, EncryptedBody = tamperedBody, Nonce = encrypted.Nonce,
            TimestampMs = encrypted.TimestampMs, Signature = encrypted.Signature
        };
        Assert.False(crypto.VerifySignature(tampered));
        Assert.ThrowsAny<CryptographicException>(() => crypto.Decrypt(tampered, alice));

        // Only the timestamp moves, ten minutes back, and the signature is not remade; just
        // ValidateTimestamp is asserted on this copy.
        var old = new EncryptedMessage
        {
            Id = encrypted.Id, SenderSigningKey = encrypted.SenderSigningKey, SenderEncryptionKey = encrypted.SenderEncryptionKey,
            Recipients = encrypted.Recipients, EncryptedBody = encrypted.EncryptedBody, Nonce = encrypted.Nonce,
            TimestampMs = DateTimeOffset.UtcNow.AddMinutes(-10).ToUnixTimeMilliseconds(), Signature = encrypted.Signature
        };
        Assert.False(crypto.ValidateTimestamp(old));
    }
}
