// Stand-in backend for the CyteVel client, not the real service. It listens on loopback only
// (port from --urls or the CYTEVEL_STUB_PORT environment variable, default 5080) and answers
// the client's commands from in-memory state.
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
{
    var port = Environment.GetEnvironmentVariable("CYTEVEL_STUB_PORT") ?? "5080";
    builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
}

var app = builder.Build();
app.MapGet("/", () => "CyteVel stand-in backend");
app.Run();
