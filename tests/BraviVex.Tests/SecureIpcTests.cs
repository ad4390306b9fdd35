using BraviVex.SecureIPC;

namespace BraviVex.Tests;

public class SecureIpcTests
{
    [Fact]
    public async Task PairedClientGetsSignedResponseAndUnpairedClientIsRefused()
    {
        var home = TestHome.Create();
        var dir = Path.Combine(home, ".bravivex");
        using var client = new IpcClient(Path.Combine(dir, "ipc-client.key"));
        File.WriteAllBytes(Path.Combine(dir, "ipc-client-public.key"), client.GetPublicKey());

        using var server = new IpcServer(Path.Combine(dir, "ipc-server.key"));
        server.RequestReceived += async (_, e) =>
            await e.SendResponseAsync(IpcMessage.Create("server", "Echo", e.Request.Payload.ToUpperInvariant()));
        await server.StartAsync();
        Assert.True(File.Exists(Path.Combine(dir, "ipc-trusted-client.key")));

        client.EstablishChannel(File.ReadAllBytes(Path.Combine(dir, "ipc-server-public.key")));
        var response = await client.SendRequestAsync(IpcMessage.Create("gui", "Echo", "hello"), TimeSpan.FromSeconds(10));
        Assert.Equal("HELLO", response.Payload);
        Assert.NotNull(response.Signature);

        using var stranger = new IpcClient(Path.Combine(dir, "stranger.key"));
        stranger.EstablishChannel(server.GetPublicKey());
        await Assert.ThrowsAnyAsync<Exception>(() =>
            stranger.SendRequestAsync(IpcMessage.Create("gui", "Echo", "x"), TimeSpan.FromSeconds(5)));

        var again = await client.SendRequestAsync(IpcMessage.Create("gui", "Echo", "still here"), TimeSpan.FromSeconds(10));
        Assert.Equal("STILL HERE", again.Payload);
    }
}
