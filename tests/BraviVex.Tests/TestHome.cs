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
