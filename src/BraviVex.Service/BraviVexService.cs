/*
 * Runs the mail node as a hosted background service. ExecuteAsync opens the SQLite message store,
 * initialises the libp2p adapter when that is the concrete network, and starts the IPC server,
 * whose handler reads the current identity and mail password through delegates. It then unlocks
 * the keystore with a configured or stored password, or stays locked until the GUI calls
 * SetIdentity or Unlock over IPC. Every identity change goes through _identityLock, which stops
 * the receiver and mail servers, swaps _identity and starts them again. While running it
 * republishes the identity record every two seconds, and StopAsync tears down the identity
 * services before the IPC server and the store.
 */
using System.Security.Cryptography.X509Certificates;
using BraviVex.Core;
using BraviVex.Core.CredentialStore;
using BraviVex.Crypto;
using BraviVex.Gateway;
using BraviVex.Gateway.Imap;
using BraviVex.Identity;
using BraviVex.Network;
using BraviVex.SecureIPC;
using BraviVex.Spam;
using BraviVex.Spam.AttentionMarket;
using BraviVex.Storage;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BraviVex.Service;

/// <summary>
/// The service itself: opens the message store, starts the network and the IPC channel for the
/// GUI, unlocks the identity from its keystore (or waits for the GUI to give one), and then runs
/// the identity's services: the message receiver and the SMTP, POP3 and IMAP servers.
/// </summary>
public sealed class BraviVexService : BackgroundService
{
    /// <summary>How often this identity's record is published again, within the 5 s a peer waits for one.</summary>
    private static readonly TimeSpan IdentityRepublishInterval = TimeSpan.FromSeconds(2);

    private readonly BraviVexOptions _options;
    private readonly IKeyManager _keyManager;
    private readonly IMessageCrypto _messageCrypto;
    private readonly IProofOfWork _proofOfWork;
    private readonly IIdentityResolver _identityResolver;
    private readonly IContactBook _contactBook;
    private readonly INetworkAdapter _network;
    private readonly IArchiveManager _archiveManager;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<BraviVexService> _logger;
    /// <summary>
    /// Serialises identity swaps coming from startup or IPC with shutdown, so the server fields are
    /// never started and stopped at the same time; a single permit makes it a mutex.
    /// </summary>
    private readonly SemaphoreSlim _identityLock = new(1, 1);

    /// <summary>
    /// Null until ExecuteAsync opens the store. StartIdentityServicesAsync dereferences it with !,
    /// so it must be set before any identity is applied.
    /// </summary>
    private IMessageStore? _messageStore;
    private IpcServer? _ipcServer;
    private IpcServiceHandler? _ipcHandler;
    private IdentityKeyPair? _identity;
    /// <summary>
    /// Chosen on the first identity start and kept afterwards, so switching identities leaves the
    /// mail login unchanged. The IPC handler reads it as an empty string until then.
    /// </summary>
    private string? _mailPassword;
    /// <summary>
    /// Non-null only while an identity is active; StopIdentityServicesAsync disposes these and
    /// resets all four to null.
    /// </summary>
    private MessageReceiver? _receiver;
    private SmtpGatewayServer? _smtp;
    private Pop3Server? _pop3;
    private ImapServer? _imap;

    public BraviVexService(
        IOptions<BraviVexOptions> options,
        IKeyManager keyManager,
        IMessageCrypto messageCrypto,
        IProofOfWork proofOfWork,
        IIdentityResolver identityResolver,
        IContactBook contactBook,
        INetworkAdapter network,
        IArchiveManager archiveManager,
        ILoggerFactory loggerFactory)
    {
        _options = options.Value;
        // Runs while the host starts, so a weak password ends the start before anything listens.
        _options.ValidateSecurePasswords();
        _keyManager = keyManager;
        _messageCrypto = messageCrypto;
        _proofOfWork = proofOfWork;
        _identityResolver = identityResolver;
        _contactBook = contactBook;
        _network = network;
        _archiveManager = archiveManager;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<BraviVexService>();
    }

