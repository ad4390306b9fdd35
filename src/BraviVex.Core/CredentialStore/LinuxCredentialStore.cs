/*
 * Stores, looks up and clears credentials in the Linux Secret Service by running the secret-tool
 * command. Each secret is tagged with an application attribute set to the class's application name
 * and a key attribute holding the caller's key. IsAvailable probes the tool once per instance and
 * caches the answer, and each public method checks it first: storing throws when it is false,
 * lookup returns null and clear does nothing. Commands run through two helpers, one that captures
 * stdout and one that feeds the secret on stdin; both kill the process and return -1 after a
 * timeout.
 */
using System.Diagnostics;
using System.Text;

namespace BraviVex.Core.CredentialStore;

/// <summary>
/// Linux Secret Service (Freedesktop Secrets API) credential store.
/// Requires secret-tool CLI from libsecret-1-0 package.
/// Works with: GNOME Keyring, KWallet, KeePassXC, Bitwarden
/// </summary>
public class LinuxCredentialStore : ICredentialStore
{
    private const string AttributeApplication = "application";
    private const string ApplicationName = "BraviVex";
    private const string AttributeKey = "key";
    
    /// <summary>
    /// Null until the first IsAvailable read, then holds that probe's outcome for the life of the
    /// instance.
    /// </summary>
    private bool? _isAvailable;
    
    public bool IsAvailable
    {
        get
        {
            if (_isAvailable.HasValue)
            {
                return _isAvailable.Value;
            }
            
            try
            {
                // The probe's exit code is ignored, so even a failed lookup counts as available.
                // Only an exception, such as the tool being absent when the process starts, marks
                // it unavailable. The probe allows 2000 ms instead of the default 5000.
                RunSecretTool(new[] { "lookup", AttributeApplication, "bravivex-test", AttributeKey, "availability-check" }, out _, 2000);
                _isAvailable = true;
                return true;
            }
            catch
            {
                _isAvailable = false;
                return false;
            }
        }
    }
    
    public Task StoreAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        ArgumentException.ThrowIfNullOrEmpty(value);
        
        if (!IsAvailable)
        {
            throw new InvalidOperationException(
                "Secret Service is not available on this system. " +
                "Use EncryptedFileCredentialStore as fallback.");
        }
        
        // Store using secret-tool with password passed via stdin (not command line)
        // This prevents password exposure in /proc filesystem
        var arguments = new[] { "store", $"--label={ApplicationName} {key}", AttributeApplication, ApplicationName, AttributeKey, key };
        
        // A non-zero exit, including -1 on timeout, throws with the captured stderr text, or with
        // "Timeout".
        var result = RunSecretToolWithInput(arguments, value, out var error);
        
        if (result != 0)
        {
            throw new InvalidOperationException($"Failed to store credential in Secret Service: {error}");
        }
        
        return Task.CompletedTask;
    }
    
    public Task<string?> RetrieveAsync(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        
        if (!IsAvailable)
        {
            return Task.FromResult<string?>(null);
        }
        
        var arguments = new[] { "lookup", AttributeApplication, ApplicationName, AttributeKey, key };
        
        // Any non-zero result, whether a missing entry, a tool error or a timeout, becomes null
        // rather than an exception.
        var result = RunSecretTool(arguments, out var output);
        
        if (result != 0)
        {
            return Task.FromResult<string?>(null);
        }
        
        // The output handler appends a line ending after each line, so output "abc\n" yields
        // "abc". Blank output yields null, matching the not-found case.
        var password = output.TrimEnd('\n', '\r');
        return Task.FromResult(string.IsNullOrEmpty(password) ? null : (string?)password);
    }
    
    public Task DeleteAsync(string key)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        
        if (!IsAvailable)
        {
            return Task.CompletedTask;
        }
        
        var arguments = new[] { "clear", AttributeApplication, ApplicationName, AttributeKey, key };
        
        // The exit code is discarded, so clearing a key that was never stored, or a failed clear,
        // returns normally.
        RunSecretTool(arguments, out _);
        
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Collects stdout and stderr asynchronously, line by line. Returns the exit code and the
    /// collected stdout, or -1 and an empty string when the process outlives timeoutMs.
    /// </summary>
    private int RunSecretTool(IEnumerable<string> arguments, out string output, int timeoutMs = 5000)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "secret-tool",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        // ArgumentList passes each entry as a separate argument with no shell parsing, so a key
        // containing spaces stays a single argument.
        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        var outputBuilder = new StringBuilder();
        var errorBuilder = new StringBuilder();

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
        // The asynchronous reads can only begin after Start, and they must run so that the output
        // pipes are drained while the process works.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        if (!process.WaitForExit(timeoutMs))
        {
            try
            {
                // Kill can throw if the process has already exited; that exception is ignored.
                process.Kill();
            }
            catch { }
            output = string.Empty;
            return -1; // Timeout
        }

        // The second wait, with no timeout, also waits for the asynchronous readers to finish, so
        // the builders hold every line before they are read.
        process.WaitForExit();
        output = outputBuilder.ToString();
        return process.ExitCode;
    }
    
    /// <summary>
    /// Works like RunSecretTool, but writes input to stdin and returns stderr instead of stdout.
    /// </summary>
    private int RunSecretToolWithInput(IEnumerable<string> arguments, string input, out string error, int timeoutMs = 5000)
    {
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = "secret-tool",
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            }
        };

        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        var errorBuilder = new StringBuilder();

        process.ErrorDataReceived += (sender, e) =>
        {
            if (e.Data != null)
                errorBuilder.AppendLine(e.Data);
        };

        process.Start();
        process.BeginErrorReadLine();

        // Disposing the writer closes stdin, so the tool sees the end of the secret.
        using (var writer = process.StandardInput)
        {
            writer.Write(input);
        }

        if (!process.WaitForExit(timeoutMs))
        {
            try
            {
                process.Kill();
            }
            catch { }
            error = "Timeout";
            return -1;
        }

        process.WaitForExit();
        error = errorBuilder.ToString();
        return process.ExitCode;
    }
}
