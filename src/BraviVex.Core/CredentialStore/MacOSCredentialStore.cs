using System.Diagnostics;

namespace BraviVex.Core.CredentialStore;

/// <summary>
/// macOS Keychain Services credential store using native /usr/bin/security command line tool.
/// Works reliably with LaunchAgent regardless of user's GUI session state.
/// </summary>
public class MacOSCredentialStore : ICredentialStore
{
    /// <summary>
    /// The keychain item is found by this service name together with the key as account. Changing
    /// it hides every item stored under the old name.
    /// </summary>
    private const string ServiceName = "BraviVex";
    private const string SecurityBinaryPath = "/usr/bin/security";

    /// <summary>
    /// Null means not yet probed. After the first probe the result is cached for the life of the
    /// instance, so a later change on disk is not seen.
    /// </summary>
    private bool? _isAvailable;

    /// <summary>
    /// Gets whether macOS Keychain is available on this system.
    /// Checks if /usr/bin/security executable exists.
    /// </summary>
    public bool IsAvailable
    {
        get
        {
            if (_isAvailable.HasValue)
                return _isAvailable.Value;

            try
            {
                // Any exception from the file check counts as unavailable, and that result is
                // cached the same as a missing file.
                var exists = File.Exists(SecurityBinaryPath);
                _isAvailable = exists;
                return exists;
            }
            catch
            {
                _isAvailable = false;
                return false;
            }
        }
    }

    /// <summary>
    /// Stores a sensitive string value in macOS Keychain.
    /// Uses /usr/bin/security command line tool to store in the default keychain.
    /// Updates existing entry if the key already exists.
    /// </summary>
    public async Task StoreAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        // Empty values are rejected, so a stored item never holds an empty string. RetrieveAsync
        // also turns an empty result into null.
        ArgumentException.ThrowIfNullOrEmpty(value);

        if (!IsAvailable)
            throw new InvalidOperationException(
                "macOS Keychain is not available on this system (/usr/bin/security not found). " +
                "Use EncryptedFileCredentialStore as fallback.");

        try
        {
            // Delete existing entry if it exists (security add-generic-password with -U flag should handle this,
            // but deleting first ensures clean update)
            await DeleteInternalAsync(key).ConfigureAwait(false);
        }
        catch
        {
            // Ignore delete errors - entry might not exist
        }

        // Store using security command line tool
        // -a: account (key), -s: service name, -w: password/value
        // -U: update the item if it already exists
        var (exitCode, output, error) = await RunSecurityCommandAsync(
            "add-generic-password",
            "-a", key,
            "-s", ServiceName,
            "-w", value,
            "-U")
            .ConfigureAwait(false);

        // The earlier delete has already run by this point. A failed add can therefore leave no
        // entry for the key at all.
        if (exitCode != 0)
        {
            throw new InvalidOperationException(
                $"Failed to store credential '{key}' in macOS Keychain. " +
                $"Exit code: {exitCode}. " +
                "Ensure your keychain is unlocked and you have permission to write to it.");
        }
    }

    /// <summary>
    /// Retrieves a sensitive string value from macOS Keychain.
    /// Uses /usr/bin/security command line tool.
    /// Returns null if the key is not found.
    /// </summary>
    public async Task<string?> RetrieveAsync(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        // Returns null instead of throwing, so callers see the same result for an unavailable
        // keychain as for a missing key.
        if (!IsAvailable)
            return null;

        var (exitCode, output, error) = await RunSecurityCommandAsync(
            "find-generic-password",
            "-a", key,
            "-s", ServiceName,
            "-w") // Print password only (no extra formatting)
            .ConfigureAwait(false);

        // Exit code 44 typically means item not found
        if (exitCode == 44)
            return null;

        if (exitCode == 0)
        {
            // The output is collected with AppendLine, which adds a line break after the last
            // line. Trimming removes it so the value matches what was stored.
            var value = output.TrimEnd('\n', '\r');
            return string.IsNullOrEmpty(value) ? null : value;
        }

        // Other errors (keychain locked, permissions, etc.)
        throw new InvalidOperationException(
            $"Failed to retrieve credential '{key}' from macOS Keychain. " +
            $"Exit code: {exitCode}. " +
            "Ensure your keychain is unlocked.");
    }

    /// <summary>
    /// Deletes a sensitive value from macOS Keychain.
    /// Uses /usr/bin/security command line tool.
    /// No-op if the key doesn't exist (does not throw).
    /// </summary>
    public async Task DeleteAsync(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);

        if (!IsAvailable)
            return;

        await DeleteInternalAsync(key).ConfigureAwait(false);
    }

    /// <summary>
    /// Internal delete implementation that doesn't throw on missing key.
    /// </summary>
    private async Task DeleteInternalAsync(string key)
    {
        // Only the item matching both this account and this service is removed. Items with the
        // same account under another service stay as they are.
        var (exitCode, _, _) = await RunSecurityCommandAsync(
            "delete-generic-password",
            "-a", key,
            "-s", ServiceName)
            .ConfigureAwait(false);

        // Exit code 0 = success, 44 = item not found (acceptable)
        if (exitCode != 0 && exitCode != 44)
        {
            throw new InvalidOperationException(
                $"Failed to delete credential '{key}' from macOS Keychain. " +
                $"Exit code: {exitCode}. " +
                "Ensure your keychain is unlocked.");
        }
    }

    /// <summary>
    /// Executes the macOS security command and returns exit code, stdout, and stderr.
    /// </summary>
    private async Task<(int ExitCode, string Output, string Error)> RunSecurityCommandAsync(
        string command,
        params string[] args)
    {
        using var process = new Process();
        
        process.StartInfo = new ProcessStartInfo
        {
            FileName = SecurityBinaryPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = false,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Pass each argument separately so values are never re-parsed
        process.StartInfo.ArgumentList.Add(command);
        foreach (var arg in args)
            process.StartInfo.ArgumentList.Add(arg);

        // The data handlers run on other threads. The builders are read only after
        // WaitForExitAsync has returned.
        var outputBuilder = new System.Text.StringBuilder();
        var errorBuilder = new System.Text.StringBuilder();

        process.OutputDataReceived += (sender, e) =>
        {
            if (e.Data != null)
                outputBuilder.AppendLine(e.Data);
        };

        process.ErrorDataReceived += (sender, e) =>
        {
            if (e.Data != null)
                errorBuilder.AppendLine(e.Data);
        };

        process.Start();
        // Async reading can begin only after Start. Reading both streams keeps the child from
        // blocking on a full pipe.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        // With redirected streams this also waits for both streams to reach end of file, so the
        // builders hold the full output afterwards.
        await process.WaitForExitAsync().ConfigureAwait(false);

        var exitCode = process.ExitCode;
        var output = outputBuilder.ToString();
        var error = errorBuilder.ToString();

        return (exitCode, output, error);
    }
}
