using System;
using System.Threading.Tasks;

namespace BraviVex.SecureIPC;

/// <summary>
/// Event arguments for incoming IPC requests.
/// </summary>
public sealed class IpcRequestEventArgs : EventArgs
{
    private readonly Func<IpcMessage, Task> _sendResponse;

    public IpcMessage Request { get; }
    private readonly TaskCompletionSource _responseComplete = new();

    public IpcRequestEventArgs(IpcMessage request, Func<IpcMessage, Task> sendResponse)
    {
        Request = request;
        _sendResponse = sendResponse;
    }

    /// <summary>
    /// Sends a response back to the client.
    /// </summary>
    public async Task SendResponseAsync(IpcMessage response)
    {
        try
        {
            await _sendResponse(response).ConfigureAwait(false);
        }
        finally
        {
            // Released whether or not the send worked, so a failed send never holds the listener.
            _responseComplete.TrySetResult();
        }
    }

    /// <summary>
    /// Waits for a response to be sent.
    /// </summary>
    internal Task WaitForResponseAsync() => _responseComplete.Task;
}
