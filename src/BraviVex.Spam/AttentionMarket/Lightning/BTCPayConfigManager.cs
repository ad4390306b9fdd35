using System.Text.Json;
using System.Text.Json.Serialization;
using BraviVex.Core.Lightning;

namespace BraviVex.Spam.AttentionMarket.Lightning;

/// <summary>
/// Configuration manager for BTCPay Server settings with environment variable migration
/// </summary>
public class BTCPayConfigManager
{
    private readonly string _configFilePath;
    private const string ConfigSection = "BTCPay";

    /// <summary>
    /// Initializes a new instance of the BTCPayConfigManager
    /// </summary>
    /// <param name="configFilePath">Optional config file path, defaults to ~/.bravivex/appsettings.json</param>
    public BTCPayConfigManager(string? configFilePath = null)
    {
        _configFilePath = configFilePath ?? GetDefaultConfigPath();
    }

    /// <summary>
    /// Tests connection to BTCPay Server with the provided configuration
    /// </summary>
    /// <param name="config">Configuration to test</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if connection is successful</returns>
    public async Task<bool> TestConnectionAsync(BTCPayConfiguration config, CancellationToken cancellationToken = default)
    {
        if (!config.IsValid())
            return false;

        try
        {
            // Enabled is forced on so the client will act during the test, whatever the saved flag
            // says.
            var settings = ConvertToSettings(config, true);
            using var client = new BtcPayClient(settings);
            
            // Try to create a small test invoice to test connection
            var testInvoice = await client.CreateInvoiceAsync(
                1, // 1 satoshi
                "test-connection",
                "Connection test",
                cancellationToken);
            
            // Any exception, including cancellation, is reported as false rather than thrown, so
            // callers cannot tell a bad key from an unreachable server.
            return testInvoice != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Saves BTCPay configuration to config file
    /// </summary>
    /// <param name="config">Configuration to save</param>
    public async Task SaveConfigurationAsync(BTCPayConfiguration config)
    {
        if (!config.IsValid())
            throw new ArgumentException("Invalid BTCPay configuration", nameof(config));

        // The stamp is taken on save, whether or not TestConnectionAsync ran.
        config.LastTested = DateTime.UtcNow;

        var existingJson = await this.LoadConfigFileAsync();
        
        // Other top-level sections of the file are kept as they were; only the BTCPay section is
        // rewritten.
        if (!existingJson.ContainsKey(ConfigSection))
            existingJson[ConfigSection] = new Dictionary<string, object>();

        var btcPaySection = GetSection(existingJson);
        // GetSection may return a fresh copy of a JsonElement section, so the copy is put back
        // before it is filled; without this the writes below would not reach the saved file.
        existingJson[ConfigSection] = btcPaySection;
        btcPaySection["ServerUrl"] = config.ServerUrl;
        btcPaySection["ApiKey"] = config.ApiKey;
        btcPaySection["StoreId"] = config.StoreId;
        btcPaySection["WebhookSecret"] = config.WebhookSecret;
        btcPaySection["LastTested"] = config.LastTested;
        btcPaySection["IsConnected"] = config.IsConnected;
        btcPaySection["Enabled"] = true;

        await this.SaveConfigFileAsync(existingJson);
    }

    /// <summary>
    /// Loads BTCPay configuration from config file or environment variables
    /// </summary>
    /// <returns>Loaded configuration or null if not found</returns>
    public async Task<BTCPayConfiguration?> LoadConfigurationAsync()
    {
        var configFile = await this.LoadConfigFileAsync();
        
        if (configFile.ContainsKey(ConfigSection))
        {
            var btcPaySection = GetSection(configFile);
            return new BTCPayConfiguration
            {
                ServerUrl = btcPaySection.GetValueOrDefault("ServerUrl")?.ToString() ?? "",
                ApiKey = btcPaySection.GetValueOrDefault("ApiKey")?.ToString() ?? "",
                StoreId = btcPaySection.GetValueOrDefault("StoreId")?.ToString() ?? "",
                WebhookSecret = btcPaySection.GetValueOrDefault("WebhookSecret")?.ToString() ?? "",
                LastTested = btcPaySection.GetValueOrDefault("LastTested") is JsonElement element && 
                            element.ValueKind == JsonValueKind.String ? 
                            DateTime.Parse(element.GetString()!) : DateTime.MinValue,
                IsConnected = btcPaySection.GetValueOrDefault("IsConnected") is bool connected && connected
                            || btcPaySection.GetValueOrDefault("IsConnected") is JsonElement { ValueKind: JsonValueKind.True }
            };
        }

        // The environment is consulted only when the file has no BTCPay section, so a saved
        // section always wins, even one with empty values.
        return MigrateFromEnvironmentVariables();
    }

    /// <summary>
    /// Gets the BTCPay section as a dictionary, also when it was read from the config file
    /// </summary>
    private static Dictionary<string, object> GetSection(Dictionary<string, object> json)
    {
        // The section is a JsonElement when it came from the file, since Dictionary<string,
        // object> deserializes nested values as JsonElement; it is a Dictionary only when
        // SaveConfigurationAsync just added it. Any other shape yields an empty dictionary, so a
        // malformed section loads as blank settings.
        var section = json[ConfigSection];
        if (section is JsonElement element && element.ValueKind == JsonValueKind.Object)
            return element.Deserialize<Dictionary<string, object>>() ?? new Dictionary<string, object>();

        return section as Dictionary<string, object> ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// Migrates BTCPay configuration from environment variables
    /// </summary>
    private BTCPayConfiguration? MigrateFromEnvironmentVariables()
    {
        var serverUrl = Environment.GetEnvironmentVariable("BTCPAY_SERVER_URL");
        var apiKey = Environment.GetEnvironmentVariable("BTCPAY_API_KEY");
        var storeId = Environment.GetEnvironmentVariable("BTCPAY_STORE_ID");
        var webhookSecret = Environment.GetEnvironmentVariable("BTCPAY_WEBHOOK_SECRET");

        // The webhook secret is optional; the other three must be non-blank or no configuration is
        // returned.
        if (string.IsNullOrWhiteSpace(serverUrl) || 
            string.IsNullOrWhiteSpace(apiKey) || 
            string.IsNullOrWhiteSpace(storeId))
        {
            return null;
        }

        return new BTCPayConfiguration
        {
            ServerUrl = serverUrl,
            ApiKey = apiKey,
            StoreId = storeId,
            WebhookSecret = webhookSecret ?? "",
            LastTested = DateTime.MinValue, // Unknown state from environment variables
            IsConnected = false
        };
    }

    /// <summary>
    /// Converts configuration to BtcPaySettings
    /// </summary>
    private static BtcPaySettings ConvertToSettings(BTCPayConfiguration config, bool enabled)
    {
        return new BtcPaySettings
        {
            Enabled = enabled,
            ServerUrl = config.ServerUrl,
            ApiKey = config.ApiKey,
            StoreId = config.StoreId,
            WebhookSecret = config.WebhookSecret,
            InvoiceExpiryMinutes = 15,
            UseLightning = true
        };
    }

    /// <summary>
    /// Gets the default config file path
    /// </summary>
    private static string GetDefaultConfigPath()
    {
        var bravivexDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".bravivex");
        return Path.Combine(bravivexDir, "appsettings.json");
    }

    /// <summary>
    /// Loads the config file as a dictionary
    /// </summary>
    private async Task<Dictionary<string, object>> LoadConfigFileAsync()
    {
        // A missing file is treated as empty, which sends LoadConfigurationAsync to the
        // environment variables.
        if (!File.Exists(this._configFilePath))
            return new Dictionary<string, object>();

        var jsonContent = await File.ReadAllTextAsync(this._configFilePath);
        return JsonSerializer.Deserialize<Dictionary<string, object>>(jsonContent) ?? new Dictionary<string, object>();
    }

    /// <summary>
    /// Saves the config file
    /// </summary>
    private async Task SaveConfigFileAsync(Dictionary<string, object> json)
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = true
        };

        var jsonContent = JsonSerializer.Serialize(json, options);
        
        // Ensure directory exists
        var dir = Path.GetDirectoryName(this._configFilePath);
        // A bare file name has no directory part, so nothing is created and the file goes to the
        // working directory.
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);
            
        // The whole file is overwritten with the merged dictionary, not written atomically.
        await File.WriteAllTextAsync(this._configFilePath, jsonContent);
    }
}
