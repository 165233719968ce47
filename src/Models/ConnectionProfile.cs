/*
 * A named, saved connection: server, database, how to sign in, and the stored password reference
 * (DPAPI text or a kv:// Key Vault reference). A guarded profile asks before it is written to.
 */
namespace DatabaseSync.Models;

public sealed class ConnectionProfile
{
    public string Name { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public string Database { get; set; } = string.Empty;
    public AuthenticationType AuthenticationType { get; set; } = AuthenticationType.Windows;
    public string Username { get; set; } = string.Empty;
    public bool IsGuarded { get; set; }
    public bool SavePassword { get; set; }
    public string EncryptedPassword { get; set; } = string.Empty;
}
