using System;
using System.Collections.Generic;
using System.IO;
using BraviVex.Core;

namespace BraviVex.Service
{
    /// <summary>
    /// Configuration options for BraviVex infrastructure
    /// </summary>
    public sealed class BraviVexOptions
    {
        /// <summary>
        /// Name of the configuration section these options bind from.
        /// </summary>
        public const string SectionName = "BraviVex";

        // SMTP Settings
        public int SmtpPort { get; set; } = 1025;
        public int Pop3Port { get; set; } = 1110;
        public string? KeystorePassword { get; set; }

        /// <summary>
        /// POP3/IMAP password. Load from BRAVIVEX_POP3_PASSWORD environment variable or use Keystore.
        /// Never hardcode passwords in configuration files!
        /// </summary>
        public string? Pop3Password { get; set; }

        /// <summary>
        /// SMTP password. Load from BRAVIVEX_SMTP_PASSWORD environment variable.
        /// </summary>
        public string? SmtpPassword { get; set; }

        /// <summary>
        /// Get keystore password from configuration first, then from the environment variable.
        /// </summary>
        public string? GetKeystorePassword()
        {
            // Must be loaded from environment variable or KeyStore
            if (!string.IsNullOrEmpty(KeystorePassword))
                return KeystorePassword;

            // Check environment variable
            var envPassword = Environment.GetEnvironmentVariable("BRAVIVEX_KEYSTORE_PASSWORD");
            // An environment variable that is set but empty counts as unset, and the method falls
            // through to null.
            if (!string.IsNullOrEmpty(envPassword))
                return envPassword;

            // Return null to indicate password should be prompted from user or loaded from Keystore
            return null;
        }

        /// <summary>
        /// Same order as GetKeystorePassword: a non-empty Pop3Password wins over
        /// BRAVIVEX_POP3_PASSWORD, and null means neither source gave a value.
        /// </summary>
        public string? GetPop3Password()
        {
            // Must be loaded from environment variable or KeyStore
            if (!string.IsNullOrEmpty(Pop3Password))
                return Pop3Password;

            // Check environment variable
            var envPassword = Environment.GetEnvironmentVariable("BRAVIVEX_POP3_PASSWORD");
            if (!string.IsNullOrEmpty(envPassword))
                return envPassword;

            // Return null to indicate password should be prompted from user or loaded from Keystore
            return null;
        }

        /// <summary>
        /// Same order for SMTP: a non-empty SmtpPassword first, then BRAVIVEX_SMTP_PASSWORD, and null
        /// if both are empty.
        /// </summary>
        public string? GetSmtpPassword()
        {
            // Must be loaded from environment variable or KeyStore
            if (!string.IsNullOrEmpty(SmtpPassword))
                return SmtpPassword;

            // Check environment variable
            var envPassword = Environment.GetEnvironmentVariable("BRAVIVEX_SMTP_PASSWORD");
            if (!string.IsNullOrEmpty(envPassword))
                return envPassword;

            // Return null to indicate password should be prompted from user or loaded from Keystore
            return null;
        }

        /// <summary>
        /// Validate that no insecure default passwords are being used.
        /// Throws exception if hardcoded defaults detected.
        /// </summary>
        public void ValidateSecurePasswords()
        {
            // Each check uses the resolved password, so a weak value is caught whether it came
            // from configuration or from the environment variable. A null or missing password
            // passes without error. The comparisons are exact and case-sensitive, so "Password" or
            // "bravivex " are accepted.
            var keystorePassword = GetKeystorePassword();
            if (keystorePassword == "bravivex" || keystorePassword == "password" || keystorePassword == "123456")
            {
                throw new InvalidOperationException(
                    "Insecure default keystore password detected! " +
                    "Set a secure password via BRAVIVEX_KEYSTORE_PASSWORD environment variable or prompt the user.");
            }

            var pop3Password = GetPop3Password();
            if (pop3Password == "bravivex" || pop3Password == "password" || pop3Password == "123456")
            {
                throw new InvalidOperationException(
                    "Insecure default POP3 password detected! " +
                    "Set a secure password via BRAVIVEX_POP3_PASSWORD environment variable or configuration.");
            }

            var smtpPassword = GetSmtpPassword();
            // When no SMTP password is found, the method simply returns. Null never equals the
            // weak values, so this check does not change the result.
            if (smtpPassword != null)
            {
                if (smtpPassword == "bravivex" || smtpPassword == "password" || smtpPassword == "123456")
                {
                    throw new InvalidOperationException(
                        "Insecure default SMTP password detected! " +
                        "Set a secure password via BRAVIVEX_SMTP_PASSWORD environment variable or configuration.");
                }
            }
        }
        
