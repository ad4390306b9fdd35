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
        await _sendResponse(response).ConfigureAwait(false);
        // SetResult throws on a second call, so each request can be answered only once; if sending
        // fails, the waiting listener is never released.
        _responseComplete.SetResult();
    }

    /// <summary>
    /// Waits for a response to be sent.
    /// </summary>
    internal Task WaitForResponseAsync() => _responseComplete.Task;
}
