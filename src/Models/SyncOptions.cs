/*
 * The bulk copy flags, batch size and timeout for a synchronization. Identity values and nulls
 * are kept by default, so a copied table holds the same values as its source.
 */
namespace DatabaseSync.Models;

public sealed class SyncOptions
{
    public bool KeepIdentity { get; set; } = true;
    public bool KeepNulls { get; set; } = true;
    public bool CheckConstraints { get; set; }
    public bool FireTriggers { get; set; }
    public int BatchSize { get; set; } = 5000;
    public int TimeoutSeconds { get; set; } = 600;
}