    /// <summary>
    /// Per-user folder that holds the IPC key; ExecuteAsync creates it before building the IPC
    /// server.
    /// </summary>
    private static string BraviVexDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bravivex");

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // SQLite needs the folder to exist before it can create the database file. The ! assumes
        // the configured path has a directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(_options.ExpandedDatabasePath)!);
        var messageStore = new SqliteMessageStore(_options.ExpandedDatabasePath);
        // Initialised before anything can set an identity, because the receiver and mailboxes
        // started by StartIdentityServicesAsync use this store.
        await messageStore.InitializeAsync(stoppingToken).ConfigureAwait(false);
        _messageStore = messageStore;
        _logger.LogInformation("Message store opened at {Path}", _options.ExpandedDatabasePath);

        // Only the libp2p adapter gets explicit initialisation here; other INetworkAdapter
        // implementations are used as they are.
        if (_network is LibP2pNetworkAdapter libp2p)
            await libp2p.InitializeAsync(stoppingToken).ConfigureAwait(false);

        Directory.CreateDirectory(BraviVexDirectory);
        _ipcServer = new IpcServer(Path.Combine(BraviVexDirectory, "ipc-server.key"));
        // The handler gets delegates instead of values, so it always sees the current identity,
        // address and mail password. The address is an empty string while the service is locked.
        _ipcHandler = new IpcServiceHandler(_ipcServer, _keyManager, _contactBook, _identityResolver, _archiveManager,
            () => _identity, () => _identity is null ? "" : new BraviVexAddress(_identity.SigningPublicKey).Address,
            SetIdentity, Unlock, () => _mailPassword ?? "", _loggerFactory.CreateLogger<IpcServiceHandler>());
        await _ipcServer.StartAsync(stoppingToken).ConfigureAwait(false);
        _logger.LogInformation("IPC server listening on {Socket}", _ipcServer.SocketPath);

        // Takes the configured password first, then the platform credential store entry
        // "keystore-password". When neither yields one, or no keystore file exists, the service
        // stays locked.
        var password = _options.GetKeystorePassword()
            ?? await CredentialStoreFactory.Create().RetrieveAsync("keystore-password").ConfigureAwait(false);
        if (File.Exists(_options.ExpandedKeystorePath) && password != null)
        {
            try
            {
                // A wrong password or unreadable keystore is logged instead of rethrown, so the
                // IPC server keeps running and the GUI can still unlock.
                Unlock(password);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Could not unlock the keystore at {Path}; waiting for the GUI to unlock it", _options.ExpandedKeystorePath);
            }
        }
        else
        {
            _logger.LogWarning("Service is locked: no keystore or password; waiting for the GUI to set an identity over IPC");
        }

