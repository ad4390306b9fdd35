// Tests share process-wide HOME and TMPDIR, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: BraviVex.Tests.RemoveTestHomes]

namespace BraviVex.Tests;

/// <summary>Points HOME and TMPDIR at a fresh short folder, as every run of the service needs.</summary>
internal static class TestHome
{
    internal static readonly List<string> Made = [];

    public static string Create()
    {
        var home = Path.Combine("/tmp", "bvt-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(home, ".bravivex"));
        Made.Add(home);
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("TMPDIR", home);
        return home;
    }
}

/// <summary>Removes the folders TestHome made once each test ends.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
internal sealed class RemoveTestHomesAttribute : Xunit.Sdk.BeforeAfterTestAttribute
{
    public override void After(System.Reflection.MethodInfo methodUnderTest)
    {
        foreach (var home in TestHome.Made)
            Directory.Delete(home, recursive: true);
        TestHome.Made.Clear();
    }
}

internal static class Ports
{
    /// <summary>A loopback TCP port that is free now.</summary>
    public static int Free()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>A plain HTTP endpoint on 127.0.0.1 answering each GET with the text the handler gives.</summary>
internal sealed class LocalHttp : IDisposable
{
    private readonly System.Net.HttpListener _listener = new();

    public LocalHttp(Func<System.Net.HttpListenerRequest, string> answer)
    {
        Url = $"http://127.0.0.1:{Ports.Free()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                try
                {
                    var context = await _listener.GetContextAsync();
                    var bytes = System.Text.Encoding.UTF8.GetBytes(answer(context.Request));
                    context.Response.OutputStream.Write(bytes);
                    context.Response.Close();
                }
                catch (Exception) when (!_listener.IsListening) { }
            }
        });
    }

    public string Url { get; }

    public void Dispose() => _listener.Close();
}
