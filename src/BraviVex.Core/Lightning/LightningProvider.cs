namespace BraviVex.Core.Lightning;

/// <summary>
/// Lightning Network payment provider selection.
/// </summary>
public enum LightningProvider
{
    /// <summary>No payment system.</summary>
    Disabled,

    /// <summary>BTCPayServer — open-source self-hosted or hosted payment processor.</summary>
    BTCPayServer,

    /// <summary>LND node connected directly via gRPC + invoice macaroon.</summary>
    LndDirect,
}
