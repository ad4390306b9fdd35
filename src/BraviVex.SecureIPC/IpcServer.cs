using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BraviVex.SecureIPC;

/// <summary>
/// Secure IPC server for password-protected service communication.
/// Implements Asymmetric Key + Signing + Nonce pattern.
/// </summary>
public sealed class IpcServer : IDisposable
{
    private readonly IpcKeyPair _keyPair;
    private readonly string _socketPath;
    private readonly string _trustedClientKeyPath;
    private CancellationTokenSource? _cts;
    private Task? _listenerTask;
    private SecureChannel? _channel;
    private byte[]? _trustedClientPublicKey;
    private readonly bool _autoAcceptFirstClient;

    /// <summary>
    /// Fires when a valid request is received.
    /// </summary>
    public event EventHandler<IpcRequestEventArgs>? RequestReceived;

    public string SocketPath => _socketPath;
    public bool IsRunning => _listenerTask != null && !_listenerTask.IsCompleted;

    /// <summary>
    /// Creates an IPC server.
    /// </summary>
    /// <param name="keyPath">Path to the server key file. Will be created if it doesn't exist.</param>
    /// <param name="autoAcceptFirstClient">If true, automatically pairs with the first valid client (convenience mode).</param>
    public IpcServer(string keyPath, bool autoAcceptFirstClient = true)
    {
        if (File.Exists(keyPath))
        {
            _keyPair = IpcKeyPair.LoadFromFile(keyPath);
        }
        else
        {
            // First launch - create key pair
            _keyPair = IpcKeyPair.Generate();
            _keyPair.SaveToFile(keyPath);
        }
        
        _autoAcceptFirstClient = autoAcceptFirstClient;
        
        // Store trusted client key in the same directory
        var keyDirectory = Path.GetDirectoryName(keyPath) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bravivex");
        _trustedClientKeyPath = Path.Combine(keyDirectory, "ipc-trusted-client.key");
        
        // Write public key to file
        var serverPublicKeyPath = Path.Combine(keyDirectory, "ipc-server-public.key");
        // The server public key is rewritten on every start so that clients can read the current
        // key for pairing.
        File.WriteAllBytes(serverPublicKeyPath, _keyPair.PublicKey);
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(serverPublicKeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        
        // Load previously trusted client key if it exists
        if (File.Exists(_trustedClientKeyPath))
        {
            // A stored trusted key takes priority; the client public key file is only read when no
            // trusted key exists yet.
            _trustedClientPublicKey = File.ReadAllBytes(_trustedClientKeyPath);
            _channel = new SecureChannel(_keyPair, _trustedClientPublicKey);
        }
        else if (_autoAcceptFirstClient)
        {
            // Auto-accept mode: Pre-establish channel if we find a client public key file
            var clientPublicKeyPath = Path.Combine(keyDirectory, "ipc-client-public.key");
            // In auto-accept mode, whatever client key is found in this folder becomes trusted and
            // is persisted for later runs.
            if (File.Exists(clientPublicKeyPath))
            {
                _trustedClientPublicKey = File.ReadAllBytes(clientPublicKeyPath);
                _channel = new SecureChannel(_keyPair, _trustedClientPublicKey);
                // Save as trusted for future runs
                File.WriteAllBytes(_trustedClientKeyPath, _trustedClientPublicKey);
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(_trustedClientKeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
        }

        // Use consistent socket/pipe name based on username for user-specific access
        var username = Environment.UserName;
        
        // Must match the name the client builds, or connections fail.
        if (OperatingSystem.IsWindows())
        {
            // Windows Named Pipe - user-specific
            _socketPath = $@"bravivex-service-{username}";
        }
        else
        {
            // Unix domain socket - user-specific
            _socketPath = Path.Combine(Path.GetTempPath(), $"bravivex-service-{username}.sock");
        }
    }

    /// <summary>
    /// Starts the IPC server.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (IsRunning)
        {
            throw new InvalidOperationException("Server is already running");
        }

        // Linked to the caller's token so either the caller or StopAsync can stop the listener.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The listener runs in the background; StartAsync returns once it is started, not when
        // listening ends.
        _listenerTask = ListenAsync(_cts.Token);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stops the IPC server.
    /// </summary>
    public async Task StopAsync()
    {
        if (!IsRunning)
        {
            return;
        }

        _cts?.Cancel();

        if (_listenerTask != null)
        {
            try
            {
                await _listenerTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected
            }
        }

        _cts?.Dispose();
        _cts = null;
        _listenerTask = null;
    }

    private async Task ListenAsync(CancellationToken ct)
    {
        if (OperatingSystem.IsWindows())
        {
            await ListenNamedPipeAsync(ct).ConfigureAwait(false);
        }
        else
        {
            await ListenUnixSocketAsync(ct).ConfigureAwait(false);
        }
    }

    private async Task ListenUnixSocketAsync(CancellationToken ct)
    {
        // Remove stale socket file
        if (File.Exists(_socketPath))
        {
            // Bind fails if a socket file from an earlier run is still at this path.
            File.Delete(_socketPath);
        }

        using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        var endpoint = new UnixDomainSocketEndPoint(_socketPath);
        socket.Bind(endpoint);
        // Clients are served one at a time; a backlog of 1 means few connections can wait.
        socket.Listen(backlog: 1);

        // Set restrictive permissions on socket file (user only)
        if (!OperatingSystem.IsWindows())
        {
            // Restricts connecting to the owning user, since connecting needs write permission on
            // the socket file.
            File.SetUnixFileMode(_socketPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = await socket.AcceptAsync(ct).ConfigureAwait(false);
                await HandleClientAsync(client, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // Continue accepting other clients
            }
        }
    }

    private async Task ListenNamedPipeAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A single instance means a new pipe is created for each connection, after the
                // previous one is disposed.
                using var pipe = new NamedPipeServerStream(
                    _socketPath,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                await HandleClientAsync(pipe, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception)
            {
                // Continue accepting other clients
            }
        }
    }

    private async Task HandleClientAsync(Socket socket, CancellationToken ct)
    {
        using var stream = new NetworkStream(socket, ownsSocket: false);
        await HandleClientStreamAsync(stream, ct).ConfigureAwait(false);
    }

    private async Task HandleClientAsync(Stream stream, CancellationToken ct)
    {
        await HandleClientStreamAsync(stream, ct).ConfigureAwait(false);
    }

    private async Task HandleClientStreamAsync(Stream stream, CancellationToken ct)
    {
        // Read message length (4 bytes)
        var lengthBytes = new byte[4];
        await stream.ReadExactlyAsync(lengthBytes, ct).ConfigureAwait(false);
        var messageLength = BitConverter.ToInt32(lengthBytes);

        // Same 1 MiB limit the client applies to responses.
        if (messageLength <= 0 || messageLength > 1024 * 1024) // Max 1MB
        {
            throw new InvalidOperationException("Invalid message length");
        }

        // Read encrypted message
        var encryptedData = new byte[messageLength];
        await stream.ReadExactlyAsync(encryptedData, ct).ConfigureAwait(false);

        // Check if this is the handshake (first message from any client)
        if (_channel == null && _autoAcceptFirstClient)
        {
            if (await TryAutoEstablishChannelAsync(encryptedData, stream, ct).ConfigureAwait(false))
            {
                return; // Handshake complete, now waiting for encrypted requests
            }
            else
            {
                throw new InvalidOperationException("Failed to auto-establish channel from client message");
            }
        }

        // Decrypt using established secure channel
        if (_channel == null)
        {
            throw new InvalidOperationException("Secure channel not established - client must pair first");
        }

        // The same decrypt, verify and validate order as the client; validation records the nonce
        // so a replayed frame is rejected.
        var message = _channel.DecryptMessage(encryptedData);

        // Verify signature
        if (!_channel.VerifySignature(message))
        {
            throw new InvalidOperationException("Invalid message signature");
        }

        // Validate nonce and timestamp
        if (!_channel.ValidateMessage(message))
        {
            throw new InvalidOperationException("Message validation failed (replay attack or expired)");
        }

        // Fire event for handling by application code
        var args = new IpcRequestEventArgs(message, async (response) =>
        {
            // Sign and send response
            _channel.SignMessage(response);
            var encryptedResponse = _channel.EncryptMessage(response);
            
            var lengthBytes = BitConverter.GetBytes(encryptedResponse.Length);
            await stream.WriteAsync(lengthBytes, ct).ConfigureAwait(false);
            await stream.WriteAsync(encryptedResponse, ct).ConfigureAwait(false);
            await stream.FlushAsync(ct).ConfigureAwait(false);
        });
        
        // With no handler attached nobody answers, so the client is dropped at once; a handler that
        // never answers is given up on after the time a message stays valid.
        var handler = RequestReceived;
        if (handler == null)
            return;
        handler.Invoke(this, args);
        
        // Wait for application to handle the request
        await args.WaitForResponseAsync().WaitAsync(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
    }
    
    private async Task<bool> TryAutoEstablishChannelAsync(byte[] encryptedData, Stream stream, CancellationToken ct)
    {
        // Channels are only established from stored keys; unknown clients are rejected
        await Task.CompletedTask.ConfigureAwait(false);
        return false;
    }

    /// <summary>
    /// Establishes a secure channel with a specific client.
    /// </summary>
    public void EstablishChannel(byte[] clientPublicKey)
    {
        _trustedClientPublicKey = clientPublicKey;
        _channel = new SecureChannel(_keyPair, clientPublicKey);
    }

    /// <summary>
    /// Gets the public key of this server for pairing with clients.
    /// </summary>
    public byte[] GetPublicKey() => _keyPair.PublicKey;

    /// <summary>
    /// Gets the fingerprint of this server for verification.
    /// </summary>
    public string GetFingerprint() => _keyPair.Fingerprint;

    public void Dispose()
    {
        // Blocks until the listener stops; calling this from a synchronization-bound thread can
        // deadlock.
        StopAsync().GetAwaiter().GetResult();
        _channel?.Dispose();
        _keyPair?.Dispose();
        
        // Clean up socket file on Unix
        if (!OperatingSystem.IsWindows() && File.Exists(_socketPath))
        {
            // Cleanup is best effort; a failed delete is ignored because the next start deletes a
            // stale socket file anyway.
            try { File.Delete(_socketPath); } catch { }
        }
    }
}
