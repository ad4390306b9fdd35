/*
 * Answers GUI requests that arrive through an IpcServer: each RequestReceived event is routed by
 * its MessageType string to a handler, which builds a JSON payload and wraps it in an IpcMessage
 * sent from "service". The service identity is not held here. It is read and replaced through
 * delegates the host supplies (key pair getter, address getter, identity setter, optional unlock
 * callback), so every handler sees the host's current state. Failures inside a handler become an
 * error message whose type is the request type with "Error" appended. The event subscription taken
 * in the constructor is removed again in Dispose.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BraviVex.SecureIPC;
using BraviVex.Identity;
using BraviVex.Crypto;

namespace BraviVex.Service;

/// <summary>
/// Handles IPC requests from the GUI application
/// </summary>
public sealed class IpcServiceHandler : IDisposable
{
    private readonly IpcServer _server;
    private readonly IKeyManager _keyManager;
    private readonly IContactBook _contactBook;
    private readonly IIdentityResolver _identityResolver;
    private readonly BraviVex.Core.IArchiveManager _archiveManager;
    /// <summary>
    /// Yields null until the host holds an identity; the load handlers check for null before
    /// touching any key material.
    /// </summary>
    private readonly Func<IdentityKeyPair?> _getKeyPair;
    private readonly Func<string> _getAddress;
    private readonly ILogger<IpcServiceHandler> _logger;
    /// <summary>
    /// Replaces the host's identity with a key pair and its keystore path; both identity-changing
    /// handlers call it only after their own checks have passed.
    /// </summary>
    private readonly Action<IdentityKeyPair, string> _setIdentity;
    /// <summary>
    /// When null, every UnlockServiceRequest is answered with an error instead of unlocking.
    /// </summary>
    private readonly Action<string>? _unlockCallback; // Callback to unlock IPC after identity setup
    /// <summary>
    /// The fixed-password constructor wraps its string in a getter and passes it here; the other
    /// constructors pass null.
    /// </summary>
    private readonly Func<string>? _getServicePassword; // Getter for service password

    /// <summary>
    /// Every dependency except the unlock callback and the password getter is required, and a null
    /// one fails construction immediately with ArgumentNullException.
    /// </summary>
    public IpcServiceHandler(
        IpcServer server,
        IKeyManager keyManager,
        IContactBook contactBook,
        IIdentityResolver identityResolver,
        BraviVex.Core.IArchiveManager archiveManager,
        Func<IdentityKeyPair?> getKeyPair,
        Func<string> getAddress,
        Action<IdentityKeyPair, string> setIdentity,
        Action<string>? unlockCallback,
        Func<string>? getServicePassword,
        ILogger<IpcServiceHandler> logger)
    {
        _server = server ?? throw new ArgumentNullException(nameof(server));
        _keyManager = keyManager ?? throw new ArgumentNullException(nameof(keyManager));
        _contactBook = contactBook ?? throw new ArgumentNullException(nameof(contactBook));
        _identityResolver = identityResolver ?? throw new ArgumentNullException(nameof(identityResolver));
        _archiveManager = archiveManager ?? throw new ArgumentNullException(nameof(archiveManager));
        _getKeyPair = getKeyPair ?? throw new ArgumentNullException(nameof(getKeyPair));
        _getAddress = getAddress ?? throw new ArgumentNullException(nameof(getAddress));
        _setIdentity = setIdentity ?? throw new ArgumentNullException(nameof(setIdentity));
        _unlockCallback = unlockCallback;
        _getServicePassword = getServicePassword;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // From this point, requests flow into this object; Dispose removes this same handler, so a
        // disposed instance stops receiving events.
        _server.RequestReceived += OnRequestReceived;
    }

    // Backward compatibility constructor (old signature without unlock callback and password getter)
    public IpcServiceHandler(
        IpcServer server,
        IKeyManager keyManager,
        IContactBook contactBook,
        IIdentityResolver identityResolver,
        BraviVex.Core.IArchiveManager archiveManager,
        Func<IdentityKeyPair?> getKeyPair,
        Func<string> getAddress,
        Action<IdentityKeyPair, string> setIdentity,
        ILogger<IpcServiceHandler> logger)
        : this(server, keyManager, contactBook, identityResolver, archiveManager, getKeyPair, getAddress, setIdentity, null, null, logger)
    {
    }

    // Backward compatibility constructor (old signature with a fixed service password, without unlock callback)
    public IpcServiceHandler(
        IpcServer server,
        IKeyManager keyManager,
        IContactBook contactBook,
        IIdentityResolver identityResolver,
        BraviVex.Core.IArchiveManager archiveManager,
        Func<IdentityKeyPair?> getKeyPair,
        Func<string> getAddress,
        Action<IdentityKeyPair, string> setIdentity,
        string servicePassword,
        ILogger<IpcServiceHandler> logger)
        : this(server, keyManager, contactBook, identityResolver, archiveManager, getKeyPair, getAddress, setIdentity, null, () => servicePassword, logger)
    {
    }

    /// <summary>
    /// Event handlers must return void, so nothing awaits this method; every exception has to be
    /// caught in here, or it would be rethrown on the thread pool or synchronization context where
    /// nothing here observes it.
    /// </summary>
    private async void OnRequestReceived(object? sender, IpcRequestEventArgs e)
    {
        try
        {
            _logger.LogDebug("Received IPC request: {MessageType}", e.Request.MessageType);

            // Each branch finishes its handler before the response is sent, so a request gets
            // exactly one reply; any unrecognised type, such as "PingRequest", gets an error reply
            // rather than being dropped.
            IpcMessage response = e.Request.MessageType switch
            {
                "LoadIdentityRequest" => await HandleLoadIdentityAsync(e.Request),
                "CreateIdentityRequest" => await HandleCreateIdentityAsync(e.Request),
                "LoadAccountRequest" => await HandleLoadAccountAsync(e.Request),
                "CreateAccountRequest" => await HandleCreateAccountAsync(e.Request),
                "SetServiceIdentityRequest" => await HandleSetServiceIdentityAsync(e.Request),
                "GetServerPublicKeyRequest" => HandleGetServerPublicKey(e.Request),
                "UnlockServiceRequest" => await HandleUnlockServiceAsync(e.Request),
                "RestoreFromMnemonicRequest" => await HandleRestoreFromMnemonicAsync(e.Request),
                _ => CreateErrorResponse(e.Request, $"Unknown message type: {e.Request.MessageType}")
            };

            // Reached only when the handler returned a message; handlers that catch their own
            // exceptions return error messages through this same path.
            await e.SendResponseAsync(response);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling IPC request: {MessageType}", e.Request.MessageType);

            try
            {
                // The exception text goes back to the caller, e.g. "Internal error: " followed by
                // ex.Message.
                var errorResponse = CreateErrorResponse(e.Request, $"Internal error: {ex.Message}");
                await e.SendResponseAsync(errorResponse);
            }
            catch (Exception innerEx)
            {
                // If even the error reply cannot be sent, the failure is only logged and the
                // request is left without any response.
                _logger.LogError(innerEx, "Failed to send error response");
            }
        }
    }

    /// <summary>
    /// Reads the current pair and address through the host delegates; with no identity set, it
    /// answers with an error and nothing is serialized.
    /// </summary>
    private Task<IpcMessage> HandleLoadIdentityAsync(IpcMessage request)
    {
        var keyPair = _getKeyPair();
        if (keyPair == null)
        {
            return Task.FromResult(CreateErrorResponse(request, "Identity not initialized"));
        }

        var address = _getAddress();

        // Byte arrays are sent as Base64 strings; the Mnemonic block is null when the pair carries
        // no mnemonic data, and EncryptedMnemonic inside it is null when that field is absent.
        var response = new
        {
            Id = keyPair.Id,
            Address = address,
            SigningPublicKey = Convert.ToBase64String(keyPair.SigningPublicKey),
            SigningPrivateKey = Convert.ToBase64String(keyPair.SigningPrivateKey),
            EncryptionPublicKey = Convert.ToBase64String(keyPair.EncryptionPublicKey),
            EncryptionPrivateKey = Convert.ToBase64String(keyPair.EncryptionPrivateKey),
            CreatedAt = keyPair.CreatedAt,
            EmailPassword = keyPair.EmailPassword,
            Mnemonic = keyPair.Mnemonic != null ? new
            {
                IsMnemonicDerived = keyPair.Mnemonic.IsMnemonicDerived,
                EncryptedMnemonic = keyPair.Mnemonic.EncryptedMnemonic != null
                    ? Convert.ToBase64String(keyPair.Mnemonic.EncryptedMnemonic)
                    : null,
                HasPassphrase = keyPair.Mnemonic.HasPassphrase,
                Created = keyPair.Mnemonic.Created
            } : null
        };

        var json = JsonSerializer.Serialize(response);
        return Task.FromResult(IpcMessage.Create("service", "LoadIdentityResponse", json));
    }

    private Task<IpcMessage> HandleCreateIdentityAsync(IpcMessage request)
    {
        // Note: CreateIdentity should be handled by GUI, not service
        // Service only receives identity setup from GUI after creation
        return Task.FromResult(CreateErrorResponse(request, "CreateIdentity not yet implemented"));
    }

    /// <summary>
    /// Reports only the current address; BraviVexAddress is always the fixed value "me" and
    /// Resolved is always true once an identity exists.
    /// </summary>
    private Task<IpcMessage> HandleLoadAccountAsync(IpcMessage request)
    {
        var keyPair = _getKeyPair();
        if (keyPair == null)
        {
            return Task.FromResult(CreateErrorResponse(request, "Account not initialized"));
        }

        var address = _getAddress();

        var response = new
        {
            BraviVexAddress = "me",
            CanonicalAddress = address,
            Resolved = true
        };

        var json = JsonSerializer.Serialize(response);
        return Task.FromResult(IpcMessage.Create("service", "LoadAccountResponse", json));
    }

    private Task<IpcMessage> HandleCreateAccountAsync(IpcMessage request)
    {
        // Note: CreateAccount should be handled by GUI, not service
        // Service only receives identity setup from GUI after creation
        return Task.FromResult(CreateErrorResponse(request, "CreateAccount not yet implemented"));
    }

    /// <summary>
    /// Handles UnlockServiceRequest - passes the password from the request to the unlock callback
    /// </summary>
    private Task<IpcMessage> HandleUnlockServiceAsync(IpcMessage request)
    {
        try
        {
            if (_unlockCallback == null)
            {
                return Task.FromResult(CreateErrorResponse(request, "Unlock not supported in this service state"));
            }

            // GetProperty is case-sensitive and throws KeyNotFoundException when "password" is
            // missing; that exception is caught below and returned as "Unlock failed: ...".
            var requestData = JsonSerializer.Deserialize<JsonElement>(request.Payload);
            var password = requestData.GetProperty("password").GetString();

            // A JSON null for "password" makes GetString return null, which is answered here
            // instead of reaching the callback.
            if (string.IsNullOrEmpty(password))
            {
                return Task.FromResult(CreateErrorResponse(request, "Password is required"));
            }

            // The callback runs synchronously; Success only means it returned without throwing,
            // and anything it throws becomes an unlock error.
            _unlockCallback(password);

            var response = new { Success = true };
            return Task.FromResult(IpcMessage.Create("service", "UnlockServiceResponse", JsonSerializer.Serialize(response)));
        }
        catch (Exception ex)
        {
            return Task.FromResult(CreateErrorResponse(request, $"Unlock failed: {ex.Message}"));
        }
    }

    /// <summary>
    /// Handles SetServiceIdentityRequest from GUI.
    /// GUI already created keystore file directly (same filesystem, already authenticated).
    /// This handler only updates the in-memory identity in the running service.
    /// The file is already in the correct location - no need to save it again.
    /// </summary>
    private async Task<IpcMessage> HandleSetServiceIdentityAsync(IpcMessage request)
    {
        try
        {
            // Case-insensitive matching lets the GUI send names in either camelCase or PascalCase,
            // such as "signingPublicKey" or "SigningPublicKey".
            var serializerOptions = new System.Text.Json.JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            var setIdentityRequest = JsonSerializer.Deserialize<SetServiceIdentityRequest>(request.Payload, serializerOptions);
            // Deserialize returns null when the payload is the JSON literal null, which would
            // otherwise fail later on property access.
            if (setIdentityRequest == null)
            {
                return CreateErrorResponse(request, "Invalid request payload");
            }

            // Convert from Base64 string format
            var keyPair = new IdentityKeyPair
            {
                Id = setIdentityRequest.Id,
                SigningPublicKey = Convert.FromBase64String(setIdentityRequest.SigningPublicKey),
                SigningPrivateKey = Convert.FromBase64String(setIdentityRequest.SigningPrivateKey),
                EncryptionPublicKey = Convert.FromBase64String(setIdentityRequest.EncryptionPublicKey),
                EncryptionPrivateKey = Convert.FromBase64String(setIdentityRequest.EncryptionPrivateKey),
                CreatedAt = new DateTimeOffset(setIdentityRequest.CreatedAt)
            };

            // Checked before any state changes, so a rejected pair leaves the current identity in
            // place; the error lists the four decoded lengths to show which array is off.
            if (!keyPair.Validate())
            {
                return CreateErrorResponse(request, $"Invalid keypair sizes: SigningPublicKey={keyPair.SigningPublicKey.Length}, " +
                                                    $"SigningPrivateKey={keyPair.SigningPrivateKey.Length}, " +
                                                    $"EncryptionPublicKey={keyPair.EncryptionPublicKey.Length}, " +
                                                    $"EncryptionPrivateKey={keyPair.EncryptionPrivateKey.Length}");
            }

            // GUI already created the file directly - we just update our in-memory state
            var keystorePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".bravivex",
                "service-identity.key"
            );

            _logger.LogInformation("SetServiceIdentity: Updating in-memory identity (file already written by GUI)");
            _logger.LogInformation("   Keystore path: {Path}", keystorePath);

            // Update in-memory identity only (file already exists from GUI)
            _setIdentity(keyPair, keystorePath);
            // The address is read after the setter ran, so it reports whatever the host getter
            // yields for the new identity.
            _logger.LogInformation("Service identity set to: {Address}", _getAddress());

            // Create archive for tracking (optional - non-fatal if it fails)
            try
            {
                // Only public keys and the keystore path are recorded; PasswordFilePath is always
                // null for this operation.
                var archiveRecord = new BraviVex.Core.IdentityArchiveRecord
                {
                    Timestamp = DateTime.UtcNow,
                    Operation = BraviVex.Core.ArchiveOperationType.ServiceIdentityModified,
                    Version = typeof(IpcServiceHandler).Assembly.GetName().Version?.ToString() ?? "unknown",
                    IdentityAddress = _getAddress(),
                    KeystorePath = keystorePath,
                    PasswordFilePath = null,
                    IdentityCreatedAt = keyPair.CreatedAt,
                    SigningPublicKey = Convert.ToBase64String(keyPair.SigningPublicKey),
                    EncryptionPublicKey = Convert.ToBase64String(keyPair.EncryptionPublicKey),
                    Notes = "Service identity modified via IPC SetServiceIdentity command from GUI"
                };

                // A failure here is caught below and only logged; the in-memory identity change
                // already made is not undone, and the request still succeeds.
                await _archiveManager.CreateArchiveAsync(archiveRecord).ConfigureAwait(false);
            }
            catch (Exception archiveEx)
            {
                _logger.LogWarning(archiveEx, "Failed to create archive for service identity modification");
                // Non-fatal - continue
            }

            // Send success response
            var responseData = new
            {
                Success = true,
                Address = _getAddress()
            };

            var responseJson = JsonSerializer.Serialize(responseData);
            return IpcMessage.Create("service", "SetServiceIdentityResponse", responseJson);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to set service identity");
            // Also reached for malformed Base64 (FormatException) or an exception from the
            // identity setter, in which case the reply carries that message.
            return CreateErrorResponse(request, $"Failed to set service identity: {ex.Message}");
        }
    }

    /// <summary>
    /// Mirrors the SetServiceIdentityRequest payload: the four keys arrive as Base64 strings and
    /// are decoded by the handler above.
    /// </summary>
    private class SetServiceIdentityRequest
    {
        public Guid Id { get; set; }
        public string SigningPublicKey { get; set; } = "";
        public string SigningPrivateKey { get; set; } = "";
        public string EncryptionPublicKey { get; set; } = "";
        public string EncryptionPrivateKey { get; set; } = "";
        /// <summary>
        /// Converted with new DateTimeOffset(DateTime): a Utc value gets a zero offset, while any
        /// other Kind gets the local machine's offset.
        /// </summary>
        public DateTime CreatedAt { get; set; }
    }

    private IpcMessage HandleGetServerPublicKey(IpcMessage request)
    {
        // Comes from the IPC server itself rather than the service identity, so this request is
        // answered even before an identity is set.
        var publicKey = _server.GetPublicKey();
        var fingerprint = _server.GetFingerprint();

        var response = new
        {
            PublicKey = Convert.ToBase64String(publicKey),
            Fingerprint = fingerprint
        };

        var json = JsonSerializer.Serialize(response);
        return IpcMessage.Create("service", "GetServerPublicKeyResponse", json);
    }

    /// <summary>
    /// Handles RestoreFromMnemonicRequest - restores identity from mnemonic phrase
    /// </summary>
    private async Task<IpcMessage> HandleRestoreFromMnemonicAsync(IpcMessage request)
    {
        try
        {
            // All three properties are read before the emptiness checks, so a missing "mnemonic"
            // or "password" property throws KeyNotFoundException and ends in "Failed to restore
            // identity" instead of the specific messages below.
            var requestData = JsonSerializer.Deserialize<JsonElement>(request.Payload);
            var mnemonic = requestData.GetProperty("mnemonic").GetString();
            // The passphrase is optional; when it is absent, null is passed on to the derivation.
            var passphrase = requestData.TryGetProperty("passphrase", out var passphraseElement) 
                ? passphraseElement.GetString() 
                : null;
            var password = requestData.GetProperty("password").GetString();

            if (string.IsNullOrEmpty(mnemonic))
            {
                return CreateErrorResponse(request, "Mnemonic phrase is required");
            }

            if (string.IsNullOrEmpty(password))
            {
                return CreateErrorResponse(request, "Password is required");
            }

            // Create MnemonicKeyManager wrapper
            var pqManager = new BraviVex.Crypto.PostQuantumKeyManager();
            // Fresh managers are built for every request and share nothing with the injected
            // _keyManager.
            var mnemonicKeyManager = new BraviVex.Crypto.MnemonicKeyManager(pqManager);

            // Validate mnemonic
            if (!mnemonicKeyManager.ValidateMnemonic(mnemonic))
            {
                // Validation happens before NBitcoin.Mnemonic is constructed, so a bad phrase
                // returns this message instead of a library exception.
                return CreateErrorResponse(request, "Invalid mnemonic phrase");
            }

            // Derive keypair from mnemonic
            var nbitcoinMnemonic = new NBitcoin.Mnemonic(mnemonic, NBitcoin.Wordlist.English);
            var restoredKeyPair = mnemonicKeyManager.DeriveKeyPairFromMnemonic(nbitcoinMnemonic, passphrase);

            // Service saves restored identity to ~/.bravivex/service-identity.key
            var keystorePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".bravivex",
                "service-identity.key"
            );

            // Store restored keypair with mnemonic wrapper
            if (_keyManager is BraviVex.Crypto.KeyManager keyManager)
            {
                // ⚠️⚠️⚠️ CRITICAL: This is modifying the keystore - track it! ⚠️⚠️⚠️
                _logger.LogWarning("⚠️⚠️⚠️ ABOUT TO MODIFY SERVICE KEYSTORE VIA IPC ⚠️⚠️⚠️");
                _logger.LogWarning("   File: {Path}", keystorePath);
                _logger.LogWarning("   Caller: IpcServiceHandler.RestoreFromMnemonicRequest");
                _logger.LogWarning("   Timestamp: {Time}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                // Check if file exists and compute hash BEFORE modification
                if (File.Exists(keystorePath))
                {
                    // Hashes the whole file with SHA-256 and logs only the first 16 hex
                    // characters, which is the first 8 bytes of the digest.
                    var fileHashBefore = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(keystorePath)));
                    _logger.LogWarning("   OLD file hash: {Hash}...", fileHashBefore.Substring(0, 16));
                }
                else
                {
                    _logger.LogWarning("   File does not exist yet (creating new)");
                }

                // Writes the restored pair, its mnemonic and the request password to the fixed
                // keystore path, replacing any existing file; if this throws, the in-memory
                // identity is left unchanged.
                keyManager.StoreKeyPairWithMnemonic(restoredKeyPair, nbitcoinMnemonic, keystorePath, password);

                // Compute hash AFTER modification
                var fileHashAfter = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(keystorePath)));
                _logger.LogWarning("✓✓✓ SERVICE KEYSTORE MODIFIED VIA IPC ✓✓✓");
                // If the store call did not leave a file at the path, the ReadAllBytes above
                // throws and the request fails before the identity is switched.
                _logger.LogWarning("   NEW file hash: {Hash}...", fileHashAfter.Substring(0, 16));
                
                // Update service identity
                _setIdentity(restoredKeyPair, keystorePath);
                
                // The reported address is computed directly from the restored signing public key
                // rather than read back through the host's address getter.
                var restoredAddress = new BraviVex.Identity.BraviVexAddress(restoredKeyPair.SigningPublicKey).Address;
                _logger.LogInformation("Identity restored from mnemonic: {Address}", restoredAddress);

                // Send success response
                var responseData = new
                {
                    Success = true,
                    Address = restoredAddress
                };

                var responseJson = JsonSerializer.Serialize(responseData);
                return IpcMessage.Create("service", "RestoreFromMnemonicResponse", responseJson);
            }
            else
            {
                // When the injected manager is not the concrete KeyManager, no file is written and
                // the identity is left unchanged.
                return CreateErrorResponse(request, "KeyManager does not support mnemonic operations");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restore from mnemonic");
            return CreateErrorResponse(request, $"Failed to restore identity: {ex.Message}");
        }
    }

    /// <summary>
    /// The reply type is the request type with "Error" appended, e.g. "UnlockServiceRequest"
    /// produces "UnlockServiceRequestError", and the payload is {"Error": message}.
    /// </summary>
    private IpcMessage CreateErrorResponse(IpcMessage request, string errorMessage)
    {
        var errorResponse = new
        {
            Error = errorMessage
        };

        var json = JsonSerializer.Serialize(errorResponse);
        return IpcMessage.Create("service", $"{request.MessageType}Error", json);
    }

    public void Dispose()
    {
        // Only detaches the event handler; the server is not disposed here and stays owned by
        // whoever created it.
        _server.RequestReceived -= OnRequestReceived;
    }
}
