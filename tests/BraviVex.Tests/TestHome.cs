// Tests share process-wide HOME and TMPDIR, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraviVex.Tests;

/// <summary>Points HOME and TMPDIR at a fresh short folder, as every run of the service needs.</summary>
internal static class TestHome
{
    public static string Create()
    {
        var home = Path.Combine("/tmp", "bvt-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(Path.Combine(home, ".bravivex"));
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("TMPDIR", home);
        return home;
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
