/*
 * Resolves a recipient string to signing and encryption public keys, plus optional attention
 * pricing, by trying sources in a fixed order; it returns null when no source yields a usable
 * pair. ResolveAsync normalises the input and splits it at the first '@'. For the local domain it
 * tries a contact name, then ENS, then an exact address lookup and a network identity record.
 * Other domains try ENS and then the parsed full address. Anything that falls through tries a
 * contact name and then ENS. Every contact-book hit goes through GetKeysFromContactAsync, which
 * fills missing keys from the address or the network, and network exceptions are swallowed and
 * treated as not found.
 */
using BraviVex.Identity;
using BraviVex.Network;
using BraviVex.Spam.AttentionMarket;

namespace BraviVex.Gateway;

/// <summary>
/// Resolves recipient keys from the contact book, ENS records or network identity records.
/// Supports EK lookup by email address, contact name, or domain.
/// </summary>
public sealed class ContactBookRecipientResolver : IRecipientResolver
{
    private readonly IContactBook _contactBook;
    private readonly IIdentityResolver _identityResolver;
    /// <summary>
    /// Both this field and _networkAdapter are optional; when either is null, the ENS or network
    /// steps are skipped instead of throwing.
    /// </summary>
    private readonly IEnsResolver? _ensResolver;
    private readonly INetworkAdapter? _networkAdapter;
    /// <summary>
    /// Compared case-insensitively with the text after '@' to choose the local-domain branch; it
    /// defaults to "bravivex.local".
    /// </summary>
    private readonly string _localDomain;

    public ContactBookRecipientResolver(
        IContactBook contactBook,
        IIdentityResolver identityResolver,
        string localDomain = "bravivex.local",
        IEnsResolver? ensResolver = null,
        INetworkAdapter? networkAdapter = null)
    {
        _contactBook = contactBook ?? throw new ArgumentNullException(nameof(contactBook));
        _identityResolver = identityResolver ?? throw new ArgumentNullException(nameof(identityResolver));
        _localDomain = localDomain;
        _ensResolver = ensResolver;
        _networkAdapter = networkAdapter;
    }

