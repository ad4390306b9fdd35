/*
 * Starts the real service program as a child process against a throwaway home and drives it from
 * outside. It talks to the process over SMTP and POP3 on freshly chosen loopback ports, and over
 * the paired IPC channel a GUI would use. ServiceProcess builds the environment, gathers stdout
 * and stderr into one buffer and lets tests wait for log lines, which is the only way they
 * synchronise with the service. The tests cover unlocking from an environment password, refusing a
 * weak one, and a GUI session that restores, replaces and later unlocks an identity across two
 * runs.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using BraviVex.Crypto;
using BraviVex.Identity;
using BraviVex.SecureIPC;
using MailKit.Net.Pop3;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace BraviVex.Tests;

/// <summary>Runs the service program (BraviVex.Service) as a process with its own HOME, on loopback ports.</summary>
internal sealed class ServiceProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public ServiceProcess(string home, Dictionary<string, string> environment)
    {
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // For a base directory ending in tests/BraviVex.Tests/bin/Debug/net10.0/, the
        // configuration is Debug and five levels up is the repository root. The DLL then resolves
        // to src/BraviVex.Service/bin/Debug/net10.0, so tests and service must be built with the
        // same configuration.
        var dll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../src/BraviVex.Service/bin", configuration, "net10.0/BraviVex.Service.dll"));
        var start = new ProcessStartInfo("dotnet", [dll]) { RedirectStandardOutput = true, RedirectStandardError = true };
        // HOME and TMPDIR both point at the test home, so everything the service writes stays
        // inside it.
        start.Environment["HOME"] = home;
        start.Environment["TMPDIR"] = home;
        start.Environment["BraviVex__BootstrapPeersUrl"] = "http://127.0.0.1:9/";
        start.Environment["BraviVex__NatTraversal__EnableNatDetection"] = "false";
        start.Environment["BraviVex__EnableMdns"] = "false";
        start.Environment["BraviVex__ListenAddresses__0"] = $"/ip4/127.0.0.1/tcp/{Ports.Free()}";
        foreach (var name in new[] { "SmtpPort", "Pop3Port", "ImapPort" })
            start.Environment[$"BraviVex__{name}"] = (MailPorts[name] = Ports.Free()).ToString();
        // Caller-supplied variables are applied last and so override the defaults above.
        foreach (var (name, value) in environment)
            start.Environment[name] = value;
        _process = Process.Start(start)!;
        // Output and error events arrive on separate threads, so both append under the same lock
        // that Output reads under.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public Dictionary<string, int> MailPorts { get; } = new();

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    public async Task WaitForAsync(string text, int seconds = 60)
    {
        // Polls every 100 ms, with waited counting milliseconds, so the default 60 s allows about
        // 600 polls. An exited process fails the wait at once unless the text was already printed,
        // because the text check comes first.
        for (var waited = 0; !Output.Contains(text); waited += 100)
        {
            if (waited > seconds * 1000 || _process.HasExited)
                throw new TimeoutException($"'{text}' not seen. Output:\n{Output}");
            await Task.Delay(100);
        }
    }

    /// <summary>Waits up to 30 s for the process to end and gives its exit code.</summary>
    public int ExitCode => _process.WaitForExit(30_000) ? _process.ExitCode : throw new TimeoutException("service still running");

    public void Dispose()
    {
        // Kills the whole tree so nothing the service started outlives the test; the unbounded
        // WaitForExit also lets the redirected-output readers finish.
        if (!_process.HasExited)
            _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

public class ServiceTests
{
    private static readonly KeyManager Keys = new();

    [Fact]
    public async Task ServiceUnlocksFromKeystoreAndDeliversMailToItselfOverPop3()
    {
        var home = TestHome.Create();
        var identity = Keys.GenerateIdentityKeyPair();
        Keys.StoreKeyPair(identity, Path.Combine(home, ".bravivex", "service-identity.key"), "keystore-secret");
        using var service = new ServiceProcess(home, new()
        {
            ["BRAVIVEX_KEYSTORE_PASSWORD"] = "keystore-secret",
            ["BRAVIVEX_SMTP_PASSWORD"] = "mail-secret",
            ["BRAVIVEX_POP3_PASSWORD"] = "mail-secret"
        });
        var address = new BraviVexAddress(identity.SigningPublicKey).Address;
        // The address is derived from the signing public key, so the expected log line names this
        // exact identity.
        await service.WaitForAsync($"Identity {address} unlocked");

        using (var smtp = new SmtpClient())
        {
            await smtp.ConnectAsync("127.0.0.1", service.MailPorts["SmtpPort"], SecureSocketOptions.None);
            await smtp.AuthenticateAsync("me", "mail-secret");
            var mail = new MimeMessage { Subject = "Note to self", Body = new TextPart("plain") { Text = "remember the milk" } };
            // Sender and recipient are the service's own address, so the message comes back to the
            // same mailbox and POP3 reads it as index 0.
            mail.From.Add(MailboxAddress.Parse($"{address}@bravivex.local"));
            mail.To.Add(MailboxAddress.Parse($"{address}@bravivex.local"));
            await smtp.SendAsync(mail);
        }
        await service.WaitForAsync("[Receiver] Stored message");

        using var pop3 = new Pop3Client();
        await pop3.ConnectAsync("127.0.0.1", service.MailPorts["Pop3Port"], SecureSocketOptions.None);
        await pop3.AuthenticateAsync("me", "mail-secret");
        var received = await pop3.GetMessageAsync(0);
        Assert.Equal(("Note to self", "remember the milk"), (received.Subject, received.TextBody.Trim()));
    }

    [Fact]
    public void WeakKeystorePasswordEndsTheStart()
    {
        using var service = new ServiceProcess(TestHome.Create(), new() { ["BRAVIVEX_KEYSTORE_PASSWORD"] = "password" });
        // The process is expected to stop by itself with exit code 1 for this password; ExitCode
        // throws if it is still running after 30 s.
        Assert.Equal(1, service.ExitCode);
    }

    private static async Task<(string Type, JsonElement Body)> AskAsync(IpcClient client, string type, object payload)
    {
        // Every request is sent as "gui" with a JSON payload; callers tell success from failure by
        // the reply type, where error replies end in Error.
        var response = await client.SendRequestAsync(IpcMessage.Create("gui", type, JsonSerializer.Serialize(payload)), TimeSpan.FromSeconds(60));
        return (response.MessageType, JsonSerializer.Deserialize<JsonElement>(response.Payload));
    }

    [Fact]
    public async Task GuiPairsOverIpcRestoresSetsAndUnlocksTheIdentity()
    {
        var home = TestHome.Create();
        var dir = Path.Combine(home, ".bravivex");
        using var client = new IpcClient(Path.Combine(dir, "ipc-client.key"));
        File.WriteAllBytes(Path.Combine(dir, "ipc-client-public.key"), client.GetPublicKey());
        var mnemonic = new MnemonicKeyManager(new PostQuantumKeyManager()).GenerateMnemonic().ToString();
        string restored;

        using (var service = new ServiceProcess(home, []))
        {
            await service.WaitForAsync("Service is locked");
            // This channel is accepted because the client key was written to ipc-client-public.key
            // before the service started.
            client.EstablishChannel(File.ReadAllBytes(Path.Combine(dir, "ipc-server-public.key")));

            var (type, body) = await AskAsync(client, "LoadIdentityRequest", new { });
            // With no identity yet, loading comes back as an error reply, not as a thrown
            // exception.
            Assert.Equal(("LoadIdentityRequestError", "Identity not initialized"), (type, body.GetProperty("Error").GetString()));

            (type, body) = await AskAsync(client, "RestoreFromMnemonicRequest", new { mnemonic, password = "keystore-secret" });
            Assert.Equal("RestoreFromMnemonicResponse", type);
            restored = body.GetProperty("Address").GetString()!;
            Assert.Equal(restored, (await AskAsync(client, "LoadIdentityRequest", new { })).Body.GetProperty("Address").GetString());
            Assert.Equal(restored, (await AskAsync(client, "LoadAccountRequest", new { })).Body.GetProperty("CanonicalAddress").GetString());
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "ipc-server-public.key"))),
                (await AskAsync(client, "GetServerPublicKeyRequest", new { })).Body.GetProperty("PublicKey").GetString());

            var other = Keys.GenerateIdentityKeyPair();
            (type, body) = await AskAsync(client, "SetServiceIdentityRequest", new
            {
                other.Id, SigningPublicKey = Convert.ToBase64String(other.SigningPublicKey), SigningPrivateKey = Convert.ToBase64String(other.SigningPrivateKey),
                EncryptionPublicKey = Convert.ToBase64String(other.EncryptionPublicKey), EncryptionPrivateKey = Convert.ToBase64String(other.EncryptionPrivateKey),
                CreatedAt = DateTime.UtcNow
            });
            Assert.Equal(new BraviVexAddress(other.SigningPublicKey).Address, body.GetProperty("Address").GetString());
            // Replacing the identity is expected to leave exactly one archive file recording the
            // change.
            Assert.Single(Directory.GetFiles(Path.Combine(dir, "archives"), "*serviceidentitymodified.json", SearchOption.AllDirectories));
            Assert.Equal("NoSuchRequestError", (await AskAsync(client, "NoSuchRequest", new { })).Type);
        }

        // The client keeps the channel opened in the first run, and the restarted service on the
        // same home is expected to answer on it.
        using (var service = new ServiceProcess(home, []))
        {
            await service.WaitForAsync("Service is locked");
            Assert.Equal("UnlockServiceRequestError", (await AskAsync(client, "UnlockServiceRequest", new { password = "wrong" })).Type);
            Assert.Equal("UnlockServiceResponse", (await AskAsync(client, "UnlockServiceRequest", new { password = "keystore-secret" })).Type);
            // After unlocking, the loaded identity is the one restored from the mnemonic, not the
            // one set over IPC in the first run.
            Assert.Equal(restored, (await AskAsync(client, "LoadIdentityRequest", new { })).Body.GetProperty("Address").GetString());
            await service.WaitForAsync("Mail servers started");
        }
    }
}