        // The loop waits IdentityRepublishInterval and publishes only when an identity is set. For
        // example, after a GUI unlock at t=5 s the next republish follows within 2 s. Publish
        // errors are logged and the loop goes on; stopping cancels the delay and ends the loop.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(IdentityRepublishInterval, stoppingToken).ConfigureAwait(false);
                // The pattern copies _identity into a local, so a concurrent swap cannot change
                // the value between the check and the call.
                if (_identity is { } identity)
                    await PublishIdentityRecordAsync(identity, stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not publish the identity record");
            }
        }
    }

    /// <summary>Loads the keystore with the password and runs the identity's services.</summary>
    private void Unlock(string password)
    {
        // If LoadKeyPair throws, SetIdentity is never reached and the current identity and
        // services stay as they were; the exception goes to the caller.
        var keyPair = _keyManager.LoadKeyPair(_options.ExpandedKeystorePath, password);
        SetIdentity(keyPair, _options.ExpandedKeystorePath);
    }

    /// <summary>Makes the key pair this service's identity and (re)starts its services.</summary>
    private void SetIdentity(IdentityKeyPair keyPair, string keystorePath)
    {
        // Blocks synchronously on the lock and on the async start and stop. Two concurrent
        // SetIdentity calls therefore run one after the other.
        _identityLock.Wait();
        try
        {
            // The old servers stop before the new ones start, so the new servers can use the same
            // configured ports.
            StopIdentityServicesAsync().GetAwaiter().GetResult();
            // Set before the start, because the receiver and the SMTP server read the identity
            // through () => _identity!.
            _identity = keyPair;
            StartIdentityServicesAsync(keyPair).GetAwaiter().GetResult();
            _logger.LogInformation("Identity {Address} unlocked from {Path}", new BraviVexAddress(keyPair.SigningPublicKey).Address, keystorePath);
        }
        finally
        {
            _identityLock.Release();
        }
    }

    private async Task StartIdentityServicesAsync(IdentityKeyPair keyPair)
    {
        // Password precedence: an existing _mailPassword wins, then the key pair's EmailPassword,
        // then a newly generated one.
        if (_mailPassword == null)
        {
            _mailPassword = keyPair.EmailPassword ?? BraviVexOptions.GenerateSecurePassword();
            // Printed only for a generated password when at least one of the SMTP or POP3
            // passwords is not configured, so the generated value is actually used for a login.
            if (keyPair.EmailPassword == null && (_options.GetSmtpPassword() == null || _options.GetPop3Password() == null))
                Console.WriteLine($"Mail password (shown once): {_mailPassword}");
        }
        // An explicit setting overrides the shared mail password per protocol. For example, with
        // only an SMTP password configured, POP3 uses _mailPassword.
        var smtpPassword = _options.GetSmtpPassword() ?? _mailPassword;
        var pop3Password = _options.GetPop3Password() ?? _mailPassword;

        // Started with CancellationToken.None, so it runs until StopIdentityServicesAsync stops it
        // rather than until a token fires.
        _receiver = new MessageReceiver(_network, _messageCrypto, _proofOfWork, _messageStore!, () => _identity!,
            _loggerFactory.CreateLogger<MessageReceiver>(), _contactBook, _options.MinPowDifficulty);
        await _receiver.StartAsync(CancellationToken.None).ConfigureAwait(false);

        // ENS lookups are optional; a blank RPC URL passes null to the recipient resolver.
        var ensResolver = string.IsNullOrWhiteSpace(_options.EnsRpcUrl) ? null : new EnsResolver(_options.EnsRpcUrl);
        var resolver = new ContactBookRecipientResolver(_contactBook, _identityResolver, _options.LocalDomain, ensResolver, _network);
        var submission = new NetworkMessageSubmissionHandler(_network, _proofOfWork, _options.PowDifficulty,
            TimeSpan.FromDays(_options.MessageTtlDays), _loggerFactory.CreateLogger<NetworkMessageSubmissionHandler>());
        // The PKCS#12 file is loaded only when at least one protocol uses a security mode other
        // than None. It is loaded once, with a null password, and shared by all three servers; a
        // missing or unreadable file throws here.
        var certificate = new[] { _options.SmtpSecurityMode, _options.Pop3SecurityMode, _options.ImapSecurityMode }.Any(m => m != SecurityMode.None)
            ? X509CertificateLoader.LoadPkcs12FromFile(_options.ExpandedCertificatePath, null)
            : null;

        // The SMTP server reads the identity through a delegate and gets the password computed
        // above.
        _smtp = new SmtpGatewayServer(_messageCrypto, resolver, submission, () => _identity!, () => smtpPassword, _options.SmtpPort,
            _options.LocalDomain, _options.SmtpSecurityMode, _options.SmtpRequireAuth, certificate);
        _smtp.Start();
        // POP3 login ignores the user name and compares only the password.
        _pop3 = new Pop3Server(new StorageBackedMailbox(_messageStore!, _contactBook), (_, password) => password == pop3Password,
            _options.Pop3Port, null, _loggerFactory.CreateLogger<Pop3Server>(), _options.Pop3SecurityMode, _options.Pop3RequireAuth, certificate);
        _pop3.Start();
        if (_options.ImapEnabled)
        {
            // IMAP starts only when enabled and uses the same password check with pop3Password.
            // When it is disabled, _imap stays null and StopIdentityServicesAsync skips it.
            _imap = new ImapServer(new StorageBackedMailbox(_messageStore!, _contactBook), (_, password) => password == pop3Password,
                _options.ImapPort, null, _loggerFactory.CreateLogger<ImapServer>(), _options.ImapSecurityMode, _options.ImapRequireAuth, certificate);
            _imap.Start();
        }
        _logger.LogInformation("Mail servers started: SMTP {Smtp}, POP3 {Pop3}, IMAP {Imap}", _options.SmtpPort, _options.Pop3Port,
            _options.ImapEnabled ? _options.ImapPort : "off");

        // Publishes at once, so peers can resolve a new identity without waiting for the republish
        // loop.
        await PublishIdentityRecordAsync(keyPair, CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>Publishes the signed identity record, with attention pricing when enabled, so peers can resolve this address.</summary>
    private Task PublishIdentityRecordAsync(IdentityKeyPair keyPair, CancellationToken ct)
    {
        // With pricing enabled, the minimum price is a percentage of the asking price in integer
        // arithmetic. For example, 1000 sats at 50 % gives 500, and 999 sats at 33 % gives 32967 /
        // 100 = 329 after truncation. Without pricing the record carries null.
        var pricing = _options.AttentionPricingEnabled
            ? (AttentionPricing.Create(_options.AttentionPriceSats, _options.LightningAddress, IdentityRecord.ComputeKeyHash(keyPair.SigningPublicKey))
                with { MinimumPriceSats = _options.AttentionPriceSats * (ulong)_options.MinimumPaymentPercent / 100 }).Serialize()
            : null;
        // The record is built and signed with the same key pair before it is handed to the
        // network.
        return _network.PublishIdentityRecordAsync(IdentityRecord.Create(keyPair, pricing).Sign(keyPair), ct);
    }

    /// <summary>
    /// Each server is stopped before it is disposed, and the mail servers stop before the receiver.
    /// All four fields are reset afterwards, even those that were already null.
    /// </summary>
    private async Task StopIdentityServicesAsync()
    {
        if (_smtp != null)
        {
            await _smtp.StopAsync().ConfigureAwait(false);
            _smtp.Dispose();
        }
        if (_pop3 != null)
        {
            await _pop3.StopAsync().ConfigureAwait(false);
            _pop3.Dispose();
        }
        if (_imap != null)
        {
            await _imap.StopAsync().ConfigureAwait(false);
            _imap.Dispose();
        }
        if (_receiver != null)
        {
            await _receiver.StopAsync(CancellationToken.None).ConfigureAwait(false);
            _receiver.Dispose();
        }
        (_smtp, _pop3, _imap, _receiver) = (null, null, null, null);
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // base.StopAsync cancels ExecuteAsync's token first, which ends the republish loop before
        // the services are torn down.
        await base.StopAsync(cancellationToken).ConfigureAwait(false);
        // Takes the identity lock, so shutdown cannot interleave with a SetIdentity in progress.
        // If cancellationToken fires while waiting, this throws and the remaining cleanup is
        // skipped.
        await _identityLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await StopIdentityServicesAsync().ConfigureAwait(false);
        }
        finally
        {
            _identityLock.Release();
        }
        _ipcHandler?.Dispose();
        _ipcServer?.Dispose();
        // The store is disposed last, because the receiver and mailboxes read it until they are
        // stopped.
        if (_messageStore != null)
            await _messageStore.DisposeAsync().ConfigureAwait(false);
        _logger.LogInformation("BraviVex service stopped");
    }
}