        /// <summary>
        /// Generate a secure random password for SMTP/POP3 if not provided.
        /// </summary>
        public static string GenerateSecurePassword(int length = 16)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!@#$%^&*()-_=+[]{}";
            // The generator comes from System.Security.Cryptography, so output is not predictable
            // the way System.Random would be. Length must be zero or more: zero gives an empty
            // string and a negative value throws when the buffer is allocated.
            var random = System.Security.Cryptography.RandomNumberGenerator.Create();
            var buffer = new byte[length];
            random.GetBytes(buffer);
            
            var result = new char[length];
            for (int i = 0; i < length; i++)
            {
                // Each byte picks a character by taking it modulo the set size. The set has 78
                // characters and 256 = 3*78 + 22, so the first 22 characters come up four times in
                // 256 and the others three times. Every position is therefore not equally likely.
                result[i] = chars[buffer[i] % chars.Length];
            }
            
            return new string(result);
        }
        
        // Security Mode
        public SecurityMode SmtpSecurityMode { get; set; } = SecurityMode.None;
        public SecurityMode Pop3SecurityMode { get; set; } = SecurityMode.None;
        public SecurityMode ImapSecurityMode { get; set; } = SecurityMode.None;
        
        // Domain
        public string LocalDomain { get; set; } = "bravivex.local";

        // ENS: Ethereum JSON-RPC endpoint for resolving *.eth recipients (unset = no ENS)
        public string? EnsRpcUrl { get; set; }
        
        // Paths - WINDOWS COMPATIBLE
        public string DatabasePath { get; set; } = "~/.bravivex/messages.db";
        
        // Paths - WINDOWS COMPATIBLE
        public string ContactsDbPath { get; set; } = "~/.bravivex/contacts.db";
        public string KeystorePath { get; set; } = "~/.bravivex/service-identity.key";
        public string LogDirectory { get; set; } = "~/.bravivex/logs";
        
        // PoW Settings
        public int PowDifficulty { get; set; } = 16;
        /// <summary>
        /// Kept as a separate setting from PowDifficulty, which defaults to 16.
        /// </summary>
        public int MinPowDifficulty { get; set; } = 10;
        
        // Message TTL
        public int MessageTtlDays { get; set; } = 7;
        
        // Network
        public string NetworkAdapter { get; set; } = "InMemory"; // Libp2p or InMemory
        public List<string> ListenAddresses { get; set; } = new()
        {
            "/ip4/0.0.0.0/tcp/0"
        };
        public List<string> BootstrapPeers { get; set; } = new();
        /// <summary>
        /// Peer discovery over mDNS is on unless set to false.
        /// </summary>
        public bool EnableMdns { get; set; } = true; // Enable local peer discovery by default

        // Attention Payment
        public ulong AttentionPriceSats { get; set; } = 10000;
        public string LightningAddress { get; set; } = "";
        public bool AllowPartialPayments { get; set; } = true;
        /// <summary>
        /// Percent of AttentionPriceSats. With the defaults, 10% of 10000 is 1000 sats.
        /// </summary>
        public int MinimumPaymentPercent { get; set; } = 10; // 10% of price required
        public bool AttentionPricingEnabled { get; set; } = false; // Disabled by default (opt-in)
        
        // Service Authentication
        public bool SmtpRequireAuth { get; set; } = true;
        public bool Pop3RequireAuth { get; set; } = true;
        
        // IMAP Settings
        public bool ImapEnabled { get; set; } = true;
        public int ImapPort { get; set; } = 1143;
        public bool ImapRequireAuth { get; set; } = true;
        
        // Certificate Settings (for production TLS)
        public string CertificatePath { get; set; } = "~/.bravivex/certs/gateway.pfx";
        
        /// <summary>
        /// Expand tilde (~) in paths to user home directory
        /// </summary>
        public string ExpandedDatabasePath => DatabasePath.Replace("~", 
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            
        /// <summary>
        /// Replace swaps every "~" in the string, not only a leading one, so a "~" anywhere else in
        /// the path also becomes the profile folder. For example, "~/.bravivex/a~b.db" expands the
        /// tilde in both places.
        /// </summary>
        public string ExpandedContactsDbPath => ContactsDbPath.Replace("~", 
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            
        public string ExpandedKeystorePath => KeystorePath.Replace("~", 
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        public string ExpandedCertificatePath => CertificatePath.Replace("~",
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            
        public string ExpandedLogDirectory => LogDirectory.Replace("~", 
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }
}