    public async Task<RecipientKeys?> ResolveAsync(string address)
    {
        if (string.IsNullOrWhiteSpace(address))
            return null;

        // Normalising first means a bracketed "<name@domain>" splits into "name" and "domain"
        // without stray brackets in either half.
        address = NormalizeAddress(address);
        var atIndex = address.IndexOf('@');

        // atIndex > 0 needs at least one character before '@'. A leading '@' (index 0) or no '@'
        // (-1) goes straight to the name/handle lookup at the end. Because the split uses the
        // first '@', any later '@' stays in the domain part.
        if (atIndex > 0)
        {
            var local = address[..atIndex];
            var domain = address[(atIndex + 1)..];

            // Every path inside this branch ends in a return, so a local-domain address never
            // reaches the non-local or handle lookups below.
            if (domain.Equals(_localDomain, StringComparison.OrdinalIgnoreCase))
            {
                var contactByName = await FindContactByNameAsync(local).ConfigureAwait(false);
                if (contactByName != null)
                {
                    var keys = await GetKeysFromContactAsync(contactByName).ConfigureAwait(false);
                    if (keys != null)
                        return keys;
                }

                // Only the local part is tested as an ENS name, so "name.parent@" plus the local
                // domain resolves "name.parent".
                if (_ensResolver != null && _ensResolver.IsEnsName(local))
                {
                    var ensKeys = await ResolveViaEnsAsync(local).ConfigureAwait(false);
                    if (ensKeys != null)
                        return ensKeys;
                }

                // Only a local part that parses as a BraviVex address on its own gets the
                // exact-address and network lookups; plain names that missed the contact book and
                // ENS end at null.
                if (BraviVexAddress.TryParse(local, out var parsed))
                {
                    // The local part is the address; the exact lookup runs first, then the
                    // network fallback below.
                    var byExact = await _contactBook.GetContactByAddressAsync(parsed.Address).ConfigureAwait(false);
                    if (byExact != null)
                    {
                        var keys = await GetKeysFromContactAsync(byExact).ConfigureAwait(false);
                        if (keys != null)
                            return keys;
                    }

                    if (_networkAdapter != null)
                    {
                        try
                        {
                            var idKeyHash = parsed.GetKeyHash();
                            var identityRecord = await _networkAdapter.FetchIdentityRecordAsync(idKeyHash).ConfigureAwait(false);
                            // The record is accepted only when its encryption key is exactly 1184
                            // bytes. A missing or differently sized key ends at the null below,
                            // the same as a failed fetch.
                            if (identityRecord?.EncryptionPublicKey is { Length: 1184 })
                            {
                                // Pricing is optional and stays null when no adapter is present,
                                // the record has no pricing data, or deserialisation throws.
                                var attentionPricingData = await FetchAttentionPricingAsync(identityRecord.SigningPublicKey).ConfigureAwait(false);
                                return new RecipientKeys
                                {
                                    SigningPublicKey = identityRecord.SigningPublicKey,
                                    EncryptionPublicKey = identityRecord.EncryptionPublicKey,
                                    AttentionPricing = attentionPricingData
                                };
                            }
                        }
                        catch
                        {
                            // Network fetch failed — not found locally or remotely
                        }
                    }
                }

                return null;
            }

            // Non-local domain — try ENS resolution for name@parent.domain format
            if (_ensResolver != null && _ensResolver.IsEnsName(address))
            {
                var remoteEnsKeys = await ResolveViaEnsAsync(address).ConfigureAwait(false);
                if (remoteEnsKeys != null)
                    return remoteEnsKeys;
            }

            // Non-local domain — try resolution by full address
            if (BraviVexAddress.TryParse(address, out var addrParsed))
            {
                var byAddress = await _contactBook.GetContactByAddressAsync(addrParsed.Address).ConfigureAwait(false);
                if (byAddress != null)
                {
                    var keys = await GetKeysFromContactAsync(byAddress).ConfigureAwait(false);
                    if (keys != null)
                        return keys;
                }

                if (_networkAdapter != null)
                {
                    try
                    {
                        var idKeyHash = addrParsed.GetKeyHash();
                        var identityRecord = await _networkAdapter.FetchIdentityRecordAsync(idKeyHash).ConfigureAwait(false);
                        if (identityRecord?.EncryptionPublicKey is { Length: 1184 })
                        {
                            var attentionPricingData = await FetchAttentionPricingAsync(identityRecord.SigningPublicKey).ConfigureAwait(false);
                            return new RecipientKeys
                            {
                                SigningPublicKey = identityRecord.SigningPublicKey,
                                EncryptionPublicKey = identityRecord.EncryptionPublicKey,
                                AttentionPricing = attentionPricingData
                            };
                        }
                    }
                    catch
                    {
                        // Network fetch failed
                    }
                }
                return null;
            }
        }

        // No @ — try contact name or handle
        var contactByHandle = await FindContactByNameAsync(address).ConfigureAwait(false);
        if (contactByHandle != null)
        {
            var keys = await GetKeysFromContactAsync(contactByHandle).ConfigureAwait(false);
            if (keys != null)
                return keys;
        }

        // ENS name resolution (name.parent.domain format)
        if (_ensResolver != null && _ensResolver.IsEnsName(address))
        {
            var ensKeys = await ResolveViaEnsAsync(address).ConfigureAwait(false);
            if (ensKeys != null)
                return ensKeys;
        }

        return null;
    }

    /// <summary>
    /// Resolves keys via ENS records, falling back to the contact book.
    /// </summary>
    private async Task<RecipientKeys?> ResolveViaEnsAsync(string ensName)
    {
        if (_ensResolver == null)
            return null;

        // CancellationToken.None is passed, so this ENS query can't be cancelled through
        // ResolveAsync.
        var ensResult = await _ensResolver.ResolveAsync(ensName, CancellationToken.None).ConfigureAwait(false);

        if (!ensResult.Success || ensResult.BravivexAddress == null)
            return null;

        // Both a failed parse and a null parse result count as "no address", so the contact book
        // is not consulted in that case.
        if (!BraviVexAddress.TryParse(ensResult.BravivexAddress, out var parsed) || parsed == null)
            return null;

        // Keys carried in the ENS record are preferred, with the signing key from the identity
        // record published for the address; the contact book is consulted when the ENS record has
        // no 1184-byte encryption key or no identity record is found.
        if (ensResult.EncryptionPublicKey is { Length: 1184 } ekBytes
            && await TryFetchIdentityRecordAsync(parsed.GetKeyHash()).ConfigureAwait(false) is { } identityRecord)
        {
            var attentionPricingData = await FetchAttentionPricingAsync(identityRecord.SigningPublicKey).ConfigureAwait(false);
            return new RecipientKeys
            {
                SigningPublicKey = identityRecord.SigningPublicKey,
                EncryptionPublicKey = ekBytes,
                AttentionPricing = attentionPricingData
            };
        }

        // This lookup uses the address string exactly as the ENS record returned it, not
        // parsed.Address.
        var contactByAddress = await _contactBook.GetContactByAddressAsync(ensResult.BravivexAddress).ConfigureAwait(false);
        if (contactByAddress != null)
        {
            var keys = await GetKeysFromContactAsync(contactByAddress).ConfigureAwait(false);
            if (keys != null)
                return keys;
        }

        return null;
    }

