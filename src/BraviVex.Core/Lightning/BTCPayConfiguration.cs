namespace BraviVex.Core.Lightning;

/// <summary>
/// Configuration for BTCPay Server integration
/// </summary>
public class BTCPayConfiguration
{
    /// <summary>
    /// BTCPay Server URL (e.g., https://mainnet.demo.btcpayserver.org)
    /// </summary>
    public string ServerUrl { get; set; } = "";
    
    /// <summary>
    /// BTCPay Server API Key
    /// </summary>
    public string ApiKey { get; set; } = "";
    
    /// <summary>
    /// BTCPay Store ID (Lightning enabled)
    /// </summary>
    public string StoreId { get; set; } = "";
    
    /// <summary>
    /// Webhook secret for verifying BTCPay notifications
    /// </summary>
    public string WebhookSecret { get; set; } = "";
    
    /// <summary>
    /// Last successful connection test
    /// </summary>
    public DateTime LastTested { get; set; } = DateTime.MinValue;
    
    /// <summary>
    /// Whether configuration is valid and tested
    /// </summary>
    public bool IsConnected { get; set; } = false;
    
    /// <summary>
    /// Check if configuration is complete
    /// </summary>
    /// <returns>True if all required fields are set</returns>
    public bool IsValid()
    {
        // Only ServerUrl, ApiKey and StoreId are required, and WebhookSecret may stay empty. No
        // format is checked, and IsConnected is not consulted.
        return !string.IsNullOrWhiteSpace(ServerUrl) &&
               !string.IsNullOrWhiteSpace(ApiKey) &&
               !string.IsNullOrWhiteSpace(StoreId);
    }
}
