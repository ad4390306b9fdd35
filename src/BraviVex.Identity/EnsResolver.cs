using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Nethereum.Contracts.Standards.ENS;
using Nethereum.Contracts.Standards.ENS.PublicResolver.ContractDefinition;
using Nethereum.Web3;

namespace BraviVex.Identity;

/// <summary>
/// Resolves ENS names via on-chain resolvers.
/// Reads the 'bravivex' text record to discover the BraviVex address.
/// Optionally reads 'bravivex.enckey' for the encryption public key (hex).
/// </summary>
public sealed class EnsResolver : IEnsResolver, IDisposable
{
    // ── ENS Text Record Keys ────────────────────────────────────

    /// <summary>The TXT record key that stores the BraviVex address.</summary>
    public const string BravivexTxtRecordKey = "bravivex";

    /// <summary>The TXT record key that stores the encryption public key (hex-encoded).</summary>
    public const string BravivexEncryptionKeyRecordKey = "bravivex.enckey";

    // ── Private State ───────────────────────────────────────────

    private readonly ConcurrentDictionary<string, CachedResult> _cache = new();
    /// <summary>
    /// EnsUtil is only used for GetNameHash, which needs no per-call state, so one instance is
    /// shared across concurrent resolutions.
    /// </summary>
    private readonly EnsUtil _ensUtil = new();
    private readonly Web3 _web3;
    private readonly ENSService _ensService;
    private readonly TimeSpan _cacheTtl;
    private readonly string[] _supportedTlds;
    private bool _disposed;

    /// <summary>
    /// Creates a new ENS resolver.
    /// </summary>
    /// <param name="rpcUrl">Ethereum RPC endpoint URL.</param>
    /// <param name="cacheTtl">How long to cache resolution results (default: 1 hour).</param>
    /// <param name="supportedTlds">ENS TLDs to handle. Default: [".eth"].</param>
    public EnsResolver(string rpcUrl, TimeSpan? cacheTtl = null, string[]? supportedTlds = null)
    {
        // Whitespace-only URLs are rejected here so construction fails fast instead of on the
        // first query.
        if (string.IsNullOrWhiteSpace(rpcUrl))
            throw new ArgumentException("RPC URL is required", nameof(rpcUrl));

        _web3 = new Web3(rpcUrl);
        _ensService = new ENSService(_web3.Eth);
        _cacheTtl = cacheTtl ?? TimeSpan.FromHours(1);
        // Each entry is matched as a plain suffix, so the leading dot matters: ".eth" rejects
        // "fooeth" while "eth" would accept it.
        _supportedTlds = supportedTlds ?? new[] { ".eth" };
    }

