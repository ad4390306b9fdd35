/*
 * Runs a TCP listener that serves one shared IMailbox to IMAP clients through a subset of
 * IMAP4rev1 commands. Start opens the listener and launches an accept loop. Each accepted
 * connection gets an ImapSession in a task that is not awaited: it optionally completes implicit
 * TLS, sends a greeting, then reads lines, parses them with ImapParser and dispatches them to
 * per-command handlers. Each handler returns true only when the connection should end, which
 * happens on LOGOUT and on STARTTLS failures. Every session uses the same mailbox instance and the
 * _tlsSessions table, which records STARTTLS upgrades and decides whether LOGIN is refused and
 * STARTTLS advertised.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BraviVex.Core;

namespace BraviVex.Gateway.Imap;

/// <summary>
/// IMAP4rev1 server implementation (RFC 3501 - Subset).
/// </summary>
public sealed class ImapServer : IDisposable
{
    private readonly IPAddress _listenAddress;
    private readonly int _port;
    private readonly IMailbox _mailbox;
    /// <summary>
    /// Handed unchanged to every ImapSession this server creates; the server itself never calls it.
    /// </summary>
    private readonly Func<string, string, bool> _authenticator;
    /// <summary>
    /// One source for the whole server. StopAsync and Dispose cancel it, and its token ends both
    /// the accept loop and each session's command loop.
    /// </summary>
    private readonly CancellationTokenSource _cts;
    private readonly ILogger<ImapServer>? _logger;
    private readonly SecurityMode _securityMode;
    private readonly X509Certificate2? _serverCertificate;
    /// <summary>
    /// Keyed by session, with weak keys, so an entry does not keep a finished session alive. Only
    /// the presence of a key is read: it means this session completed STARTTLS. Implicit-TLS
    /// sessions are never added, because IsLoginDisabled only consults the table in StartTls mode.
    /// </summary>
    private readonly ConditionalWeakTable<ImapSession, object> _tlsSessions = new();

    /// <summary>
    /// Null before Start and after StopAsync; both IsRunning and the double-start guard in Start
    /// depend on this.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// Kept only so StopAsync can wait for the accept loop to finish.
    /// </summary>
    private Task? _acceptTask;
    private bool _disposed;

    /// <summary>
    /// Gets the port the server is listening on.
    /// </summary>
    public int Port => _port;

    /// <summary>
    /// Gets whether the server is running.
    /// </summary>
    public bool IsRunning => _listener != null;

    /// <summary>
    /// Initializes a new instance of the <see cref="ImapServer"/> class.
    /// </summary>
    /// <param name="mailbox">The mailbox to serve.</param>
    /// <param name="authenticator">Function to authenticate username/password.</param>
    /// <param name="port">The port to listen on.</param>
    /// <param name="listenAddress">The IP address to bind to.</param>
    /// <param name="logger">Optional logger.</param>
    /// <param name="securityMode">TLS security mode (None=plaintext, StartTls=upgrade, Tls=implicit TLS).</param>
    /// <param name="requireAuth">If false, disables authentication requirement (INSECURE - for testing only).</param>
    /// <param name="serverCertificate">Certificate for TLS (required if securityMode is StartTls or Tls).</param>
    public ImapServer(
        IMailbox mailbox,
        Func<string, string, bool> authenticator,
        int port = 1143,
        IPAddress? listenAddress = null,
        ILogger<ImapServer>? logger = null,
        SecurityMode securityMode = SecurityMode.None,
        bool requireAuth = true,
        X509Certificate2? serverCertificate = null)
    {
        _mailbox = mailbox;
        _authenticator = authenticator;
        _port = port;
        // IPAddress.Any binds every IPv4 interface when no address is given.
        _listenAddress = listenAddress ?? IPAddress.Any;
        _cts = new CancellationTokenSource();
        _logger = logger;
        _securityMode = securityMode;
        _serverCertificate = serverCertificate;

        // Both StartTls and Tls need a certificate, so missing one fails at construction
        // instead of at the first handshake.
        if (securityMode != SecurityMode.None && serverCertificate == null)
        {
            throw new ArgumentNullException(nameof(serverCertificate), $"Certificate required for IMAP security mode '{securityMode}'");
        }

        if (!requireAuth)
        {
            _logger?.LogWarning("IMAP server configured WITHOUT authentication requirement. This is NOT recommended for any production use!");
        }
    }

    /// <summary>
    /// Starts the IMAP server.
    /// </summary>
    public void Start()
    {
        // A second Start without an intervening StopAsync throws instead of opening a second
        // listener on the same port.
        if (_listener != null)
        {
            throw new InvalidOperationException("Server is already running");
        }

        _listener = new TcpListener(_listenAddress, _port);
        _listener.Start();

        _logger?.LogInformation("IMAP server started on {Address}:{Port}", _listenAddress, _port);

        // Not awaited here; the loop runs in the background and its task is stored for StopAsync.
        _acceptTask = AcceptClientsAsync(_cts.Token);
    }

    /// <summary>
    /// Stops the IMAP server.
    /// </summary>
    public async Task StopAsync()
    {
        // Calling StopAsync when not running, or twice, does nothing.
        if (_listener == null) return;

        _logger?.LogInformation("Stopping IMAP server");

        // Cancelling before stopping the listener means the pending accept ends with either
        // OperationCanceledException or a SocketException while the token is cancelled, and the
        // loop treats both as shutdown rather than logging an error.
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
                // Expected
            }
        }

        // Sessions already running are not awaited; each sees the cancelled token only when its
        // loop checks it between commands.
        _listener = null;
    }

    private async Task AcceptClientsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Relies on Start having set _listener before this task was created.
                var client = await _listener!.AcceptTcpClientAsync(ct).ConfigureAwait(false);

                _logger?.LogDebug("IMAP client connected from {RemoteEndPoint}", client.Client.RemoteEndPoint);

                // Not awaited, so the loop can accept the next client at once; connected clients
                // run concurrently against the same mailbox instance.
                _ = HandleClientAsync(client, ct); // Fire and forget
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
                _logger?.LogError(ex, "Error accepting IMAP client");
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        // Refresh mailbox at start of session for fresh data
        _mailbox.Refresh();

        // The using declaration disposes the session on every exit path, including the early
        // return after a failed handshake.
        using var session = new ImapSession(client, _mailbox, _authenticator, _logger, _securityMode, _serverCertificate);

        // Implicit TLS: the session talks on the TLS stream from the first byte
        if (_securityMode == SecurityMode.Tls)
        {
            try
            {
                await session.UpgradeToTlsAsync().ConfigureAwait(false);
                _logger?.LogDebug("IMAP client established implicit TLS connection");
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "IMAP implicit TLS handshake failed");
                // On a failed handshake the session, and with it the client, is released.
                return;
            }
        }

        try
        {
            // Send greeting
            await session.SendResponseAsync("* OK BraviVex IMAP4rev1 server ready")
                .ConfigureAwait(false);

            // The loop ends on cancellation, on a null read (peer closed), or when a handler
            // returns true.
            while (!ct.IsCancellationRequested)
            {
                var commandLine = await session.ReadCommandAsync().ConfigureAwait(false);
                if (commandLine == null) break; // Client closed

                var shouldExit = await ProcessCommandAsync(session, commandLine).ConfigureAwait(false);
                if (shouldExit) break;
            }
        }
        catch (IOException ex)
        {
            _logger?.LogInformation(ex, "IMAP client disconnected unexpectedly");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Unexpected error handling IMAP client");
        }
    }

    private async Task<bool> ProcessCommandAsync(ImapSession session, string line)
    {
        try
        {
            // An ArgumentException from parsing or from any handler is caught below and answered
            // with BAD, and the session continues.
            var (tag, command, arguments) = ImapParser.ParseCommand(line);

            // Store current tag for use in response methods
            session.CurrentTag = tag;

            _logger?.LogInformation("IMAP command: {Tag} {Command} (args: {ArgCount})",
                tag, command, arguments.Length);

            // LOGIN arguments hold the password and are not logged
            if (arguments.Length > 0 && command != "LOGIN")
            {
                _logger?.LogInformation("IMAP command arguments: {Arguments}", string.Join(" ", arguments));
            }

            // Matching is exact and case-sensitive, so commands reach their handlers only in
            // uppercase; any other text goes to HandleUnknownAsync.
            return command switch
            {
                "CAPABILITY" => await HandleCapabilityAsync(session, arguments).ConfigureAwait(false),
                "STARTTLS" => await HandleStarttlsAsync(session).ConfigureAwait(false),
                "LOGIN" => await HandleLoginAsync(session, arguments).ConfigureAwait(false),
                "SELECT" => await HandleSelectAsync(session, arguments).ConfigureAwait(false),
                "EXAMINE" => await HandleExamineAsync(session, arguments).ConfigureAwait(false),
                "LIST" => await HandleListAsync(session, arguments).ConfigureAwait(false),
                "LSUB" => await HandleLsubAsync(session, arguments).ConfigureAwait(false),
                "FETCH" => await HandleFetchAsync(session, arguments, false).ConfigureAwait(false),
                "STORE" => await HandleStoreAsync(session, arguments).ConfigureAwait(false),
                "SEARCH" => await HandleSearchAsync(session, arguments, false).ConfigureAwait(false),
                "UID" => await HandleUidAsync(session, arguments).ConfigureAwait(false),
                "EXPUNGE" => await HandleExpungeAsync(session).ConfigureAwait(false),
                "CLOSE" => await HandleCloseAsync(session).ConfigureAwait(false),
                "LOGOUT" => await HandleLogoutAsync(session).ConfigureAwait(false),
                "NOOP" => await HandleNoopAsync(session).ConfigureAwait(false),
                "CHECK" => await HandleCheckAsync(session).ConfigureAwait(false),
                _ => await HandleUnknownAsync(session, command).ConfigureAwait(false)
            };
        }
        catch (ArgumentException ex)
        {
            // The session stays open after a syntax error; returning false keeps the command loop
            // running.
            _logger?.LogDebug(ex, "Invalid IMAP command syntax");
            await session.SendBadResponseAsync("Invalid command syntax").ConfigureAwait(false);
            return false;
        }
    }

    private async Task<bool> HandleCapabilityAsync(ImapSession session, string[] arguments)
    {
        var loginDisabled = IsLoginDisabled(session);
        // Example in StartTls mode before the upgrade: "CAPABILITY IMAP4rev1 STARTTLS
        // LOGINDISABLED". After the upgrade, and still unauthenticated: "CAPABILITY IMAP4rev1
        // LOGIN".
        var capabilities = loginDisabled ? "CAPABILITY IMAP4rev1" : "CAPABILITY IMAP4rev1 LOGIN";

        // Only advertise STARTTLS for StartTls mode before authentication and before the upgrade
        if (_securityMode == SecurityMode.StartTls && session.State == ImapState.NotAuthenticated
            && !_tlsSessions.TryGetValue(session, out _))
        {
            capabilities += " STARTTLS";
        }

        if (loginDisabled)
        {
            capabilities += " LOGINDISABLED";
        }

        // Untagged CAPABILITY line first, then the tagged OK, the same pattern every successful
        // handler here follows.
        await session.SendUntaggedResponseAsync(capabilities).ConfigureAwait(false);
        await session.SendOkResponseAsync("CAPABILITY completed").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleStarttlsAsync(ImapSession session)
    {
        _logger?.LogDebug("IMAP STARTTLS command by {Username}", session.Username ?? "<unknown>");

        // In None and Tls modes STARTTLS is refused with BAD and the session continues.
        if (_securityMode != SecurityMode.StartTls)
        {
            await session.SendBadResponseAsync("STARTTLS not available").ConfigureAwait(false);
            return false;
        }

        // Once logged in, or with a mailbox selected, STARTTLS is refused.
        if (session.State != ImapState.NotAuthenticated)
        {
            await session.SendBadResponseAsync("STARTTLS only valid in not authenticated state").ConfigureAwait(false);
            return false;
        }

        try
        {
            // Send OK before upgrading (as per RFC 3501)
            await session.SendOkResponseAsync("Begin TLS negotiation now").ConfigureAwait(false);

            // Upgrade to TLS
            var upgraded = await session.UpgradeToTlsAsync().ConfigureAwait(false);
            // The session state stays NotAuthenticated after an upgrade, so a repeated STARTTLS in
            // the same session also reaches UpgradeToTlsAsync. A false result closes the
            // connection instead of continuing.
            if (!upgraded)
            {
                _logger?.LogWarning("IMAP STARTTLS called but connection already encrypted");
                return true; // Close connection
            }

            // Recorded only after a successful upgrade; from now on IsLoginDisabled returns false
            // for this session and CAPABILITY stops listing STARTTLS.
            _tlsSessions.AddOrUpdate(session, session);
            _logger?.LogInformation("IMAP client upgraded to TLS via STARTTLS command");
            return false; // Continue session with TLS stream
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "IMAP STARTTLS upgrade failed");
            // The OK has already been sent, so returning true ends the session rather than
            // continuing on a stream whose handshake failed.
            return true; // Close connection
        }
    }

    private async Task<bool> HandleLoginAsync(ImapSession session, string[] arguments)
    {
        // Both Authenticated and Selected states count as already logged in.
        if (session.State != ImapState.NotAuthenticated)
        {
            await session.SendBadResponseAsync("Already authenticated").ConfigureAwait(false);
            return false;
        }

        // In StartTls mode a LOGIN before the upgrade gets NO, which matches the LOGINDISABLED
        // capability advertised in that state.
        if (IsLoginDisabled(session))
        {
            await session.SendNoResponseAsync("LOGIN not permitted before STARTTLS").ConfigureAwait(false);
            return false;
        }

        // Only the first two arguments are used; any further ones are ignored.
        if (arguments.Length < 2)
        {
            await session.SendBadResponseAsync("LOGIN requires username and password").ConfigureAwait(false);
            return false;
        }

        var username = arguments[0];
        var password = arguments[1];

        if (session.TryAuthenticate(username, password))
        {
            _logger?.LogInformation("IMAP authentication SUCCESS for {Username}", username);
            await session.SendOkResponseAsync("LOGIN completed").ConfigureAwait(false);
        }
        else
        {
            _logger?.LogWarning("IMAP authentication FAILED for {Username}", username);
            await session.SendNoResponseAsync("LOGIN failed").ConfigureAwait(false);
        }

        // A failed login leaves the connection open, and this handler places no limit on further
        // attempts.
        return false;
    }

    private bool IsLoginDisabled(ImapSession session)
    {
        // LOGIN is refused only in StartTls mode, and only until this session has completed the
        // upgrade. None and Tls never disable it.
        return _securityMode == SecurityMode.StartTls && !_tlsSessions.TryGetValue(session, out _);
    }

    private async Task<bool> HandleSelectAsync(ImapSession session, string[] arguments)
    {
        // Authenticated and Selected sessions both pass, so a new SELECT replaces the current
        // selection.
        if (session.State == ImapState.NotAuthenticated)
        {
            await session.SendNoResponseAsync("Not authenticated").ConfigureAwait(false);
            return false;
        }

        if (arguments.Length == 0)
        {
            await session.SendBadResponseAsync("SELECT requires mailbox name").ConfigureAwait(false);
            return false;
        }

        var mailboxName = ImapParser.ParseMailboxName(arguments[0]);

        // Only support INBOX
        if (!mailboxName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
        {
            await session.SendNoResponseAsync($"Mailbox {mailboxName} not found").ConfigureAwait(false);
            return false;
        }

        // SELECT passes false and EXAMINE passes true as the second argument; EXPUNGE later
        // refuses when session.IsReadOnly is set.
        session.SelectMailbox(mailboxName, false);

        // Send mailbox information
        var messages = session.Mailbox.GetAllMessages();

        _logger?.LogInformation("SELECT {Mailbox}: {Count} messages found",
            mailboxName, messages.Count);

        await session.SendUntaggedResponseAsync($"{messages.Count} EXISTS").ConfigureAwait(false);
        // RECENT is always reported as 0 because nothing here tracks recent messages.
        await session.SendUntaggedResponseAsync("0 RECENT").ConfigureAwait(false);
        // UIDVALIDITY is always 1. UIDNEXT is one above the highest UID, so UIDs 3 and 9 give
        // UIDNEXT 10.
        await session.SendUntaggedResponseAsync("OK [UIDVALIDITY 1] UIDs valid").ConfigureAwait(false);
        await session.SendUntaggedResponseAsync($"OK [UIDNEXT {NextUid(messages)}] Predicted next UID").ConfigureAwait(false);
        // The list includes \Draft, although BuildFlagsString never emits it for a message.
        await session.SendUntaggedResponseAsync("FLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)").ConfigureAwait(false);
        await session.SendOkResponseAsync("[READ-WRITE] SELECT completed").ConfigureAwait(false);

        return false;
    }

    /// <summary>
    /// Uses the highest UID, not the message count. An empty mailbox gives 1.
    /// </summary>
    private static int NextUid(IReadOnlyList<MailboxMessage> messages) => (messages.Count > 0 ? messages.Max(m => m.Uid) : 0) + 1;

    /// <summary>
    /// Same checks and untagged replies as SELECT; only the selection mode and the READ-ONLY
    /// completion text differ.
    /// </summary>
    private async Task<bool> HandleExamineAsync(ImapSession session, string[] arguments)
    {
        if (session.State == ImapState.NotAuthenticated)
        {
            await session.SendNoResponseAsync("Not authenticated").ConfigureAwait(false);
            return false;
        }

        if (arguments.Length == 0)
        {
            await session.SendBadResponseAsync("EXAMINE requires mailbox name").ConfigureAwait(false);
            return false;
        }

        var mailboxName = ImapParser.ParseMailboxName(arguments[0]);

        if (!mailboxName.Equals("INBOX", StringComparison.OrdinalIgnoreCase))
        {
            await session.SendNoResponseAsync($"Mailbox {mailboxName} not found").ConfigureAwait(false);
            return false;
        }

        session.SelectMailbox(mailboxName, true);

        var messages = session.Mailbox.GetAllMessages();

        await session.SendUntaggedResponseAsync($"{messages.Count} EXISTS").ConfigureAwait(false);
        await session.SendUntaggedResponseAsync("0 RECENT").ConfigureAwait(false);
        await session.SendUntaggedResponseAsync("OK [UIDVALIDITY 1] UIDs valid").ConfigureAwait(false);
        await session.SendUntaggedResponseAsync($"OK [UIDNEXT {NextUid(messages)}] Predicted next UID").ConfigureAwait(false);
        await session.SendUntaggedResponseAsync("FLAGS (\\Answered \\Flagged \\Deleted \\Seen \\Draft)").ConfigureAwait(false);
        await session.SendOkResponseAsync("[READ-ONLY] EXAMINE completed").ConfigureAwait(false);

        return false;
    }

    private async Task<bool> HandleListAsync(ImapSession session, string[] arguments)
    {
        if (session.State == ImapState.NotAuthenticated)
        {
            await session.SendNoResponseAsync("Not authenticated").ConfigureAwait(false);
            return false;
        }

        // The reference and pattern arguments are ignored; the reply always names INBOX with "/"
        // as the hierarchy delimiter.
        await session.SendUntaggedResponseAsync("LIST () \"/\" INBOX").ConfigureAwait(false);
        await session.SendOkResponseAsync("LIST completed").ConfigureAwait(false);

        return false;
    }

    private async Task<bool> HandleLsubAsync(ImapSession session, string[] arguments)
    {
        if (session.State == ImapState.NotAuthenticated)
        {
            await session.SendNoResponseAsync("Not authenticated").ConfigureAwait(false);
            return false;
        }

        // Arguments are ignored here too; INBOX is always reported as subscribed.
        await session.SendUntaggedResponseAsync("LSUB () \"/\" INBOX").ConfigureAwait(false);
        await session.SendOkResponseAsync("LSUB completed").ConfigureAwait(false);

        return false;
    }

    private async Task<bool> HandleFetchAsync(ImapSession session, string[] arguments, bool useUid)
    {
        // FETCH, STORE, SEARCH, EXPUNGE, CHECK and UID all require the Selected state.
        if (session.State != ImapState.Selected)
        {
            await session.SendNoResponseAsync("No mailbox selected").ConfigureAwait(false);
            return false;
        }

        if (arguments.Length < 2)
        {
            await session.SendBadResponseAsync("FETCH requires sequence set and data items").ConfigureAwait(false);
            return false;
        }

        var sequenceSet = arguments[0];
        // ParseFetchDataItems receives the whole argument array, sequence set included.
        var dataItems = ImapParser.ParseFetchDataItems(arguments);

        _logger?.LogInformation("FETCH dataItems parsed: [{Items}]", string.Join(", ", dataItems));

        // An item list the parser cannot turn into anything gets BAD before any message is read.
        if (dataItems.Count == 0)
        {
            await session.SendBadResponseAsync("No data items specified").ConfigureAwait(false);
            return false;
        }

        var messages = session.Mailbox.GetAllMessages();

        if (useUid)
        {
            // UID FETCH
            var maxUid = messages.Count > 0 ? messages.Max(m => m.Uid) : 0;
            _logger?.LogInformation("UID FETCH: sequenceSet={SequenceSet}, maxUid={MaxUid}, messageCount={Count}",
                sequenceSet, maxUid, messages.Count);

            var uids = ImapParser.ParseSequenceSet(sequenceSet, maxUid);
            _logger?.LogInformation("UID FETCH: parsed UIDs: {Uids}", string.Join(",", uids));

            var availableUids = messages.Select(m => m.Uid).ToList();
            _logger?.LogInformation("UID FETCH: available message UIDs: {MessageUids}", string.Join(",", availableUids));

            // Requested UIDs that have no message are skipped with a warning; the command still
            // completes with OK.
            foreach (var uid in uids)
            {
                // A linear scan for each requested UID, so the cost grows with both the set size
                // and the mailbox size.
                var message = messages.FirstOrDefault(m => m.Uid == uid);
                if (message == null)
                {
                    _logger?.LogWarning("UID FETCH: UID {Uid} not found in messages", uid);
                    continue;
                }

                // Ensure UID is in the data items for UID FETCH
                var itemsWithUid = dataItems.ToList();
                if (!itemsWithUid.Any(item => item.Equals("UID", StringComparison.OrdinalIgnoreCase)))
                {
                    itemsWithUid.Add("UID");
                }

                var response = BuildFetchResponse(message, itemsWithUid);
                _logger?.LogInformation("UID FETCH: Sending response for UID {Uid}, seq {Seq}: {Response}",
                    uid, message.Number, response);
                // The untagged line starts with the sequence number, not the UID, even for UID
                // FETCH.
                await session.SendUntaggedResponseAsync($"{message.Number} FETCH {response}").ConfigureAwait(false);
            }

            await session.SendOkResponseAsync("UID FETCH completed").ConfigureAwait(false);
        }
        else
        {
            // Regular FETCH
            var sequenceNumbers = ImapParser.ParseSequenceSet(sequenceSet, messages.Count);

            foreach (var seqNum in sequenceNumbers)
            {
                var message = messages.FirstOrDefault(m => m.Number == seqNum);
                // Numbers with no matching message are skipped without any reply.
                if (message == null) continue;

                var response = BuildFetchResponse(message, dataItems);
                await session.SendUntaggedResponseAsync($"{seqNum} FETCH {response}").ConfigureAwait(false);
            }

            await session.SendOkResponseAsync("FETCH completed").ConfigureAwait(false);
        }

        return false;
    }

    /// <summary>
    /// Emits the items in the order requested and wraps them in parentheses; an item that matches
    /// no case adds nothing, and if none match the result is "()".
    /// </summary>
    private static string BuildFetchResponse(MailboxMessage message, List<string> dataItems)
    {
        var responses = new List<string>();

        foreach (var item in dataItems)
        {
            // Item names are compared in uppercase, so "flags" and "FLAGS" both match.
            switch (item.ToUpperInvariant())
            {
                case "FLAGS":
                    responses.Add($"FLAGS ({BuildFlagsString(message)})");
                    break;

                case "INTERNALDATE":
                    responses.Add($"INTERNALDATE \"{FormatInternalDate(message.ReceivedAt)}\"");
                    break;

                case "RFC822.SIZE":
                    responses.Add($"RFC822.SIZE {message.Size}");
                    break;

                case "UID":
                    responses.Add($"UID {message.Uid}");
                    break;

                case "ENVELOPE":
                    responses.Add($"ENVELOPE {BuildEnvelope(message)}");
                    break;

                case "BODY.PEEK[]":
                case "BODY[]":
                    // Send literal with content (send raw content to preserve proper line endings)
                    var bodyLiteral = $"{{{Encoding.UTF8.GetByteCount(message.Content)}}}\r\n{message.Content}";
                    responses.Add($"BODY[] {bodyLiteral}");
                    break;

                case "BODY":
                    // Simple body structure
                    responses.Add($"BODY (\"TEXT\" \"PLAIN\" NIL NIL NIL \"7BIT\" 0 0)");
                    break;

                default:
                    // Handle BODY[HEADER.FIELDS (...)] or BODY.PEEK[HEADER.FIELDS (...)]
                    if (item.StartsWith("BODY.PEEK[HEADER.FIELDS", StringComparison.OrdinalIgnoreCase) ||
                        item.StartsWith("BODY[HEADER.FIELDS", StringComparison.OrdinalIgnoreCase))
                    {
                        var requestedFields = ExtractRequestedHeaderFields(item);
                        var specificHeaders = ExtractSpecificHeaders(message.Content, requestedFields);
                        var headerLiteral = $"{{{Encoding.UTF8.GetByteCount(specificHeaders)}}}\r\n{specificHeaders}";
                        // Response item name is given without .PEEK
                        var responseItem = item.Replace(".PEEK", "", StringComparison.OrdinalIgnoreCase);
                        responses.Add($"{responseItem} {headerLiteral}");
                    }
                    break;
            }
        }

        return "(" + string.Join(" ", responses) + ")";
    }

    /// <summary>
    /// Returns the header block including its terminating blank line, or the whole content when no
    /// blank line exists.
    /// </summary>
    private static string ExtractHeaders(string messageContent)
    {
        // Find the header/body boundary (empty line)
        // Check for both CRLF CRLF and LF LF
        var crlfCrlf = messageContent.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var lfLf = messageContent.IndexOf("\n\n", StringComparison.Ordinal);

        int boundaryIndex;
        int boundaryLength;

        // Whichever separator appears first wins. For "A: 1\r\nB: 2\r\n\r\nbody", the CRLF pair
        // starts at index 10 and no LF pair exists, so the first 14 characters are returned.
        if (crlfCrlf >= 0 && (lfLf < 0 || crlfCrlf < lfLf))
        {
            boundaryIndex = crlfCrlf;
            boundaryLength = 4;
        }
        else if (lfLf >= 0)
        {
            boundaryIndex = lfLf;
            boundaryLength = 2;
        }
        else
        {
            // No body separator found, return entire content as headers
            return messageContent;
        }

        return messageContent.Substring(0, boundaryIndex + boundaryLength);
    }

    private static List<string> ExtractRequestedHeaderFields(string fetchItem)
    {
        // Parse: BODY[HEADER.FIELDS (Subject From)] or BODY.PEEK[HEADER.FIELDS (Subject From)]
        // Extract everything between the first ( and last )
        var openParen = fetchItem.IndexOf('(');
        var closeParen = fetchItem.LastIndexOf(')');

        // Without a valid pair of parentheses the list is empty, and ExtractSpecificHeaders then
        // returns all headers.
        if (openParen < 0 || closeParen < 0 || closeParen <= openParen)
        {
            return new List<string>();
        }

        var fieldsList = fetchItem.Substring(openParen + 1, closeParen - openParen - 1);

        // Split by whitespace and normalize to lowercase
        return fieldsList.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.Trim().ToLowerInvariant())
            .ToList();
    }

    private static string ExtractSpecificHeaders(string messageContent, List<string> requestedFields)
    {
        // Filtering runs only over the header block, so body lines that look like headers are
        // never matched.
        var allHeaders = ExtractHeaders(messageContent);

        // If no specific fields requested, return all headers
        if (requestedFields == null || requestedFields.Count == 0)
        {
            return allHeaders;
        }

        // Parse headers and filter
        var lines = allHeaders.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        var result = new System.Text.StringBuilder();
        var currentHeaderName = string.Empty;
        var includeCurrentHeader = false;

        foreach (var line in lines)
        {
            // A new header starts with a non-whitespace character and contains a colon
            if (line.Length > 0 && !char.IsWhiteSpace(line[0]) && line.Contains(':'))
            {
                var colonIndex = line.IndexOf(':');
                currentHeaderName = line.Substring(0, colonIndex).Trim().ToLowerInvariant();
                // Both sides are lowercase, so a request for "Subject" matches a "SUBJECT:" line.
                includeCurrentHeader = requestedFields.Contains(currentHeaderName);

                if (includeCurrentHeader)
                {
                    result.AppendLine(line);
                }
            }
            else if (includeCurrentHeader)
            {
                // Other lines are included if we're including the current header
                result.AppendLine(line);
            }
            else if (string.IsNullOrWhiteSpace(line))
            {
                // Empty line marks end of headers
                result.AppendLine(); // Preserve the empty line
                break;
            }
        }

        // Ensure proper termination with empty line
        var resultStr = result.ToString();
        // When no requested header is present the result is empty, and this makes it a single
        // "\r\n".
        if (!resultStr.EndsWith("\r\n\r\n") && !resultStr.EndsWith("\n\n"))
        {
            resultStr += "\r\n";
        }

        return resultStr;
    }

    private static string Escape(string s)
    {
        // For debugging - converts CRLF to \r\n literal
        return s.Replace("\r", "\\r").Replace("\n", "\\n");
    }

    /// <summary>
    /// Flags appear in a fixed order: Seen, Flagged, Answered, Deleted. A message without flags
    /// gives an empty string, so the reply reads FLAGS ().
    /// </summary>
    private static string BuildFlagsString(MailboxMessage message)
    {
        var flags = new List<string>();
        if (message.IsRead) flags.Add("\\Seen");
        if (message.IsFlagged) flags.Add("\\Flagged");
        if (message.IsAnswered) flags.Add("\\Answered");
        if (message.IsDeleted) flags.Add("\\Deleted");
        return string.Join(" ", flags);
    }

    private static string FormatInternalDate(DateTimeOffset date)
    {
        // The month abbreviation comes from the invariant culture, and the offset has its colon
        // removed, so "+02:00" becomes "+0200".
        return date.ToString("dd-MMM-yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + date.ToString("zzz").Replace(":", "");
    }

    private static string BuildEnvelope(MailboxMessage message)
    {
        // Simple envelope structure
        // ENVELOPE (date subject from sender reply-to to cc bcc in-reply-to message-id)
        try
        {
            // Parse the message content to extract headers
            using var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(message.Content));
            // MimeKit parses the stored content; any parse or formatting failure falls through to
            // the all-NIL envelope below.
            var mimeMessage = MimeKit.MimeMessage.Load(stream);

            // The formatted date is placed inside quotes below without going through QuoteOrNil.
            var date = MimeKit.Utils.DateUtils.FormatDate(mimeMessage.Date);
            var subject = QuoteOrNil(mimeMessage.Subject);

            // Format from address list
            var from = FormatAddressList(mimeMessage.From);
            // The envelope sender field repeats the From list instead of reading a Sender header.
            var sender = from; // Use from as sender
            var replyTo = FormatAddressList(mimeMessage.ReplyTo);
            var to = FormatAddressList(mimeMessage.To);
            var cc = FormatAddressList(mimeMessage.Cc);
            var bcc = FormatAddressList(mimeMessage.Bcc);

            // In-Reply-To and Message-ID are header fields, not addresses
            var inReplyTo = QuoteOrNil(mimeMessage.InReplyTo);
            var messageId = QuoteOrNil(mimeMessage.MessageId);

            // Ten space-separated fields in IMAP envelope order; every field is either quoted, a
            // parenthesized list, or NIL.
            return $"(\"{date}\" {subject} {from} {sender} {replyTo} {to} {cc} {bcc} {inReplyTo} {messageId})";
        }
        catch
        {
            // If parsing fails, return basic envelope with NILs
            return "(NIL NIL NIL NIL NIL NIL NIL NIL NIL NIL)";
        }
    }

    private static string FormatAddressList(MimeKit.InternetAddressList? addresses)
    {
        // A null or empty list becomes NIL instead of "()".
        if (addresses == null || addresses.Count == 0)
        {
            return "NIL";
        }

        var addrParts = new List<string>();
        foreach (var addr in addresses)
        {
            // Only mailbox addresses are emitted; group addresses are skipped.
            if (addr is MimeKit.MailboxAddress mailboxAddr)
            {
                var name = QuoteOrNil(mailboxAddr.Name);
                var localPart = QuoteOrNil(mailboxAddr.Address.Split('@').FirstOrDefault());
                var domain = QuoteOrNil(mailboxAddr.Address.Contains('@') ? mailboxAddr.Address.Split('@').Last() : null);

                // IMAP address structure: (name NIL localPart domain)
                addrParts.Add($"({name} NIL {localPart} {domain})");
            }
        }

        // If every entry was skipped, the result is NIL, the same as an empty list.
        return addrParts.Count > 0 ? "(" + string.Join(" ", addrParts) + ")" : "NIL";
    }

    private static string QuoteOrNil(string? value)
    {
        // Null and empty strings both become NIL, never "".
        if (string.IsNullOrEmpty(value))
        {
            return "NIL";
        }

        // Escape quotes and backslashes
        var escaped = value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        return $"\"{escaped}\"";
    }

    /// <summary>
    /// useUid defaults to false for plain STORE; the UID dispatcher passes true.
    /// </summary>
    private async Task<bool> HandleStoreAsync(ImapSession session, string[] arguments, bool useUid = false)
    {
        if (session.State != ImapState.Selected)
        {
            await session.SendNoResponseAsync("No mailbox selected").ConfigureAwait(false);
            return false;
        }

        // Needs a set, an operation and at least one flag argument.
        if (arguments.Length < 3)
        {
            await session.SendBadResponseAsync("STORE requires sequence set, operation, and flags").ConfigureAwait(false);
            return false;
        }

        var sequenceSet = arguments[0];
        var operation = arguments[1].ToUpperInvariant();
        // Flags may arrive split over several arguments, so they are rejoined before the
        // parentheses are stripped.
        var flagsArg = string.Join(" ", arguments.Skip(2));

        // Parse flags from arguments
        flagsArg = flagsArg.Trim('(', ')', ' ');
        var flagNames = flagsArg.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.ToUpperInvariant())
            .ToList();

        var messages = session.Mailbox.GetAllMessages();

        // Parse sequence numbers from sequence set; UID STORE names UIDs, as UID FETCH does
        var sequenceNumbers = useUid
            ? ImapParser.ParseSequenceSet(sequenceSet, NextUid(messages) - 1)
                .Select(uid => messages.FirstOrDefault(m => m.Uid == uid)?.Number ?? 0).Where(n => n > 0).ToList()
            : ImapParser.ParseSequenceSet(sequenceSet, messages.Count);

        foreach (var seqNum in sequenceNumbers)
        {
            var message = messages.FirstOrDefault(m => m.Number == seqNum);
            if (message == null) continue;

            // Parse operation
            bool? isRead = null;
            bool? isFlagged = null;
            bool? isAnswered = null;
            bool? isDeleted = null;

            // FLAGS sets all four marks, clearing any that are not listed. +FLAGS and -FLAGS
            // touch only the listed marks and leave the rest null.
            if (operation == "FLAGS")
            {
                // Replace all flags - only update flags, leave Drafts/etc. alone
                isRead = flagNames.Contains("\\SEEN");
                isFlagged = flagNames.Contains("\\FLAGGED");
                isAnswered = flagNames.Contains("\\ANSWERED");
                isDeleted = flagNames.Contains("\\DELETED");
            }
            else if (operation == "+FLAGS")
            {
                // Add flags
                if (flagNames.Contains("\\SEEN")) isRead = true;
                if (flagNames.Contains("\\FLAGGED")) isFlagged = true;
                if (flagNames.Contains("\\ANSWERED")) isAnswered = true;
                if (flagNames.Contains("\\DELETED")) isDeleted = true;
            }
            else if (operation == "-FLAGS")
            {
                // Remove flags
                if (flagNames.Contains("\\SEEN")) isRead = false;
                if (flagNames.Contains("\\FLAGGED")) isFlagged = false;
                if (flagNames.Contains("\\ANSWERED")) isAnswered = false;
                if (flagNames.Contains("\\DELETED")) isDeleted = false;
            }
            else
            {
                await session.SendBadResponseAsync($"Unknown STORE operation: {operation}").ConfigureAwait(false);
                return false;
            }

            // Update flags in Mailbox
            await session.Mailbox.UpdateFlagsAsync(message.Uid, isRead, isFlagged, isAnswered, isDeleted).ConfigureAwait(false);

            // Refresh messages to get updated flags
            session.Mailbox.Refresh();
            var updatedMessages = session.Mailbox.GetAllMessages();
            // Looked up by the same sequence number after the refresh; if nothing is found there,
            // no untagged reply is sent for this message.
            var updatedMessage = updatedMessages.FirstOrDefault(m => m.Number == seqNum);

            if (updatedMessage != null)
            {
                // Send FETCH response with new flags
                var uidItem = useUid ? $" UID {updatedMessage.Uid}" : "";
                // The UID item is added only for UID STORE.
                await session.SendUntaggedResponseAsync($"{seqNum} FETCH (FLAGS ({BuildFlagsString(updatedMessage)}){uidItem})").ConfigureAwait(false);
            }
        }

        await session.SendOkResponseAsync("STORE completed").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleSearchAsync(ImapSession session, string[] arguments, bool useUid)
    {
        if (session.State != ImapState.Selected)
        {
            await session.SendNoResponseAsync("No mailbox selected").ConfigureAwait(false);
            return false;
        }

        if (arguments.Length == 0)
        {
            await session.SendBadResponseAsync("SEARCH requires search criteria").ConfigureAwait(false);
            return false;
        }

        var criteria = ImapParser.ParseSearchCriteria(arguments);
        var messages = session.Mailbox.GetAllMessages();

        var results = new List<int>();

        foreach (var message in messages)
        {
            if (MatchesSearchCriteria(message, criteria))
            {
                // UID SEARCH reports UIDs, and plain SEARCH reports sequence numbers.
                results.Add(useUid ? message.Uid : message.Number);
            }
        }

        // Send SEARCH response
        var resultString = results.Count > 0
            ? string.Join(" ", results)
            : "";

        await session.SendUntaggedResponseAsync($"SEARCH {resultString}").ConfigureAwait(false);
        await session.SendOkResponseAsync(useUid ? "UID SEARCH completed" : "SEARCH completed").ConfigureAwait(false);

        return false;
    }

    private static bool MatchesSearchCriteria(MailboxMessage message, List<string> criteria)
    {
        // An empty criteria list matches nothing.
        if (criteria.Count == 0) return false;

        // Every criterion must hold. Matching is exact and case-sensitive, and any criterion
        // missing from the switch, including its arguments, is ignored: "SUBJECT x" on its own
        // matches every message.
        foreach (var criterion in criteria)
        {
            switch (criterion)
            {
                case "SEEN":
                    if (!message.IsRead) return false;
                    break;
                case "UNSEEN":
                    if (message.IsRead) return false;
                    break;
                case "FLAGGED":
                    if (!message.IsFlagged) return false;
                    break;
                case "UNFLAGGED":
                    if (message.IsFlagged) return false;
                    break;
                case "ANSWERED":
                    if (!message.IsAnswered) return false;
                    break;
                case "UNANSWERED":
                    if (message.IsAnswered) return false;
                    break;
                case "DELETED":
                    if (!message.IsDeleted) return false;
                    break;
                case "UNDELETED":
                    if (message.IsDeleted) return false;
                    break;
                case "NEW":
                    // NEW = unseen for simplicity
                    if (message.IsRead) return false;
                    break;
                case "ALL":
                    // Always matches
                    break;
            }
        }

        return true;
    }

    private async Task<bool> HandleExpungeAsync(ImapSession session)
    {
        if (session.State != ImapState.Selected)
        {
            await session.SendNoResponseAsync("No mailbox selected").ConfigureAwait(false);
            return false;
        }

        // A mailbox opened with EXAMINE refuses EXPUNGE with NO.
        if (session.IsReadOnly)
        {
            await session.SendNoResponseAsync("Mailbox is read-only").ConfigureAwait(false);
            return false;
        }

        // Expunge all deleted messages
        var expungedNumbers = await session.Mailbox.ExpungeDeletedAsync().ConfigureAwait(false);

        // Send EXPUNGE response for each deleted message (in descending order per RFC 3501)
        foreach (var number in expungedNumbers.OrderByDescending(n => n))
        {
            await session.SendUntaggedResponseAsync($"{number} EXPUNGE").ConfigureAwait(false);
        }

        await session.SendOkResponseAsync("EXPUNGE completed").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleCloseAsync(ImapSession session)
    {
        if (session.State != ImapState.Selected)
        {
            await session.SendNoResponseAsync("No mailbox selected").ConfigureAwait(false);
            return false;
        }

        // This handler does not expunge messages marked as deleted.
        session.CloseMailbox();

        await session.SendOkResponseAsync("CLOSE completed").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleLogoutAsync(ImapSession session)
    {
        try
        {
            await session.SendUntaggedResponseAsync("BYE BraviVex IMAP server logging out").ConfigureAwait(false);
            await session.SendOkResponseAsync("LOGOUT completed").ConfigureAwait(false);
        }
        catch (System.IO.IOException)
        {
            // Client may have closed connection, which is fine during logout
            _logger?.LogDebug("Client closed connection during LOGOUT (expected behavior)");
        }
        // Returning true ends the command loop, and the using in HandleClientAsync then disposes
        // the session.
        return true; // Signal to close connection
    }

    private async Task<bool> HandleNoopAsync(ImapSession session)
    {
        // Valid in every state, including NotAuthenticated.
        await session.SendOkResponseAsync("NOOP completed").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleCheckAsync(ImapSession session)
    {
        if (session.State != ImapState.Selected)
        {
            await session.SendNoResponseAsync("No mailbox selected").ConfigureAwait(false);
            return false;
        }

        // CHECK command requests a checkpoint of the currently selected mailbox
        // It is only acknowledged here
        await session.SendOkResponseAsync("CHECK completed").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleUidAsync(ImapSession session, string[] arguments)
    {
        _logger?.LogInformation("HandleUidAsync called: State={State}, ArgCount={ArgCount}", session.State, arguments.Length);

        if (session.State != ImapState.Selected)
        {
            _logger?.LogWarning("UID command failed: No mailbox selected (state={State})", session.State);
            await session.SendNoResponseAsync("No mailbox selected").ConfigureAwait(false);
            return false;
        }

        if (arguments.Length == 0)
        {
            _logger?.LogWarning("UID command failed: No subcommand provided");
            await session.SendBadResponseAsync("UID requires a subcommand").ConfigureAwait(false);
            return false;
        }

        // The subcommand is uppercased here, so unlike the top-level command it matches in any
        // case.
        var uidCommand = arguments[0].ToUpperInvariant();
        // The subcommand is removed, so the handlers receive arguments laid out as for their plain
        // forms.
        var uidArgs = arguments.Skip(1).ToArray();

        _logger?.LogInformation("UID subcommand: {Subcommand} with {ArgCount} args", uidCommand, uidArgs.Length);

        return uidCommand switch
        {
            "FETCH" => await HandleFetchAsync(session, uidArgs, true).ConfigureAwait(false),
            "SEARCH" => await HandleSearchAsync(session, uidArgs, true).ConfigureAwait(false),
            "STORE" => await HandleStoreAsync(session, uidArgs, true).ConfigureAwait(false),
            "COPY" => await HandleCopyAsync(session, uidArgs).ConfigureAwait(false),
            _ => await HandleUnknownAsync(session, $"UID {uidCommand}").ConfigureAwait(false)
        };
    }

    private async Task<bool> HandleCopyAsync(ImapSession session, string[] arguments)
    {
        // COPY not implemented
        await session.SendBadResponseAsync("COPY not implemented").ConfigureAwait(false);
        return false;
    }

    private async Task<bool> HandleUnknownAsync(ImapSession session, string command)
    {
        _logger?.LogDebug("Unknown IMAP command: {Command}", command);

        // For unknown commands, just return BAD and continue
        await session.SendBadResponseAsync($"Unknown command {command}").ConfigureAwait(false);
        return false;
    }

    public void Dispose()
    {
        // A repeated Dispose does nothing. Neither the accept task nor any session is awaited
        // here.
        if (_disposed) return;

        // Cancelling first gives the loops the same shutdown signal StopAsync uses before the
        // token source is disposed.
        _cts?.Cancel();
        _cts?.Dispose();
        _listener?.Stop();

        _disposed = true;
    }
}
