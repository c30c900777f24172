// Stand-in backend for the CyteVel client, not the real service. It listens on loopback only
// (port from --urls or the CYTEVEL_STUB_PORT environment variable, default 5080) and answers
// the client's commands, in the client's own envelopes and encryption, from in-memory state that
// the requests change. Payment never completes; AI text, images and video are plain stand-ins
// computed from the request and served by this program.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    var port = Environment.GetEnvironmentVariable("CYTEVEL_STUB_PORT") ?? "5080";
    builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
}

var app = builder.Build();
var backend = new Backend();
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);

app.MapGet("/", () => "CyteVel stand-in backend");
app.MapGet("/privacy.html", () => Results.Content("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>隐私政策</title></head><body><h1>隐私政策</h1><p>本服务为测试替身，不收集个人信息。</p></body></html>", "text/html; charset=utf-8"));

// Legacy (DES with a device-derived key, device id in "d") and ssl-biz (DES with sqx{c}{appId}).
app.MapPost("/api/api.php", async (HttpContext context) =>
{
    var query = context.Request.Query;
    var c = int.Parse(query["c"]!);
    string appId = query["a"]!;
    var deviceId = query["d"].ToString();
    var key = string.IsNullOrEmpty(deviceId) ? $"sqx{c}{appId}" : StubCrypto.LegacyKey(c, deviceId);
    var request = JsonDocument.Parse(StubCrypto.DesDecrypt(await ReadBodyAsync(context), key)).RootElement;
    return Results.Text(StubCrypto.DesEncrypt(LegacyReply(c, request, context), key));
});

// New protocol (AES), synth font list (AES) and works-legacy (DES sqx{c}w) share one path.
app.MapPost("/tuiwen/tts/api/{**rest}", async (HttpContext context, string rest) =>
{
    var query = QueryHelpers.ParseQuery("?" + rest);
    var c = int.Parse(query["c"]!);
    string appId = query["a"]!;
    var t = long.Parse(query["t"]!);
    var body = await ReadBodyAsync(context);
    if (Backend.WorksLegacyCodes.Contains(c))
    {
        var worksKey = $"sqx{c}w";
        var worksRequest = JsonDocument.Parse(StubCrypto.DesDecrypt(body, worksKey)).RootElement;
        return Results.Text(StubCrypto.DesEncrypt(LegacyReply(c, worksRequest, context), worksKey));
    }

    var request = JsonDocument.Parse(StubCrypto.AesDecrypt(body, c, appId, t)).RootElement;
    try
    {
        var data = backend.Handle(c, request.GetProperty("cmd").GetString()!, request.GetProperty("base"), request.GetProperty("param"), Host(context));
        return Results.Json(new { code = "0", msg = "success", data = StubCrypto.AesEncrypt(JsonSerializer.Serialize(data, json), c, appId, t) });
    }
    catch (StubError error)
    {
        return Results.Json(new { code = error.Code, msg = error.Message, data = (object?)null });
    }
});

// Feature flags (AES request, plain JSON reply).
app.MapPost("/biz/base/api/{**rest}", async (HttpContext context, string rest) =>
{
    var query = QueryHelpers.ParseQuery("?" + rest);
    var request = JsonDocument.Parse(StubCrypto.AesDecrypt(await ReadBodyAsync(context), int.Parse(query["c"]!), query["a"]!, long.Parse(query["t"]!))).RootElement;
    return Results.Json(new { code = "0", msg = "success", cmd = request.GetProperty("cmd").GetString(), data = new { isShowWechatPay = "1" } });
});

// AI script writing and prompt expansion: an event stream of text pieces built from the request.
app.MapPost("/chat/api/{**rest}", async (HttpContext context, string rest) =>
{
    var query = QueryHelpers.ParseQuery("?" + rest);
    var request = JsonDocument.Parse(StubCrypto.AesDecrypt(await ReadBodyAsync(context), int.Parse(query["c"]!), query["a"]!, long.Parse(query["t"]!))).RootElement;
    context.Response.ContentType = "text/event-stream";
    string text;
    try
    {
        text = Backend.WriteText(request.GetProperty("param"));
    }
    catch (StubError error)
    {
        await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(new { type = "error", code = int.Parse(error.Code), msg = error.Message })}\n\n");
        return;
    }

    foreach (var piece in text.Chunk(24))
    {
        await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(new { type = "text", code = 200, data = new string(piece) })}\n\n");
    }

    await context.Response.WriteAsync("data: {\"type\":\"terminate\"}\n\n");
});

// Publishes a client release, as the real service's release process would; the update check reads it.
app.MapPost("/stub/release", (Release release) =>
{
    backend.LatestRelease = release;
    return Results.Ok();
});

// Generated stand-in media: a small PNG for any image name, a byte sequence for videos and installers.
app.MapGet("/images/{name}", (string name) => Results.File(Backend.Png(name), "image/png"));
app.MapGet("/videos/{name}", (string name) => Results.File(SHA256.HashData(Encoding.UTF8.GetBytes(name)), "video/mp4"));
app.MapGet("/downloads/{name}", (string name) => Results.File(Encoding.UTF8.GetBytes(new string('x', 4096) + name), "application/octet-stream"));

// Object storage: an uploaded file is kept under its path and served back from it.
app.MapPut("/{**path}", async (HttpContext context, string path) =>
{
    using var memory = new MemoryStream();
    await context.Request.Body.CopyToAsync(memory);
    backend.Uploads[path] = (memory.ToArray(), context.Request.ContentType ?? "application/octet-stream");
    return Results.Ok();
});
app.MapGet("/{**path}", (string path) => backend.Uploads.TryGetValue(path, out var file) ? Results.File(file.Bytes, file.ContentType) : Results.NotFound());

app.Run();

string LegacyReply(int c, JsonElement request, HttpContext context)
{
    try
    {
        var data = backend.Handle(c, request.GetProperty("cmd").GetString()!, request.GetProperty("base"), request.GetProperty("param"), Host(context));
        return JsonSerializer.Serialize(new { status = "0", descinfo = "success", data }, json);
    }
    catch (StubError error)
    {
        return JsonSerializer.Serialize(new { status = error.Code, descinfo = error.Message }, json);
    }
}

static string Host(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

static async Task<string> ReadBodyAsync(HttpContext context)
{
    using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
    return (await reader.ReadToEndAsync()).Trim().Trim('"');
}

record Release(string Version, bool Force);

sealed class StubError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}
