/*
 * The Key Vault credential jobs against the Key Vault stand-in, through CredentialService built as
 * the program builds it. IDENTITY_ENDPOINT and IDENTITY_HEADER lead DefaultAzureCredential to the
 * stand-in's managed-identity token endpoint.
 */
using DatabaseSync.Models;
using DatabaseSync.Services;
using KeyVaultStandIn;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging.Abstractions;

namespace DatabaseSync.Tests;

public sealed class KeyVaultCredentialTests : IDisposable
{
    private readonly WebApplication _vault = Vault.Start(0, "test-identity");

    private CredentialService NewService(CredentialStorageSettings settings)
    {
        // The variables are process-wide and set just before construction, so each new service
        // points at this instance's vault.
        Environment.SetEnvironmentVariable("IDENTITY_ENDPOINT", Vault.Address(_vault) + "msi/token");
        Environment.SetEnvironmentVariable("IDENTITY_HEADER", "test-identity");
        return new CredentialService(settings, NullLogger<CredentialService>.Instance);
    }

    private CredentialService NewVaultService() =>
        NewService(new CredentialStorageSettings { StorageType = CredentialStorageType.AzureKeyVault, KeyVaultUri = Vault.Address(_vault) });

    [Fact]
    public async Task Stored_password_comes_back_by_its_reference_and_storing_again_replaces_it()
    {
        var service = NewVaultService();

        var reference = await service.StoreCredentialAsync("Prod DB", "first-secret");
        Assert.Equal("kv://dbsync-prod-db", reference);
        Assert.Equal("first-secret", await service.RetrieveCredentialAsync(reference));

        Assert.Equal(reference, await service.StoreCredentialAsync("Prod DB", "second-secret"));
        // A second, fresh service reads the replaced value, so the new secret was written to the
        // vault and is not only held by the first service.
        Assert.Equal("second-secret", await NewVaultService().RetrieveCredentialAsync(reference));
    }

    [Fact]
    public async Task Deleted_credential_reads_back_empty()
    {
        var service = NewVaultService();
        var reference = await service.StoreCredentialAsync("Old", "secret");
        Assert.Equal("secret", await service.RetrieveCredentialAsync(reference));

        await service.DeleteCredentialAsync(reference);

        // A deleted secret is expected to read back as an empty string, not as an exception.
        Assert.Equal("", await service.RetrieveCredentialAsync(reference));
    }

    [Fact]
    public void Key_vault_without_a_uri_falls_back_to_local_encryption()
    {
        var settings = new CredentialStorageSettings { StorageType = CredentialStorageType.AzureKeyVault };
        NewService(settings);
        // The same settings instance is checked because the constructor is expected to change
        // StorageType on the object it was given when no KeyVaultUri is set.
        Assert.Equal(CredentialStorageType.LocalEncrypted, settings.StorageType);
    }

    /// <summary>
    /// Blocks on DisposeAsync so this test's vault is stopped before the next test starts one.
    /// </summary>
    public void Dispose() => _vault.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
