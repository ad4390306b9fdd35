namespace BraviVex.Core;

/// <summary>
/// Provides file locking for keystore operations to prevent concurrent write corruption.
/// </summary>
public class KeystoreFileLock : IDisposable
{
    private readonly FileStream? _lockStream;
    private readonly string _lockFilePath;
    
    /// <summary>
    /// The lock is a sibling "&lt;path&gt;.lock" file held open with no sharing. There are five
    /// attempts, with waits of 100, 200, 300 and 400 ms between them. DeleteOnClose removes the
    /// file when the handle closes, including on process exit.
    /// </summary>
    public KeystoreFileLock(string keystoreFilePath)
    {
        _lockFilePath = keystoreFilePath + ".lock";
        
        // Retry 5 times with backoff
        var maxRetries = 5;
        var retryDelay = 100;
        
        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                _lockStream = new FileStream(
                    _lockFilePath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None, // Exclusive lock
                    bufferSize: 4096,
                    FileOptions.DeleteOnClose);
                
                // Write something to ensure lock is held
                _lockStream.WriteByte(0);
                _lockStream.Flush();
                
                break; // Lock acquired
            }
            catch (IOException) when (i < maxRetries - 1)
            {
                // The filter lets the fifth IOException escape the constructor, and other
                // exception types are never retried. The sleep blocks the calling thread.
                System.Threading.Thread.Sleep(retryDelay * (i + 1));
            }
        }
        
        if (_lockStream == null)
        {
            throw new IOException($"Could not acquire lock on {keystoreFilePath} after {maxRetries} retries");
        }
    }
    
    public void Dispose()
    {
        _lockStream?.Dispose();
        // File is deleted automatically by FileOptions.DeleteOnClose
    }
}
