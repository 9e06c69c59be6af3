// Stand-in for the RetailAssistant API, implementing only what the desktop client calls: the store
// config (read from the stores file on every request), the store's one-publisher lease, the store's
// shared pending-sync checkpoints, and the pending-DRS upload, which appends each accepted batch to
// <DataFolder>/<store>.jsonl and prints one line per batch. Every request needs the bearer token of
// the settings and an X-Store-Id header.
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var token = app.Configuration["ApiBearerToken"];
var storesFile = Path.Combine(app.Environment.ContentRootPath, app.Configuration["StoresFile"]!);
var dataFolder = Path.Combine(app.Environment.ContentRootPath, app.Configuration["DataFolder"]!);
var leaseTime = TimeSpan.FromSeconds(app.Configuration.GetValue("LeaseSeconds", 60));
var leases = new Dictionary<string, (string ClientId, DateTime ExpiresUtc)>();
var checkpoints = new Dictionary<string, JsonNode>();
Directory.CreateDirectory(dataFolder);

string StoreOf(HttpContext context) => context.Request.Headers["X-Store-Id"].ToString();
JsonNode? ConfigOf(string store) => JsonNode.Parse(File.ReadAllText(storesFile))?[store];

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization != $"Bearer {token}")
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    await next();
});

app.MapGet("api/auth/store-config", (HttpContext context) =>
    ConfigOf(StoreOf(context)) is { } config ? Results.Json(config) : Results.NotFound());

// The lease is the store's: held by one client id for the lease time, renewed by that client.
app.MapPost("api/file-upload/lease", (HttpContext context, LeaseRequest request) =>
{
    lock (leases)
    {
        var store = StoreOf(context);
        var now = DateTime.UtcNow;
        if (!leases.TryGetValue(store, out var lease) || lease.ExpiresUtc <= now || lease.ClientId == request.ClientId)
        {
            lease = leases[store] = (request.ClientId, now + leaseTime);
        }

        return Results.Json(new { isLeader = lease.ClientId == request.ClientId, holderClientId = lease.ClientId, expiresUtc = lease.ExpiresUtc });
    }
});

app.MapGet("api/pending-drs/checkpoints", (HttpContext context) =>
{
    lock (checkpoints)
    {
        return Results.Json(checkpoints.GetValueOrDefault(StoreOf(context)) ?? new JsonObject { ["checkpoints"] = new JsonArray() });
    }
});

app.MapPut("api/pending-drs/checkpoints", (HttpContext context, JsonObject body) =>
{
    lock (checkpoints)
    {
        checkpoints[StoreOf(context)] = body;
    }

    return Results.NoContent();
});

app.MapPost("api/pending-drs/{table}", (HttpContext context, string table, JsonObject body) =>
{
    var store = StoreOf(context);
    if (ConfigOf(store)?["enablePendingDrsPublisher"]?.GetValue<bool>() == false)
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }

    var rows = body["rows"]?.AsArray().Count ?? 0;
    body["table"] = table;
    lock (checkpoints)
    {
        File.AppendAllText(Path.Combine(dataFolder, store + ".jsonl"), body.ToJsonString() + "\n");
    }

    Console.WriteLine($"store {store} table {table} busDate {body["busDate"]} rows {rows}");
    return Results.Json(new { accepted = rows });
});

app.Run();

internal sealed record LeaseRequest(string ClientId);
