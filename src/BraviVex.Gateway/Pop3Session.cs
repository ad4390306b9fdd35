using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BraviVex.Core;

namespace BraviVex.Gateway;

/// <summary>
/// Represents an active POP3 client session.
/// </summary>
public sealed class Pop3Session : IDisposable
{
    private readonly TcpClient _client;
    private Stream _stream;
    private StreamReader _reader;
    private StreamWriter _writer;
    private readonly IMailbox _mailbox;
    private readonly Func<string, string, bool> _authenticator;
    private readonly SecurityMode _securityMode;
    private readonly X509Certificate2? _certificate;
    private string? _username;
    private bool _authenticated;
    private bool _disposed;

    public Pop3Session(
        TcpClient client,
        IMailbox mailbox,
        Func<string, string, bool> authenticator,
        SecurityMode securityMode = SecurityMode.None,
        X509Certificate2? certificate = null)
    {
        _client = client;
        _stream = client.GetStream();
        _reader = new StreamReader(_stream, Encoding.ASCII);
        // AutoFlush sends each reply at once, and CRLF line endings are what POP3 clients expect.
        _writer = new StreamWriter(_stream, Encoding.ASCII)
        {
            AutoFlush = true,
            NewLine = "\r\n"
        };
        _mailbox = mailbox;
        _authenticator = authenticator;
        _securityMode = securityMode;
        _certificate = certificate;
    }

    /// <summary>
    /// Gets whether the client is authenticated.
    /// </summary>
    public bool IsAuthenticated => _authenticated;

    /// <summary>
    /// Gets the mailbox for this session.
    /// </summary>
    public IMailbox Mailbox => _mailbox;

    /// <summary>
    /// Gets the authenticated username.
    /// </summary>
    public string? Username => _username;

    /// <summary>
    /// Upgrades the current connection to TLS (for STLS command).
    /// </summary>
    public async Task<bool> UpgradeToTlsAsync()
    {
        // Returns false on a second upgrade request instead of wrapping TLS inside TLS.
        if (_stream is SslStream)
        {
            return false;
        }

        // No certificate means no handshake is possible, so callers must check before advertising
        // STLS.
        if (_certificate == null)
        {
            throw new InvalidOperationException("Cannot upgrade to TLS: no certificate configured");
        }

        // The SSL stream takes ownership of the plain stream, so disposing it on a failed
        // handshake also closes the TCP stream.
        var sslStream = new SslStream(_stream, leaveInnerStreamOpen: false);

        try
        {
            await sslStream.AuthenticateAsServerAsync(_certificate).ConfigureAwait(false);
            // The reader and writer are rebuilt over the TLS stream; the old ones would keep
            // reading and writing plaintext on the raw socket.
            _stream = sslStream;
            _reader = new StreamReader(_stream, Encoding.ASCII);
            _writer = new StreamWriter(_stream, Encoding.ASCII)
            {
                AutoFlush = true,
                NewLine = "\r\n"
            };
            return true;
        }
        catch
        {
            await sslStream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Sends a response line to the client.
    /// </summary>
    public async Task SendResponseAsync(string response)
    {
        await _writer.WriteLineAsync(response).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends a multi-line response to the client.
    /// </summary>
    public async Task SendMultiLineResponseAsync(string firstLine, IEnumerable<string> lines)
    {
        await _writer.WriteLineAsync(firstLine).ConfigureAwait(false);

        foreach (var line in lines)
        {
            // Handle dot-stuffing: lines starting with '.' must be prefixed with another '.'
            if (line.StartsWith('.'))
            {
                // Without the extra dot, a body line of "." would end the response early.
                await _writer.WriteLineAsync("." + line).ConfigureAwait(false);
            }
            else
            {
                await _writer.WriteLineAsync(line).ConfigureAwait(false);
            }
        }

        // A lone dot ends every multi-line reply, even when there are no lines.
        await _writer.WriteLineAsync(".").ConfigureAwait(false);
    }

    /// <summary>
    /// Reads a command from the client.
    /// </summary>
    public async Task<string?> ReadCommandAsync()
    {
        // Returns null once the client has closed the connection.
        return await _reader.ReadLineAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Sets the username for authentication.
    /// </summary>
    public bool TrySetUsername(string username)
    {
        // The username cannot be changed after sign-in succeeds.
        if (_authenticated)
        {
            return false;
        }

        _username = username;
        return true;
    }

    /// <summary>
    /// Attempts to authenticate the client.
    /// </summary>
    public bool TryAuthenticate(string password)
    {
        // PASS only counts after a USER; with no name set it always fails.
        if (_authenticated || string.IsNullOrEmpty(_username))
        {
            return false;
        }

        bool success = _authenticator(_username, password);
        if (success)
        {
            _authenticated = true;
            return true;
        }

        // Authentication failed - clear username
        _username = null;
        return false;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        // The writer is disposed after the reader, and both close the stream under them; the later
        // Dispose calls then act on streams that are already closed.
        _reader?.Dispose();
        _writer?.Dispose();
        _stream?.Dispose();
        _client?.Dispose();
    }
}
