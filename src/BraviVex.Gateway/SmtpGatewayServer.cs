/*
 * Runs an SMTP listener for outgoing mail from email clients. The constructor wires a
 * message-store factory, a mailbox-filter factory and, when auth is required, a password
 * authenticator into a type-keyed service provider, and sets up one endpoint for the chosen
 * security mode. Start launches the server task under the shared cancellation token. StopAsync
 * cancels that token, waits for the task and swaps in a fresh token. Start throws while a task is
 * held, so calls must alternate Start, then StopAsync.
 */
using System.Security.Cryptography.X509Certificates;
using BraviVex.Core;
using BraviVex.Crypto;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Storage;

namespace BraviVex.Gateway;

/// <summary>
/// SMTP gateway server that accepts outgoing messages from email clients.
/// </summary>
public sealed class SmtpGatewayServer : IDisposable
{
    private readonly SmtpServer.SmtpServer _server;
    /// <summary>
    /// Not readonly because StopAsync replaces it after each stop; a running server task watches
    /// the token it was handed at Start.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;
    private Task? _serverTask;
    private bool _disposed;

    public SmtpGatewayServer(
        IMessageCrypto messageCrypto,
        IRecipientResolver recipientResolver,
        IMessageSubmissionHandler submissionHandler,
        Func<IdentityKeyPair> senderKeyProvider,
        Func<string> emailPasswordProvider,
        int port = 1025,
        string localDomain = "bravivex.local",
        SecurityMode securityMode = SecurityMode.None,
        bool requireAuth = true,
        X509Certificate2? certificate = null)
    {
        _cancellationTokenSource = new CancellationTokenSource();

        var storeFactory = new BraviVexMessageStoreFactory(
            messageCrypto,
            recipientResolver,
            submissionHandler,
            senderKeyProvider);

        var mailboxFilterFactory = new BraviVexMailboxFilterFactory(recipientResolver, localDomain);
        var userAuthenticator = new SmtpUserAuthenticator(emailPasswordProvider);

        var options = new SmtpServerOptionsBuilder()
            .ServerName("BraviVex Gateway")
            .Endpoint(builder =>
            {
                builder.Port(port);

                // Configure TLS modes
                switch (securityMode)
                {
                    case SecurityMode.None:
                        builder.AllowUnsecureAuthentication();
                        break;

                    case SecurityMode.StartTls:
                        if (certificate == null)
                        {
                            // Thrown while the options are built, so the constructor fails before
                            // any server exists; StartTls and Tls both need a certificate.
                            throw new ArgumentNullException(nameof(certificate), "Certificate required for StartTls security mode");
                        }
                        builder.AllowUnsecureAuthentication(false);
                        builder.Certificate(certificate);
                        break;

                    case SecurityMode.Tls:
                        if (certificate == null)
                        {
                            throw new ArgumentNullException(nameof(certificate), "Certificate required for Tls security mode");
                        }
                        builder.IsSecure(true);
                        builder.Certificate(certificate);
                        break;
                }

                // Require authentication if specified
                if (requireAuth)
                {
                    builder.AuthenticationRequired();
                }
            })
            .Build();

        // SmtpServer looks up its components by interface type here; Add keys each one by its
        // generic type, so a second Add of the same type replaces the first.
        var serviceProvider = new SmtpServiceProvider();
        serviceProvider.Add<IMessageStoreFactory>(storeFactory);
        serviceProvider.Add<IMailboxFilterFactory>(mailboxFilterFactory);

        // Only add authenticator if authentication is required
        if (requireAuth)
        {
            serviceProvider.Add<IUserAuthenticatorFactory>(userAuthenticator);
        }

        _server = new SmtpServer.SmtpServer(options, serviceProvider);
    }

    /// <summary>
    /// Starts the SMTP gateway server.
    /// </summary>
    public void Start()
    {
        if (_serverTask != null)
        {
            throw new InvalidOperationException("Server is already running");
        }

        Console.WriteLine($"[SMTP] Starting SMTP server");
        // Not awaited, so Start returns at once and errors from the run surface when StopAsync
        // awaits the task.
        _serverTask = _server.StartAsync(_cancellationTokenSource.Token);
    }

    /// <summary>
    /// Stops the SMTP gateway server.
    /// </summary>
    public async Task StopAsync()
    {
        if (_serverTask == null)
        {
            return;
        }

        // Cancelling first is what lets the await below finish instead of waiting on a server that
        // is still listening.
        _cancellationTokenSource.Cancel();

        try
        {
            await _serverTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Expected when cancellation token is triggered
        }

        // Clearing the task and taking a fresh token lets Start be called again after a stop.
        _serverTask = null;
        _cancellationTokenSource.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();
        Console.WriteLine("[SMTP] SMTP server stopped");
    }

    public void Dispose()
    {
        // A repeat call returns here, so the token is cancelled and disposed once only.
        if (_disposed) return;

        _disposed = true;

        _cancellationTokenSource.Cancel();
        _cancellationTokenSource.Dispose();
    }
}
