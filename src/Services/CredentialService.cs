using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using DatabaseSync.Models;
using Microsoft.Extensions.Logging;

namespace DatabaseSync.Services;

public sealed partial class CredentialService : ICredentialService
{
    /// <summary>
    /// InitializeKeyVaultClient may set StorageType on this settings object to LocalEncrypted, and
    /// any other holder of the same object sees that change.
    /// </summary>
    private readonly CredentialStorageSettings _settings;
    private readonly ILogger<CredentialService> _logger;
    /// <summary>
    /// This is set only when Key Vault setup succeeds; while it is null, every Key Vault path is
    /// skipped or returns an empty result.
    /// </summary>
    private SecretClient? _secretClient;

    public CredentialService(CredentialStorageSettings settings, ILogger<CredentialService> logger)
    {
        _settings = settings;
        _logger = logger;

        // The client is built only when Key Vault is selected at construction; later changes to
        // StorageType never create it.
        if (_settings.StorageType == CredentialStorageType.AzureKeyVault)
        {
            InitializeKeyVaultClient();
        }
    }

    private void InitializeKeyVaultClient()
    {
        if (string.IsNullOrWhiteSpace(_settings.KeyVaultUri))
        {
            _logger.LogWarning("Azure Key Vault URI is not configured. Falling back to local encryption.");
            _settings.StorageType = CredentialStorageType.LocalEncrypted;
            return;
        }

        try
        {
            // Building DefaultAzureCredential and SecretClient does not contact the vault, so
            // sign-in or permission problems show up on the first secret call and are caught
            // there; this catch mainly sees a malformed URI.
            var credential = new DefaultAzureCredential(new DefaultAzureCredentialOptions
            {
                TenantId = _settings.TenantId
            });

            _secretClient = new SecretClient(new Uri(_settings.KeyVaultUri), credential);
            _logger.LogInformation("Azure Key Vault client initialized successfully.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Azure Key Vault client. Falling back to local encryption.");
            _settings.StorageType = CredentialStorageType.LocalEncrypted;
        }
    }

    // --- DPAPI encryption ---

    public string EncryptPassword(string password)
    {
        // An empty password stays empty, so an empty stored value always means no password.
        if (string.IsNullOrEmpty(password))
            return string.Empty;

        try
        {
            var bytes = Encoding.UTF8.GetBytes(password);
            // CurrentUser scope means only the same Windows user account can decrypt; any other
            // account fails, and DecryptPassword logs that and returns an empty string.
            var encrypted = ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(encrypted);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to encrypt password");
            return string.Empty;
        }
    }

    public string DecryptPassword(string encryptedPassword)
    {
        if (string.IsNullOrEmpty(encryptedPassword))
            return string.Empty;

        try
        {
            // Text that is not valid Base64 throws here and also ends as an empty string.
            var bytes = Convert.FromBase64String(encryptedPassword);
            var decrypted = ProtectedData.Unprotect(bytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(decrypted);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to decrypt password");
            return string.Empty;
        }
    }

    // --- Azure Key Vault methods ---

    public async Task<string> StoreCredentialAsync(string profileName, string password)
    {
        if (string.IsNullOrEmpty(password))
            return string.Empty;

        // Both checks are needed: the client exists only when setup succeeded, and the storage
        // type decides whether the vault is used.
        if (_settings.StorageType == CredentialStorageType.AzureKeyVault && _secretClient != null)
        {
            return await StoreInKeyVaultAsync(profileName, password);
        }

        // Fallback to local DPAPI encryption
        return EncryptPassword(password);
    }

    public async Task<string> RetrieveCredentialAsync(string reference)
    {
        if (string.IsNullOrEmpty(reference))
            return string.Empty;

        // Check if it's a Key Vault reference (starts with "kv://")
        if (reference.StartsWith("kv://", StringComparison.OrdinalIgnoreCase))
        {
            return await RetrieveFromKeyVaultAsync(reference);
        }

        // Fallback to DPAPI decryption
        return DecryptPassword(reference);
    }

    public async Task DeleteCredentialAsync(string reference)
    {
        if (string.IsNullOrEmpty(reference))
            return;

        // If it's a Key Vault reference, delete from Key Vault
        if (reference.StartsWith("kv://", StringComparison.OrdinalIgnoreCase) && _secretClient != null)
        {
            await DeleteFromKeyVaultAsync(reference);
        }
        // Local encrypted passwords are stored as a part of the connection profile JSON,
        // so no additional deletion is needed — the profile deletion handles cleanup.
    }

    private async Task<string> StoreInKeyVaultAsync(string profileName, string password)
    {
        if (_secretClient == null)
        {
            _logger.LogWarning("Key Vault client not available. Using local encryption instead.");
            return EncryptPassword(password);
        }

        try
        {
            // Sanitize secret name: only alphanumeric and hyphens allowed
            var secretName = SanitizeSecretName($"dbsync-{profileName}");

            var secret = new KeyVaultSecret(secretName, password);
            secret.Properties.ContentType = "text/plain";
            secret.Properties.Tags.Add("profile", profileName);
            secret.Properties.Tags.Add("application", "DatabaseSync");

            // Setting an existing secret name adds a new version, so saving the same profile again
            // replaces the value that is read back.
            await _secretClient.SetSecretAsync(secret);
            _logger.LogInformation("Credential stored in Azure Key Vault: {SecretName}", secretName);

            // The returned reference, not the password, is what the profile keeps.
            return $"kv://{secretName}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store credential in Key Vault. Falling back to local encryption.");
            return EncryptPassword(password);
        }
    }

    private async Task<string> RetrieveFromKeyVaultAsync(string reference)
    {
        if (_secretClient == null)
        {
            _logger.LogError("Key Vault client not available for retrieving credential.");
            return string.Empty;
        }

        try
        {
            var secretName = reference["kv://".Length..];
            // Response<KeyVaultSecret> converts implicitly to the secret it carries.
            KeyVaultSecret secret = await _secretClient.GetSecretAsync(secretName);
            return secret.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to retrieve credential from Key Vault: {Reference}", reference);
            return string.Empty;
        }
    }

    private async Task DeleteFromKeyVaultAsync(string reference)
    {
        if (_secretClient == null)
        {
            _logger.LogWarning("Key Vault client not available for deleting credential.");
            return;
        }

        try
        {
            var secretName = reference["kv://".Length..];
            // This only starts the delete operation and does not wait for it to finish.
            await _secretClient.StartDeleteSecretAsync(secretName);
            _logger.LogInformation("Credential deleted from Azure Key Vault: {SecretName}", secretName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete credential from Key Vault: {Reference}", reference);
        }
    }

    private static string SanitizeSecretName(string name)
    {
        // Azure Key Vault secret names must match ^[0-9a-zA-Z-]+$
        // Replace invalid characters with hyphens
        var sanitized = SecretNameRegex().Replace(name, "-");
        // Lowercasing after the replacement gives every profile name one stable form.
        return sanitized.ToLowerInvariant();
    }

    /// <summary>
    /// This matches any single character that is not a letter, digit or hyphen, and the source
    /// generator builds it at compile time.
    /// </summary>
    [GeneratedRegex(@"[^0-9a-zA-Z-]")]
    private static partial Regex SecretNameRegex();
}
