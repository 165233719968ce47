/*
 * Azure Key Vault stand-in (a test double, not Azure Key Vault). HTTPS on 127.0.0.1 with
 * stubs/localhost.crt. GET /msi/token issues bearer tokens in the App Service managed-identity
 * shape, which DefaultAzureCredential finds through IDENTITY_ENDPOINT and IDENTITY_HEADER.
 * /secrets/{name} takes PUT, GET and DELETE with the JSON that SecretClient reads; each PUT adds a
 * version, kept in memory. A vault request without one of its tokens gets 401 with a Bearer
 * challenge naming this host's domain as the resource; unknown or deleted names get 404. Reach it
 * as https://vault.localhost:PORT/, since SecretClient wants the vault's host below that domain.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace KeyVaultStandIn;

public static class Vault
{
    // The tokens this process has issued; shared by every vault it starts, since clients keep a
    // token for its lifetime, as real tokens outlive any one vault connection.
    private static readonly ConcurrentDictionary<string, bool> Tokens = new();

    public static string Address(WebApplication app) =>
        $"https://vault.localhost:{new Uri(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First()).Port}/";

    public static WebApplication Start(int port, string identityHeader)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = X509Certificate2.CreateFromPemFile(
            Path.Combine(AppContext.BaseDirectory, "localhost.crt"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            listen.Protocols = HttpProtocols.Http1;
            listen.UseHttps(certificate);
        }));
        var app = builder.Build();
        // Each name's versions, newest last.
        var secrets = new Dictionary<string, List<JsonObject>>(StringComparer.OrdinalIgnoreCase);

        app.MapGet("/msi/token", (HttpRequest request, string resource) =>
        {
            if (request.Headers["X-IDENTITY-HEADER"] != identityHeader) return Results.Unauthorized();
            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            Tokens[token] = true;
            return Results.Json(new
            {
                access_token = token,
                expires_on = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds().ToString(),
                resource,
                token_type = "Bearer"
            });
        });

        var vault = app.MapGroup("/secrets").AddEndpointFilter(async (context, next) =>
        {
            var request = context.HttpContext.Request;
            var authorization = request.Headers.Authorization.ToString();
            if (authorization.StartsWith("Bearer ") && Tokens.ContainsKey(authorization[7..])) return await next(context);
            // As a real vault at x.vault.azure.net names https://vault.azure.net, the resource is this
            // host less its first label; SecretClient checks that the vault's host ends with it.
            var host = request.Host.Host;
            context.HttpContext.Response.Headers.WWWAuthenticate =
                $"Bearer authorization=\"https://login.microsoftonline.com/00000000-0000-0000-0000-000000000000\", resource=\"https://{host[(host.IndexOf('.') + 1)..]}\"";
            return Results.Unauthorized();
        });

        IResult NotFound(string name) => Results.Json(
            new { error = new { code = "SecretNotFound", message = $"A secret with (name/id) {name} was not found in this key vault." } },
            statusCode: 404);

        vault.MapPut("/{name}", async (string name, HttpRequest request) =>
        {
            var body = (await JsonNode.ParseAsync(request.Body))!.AsObject();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var secret = new JsonObject
            {
                ["value"] = body["value"]?.DeepClone(),
                ["contentType"] = body["contentType"]?.DeepClone(),
                ["tags"] = body["tags"]?.DeepClone() ?? new JsonObject(),
                ["id"] = $"https://{request.Host}/secrets/{name}/{Guid.NewGuid():N}",
                ["attributes"] = new JsonObject { ["enabled"] = true, ["created"] = now, ["updated"] = now, ["recoveryLevel"] = "Recoverable+Purgeable" }
            };
            lock (secrets)
            {
                if (!secrets.TryGetValue(name, out var versions)) secrets[name] = versions = [];
                versions.Add(secret);
            }
            return Results.Json(secret);
        });

        vault.MapGet("/{name}/{version?}", (string name, string? version) =>
        {
            lock (secrets)
            {
                var secret = secrets.GetValueOrDefault(name)?.LastOrDefault(s => string.IsNullOrEmpty(version) || s["id"]!.ToString().EndsWith("/" + version));
                return secret is null ? NotFound(name) : Results.Json(secret);
            }
        });

        vault.MapDelete("/{name}", (string name, HttpRequest request) =>
        {
            lock (secrets)
            {
                if (!secrets.Remove(name, out var versions)) return NotFound(name);
                var now = DateTimeOffset.UtcNow;
                var deleted = (JsonObject)versions[^1].DeepClone();
                deleted.Remove("value");
                deleted["recoveryId"] = $"https://{request.Host}/deletedsecrets/{name}";
                deleted["deletedDate"] = now.ToUnixTimeSeconds();
                deleted["scheduledPurgeDate"] = now.AddDays(90).ToUnixTimeSeconds();
                return Results.Json(deleted);
            }
        });

        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }
}