    /// <summary>
    /// A direct name-to-address mapping wins. Otherwise a search result counts only when exactly
    /// one contact matches; for example, a search returning two contacts, or none, gives null.
    /// </summary>
    private async Task<Contact?> FindContactByNameAsync(string name)
    {
        var address = await _contactBook.LookupAddressAsync(name).ConfigureAwait(false);
        // If the lookup returns an address but no contact is stored under it, this returns null
        // without trying the search.
        if (address != null)
            return await _contactBook.GetContactByAddressAsync(address).ConfigureAwait(false);

        var results = await _contactBook.SearchAsync(name).ConfigureAwait(false);
        if (results.Count == 1)
            return results[0];

        return null;
    }

    private async Task<RecipientKeys?> GetKeysFromContactAsync(Contact contact)
    {
        var signingKey = contact.SigningPublicKey;
        // A contact with no stored signing key falls back to the key carried in its parsed
        // address; when both are missing, the contact yields no keys.
        if (signingKey == null && BraviVexAddress.TryParse(contact.Address, out var addr))
        {
            signingKey = addr.SigningPublicKey;
        }

        if (signingKey == null)
            return null;

        var encKey = contact.EncryptionPublicKey;
        // A stored encryption key is used as is only when it is 1184 bytes. Otherwise the network
        // identity record found by the hash of the signing key may supply one.
        if (encKey is not { Length: 1184 })
        {
            if (_networkAdapter != null)
            {
                try
                {
                    var idKeyHash = IdentityRecord.ComputeKeyHash(signingKey);
                    var identityRecord = await _networkAdapter.FetchIdentityRecordAsync(idKeyHash).ConfigureAwait(false);
                    if (identityRecord?.EncryptionPublicKey is { Length: 1184 })
                    {
                        encKey = identityRecord.EncryptionPublicKey;
                    }
                }
                catch
                {
                    // Cannot resolve the recipient's encryption key — message cannot be encrypted
                }
            }

            // Without a valid encryption key the contact yields null even though its signing key
            // is known, so callers fall back to the next source.
            if (encKey is not { Length: 1184 })
                return null;
        }

        var attentionPricingData = await FetchAttentionPricingAsync(signingKey).ConfigureAwait(false);
        return new RecipientKeys
        {
            SigningPublicKey = signingKey,
            EncryptionPublicKey = encKey,
            AttentionPricing = attentionPricingData
        };
    }

    /// <summary>
    /// Any exception from the fetch is turned into null, the same result as having no adapter.
    /// </summary>
    private async Task<IdentityRecord?> TryFetchIdentityRecordAsync(byte[] keyHash)
    {
        if (_networkAdapter == null)
            return null;

        try
        {
            return await _networkAdapter.FetchIdentityRecordAsync(keyHash).ConfigureAwait(false);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Issues its own identity-record fetch, keyed by the hash of the signing key, and reads only
    /// the pricing bytes from it. Fetch and deserialisation errors both give null, so missing
    /// pricing never blocks resolution.
    /// </summary>
    private async Task<AttentionPricing?> FetchAttentionPricingAsync(byte[] signingPublicKey)
    {
        if (_networkAdapter == null)
            return null;

        try
        {
            var idKeyHash = IdentityRecord.ComputeKeyHash(signingPublicKey);
            var identityRecord = await _networkAdapter.FetchIdentityRecordAsync(idKeyHash).ConfigureAwait(false);
            if (identityRecord?.AttentionPricingData == null)
                return null;

            return AttentionPricing.Deserialize(identityRecord.AttentionPricingData);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Strips angle bracket envelope wrappers left by the SMTP AddressParser.
    /// </summary>
    private static string NormalizeAddress(string address)
    {
        address = address.Trim();
        // Only a matching pair at both ends is stripped: "<x" is left unchanged, and "<>" becomes
        // an empty string, which then goes through the handle lookups.
        if (address.StartsWith('<') && address.EndsWith('>'))
            address = address[1..^1];
        return address;
    }
}
