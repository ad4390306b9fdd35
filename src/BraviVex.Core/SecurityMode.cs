namespace BraviVex.Core;

/// <summary>
/// TLS/SSL security mode for IMAP and SMTP connections.
/// </summary>
public enum SecurityMode
{
    /// <summary>No encryption (plain text - NOT RECOMMENDED).</summary>
    None,

    /// <summary>Start with plain text, upgrade to TLS via STARTTLS (RFC 3207).</summary>
    StartTls,

    /// <summary>Implicit TLS (connection is encrypted from the start).</summary>
    Tls
}
