/*
 * Where saved passwords are kept: DPAPI-encrypted in the profile, or as Azure Key Vault secrets.
 */
namespace DatabaseSync.Models;

public enum CredentialStorageType
{
    LocalEncrypted,
    AzureKeyVault
}
