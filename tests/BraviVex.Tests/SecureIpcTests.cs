/*
 * Runs an IPC server and client in a temporary home and checks pairing and channel rules end to
 * end. The client's public key goes into ipc-client-public.key before the server starts. Clients
 * then open a channel with the server's public key and send requests that a RequestReceived
 * handler answers. A second test builds SecureChannel pairs by hand and checks that a forged key
 * file cannot open a sealed message.
 */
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
        await server.StartAsync();
        // StartAsync is expected to take up the client's public key file and record it as
        // ipc-trusted-client.key before any channel is opened.
        Assert.True(File.Exists(Path.Combine(dir, "ipc-trusted-client.key")));

        // With no handler the request goes unanswered, and the server still serves the next one.
        client.EstablishChannel(File.ReadAllBytes(Path.Combine(dir, "ipc-server-public.key")));
        await Assert.ThrowsAnyAsync<Exception>(() =>
            client.SendRequestAsync(IpcMessage.Create("gui", "Echo", "nobody"), TimeSpan.FromSeconds(5)));
        // The handler echoes the payload upper-cased, so "hello" comes back as "HELLO" with a
        // signature attached.
        server.RequestReceived += async (_, e) =>
            await e.SendResponseAsync(IpcMessage.Create("server", "Echo", e.Request.Payload.ToUpperInvariant()));
        var response = await client.SendRequestAsync(IpcMessage.Create("gui", "Echo", "hello"), TimeSpan.FromSeconds(10));
        Assert.Equal("HELLO", response.Payload);
        Assert.NotNull(response.Signature);

        using var stranger = new IpcClient(Path.Combine(dir, "stranger.key"));
        // The stranger's key was never written to the pairing file, so even with the server's real
        // public key its request is expected to fail.
        stranger.EstablishChannel(server.GetPublicKey());
        await Assert.ThrowsAnyAsync<Exception>(() =>
            stranger.SendRequestAsync(IpcMessage.Create("gui", "Echo", "x"), TimeSpan.FromSeconds(5)));

        var again = await client.SendRequestAsync(IpcMessage.Create("gui", "Echo", "still here"), TimeSpan.FromSeconds(10));
        Assert.Equal("STILL HERE", again.Payload);
    }

    [Fact]
    public void ChannelKeyNeedsThePrivateKeyNotJustBothPublicKeys()
    {
        var home = TestHome.Create();
        using var gui = IpcKeyPair.Generate();
        using var service = IpcKeyPair.Generate();
        var message = IpcMessage.Create("gui", "UnlockServiceRequest", "secret");
        using var toService = new SecureChannel(gui, service.PublicKey);
        toService.SignMessage(message);
        var sealedMessage = toService.EncryptMessage(message);
        using var atService = new SecureChannel(service, gui.PublicKey);
        Assert.Equal("secret", atService.DecryptMessage(sealedMessage).Payload);

        // A key file that carries the service's public key with another private key.
        var path = Path.Combine(home, "forged.key");
        IpcKeyPair.Generate().SaveToFile(path);
        var json = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path))!;
        // Only the public half is swapped; the private key stays the freshly generated one, so the
        // file claims the service's identity without holding its secret.
        json["PublicKey"] = Convert.ToBase64String(service.PublicKey);
        File.WriteAllText(path, json.ToJsonString());
        using var forged = new SecureChannel(IpcKeyPair.LoadFromFile(path), gui.PublicKey);
        Assert.Throws<InvalidOperationException>(() => forged.DecryptMessage(sealedMessage));
    }
}
