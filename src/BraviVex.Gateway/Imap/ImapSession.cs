using BraviVex.Core;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Logging;

namespace BraviVex.Gateway.Imap;

/// <summary>
/// Represents the current state of an IMAP session.
/// </summary>
public enum ImapState
{
    /// <summary>
    /// Not authenticated.
    /// </summary>
    NotAuthenticated,

    /// <summary>
    /// Authenticated but no mailbox selected.
    /// </summary>
    Authenticated,

    /// <summary>
    /// Mailbox selected.
    /// </summary>
    Selected,

    /// <summary>
    /// Session ended.
    /// </summary>
    Logout
}

/// <summary>
/// Represents an IMAP session.
/// </summary>
public sealed class ImapSession : IDisposable
{
    private readonly TcpClient _client;
    private Stream _stream;
    private StreamReader _reader;
    private StreamWriter _writer;
    private readonly IMailbox _mailbox;
    private readonly Func<string, string, bool> _authenticator;
    private readonly ILogger? _logger;
    private readonly SecurityMode _securityMode;
    private readonly X509Certificate2? _certificate;
    private ImapState _state;
    private string? _username;
    private string? _selectedMailbox;
    private bool _isReadOnly;
    private bool _disposed;

    /// <summary>
    /// Creates a new IMAP session.
    /// </summary>
    /// <param name="client">The TCP client.</param>
    /// <param name="mailbox">The user's mailbox.</param>
    /// <param name="authenticator">The authentication function.</param>
    /// <param name="logger">Optional logger for diagnostic output.</param>
    /// <param name="securityMode">The security mode of the connection.</param>
    /// <param name="certificate">The TLS certificate used for STARTTLS.</param>
    public ImapSession(
        TcpClient client,
        IMailbox mailbox,
        Func<string, string, bool> authenticator,
        ILogger? logger = null,
        SecurityMode securityMode = SecurityMode.None,
        X509Certificate2? certificate = null)
    {
        _client = client;
        _stream = client.GetStream();
        _reader = new StreamReader(_stream, Encoding.UTF8);
        // The writer uses a BOM-free UTF-8 encoding so no byte-order mark is ever sent before the
        // first reply, and every line ends in CRLF as the protocol requires. AutoFlush pushes each
        // reply out immediately.
        _writer = new StreamWriter(_stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
        _mailbox = mailbox;
        _authenticator = authenticator;
        _logger = logger;
        _securityMode = securityMode;
        _certificate = certificate;
        _state = ImapState.NotAuthenticated;
    }

    /// <summary>
    /// Gets the current session state.
    /// </summary>
    public ImapState State => _state;

    /// <summary>
    /// Gets the user's mailbox.
    /// </summary>
    public IMailbox Mailbox => _mailbox;

    /// <summary>
    /// Gets the authenticated username.
    /// </summary>
    public string? Username => _username;

    /// <summary>
    /// Gets the selected mailbox name.
    /// </summary>
    public string? SelectedMailbox => _selectedMailbox;

    /// <summary>
    /// Gets a value indicating whether the session has read-only access to the current mailbox.
    /// </summary>
    public bool IsReadOnly => _isReadOnly;

    /// <summary>
    /// The current command tag being processed.
    /// </summary>
    public string? CurrentTag { get; set; }

    /// <summary>
    /// Upgrades the connection to TLS using STARTTLS.
    /// </summary>
    /// <returns>True if the upgrade was successful.</returns>
    public async Task<bool> UpgradeToTlsAsync()
    {
        // A second upgrade request on an encrypted connection returns false rather than throwing,
        // so the caller can answer it with a protocol reply.
        if (_stream is SslStream)
        {
            return false; // Already using TLS
        }

        // The missing-certificate check runs before any stream is wrapped, so the plain connection
        // is left untouched when this throws.
        if (_certificate == null)
        {
            throw new InvalidOperationException("Cannot upgrade to TLS: no certificate configured");
        }

        // The SSL stream takes ownership of the plain network stream, so disposing it also closes
        // the underlying connection.
        var sslStream = new SslStream(_stream, leaveInnerStreamOpen: false);

        try
        {
            await sslStream.AuthenticateAsServerAsync(
                _certificate).ConfigureAwait(false);

            // Replace the streams with SSL versions
            _stream = sslStream;
            // The reader and writer are rebuilt over the encrypted stream, so any text buffered
            // from the plain connection is not carried over into the TLS session.
            _reader = new StreamReader(_stream, Encoding.UTF8);
            _writer = new StreamWriter(_stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };

            return true;
        }
        catch
        {
            // Dispose the SSL stream if authentication fails
            await sslStream.DisposeAsync().ConfigureAwait(false);
            // The exception is rethrown after cleanup. Since the inner stream was not left open,
            // the connection is closed at this point.
            throw;
        }
    }

    /// <summary>
    /// Sends a tagged OK response.
    /// </summary>
    public async Task SendOkResponseAsync(string message)
    {
        // CurrentTag must be set by the caller before any tagged reply. If it is null, the line
        // starts with a space and carries no tag.
        await _writer.WriteLineAsync($"{CurrentTag} OK {message}").ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a tagged NO response.
    /// </summary>
    public async Task SendNoResponseAsync(string message)
    {
        await _writer.WriteLineAsync($"{CurrentTag} NO {message}").ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a tagged BAD response.
    /// </summary>
    public async Task SendBadResponseAsync(string message)
    {
        await _writer.WriteLineAsync($"{CurrentTag} BAD {message}").ConfigureAwait(false);
    }

    /// <summary>
    /// Sends an untagged response.
    /// </summary>
    public async Task SendUntaggedResponseAsync(string message)
    {
        await _writer.WriteLineAsync($"* {message}").ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a raw response.
    /// </summary>
    public async Task SendResponseAsync(string response)
    {
        await _writer.WriteLineAsync(response).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a command from the client.
    /// </summary>
    public async Task<string?> ReadCommandAsync()
    {
        return await _reader.ReadLineAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Attempts to authenticate a user.
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="password">The password.</param>
    /// <returns>True if authentication was successful.</returns>
    public bool TryAuthenticate(string username, string password)
    {
        // Authentication succeeds only once per session. After that, or after logout, this returns
        // false without calling the authenticator.
        if (_state != ImapState.NotAuthenticated)
        {
            return false;
        }

        if (_authenticator(username, password))
        {
            _username = username;
            _state = ImapState.Authenticated;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Selects a mailbox for access.
    /// </summary>
    /// <param name="mailboxName">The mailbox name.</param>
    /// <param name="readOnly">Whether the mailbox is selected in read-only mode (IMAP EXAMINE).</param>
    public void SelectMailbox(string mailboxName, bool readOnly)
    {
        // Selecting from either the Authenticated or the Selected state replaces the previous
        // selection and its read-only mode.
        if (_state == ImapState.NotAuthenticated)
        {
            throw new InvalidOperationException("Cannot select mailbox when not authenticated");
        }

        _selectedMailbox = mailboxName;
        _isReadOnly = readOnly;
        _state = ImapState.Selected;
        _logger?.LogDebug("Mailbox {Mailbox} selected ({Mode})", mailboxName, readOnly ? "READ-ONLY" : "READ-WRITE");
    }

    /// <summary>
    /// Closes the currently selected mailbox.
    /// </summary>
    public void CloseMailbox()
    {
        // Outside the Selected state this does nothing, so calling it repeatedly is harmless.
        if (_state == ImapState.Selected)
        {
            _logger?.LogDebug("Closing mailbox {Mailbox}", _selectedMailbox);
            _selectedMailbox = null;
            _isReadOnly = false;
            _state = ImapState.Authenticated;
        }
    }

    /// <summary>
    /// Disposes the session.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set before disposing resources, so a failure partway through is never
        // retried.
        _disposed = true;

        try
        {
            // A single try block covers all four disposals, so an exception from one skips the
            // ones after it.
            _reader.Dispose();
            _writer.Dispose();
            _stream.Dispose();
            _client.Dispose();
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "Error disposing IMAP session");
        }
    }
}