    /// <inheritdoc />
    public bool IsEnsName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        // ToLowerInvariant plus OrdinalIgnoreCase means TLDs supplied in any case still match.
        name = name.ToLowerInvariant().Trim();
        return _supportedTlds.Any(tld => name.EndsWith(tld, StringComparison.OrdinalIgnoreCase));
    }

    /// <inheritdoc />
    public async Task<EnsResolutionResult> ResolveAsync(string ensName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ensName))
            return new EnsResolutionResult { EnsName = ensName ?? "", ErrorMessage = "ENS name cannot be empty" };

        // The lowercased, trimmed name is the cache key, so "Alice.ETH " and "alice.eth" share one
        // entry.
        ensName = ensName.ToLowerInvariant().Trim();

        if (!IsEnsName(ensName))
            return new EnsResolutionResult
            {
                EnsName = ensName,
                ErrorMessage = $"Not a supported ENS name (must end with {string.Join(" or ", _supportedTlds)})"
            };

        // Check cache
        if (_cache.TryGetValue(ensName, out var cached) && !cached.IsExpired(_cacheTtl))
            return cached.Result with { CachedAt = cached.CachedAt };

        // Every outcome below, including failures and thrown exceptions, is cached for the full
        // TTL, so a transient RPC error keeps returning the same error until the entry expires or
        // ClearCache is called.
        try
        {
            // 1. Get resolver address
            var resolverAddress = await _ensService.GetResolverAddressAsync(ensName).ConfigureAwait(false);

            // A zero address is how the registry reports an unset resolver; querying it would not
            // return a record.
            if (string.IsNullOrEmpty(resolverAddress) || resolverAddress == "0x0000000000000000000000000000000000000000")
                return CacheAndReturn(ensName, new EnsResolutionResult
                {
                    EnsName = ensName,
                    ErrorMessage = $"No resolver found for {ensName}"
                });

            // 2. Compute namehash via EnsUtil
            var namehash = _ensUtil.GetNameHash(ensName);

            // 3. Read 'bravivex' text record
            var bravivexAddress = await QueryTextRecordAsync(resolverAddress, namehash, BravivexTxtRecordKey).ConfigureAwait(false);

            // An empty text() result means the record is unset, which is cached like any other
            // negative answer.
            if (string.IsNullOrWhiteSpace(bravivexAddress))
                return CacheAndReturn(ensName, new EnsResolutionResult
                {
                    EnsName = ensName,
                    ErrorMessage = $"No 'bravivex' TXT record found for {ensName}"
                });

            // 4. Validate BraviVex address format
            if (!BraviVexAddress.TryParse(bravivexAddress, out _))
                return CacheAndReturn(ensName, new EnsResolutionResult
                {
                    EnsName = ensName,
                    ErrorMessage = $"Invalid BraviVex address format in TXT record: {bravivexAddress}"
                });

            // 5. Optionally read 'bravivex.enckey' text record
            byte[]? encryptionPublicKey = null;
            // This try is separate so that a failure reading only the optional key still returns
            // the resolved address.
            try
            {
                var enckeyHex = await QueryTextRecordAsync(resolverAddress, namehash, BravivexEncryptionKeyRecordKey).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(enckeyHex))
                {
                    // HexToBytes throws on non-hex characters; that lands in the catch below and
                    // leaves the key null. An odd-length string silently drops its last digit.
                    encryptionPublicKey = HexToBytes(enckeyHex);
                    // Exactly 1184 bytes (an ML-KEM-768 public key) is accepted: "0x" plus 2368
                    // hex digits; anything else is treated as absent rather than an error.
                    if (encryptionPublicKey.Length != 1184)
                        encryptionPublicKey = null; // Wrong length — ignore
                }
            }
            catch
            {
                // Missing enckey text record is non-fatal
            }

            // Cache and return
            var result = new EnsResolutionResult
            {
                EnsName = ensName,
                BravivexAddress = bravivexAddress,
                EncryptionPublicKey = encryptionPublicKey
            };

            return CacheAndReturn(ensName, result);
        }
        catch (Exception ex)
        {
            // ex.Message is copied into the cached result, so callers see the underlying library's
            // wording.
            return CacheAndReturn(ensName, new EnsResolutionResult
            {
                EnsName = ensName,
                ErrorMessage = $"ENS resolution failed: {ex.Message}"
            });
        }
    }

    /// <summary>
    /// Query an ENS text record by calling the resolver's text() method.
    /// </summary>
    private async Task<string?> QueryTextRecordAsync(string resolverAddress, string namehash, string key)
    {
        // Call PublicResolver.text(bytes32 node, string key)
        var textFunction = new TextFunction
        {
            Node = namehash.HexToByteArray(),
            Key = key
        };

        // The handler is fetched per call; it is typed by the function message, not bound to one
        // resolver address.
        var queryHandler = _web3.Eth.GetContractQueryHandler<TextFunction>();

        return await queryHandler.QueryAsync<string>(resolverAddress, textFunction).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public void ClearCache() => _cache.Clear();

    private EnsResolutionResult CacheAndReturn(string ensName, EnsResolutionResult result)
    {
        // The timestamp is taken when the result is stored, so the TTL counts from the end of the
        // query, not its start.
        var cached = new CachedResult(result, DateTimeOffset.UtcNow);
        _cache[ensName] = cached;
        return result;
    }

    // ── Helpers ─────────────────────────────────────────────────

    /// <summary>
    /// Convert a hex string (with optional 0x prefix) to a byte array.
    /// </summary>
    private static byte[] HexToBytes(string hex)
    {
        // Trim runs before the prefix check so that " 0xab" is handled like "0xab".
        hex = hex.Trim();
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            hex = hex[2..];

        // Length / 2 rounds down, so for "abc" one byte is produced from "ab" and "c" is ignored.
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);

        return bytes;
    }

    public void Dispose()
    {
        // Repeated Dispose calls are no-ops; the Web3 client is not disposed here.
        if (_disposed) return;
        _disposed = true;
        _cache.Clear();
    }

    // ── Cache Entry ─────────────────────────────────────────────

    private sealed record CachedResult(EnsResolutionResult Result, DateTimeOffset CachedAt)
    {
        /// <summary>
        /// Strictly greater than: an entry exactly TTL old still counts as fresh.
        /// </summary>
        public bool IsExpired(TimeSpan ttl) => DateTimeOffset.UtcNow - CachedAt > ttl;
    }
}

/// <summary>
/// Extension methods for hex string conversion.
/// </summary>
internal static class HexExtensions
{
    public static byte[] HexToByteArray(this string hex)
    {
        // This removes every "0x" in the string, not only a leading one; namehashes from
        // GetNameHash have it only as a prefix.
        hex = hex.Replace("0x", "");
        var bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }
}
