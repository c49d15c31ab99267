// STAND-IN for the SYRINOR web service, which this repository doesn't hold. It serves only the
// endpoints the uploader's ApiClient calls, with state in memory and one player account:
// device-code sign-in (the link page approves a code, standing for the player confirming it in the
// browser), the account and its consent bits C1-C3, and replay uploads kept in a data folder.
// Start: dotnet run --project stubs/SyrinorServer --urls http://127.0.0.1:5080 [--DataDir DIR]
using System.Collections.Concurrent;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var dataDir = app.Configuration["DataDir"] ?? Path.Combine(Path.GetTempPath(), "syrinor-server-data");
Directory.CreateDirectory(dataDir);

var codes = new ConcurrentDictionary<string, PendingLink>();   // by device code
var tokens = new ConcurrentDictionary<string, string>();       // access token -> device label
var uploadIds = new ConcurrentDictionary<string, int>();       // replay sha256 -> upload id
var consent = new Consent(false, false, false);
var nextId = 0;

app.Use(async (ctx, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
});

app.MapPost("/api/auth/device-code", (HttpContext ctx) =>
{
    var link = new PendingLink
    {
        DeviceCode = RandomNumberGenerator.GetHexString(32, lowercase: true),
        UserCode = $"{RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 4)}-{RandomNumberGenerator.GetString("0123456789", 4)}",
        ExpiresUtc = DateTime.UtcNow.AddMinutes(10),
    };
    codes[link.DeviceCode] = link;
    var page = $"{ctx.Request.Scheme}://{ctx.Request.Host}/link";
    return Results.Json(new
    {
        device_code = link.DeviceCode,
        user_code = link.UserCode,
        verification_uri = page,
        verification_uri_complete = $"{page}?code={link.UserCode}",
        expires_in = 600,
        interval = link.Interval,
    });
});

app.MapGet("/link", (string? code) =>
{
    var link = codes.Values.FirstOrDefault(l => l.UserCode == code);
    if (link is null) return Results.Text($"Unknown code {code}.\n", statusCode: 404);
    if (DateTime.UtcNow > link.ExpiresUtc) return Results.Text($"Code {code} has expired.\n", statusCode: 410);
    link.Approved = true;
    return Results.Text($"Code {code} approved: the uploader on this device is linked.\n");
});

app.MapPost("/api/auth/device-token", (TokenRequest req) =>
{
    if (req.DeviceCode is null || !codes.TryGetValue(req.DeviceCode, out var link)) return Error("access_denied");
    if (DateTime.UtcNow > link.ExpiresUtc) return Error("expired_token");
    if (link.Approved)
    {
        codes.TryRemove(req.DeviceCode, out _);
        var token = RandomNumberGenerator.GetHexString(40, lowercase: true);
        tokens[token] = req.Label ?? "";
        Console.WriteLine($"linked device '{req.Label}'");
        return Results.Json(new { access_token = token, token_type = "Bearer" });
    }
    var tooSoon = DateTime.UtcNow - link.LastPollUtc < TimeSpan.FromSeconds(link.Interval);
    link.LastPollUtc = DateTime.UtcNow;
    return Error(tooSoon ? "slow_down" : "authorization_pending");
});

app.MapGet("/api/me", (HttpContext ctx) => SignedIn(ctx)
    ? Results.Json(new { displayName = "Player", consent = Bits(consent) })
    : Results.Json(new { error = "unauthorized" }, statusCode: 401));

app.MapGet("/api/me/consent", (HttpContext ctx) => SignedIn(ctx)
    ? Results.Json(Bits(consent))
    : Results.Json(new { error = "unauthorized" }, statusCode: 401));

app.MapPut("/api/me/consent", (HttpContext ctx, Consent bits) =>
{
    if (!SignedIn(ctx)) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
    consent = bits;
    Console.WriteLine($"consent now c1={bits.C1} c2={bits.C2} c3={bits.C3}");
    return Results.Json(Bits(consent));
});

app.MapPost("/api/uploads", async (HttpContext ctx) =>
{
    if (!SignedIn(ctx)) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
    if (!consent.C1) return Results.Json(new { code = "NO_CONSENT", error = "consent C1 is off" }, statusCode: 403);
    var form = await ctx.Request.ReadFormAsync();
    if (form.Files.GetFile("replay") is not { } file) return Results.Json(new { code = "NO_REPLAY" }, statusCode: 422);
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    var bytes = buffer.ToArray();
    var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
    if (!string.Equals(form["sha256"], sha, StringComparison.OrdinalIgnoreCase))
        return Results.Json(new { code = "HASH_MISMATCH", error = "sha256 does not match the replay" }, statusCode: 422);
    if (uploadIds.TryGetValue(sha, out var known)) return Results.Json(new { id = known });
    var id = Interlocked.Increment(ref nextId);
    uploadIds[sha] = id;
    var visibility = form["visibility"] == "private" ? ".private" : "";
    await File.WriteAllBytesAsync(Path.Combine(dataDir, $"{id}{visibility}.SC2Replay"), bytes);
    Console.WriteLine($"stored upload #{id}{visibility}: {bytes.Length} bytes from client {form["clientVersion"]}");
    return Results.Json(new { id }, statusCode: 201);
});

app.MapFallback((HttpContext ctx) => ctx.Request.Method == "GET"
    ? Results.Text($"SYRINOR service stand-in: {ctx.Request.Path} has no page here.\n")
    : Results.NotFound());

Console.WriteLine($"SYRINOR service stand-in; uploads kept in {dataDir}");
app.Run();

bool SignedIn(HttpContext ctx) =>
    ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && tokens.ContainsKey(h[7..]);

static object Bits(Consent c) => new { c1 = c.C1, c2 = c.C2, c3 = c.C3 };

static IResult Error(string error) => Results.Json(new { error }, statusCode: 400);

sealed record TokenRequest(string? DeviceCode, string? Label);
sealed record Consent(bool C1, bool C2, bool C3);

sealed class PendingLink
{
    public required string DeviceCode { get; init; }
    public required string UserCode { get; init; }
    public required DateTime ExpiresUtc { get; init; }
    public int Interval { get; } = 5;
    public bool Approved { get; set; }
    public DateTime LastPollUtc { get; set; }
}
