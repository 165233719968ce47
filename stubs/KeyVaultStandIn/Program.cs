/*
 * Azure Key Vault stand-in (a test double, not Azure): starts the vault on 127.0.0.1.
 *   dotnet run --project stubs/KeyVaultStandIn -- --port 8443 [--identity-header VALUE]
 * Port 0 takes a free port. Token requests must carry X-IDENTITY-HEADER: VALUE (default stand-in).
 */
using KeyVaultStandIn;

var options = args.Chunk(2).ToDictionary(pair => pair[0], pair => pair.ElementAtOrDefault(1) ?? "");
var app = Vault.Start(int.Parse(options.GetValueOrDefault("--port", "8443")), options.GetValueOrDefault("--identity-header", "stand-in"));
Console.WriteLine($"Key Vault stand-in listening on {Vault.Address(app)} (token endpoint {Vault.Address(app)}msi/token)");
await app.WaitForShutdownAsync();
