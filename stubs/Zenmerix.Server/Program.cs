// Stand-in for the company server (not the real server). The till cannot be enrolled, signed in or
// synced without the company server, which cannot be had here, so this small ASP.NET Core app does
// that server's part for the till: the routes of Infrastructure's ApiRoutes, the bodies of
// Sync.Contracts, state in memory loaded at start from seed.json next to it. It listens on
// http://127.0.0.1:{Port}
// (setting "Port", default 5180; "SeedFile" names another seed file):
//   dotnet run --project stubs/Zenmerix.Server -- --Port 5180
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenmerix.Server;
using Zenmerix.Sync.Contracts;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration.GetValue("Port", 5180)}");
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = null;
    o.SerializerOptions.DictionaryKeyPolicy = null;
});
builder.Services.TryAddSingleton(TimeProvider.System);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSingleton(sp => ServerState.Load(
    sp.GetRequiredService<IConfiguration>()["SeedFile"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"),
    sp.GetRequiredService<TimeProvider>()));

var app = builder.Build();
var state = app.Services.GetRequiredService<ServerState>();

// Expected failures answer { Code, Message, Fields } with their status.
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (ApiException ex)
    {
        context.Response.StatusCode = ex.Status;
        await context.Response.WriteAsJsonAsync(
            new ErrorResponse { Code = ex.Code, Message = ex.Message, Fields = ex.Fields }, ServerState.Json);
    }
});

app.MapGet("api/v1/desktop/health", (TimeProvider time) => new DesktopHealthResponse { ServerTimeUtc = time.GetUtcNow().UtcDateTime });
app.MapPost("api/v1/desktop/devices/enroll", (EnrollRequest request) => state.Enroll(request));

// Device calls: the device credential is checked before the handler runs.
var device = app.MapGroup("").AddEndpointFilter(async (context, next) =>
{
    context.HttpContext.Items[typeof(Device)] = state.Authenticate(context.HttpContext.Request.Headers.Authorization);
    return await next(context);
});
static Device Caller(HttpContext context) => (Device)context.Items[typeof(Device)]!;

device.MapPost("api/v1/auth/login", (HttpContext c, LoginRequest request) => state.Login(Caller(c), request));
device.MapPost("api/v1/pos/unlock", (HttpContext c, PosUnlockRequest request) => state.PosUnlock(Caller(c), request));
device.MapPost("api/v1/desktop/heartbeat", (HttpContext c, HeartbeatRequest request) => state.Heartbeat(Caller(c), request));
device.MapPost("api/v1/desktop/sync/push", (HttpContext c, PushRequest request) => state.Push(Caller(c), request));
device.MapGet("api/v1/desktop/sync/pull", (HttpContext c, string? cursor, int? take) => state.Pull(Caller(c), cursor, take));

// Stand-in for the real server's admin screen: revoke a till.
app.MapPost("admin/devices/{deviceId:guid}/revoke", (Guid deviceId) => state.RevokeDevice(deviceId)
    ? Results.Ok(new { DeviceId = deviceId, Revoked = true })
    : Results.NotFound(new ErrorResponse { Code = "not_found", Message = "No such device." }));

// Stand-in for the real server's admin screen: pause or resume a business's desktop tills.
IResult PauseDesktop(string tenantId, bool paused) => state.SetDesktopPaused(tenantId, paused)
    ? Results.Ok(new { TenantId = tenantId, DesktopPaused = paused })
    : Results.NotFound(new ErrorResponse { Code = "not_found", Message = "No such business." });
app.MapPost("admin/tenants/{tenantId}/desktop/pause", (string tenantId) => PauseDesktop(tenantId, true));
app.MapPost("admin/tenants/{tenantId}/desktop/resume", (string tenantId) => PauseDesktop(tenantId, false));

app.Run();

public partial class Program;
