/*
 * Encrypts and decrypts passwords with DPAPI, and stores, reads and deletes them as Azure Key Vault
 * secrets when Key Vault is the chosen storage.
 */
namespace DatabaseSync.Services;

public interface ICredentialService
{
    string EncryptPassword(string password);
    string DecryptPassword(string encryptedPassword);
    /// <summary>
    /// Returns what a profile keeps: a kv:// reference, or DPAPI text when the vault is not used.
    /// </summary>
    Task<string> StoreCredentialAsync(string profileName, string password);
    Task<string> RetrieveCredentialAsync(string reference);
    Task DeleteCredentialAsync(string reference);
}
