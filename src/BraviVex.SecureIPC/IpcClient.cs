using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVex.SecureIPC;

/// <summary>
/// Secure IPC client for connecting to a password-protected service.
/// </summary>
public sealed class IpcClient : IDisposable
{
    /// <summary>
    /// The key pair is owned by this client and disposed with it; the raw public key is what the
    /// server must store to trust this client.
    /// </summary>
    private readonly IpcKeyPair _keyPair;
    private readonly string _socketPath;
    private SecureChannel? _channel;
    private byte[]? _trustedServerPublicKey;

    /// <summary>
    /// Creates an IPC client.
    /// </summary>
    /// <param name="keyPath">Path to the client key file. Will be created if it doesn't exist.</param>
    public IpcClient(string keyPath)
    {
        if (File.Exists(keyPath))
        {
            _keyPair = IpcKeyPair.LoadFromFile(keyPath);
        }
        else
        {
            _keyPair = IpcKeyPair.Generate();
            _keyPair.SaveToFile(keyPath);
        }

        // Use same socket path logic as server for user-specific access
        var username = Environment.UserName;
        
        if (OperatingSystem.IsWindows())
        {
            // The pipe name and socket path must match the server's exactly, so both sides derive
            // them from the same user name and prefix.
            _socketPath = $@"bravivex-service-{username}";
        }
        else
        {
            // On Unix the socket lives in the temp directory; the server deletes and re-creates
            // this file each time it starts listening.
            _socketPath = Path.Combine(Path.GetTempPath(), $"bravivex-service-{username}.sock");
        }
    }

    /// <summary>
    /// Establishes a secure channel by pairing with the server.
    /// Must be called before SendRequestAsync.
    /// </summary>
    /// <param name="serverPublicKey">The trusted public key of the server to pair with.</param>
    public void EstablishChannel(byte[] serverPublicKey)
    {
        // Each call replaces the channel, so messages sent afterwards are only accepted by the
        // server holding the matching private key.
        _trustedServerPublicKey = serverPublicKey;
        _channel = new SecureChannel(_keyPair, serverPublicKey);
    }

    /// <summary>
    /// Checks if the client has a trusted server key and can establish a channel automatically.
    /// </summary>
    public bool HasTrustedServerKey() => _trustedServerPublicKey != null;

    /// <summary>
    /// Gets the public key of this IPC client.
    /// </summary>
    public byte[] GetPublicKey() => _keyPair.PublicKey;

    /// <summary>
    /// Gets the fingerprint of this IPC client for verification.
    /// </summary>
    public string GetFingerprint() => _keyPair.Fingerprint;

    /// <summary>
    /// Sends a request to the server and waits for a response.
    /// </summary>
    public async Task<IpcMessage> SendRequestAsync(IpcMessage request, TimeSpan timeout)
    {
        // Without a channel there is no key to sign or encrypt with, so this check comes before
        // any connection is opened.
        if (_channel == null)
        {
            throw new InvalidOperationException("Secure channel not established - must call EstablishChannel first");
        }

        // Sign the request
        _channel.SignMessage(request);

        // Validate it (should pass since we just signed it)
        if (!_channel.ValidateMessage(request))
        {
            // Validating our own request also consumes its nonce locally, so the same message
            // object cannot be sent twice through this client.
            throw new InvalidOperationException("Request validation failed");
        }

        // Encrypt and send
        var encryptedRequest = _channel.EncryptMessage(request);

        // The timeout covers connecting, writing and reading the response together, not each step
        // separately.
        using var cts = new CancellationTokenSource(timeout);

        if (OperatingSystem.IsWindows())
        {
            return await SendRequestNamedPipeAsync(encryptedRequest, cts.Token).ConfigureAwait(false);
        }
        else
        {
            return await SendRequestUnixSocketAsync(encryptedRequest, cts.Token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Each request opens a fresh connection, sends one length-prefixed frame and reads exactly one
    /// reply.
    /// </summary>
    private async Task<IpcMessage> SendRequestUnixSocketAsync(byte[] encryptedRequest, CancellationToken ct)
    {
        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        var endpoint = new UnixDomainSocketEndPoint(_socketPath);

        await socket.ConnectAsync(endpoint, ct).ConfigureAwait(false);

        using var stream = new NetworkStream(socket, ownsSocket: false);

        // Send encrypted request
        var lengthBytes = BitConverter.GetBytes(encryptedRequest.Length);
        // The length prefix is four bytes in machine byte order, and the server decodes it the
        // same way.
        await stream.WriteAsync(lengthBytes, ct).ConfigureAwait(false);
        await stream.WriteAsync(encryptedRequest, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        // Receive encrypted response
        var responseLengthBytes = new byte[4];
        await stream.ReadExactlyAsync(responseLengthBytes, ct).ConfigureAwait(false);
        
        var responseLength = BitConverter.ToInt32(responseLengthBytes);
        // Zero, negative and over 1 MiB (1,048,576 bytes) are rejected before allocating, so a
        // corrupt prefix cannot force a huge buffer.
        if (responseLength <= 0 || responseLength > 1024 * 1024)
        {
            throw new InvalidOperationException("Invalid response length");
        }

        var encryptedResponse = new byte[responseLength];
        await stream.ReadExactlyAsync(encryptedResponse, ct).ConfigureAwait(false);

        // Decrypt response
        var response = _channel!.DecryptMessage(encryptedResponse);

        // Verify signature
        if (!_channel.VerifySignature(response))
        {
            throw new InvalidOperationException("Invalid response signature");
        }

        // Validate
        if (!_channel.ValidateMessage(response))
        {
            // This fails if the response is expired or its nonce has already been seen by this
            // channel.
            throw new InvalidOperationException("Response validation failed (replay attack or expired)");
        }

        return response;
    }

    /// <summary>
    /// Mirrors the Unix socket path step for step; changes to the framing must be made in both
    /// methods and on the server.
    /// </summary>
    private async Task<IpcMessage> SendRequestNamedPipeAsync(byte[] encryptedRequest, CancellationToken ct)
    {
        // "." connects to the local machine only.
        using var pipe = new NamedPipeClientStream(".", _socketPath, PipeDirection.InOut, PipeOptions.Asynchronous);

        await pipe.ConnectAsync(ct).ConfigureAwait(false);

        // Send encrypted request
        var lengthBytes = BitConverter.GetBytes(encryptedRequest.Length);
        await pipe.WriteAsync(lengthBytes, ct).ConfigureAwait(false);
        await pipe.WriteAsync(encryptedRequest, ct).ConfigureAwait(false);
        await pipe.FlushAsync(ct).ConfigureAwait(false);

        // Receive encrypted response
        var responseLengthBytes = new byte[4];
        await pipe.ReadExactlyAsync(responseLengthBytes, ct).ConfigureAwait(false);

        var responseLength = BitConverter.ToInt32(responseLengthBytes);
        if (responseLength <= 0 || responseLength > 1024 * 1024)
        {
            throw new InvalidOperationException("Invalid response length");
        }

        var encryptedResponse = new byte[responseLength];
        await pipe.ReadExactlyAsync(encryptedResponse, ct).ConfigureAwait(false);

        // Decrypt response
        var response = _channel!.DecryptMessage(encryptedResponse);

        // Verify signature
        if (!_channel.VerifySignature(response))
        {
            throw new InvalidOperationException("Invalid response signature");
        }

        // Validate
        if (!_channel.ValidateMessage(response))
        {
            throw new InvalidOperationException("Response validation failed (replay attack or expired)");
        }

        return response;
    }

    public void Dispose()
    {
        _channel?.Dispose();
        _keyPair?.Dispose();
    }
}
