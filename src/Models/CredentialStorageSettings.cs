/*
 * The credential-storage choice and, for Key Vault, the vault address and the optional tenant.
 */
namespace DatabaseSync.Models;

public sealed class CredentialStorageSettings
{
    public CredentialStorageType StorageType { get; set; } = CredentialStorageType.LocalEncrypted;
    public string? KeyVaultUri { get; set; }
    public string? TenantId { get; set; }
}
