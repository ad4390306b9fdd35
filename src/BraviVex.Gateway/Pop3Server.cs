/*
 * Serves one IMailbox over POP3. Start binds a TcpListener and runs an accept loop in the
 * background. Each accepted connection gets its own Pop3Session and a task that is not tracked.
 * That task reads one command line at a time and dispatches on the upper-cased verb, and every
 * handler returns true only when the connection should close. All sessions share the same mailbox
 * instance, so its deletion marks are shared too, along with one CancellationTokenSource that
 * StopAsync and Dispose cancel. SecurityMode None stays plaintext, Tls runs the handshake before
 * the greeting, and StartTls advertises STLS and upgrades the connection on request.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using BraviVex.Core;
using BraviVex.Crypto;
using BraviVex.Identity;
using Microsoft.Extensions.Logging;

namespace BraviVex.Gateway;

/// <summary>
/// POP3 server that exposes mailbox messages over POP3 protocol with optional TLS support.
/// </summary>
public sealed class Pop3Server : IDisposable
{
    private readonly IPAddress _listenAddress;
    private readonly int _port;
    private readonly IMailbox _mailbox;
    /// <summary>
    /// Handed as-is to every Pop3Session, which applies it when PASS arrives.
    /// </summary>
    private readonly Func<string, string, bool> _authenticator;
    /// <summary>
    /// Created once and shared by the accept loop and every client loop, so cancelling it signals
    /// all of them.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    private readonly ILogger<Pop3Server>? _logger;
    private readonly SecurityMode _securityMode;
    private readonly X509Certificate2? _serverCertificate;

    /// <summary>
    /// A null listener means the server is stopped. IsRunning, Start and StopAsync all key off this
    /// field.
    /// </summary>
    private TcpListener? _listener;
    private Task? _acceptTask;
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="Pop3Server"/> class.
    /// </summary>
    /// <param name="mailbox">The mailbox instance providing messages.</param>
    /// <param name="authenticator">Authentication delegate (username, password) => bool. This MUST be provided.</param>
    /// <param name="port">The port to bind (default 1110).</param>
    /// <param name="listenAddress">The local interface to bind (default Any).</param>
    /// <param name="logger">Optional logger.</param>
    /// <param name="securityMode">Security mode for TLS support (default None).</param>
    /// <param name="requireAuth">If false, a warning is logged that authentication is not required.</param>
    /// <param name="serverCertificate">Server certificate for TLS connections (required for Tls or StartTls modes).</param>
    public Pop3Server(
        IMailbox mailbox,
        Func<string, string, bool> authenticator,
        int port = 1110,
        IPAddress? listenAddress = null,
        ILogger<Pop3Server>? logger = null,
        SecurityMode securityMode = SecurityMode.None,
        bool requireAuth = true,
        X509Certificate2? serverCertificate = null)
    {
        _mailbox = mailbox;
        _authenticator = authenticator;
        _port = port;
        _listenAddress = listenAddress ?? IPAddress.Any;
        _cts = new CancellationTokenSource();
        _logger = logger;
        _securityMode = securityMode;
        _serverCertificate = serverCertificate;

        // Runs after the fields are assigned. Tls or StartTls without a certificate throws here,
        // before any socket is opened.
        if (securityMode != SecurityMode.None && serverCertificate == null)
        {
            throw new ArgumentNullException(nameof(serverCertificate), 
                $"Certificate required for POP3 security mode '{securityMode}'");
        }

        if (!requireAuth)
        {
            _logger?.LogWarning("POP3 server configured WITHOUT authentication requirement. This is NOT recommended for any production use!");
        }
    }

    /// <summary>Port the server is bound to.</summary>
    public int Port => _port;

    /// <summary>True when the listener is active.</summary>
    public bool IsRunning => _listener != null;

    /// <summary>
    /// Starts listening for POP3 clients.
    /// </summary>
    public void Start()
    {
        // A second Start without a StopAsync in between throws instead of binding the port twice.
        if (_listener != null)
            throw new InvalidOperationException("Server is already running");

        _listener = new TcpListener(_listenAddress, _port);
        _listener.Start();

        // The accept task is kept so that StopAsync can wait for the loop to finish.
        _acceptTask = AcceptClientsAsync(_cts.Token);
    }

    /// <summary>
    /// Stops the server and terminates client handlers.
    /// </summary>
    public async Task StopAsync()
    {
        if (_listener == null)
            return;

        // Cancelling before stopping the listener matters. The accept interrupted by Stop then
        // finds the token already cancelled, so the exception filter on the SocketException catch
        // lets the loop exit.
        _cts.Cancel();
        _listener.Stop();

        if (_acceptTask != null)
        {
            try
            {
                await _acceptTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        // Cleared only after the accept loop has ended. Client handlers already running are not
        // awaited; they end on their own once the token is cancelled.
        _listener = null;
    }

    private async Task AcceptClientsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Passing the token makes a pending accept end with OperationCanceledException
                // when StopAsync or Dispose cancels.
                var client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                try { Console.WriteLine($"[POP3] Client connected from {client.Client.RemoteEndPoint}"); } catch {}
                // Fire-and-forget: each client runs on its own, so a slow client never blocks
                // further accepts.
                _ = HandleClientAsync(client, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (SocketException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // A failed accept, such as a client that aborts, does not stop the server.
                _logger?.LogError(ex, "Error accepting POP3 client");
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        // Refresh mailbox to ensure we see any messages stored after startup
        _mailbox.Refresh();

        // The using declaration disposes the session on every exit path, including the early
        // return after a failed handshake.
        using var session = new Pop3Session(client, _mailbox, _authenticator, _securityMode, _serverCertificate);

        // Implicit TLS (POP3S): the session talks on the TLS stream from the first byte
        if (_securityMode == SecurityMode.Tls)
        {
            // With implicit TLS the handshake comes before the greeting. If it fails, the handler
            // returns without sending anything.
            try
            {
                await session.UpgradeToTlsAsync().ConfigureAwait(false);
                _logger?.LogDebug("POP3 client established implicit TLS connection");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "POP3 implicit TLS handshake failed");
                return;
            }
        }

        try
        {
            await session.SendResponseAsync("+OK BraviVex POP3 server ready").ConfigureAwait(false);

            // ReadCommandAsync receives no token, so cancellation is noticed only between
            // commands, after a line arrives or the read ends.
            while (!ct.IsCancellationRequested)
            {
                var line = await session.ReadCommandAsync().ConfigureAwait(false);
                // A null line is taken as the client having closed its side.
                if (line == null)
                    break;

                var shouldQuit = await ProcessCommandAsync(session, line).ConfigureAwait(false);
                if (shouldQuit)
                    break;
            }
        }
        catch (IOException ex)
        {
            _logger?.LogDebug(ex, "POP3 client disconnected unexpectedly");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error handling POP3 client");
        }
    }

    private async Task<bool> ProcessCommandAsync(Pop3Session session, string line)
    {
        // Splits into at most the verb and the rest, so "TOP 1 10" gives "TOP" and "1 10". An
        // empty line or one of only spaces gives no parts at all.
        var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            await session.SendResponseAsync("-ERR Invalid command").ConfigureAwait(false);
            return false;
        }

        // The verb is matched case-insensitively, while the argument keeps its original case.
        var command = parts[0].ToUpperInvariant();
        var argument = parts.Length > 1 ? parts[1] : null;

        return command switch
        {
            "USER" => await HandleUserAsync(session, argument).ConfigureAwait(false),
            "PASS" => await HandlePassAsync(session, argument).ConfigureAwait(false),
            "STAT" => await HandleStatAsync(session).ConfigureAwait(false),
            "LIST" => await HandleListAsync(session, argument).ConfigureAwait(false),
            "UIDL" => await HandleUidlAsync(session, argument).ConfigureAwait(false),
            "RETR" => await HandleRetrAsync(session, argument).ConfigureAwait(false),
            "TOP" => await HandleTopAsync(session, argument).ConfigureAwait(false),
            "DELE" => await HandleDeleAsync(session, argument).ConfigureAwait(false),
            "RSET" => await HandleRsetAsync(session).ConfigureAwait(false),
            "NOOP" => await HandleNoopAsync(session).ConfigureAwait(false),
            "QUIT" => await HandleQuitAsync(session).ConfigureAwait(false),
            "CAPA" => await HandleCapaAsync(session).ConfigureAwait(false),
            "STLS" => await HandleStlsAsync(session).ConfigureAwait(false),
            _ => await HandleUnknownAsync(session, command).ConfigureAwait(false)
        };
    }

    private async Task<bool> HandleUserAsync(Pop3Session session, string? username)
    {
        Console.WriteLine("[POP3] USER " + (username ?? "<null>"));
        if (session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Already authenticated").ConfigureAwait(false);
            return false;
        }

        if (string.IsNullOrWhiteSpace(username))
        {
            await session.SendResponseAsync("-ERR Username required").ConfigureAwait(false);
            return false;
        }

        // The result of TrySetUsername is ignored, and +OK is sent either way.
        session.TrySetUsername(username);
        await session.SendResponseAsync("+OK").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandlePassAsync(Pop3Session session, string? password)
    {
        Console.WriteLine("[POP3] PASS (received) for user " + (session.Username ?? "<unknown>"));
        if (session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Already authenticated").ConfigureAwait(false);
            return false;
        }

        if (string.IsNullOrWhiteSpace(password))
        {
            await session.SendResponseAsync("-ERR Password required").ConfigureAwait(false);
            return false;
        }

        // Authentication pairs this password with the username stored on the session by an earlier
        // USER command.
        if (session.TryAuthenticate(password))
        {
            Console.WriteLine("[POP3] Authentication SUCCESS for " + session.Username);
            await session.SendResponseAsync("+OK Logged in").ConfigureAwait(false);
        }
        else
        {
            Console.WriteLine("[POP3] Authentication FAILED for " + (session.Username ?? "<unknown>"));
            await session.SendResponseAsync("-ERR Authentication failed").ConfigureAwait(false);
        }

        return false;
    }

    private async Task<bool> HandleStatAsync(Pop3Session session)
    {
        Console.WriteLine("[POP3] STAT by " + (session.Username ?? "<unknown>"));
        if (!session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Not authenticated").ConfigureAwait(false);
            return false;
        }

        // Count and size come from the shared mailbox as a whole, not from anything tied to the
        // logged-in username.
        var count = session.Mailbox.MessageCount;
        var size = session.Mailbox.TotalSize;
        try { Console.WriteLine($"[POP3] STAT count={count} size={size} for {session.Username ?? "<unknown>"}"); } catch {}
        await session.SendResponseAsync($"+OK {count} {size}").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleListAsync(Pop3Session session, string? argument)
    {
        Console.WriteLine("[POP3] LIST " + argument + " by " + (session.Username ?? "<unknown>"));
        if (!session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Not authenticated").ConfigureAwait(false);
            return false;
        }

        // With an argument, one line is returned for that message. A non-numeric argument and an
        // unknown number each get their own error.
        if (!string.IsNullOrEmpty(argument))
        {
            if (!int.TryParse(argument, out var number))
            {
                await session.SendResponseAsync("-ERR Invalid message number").ConfigureAwait(false);
                return false;
            }

            var message = session.Mailbox.GetMessage(number);
            if (message == null)
            {
                await session.SendResponseAsync("-ERR No such message").ConfigureAwait(false);
                return false;
            }

            await session.SendResponseAsync($"+OK {message.Number} {message.Size}").ConfigureAwait(false);
        }
        else
        {
            var messages = session.Mailbox.GetAllMessages();
            var lines = messages.Select(m => $"{m.Number} {m.Size}");
            // The header shows the message count, followed by one "number size" line per message.
            await session.SendMultiLineResponseAsync($"+OK {messages.Count} messages", lines).ConfigureAwait(false);
        }

        return false;
    }

    private async Task<bool> HandleUidlAsync(Pop3Session session, string? argument)
    {
        Console.WriteLine("[POP3] UIDL " + argument + " by " + (session.Username ?? "<unknown>"));
        if (!session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Not authenticated").ConfigureAwait(false);
            return false;
        }

        if (!string.IsNullOrEmpty(argument))
        {
            if (!int.TryParse(argument, out var number))
            {
                await session.SendResponseAsync("-ERR Invalid message number").ConfigureAwait(false);
                return false;
            }

            var message = session.Mailbox.GetMessage(number);
            if (message == null)
            {
                await session.SendResponseAsync("-ERR No such message").ConfigureAwait(false);
                return false;
            }

            // The reply reports message.Number as the mailbox gives it, not the argument as typed.
            await session.SendResponseAsync($"+OK {message.Number} {message.UniqueId}").ConfigureAwait(false);
        }
        else
        {
            var messages = session.Mailbox.GetAllMessages();
            var lines = messages.Select(m => $"{m.Number} {m.UniqueId}");
            // The UIDL listing header is a bare "+OK" with no count, followed by "number uniqueId"
            // lines.
            await session.SendMultiLineResponseAsync($"+OK", lines).ConfigureAwait(false);
        }

        return false;
    }

    private async Task<bool> HandleRetrAsync(Pop3Session session, string? argument)
    {
        Console.WriteLine("[POP3] RETR " + argument + " by " + (session.Username ?? "<unknown>"));
        if (!session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Not authenticated").ConfigureAwait(false);
            return false;
        }

        // A missing argument and a non-numeric one give the same error.
        if (string.IsNullOrEmpty(argument) || !int.TryParse(argument, out var number))
        {
            await session.SendResponseAsync("-ERR Message number required").ConfigureAwait(false);
            return false;
        }

        var message = session.Mailbox.GetMessage(number);
        if (message == null)
        {
            await session.SendResponseAsync("-ERR No such message").ConfigureAwait(false);
            return false;
        }

        // Splitting on LF and trimming a trailing CR treats CRLF and bare-LF content alike. The
        // octet count in the header is the mailbox's Size, not recomputed from these lines.
        var lines = message.Content.Split('\n').Select(l => l.TrimEnd('\r'));
        await session.SendMultiLineResponseAsync($"+OK {message.Size} octets", lines).ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleTopAsync(Pop3Session session, string? argument)
    {
        Console.WriteLine("[POP3] TOP " + argument + " by " + (session.Username ?? "<unknown>"));
        if (!session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Not authenticated").ConfigureAwait(false);
            return false;
        }

        if (string.IsNullOrEmpty(argument))
        {
            await session.SendResponseAsync("-ERR Message number and line count required").ConfigureAwait(false);
            return false;
        }

        // "3 5" means message 3 and 5 body lines. Tokens after the second are ignored.
        var parts = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !int.TryParse(parts[0], out var number) || !int.TryParse(parts[1], out var lineCount))
        {
            await session.SendResponseAsync("-ERR Invalid arguments").ConfigureAwait(false);
            return false;
        }

        var message = session.Mailbox.GetMessage(number);
        if (message == null)
        {
            await session.SendResponseAsync("-ERR No such message").ConfigureAwait(false);
            return false;
        }

        var allLines = message.Content.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        // The first empty line is taken as the end of the headers. With no empty line at all, the
        // whole message is sent no matter what the line count is.
        var headerEnd = allLines.FindIndex(l => string.IsNullOrEmpty(l));
        
        List<string> selectedLines;
        if (headerEnd < 0)
        {
            selectedLines = allLines;
        }
        else
        {
            // Example: four header lines put the blank line at index 4, so a count of 5 takes 4 +
            // 1 + 5 = 10 lines: the headers, the blank line and five body lines.
            selectedLines = allLines.Take(headerEnd + 1 + lineCount).ToList();
        }

        await session.SendMultiLineResponseAsync($"+OK", selectedLines).ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleDeleAsync(Pop3Session session, string? argument)
    {
        Console.WriteLine("[POP3] DELE " + argument + " by " + (session.Username ?? "<unknown>"));
        if (!session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Not authenticated").ConfigureAwait(false);
            return false;
        }

        if (string.IsNullOrEmpty(argument) || !int.TryParse(argument, out var number))
        {
            await session.SendResponseAsync("-ERR Message number required").ConfigureAwait(false);
            return false;
        }

        var message = session.Mailbox.GetMessage(number);
        if (message == null)
        {
            await session.SendResponseAsync("-ERR No such message").ConfigureAwait(false);
            return false;
        }

        // Marking the same message a second time is refused with an error instead of repeating the
        // mark.
        if (session.Mailbox.IsMarkedForDeletion(number))
        {
            await session.SendResponseAsync("-ERR Message already deleted").ConfigureAwait(false);
            return false;
        }

        // This only sets a mark. Nothing is removed until QUIT calls CommitDeletionsAsync, so a
        // connection that drops without QUIT commits nothing.
        session.Mailbox.MarkForDeletion(number);
        await session.SendResponseAsync("+OK Deleted").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleRsetAsync(Pop3Session session)
    {
        Console.WriteLine("[POP3] RSET by " + (session.Username ?? "<unknown>"));
        if (!session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Not authenticated").ConfigureAwait(false);
            return false;
        }

        // Clears every deletion mark on the shared mailbox.
        session.Mailbox.ResetDeletionMarks();
        await session.SendResponseAsync("+OK").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleNoopAsync(Pop3Session session)
    {
        Console.WriteLine("[POP3] NOOP by " + (session.Username ?? "<unknown>"));
        await session.SendResponseAsync("+OK").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleQuitAsync(Pop3Session session)
    {
        Console.WriteLine("[POP3] QUIT by " + (session.Username ?? "<unknown>"));
        // Deletions are committed only for an authenticated session. +OK Bye is sent either way,
        // and returning true closes the connection.
        if (session.IsAuthenticated)
        {
            await session.Mailbox.CommitDeletionsAsync().ConfigureAwait(false);
        }
        await session.SendResponseAsync("+OK Bye").ConfigureAwait(false);
        return true;
    }

    private async Task<bool> HandleCapaAsync(Pop3Session session)
    {
        // USER, TOP and UIDL are always listed. STLS is added only in StartTls mode, so
        // implicit-TLS servers never advertise it.
        var capabilities = new List<string>
        {
            "USER",
            "TOP",
            "UIDL"
        };

        if (_securityMode == SecurityMode.StartTls)
        {
            capabilities.Add("STLS");
        }

        await session.SendMultiLineResponseAsync("+OK Capability list follows", capabilities).ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleStlsAsync(Pop3Session session)
    {
        Console.WriteLine("[POP3] STLS by " + (session.Username ?? "<unknown>"));
        
        if (_securityMode != SecurityMode.StartTls)
        {
            await session.SendResponseAsync("-ERR STLS not available").ConfigureAwait(false);
            return false;
        }

        // STLS is refused after login, so an upgrade can only happen before credentials are sent.
        if (session.IsAuthenticated)
        {
            await session.SendResponseAsync("-ERR Already authenticated").ConfigureAwait(false);
            return false;
        }

        try
        {
            // The +OK is sent in plaintext before the handshake, since the client starts TLS only
            // after reading it.
            await session.SendResponseAsync("+OK Begin TLS negotiation").ConfigureAwait(false);
            
            var upgraded = await session.UpgradeToTlsAsync().ConfigureAwait(false);
            // False means the stream was already encrypted. The handler returns true, so the
            // connection closes.
            if (!upgraded)
            {
                _logger?.LogWarning("POP3 STLS called but connection already encrypted");
                return true;
            }
            
            _logger?.LogInformation("POP3 client upgraded to TLS via STLS command");
            return false;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "POP3 STLS upgrade failed");
            // Any failure during the upgrade returns true, which ends the command loop for this
            // client.
            return true;
        }
    }

    private async Task<bool> HandleUnknownAsync(Pop3Session session, string command)
    {
        await session.SendResponseAsync("-ERR Unknown command: " + command).ConfigureAwait(false);
        return false;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Safe to call more than once. Unlike StopAsync, it does not wait for the accept loop or
        // clear _listener.
        if (_disposed)
            return;

        _disposed = true;
        _cts.Cancel();
        _listener?.Stop();
        _cts.Dispose();
    }
}
