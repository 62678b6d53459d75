using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Zenmerix.Desktop.Application.Identity;
using Zenmerix.Desktop.Application.Session;
using Zenmerix.Desktop.Core.Abstractions;
using Zenmerix.Desktop.Core.Results;
using Zenmerix.Desktop.Infrastructure.Agent;
using Zenmerix.Sync.Contracts;

namespace Zenmerix.Desktop.Infrastructure.Api;

/// <summary>
/// The one HTTP client of the company server. Every call carries the desktop version header;
/// device calls also carry <c>Authorization: ZenmerixDevice {deviceId}:{secret}</c>. Paths come
/// only from <see cref="ApiRoutes"/>, resolved against the enrolled server (or, for enrollment,
/// the address being enrolled against). Expected failures come back as an <see cref="Error"/>
/// with the server's code and fields; <see cref="ApiErrors.KindOf"/> gives its
/// <see cref="ApiFailureKind"/>. Server times of every answer feed <see cref="ServerClock"/>.
/// </summary>
public sealed class ApiClient
{
    private readonly HttpClient _http;
    private readonly IDeviceContext _device;
    private readonly ISecretStore _secrets;
    private readonly IAppInfo _appInfo;
    private readonly ServerClock _clock;

    public ApiClient(HttpClient http, IDeviceContext device, ISecretStore secrets, IAppInfo appInfo, ServerClock clock)
    {
        _http = http;
        _device = device;
        _secrets = secrets;
        _appInfo = appInfo;
        _clock = clock;
    }

    /// <summary>Anonymous reachability probe; no device headers.</summary>
    public async Task<Result<DesktopHealthResponse>> HealthAsync(CancellationToken ct = default)
        => Observe(await SendAsync<DesktopHealthResponse>(HttpMethod.Get, null, ApiRoutes.Health, null, Auth.None, ct), r => r.ServerTimeUtc);

    /// <summary>Registers this device with <paramref name="serverBaseUrl"/> (user credentials in the body).</summary>
    public async Task<Result<EnrollResponse>> EnrollAsync(Uri serverBaseUrl, EnrollRequest request, CancellationToken ct = default)
        => Observe(await SendAsync<EnrollResponse>(HttpMethod.Post, serverBaseUrl, ApiRoutes.Enroll, request, Auth.User, ct), r => r.ServerTimeUtc);

    /// <summary>Online email + password check for the enrolled device's tenant.</summary>
    public Task<Result<AuthUserResponse>> LoginAsync(LoginRequest request, CancellationToken ct = default)
        => SendAsync<AuthUserResponse>(HttpMethod.Post, null, ApiRoutes.Login, request, Auth.UserOnDevice, ct);

    /// <summary>Online PIN check of a cashier of the enrolled device's tenant.</summary>
    public Task<Result<AuthUserResponse>> PosUnlockAsync(PosUnlockRequest request, CancellationToken ct = default)
        => SendAsync<AuthUserResponse>(HttpMethod.Post, null, ApiRoutes.PosUnlock, request, Auth.UserOnDevice, ct);

    public async Task<Result<HeartbeatResponse>> HeartbeatAsync(HeartbeatRequest request, CancellationToken ct = default)
        => Observe(await SendAsync<HeartbeatResponse>(HttpMethod.Post, null, ApiRoutes.Heartbeat, request, Auth.Device, ct), r => r.ServerTimeUtc);

    /// <summary>Pushes at most <see cref="SyncProtocol.MaxPushBatch"/> operations; results answer them by position.</summary>
    public async Task<Result<PushResponse>> PushAsync(PushRequest request, CancellationToken ct = default)
        => Observe(await SendAsync<PushResponse>(HttpMethod.Post, null, ApiRoutes.Push, request, Auth.Device, ct), r => r.ServerTimeUtc);

    /// <summary>
    /// One pull page. An empty <paramref name="cursor"/> starts a snapshot; the generation is the
    /// till's own counter and the take is clamped by the server.
    /// </summary>
    public async Task<Result<PullResponse>> PullAsync(string? cursor, long generation, int take = SyncProtocol.DefaultPullTake, CancellationToken ct = default)
    {
        var route = $"{ApiRoutes.Pull}?cursor={Uri.EscapeDataString(cursor ?? string.Empty)}&generation={generation}&take={take}";
        return Observe(await SendAsync<PullResponse>(HttpMethod.Get, null, route, null, Auth.Device, ct), r => r.ServerTimeUtc);
    }

    /// <summary>The typed-client registration; the primary handler is used when a factory is given.</summary>
    public static IHttpClientBuilder Register(IServiceCollection services, Func<HttpMessageHandler>? primaryHandlerFactory)
    {
        var builder = services.AddHttpClient<ApiClient>();
        if (primaryHandlerFactory is not null)
        {
            builder.ConfigurePrimaryHttpMessageHandler(primaryHandlerFactory);
        }
        return builder;
    }

    /// <summary>User: a 401 means the credentials in the body were refused. UserOnDevice also sends the device credential.</summary>
    private enum Auth { None, User, UserOnDevice, Device }

    private Result<T> Observe<T>(Result<T> result, Func<T, DateTime> serverTime)
    {
        if (result.IsSuccess)
        {
            _clock.Observe(serverTime(result.Value));
        }
        return result;
    }

    private async Task<Result<T>> SendAsync<T>(HttpMethod method, Uri? baseUrl, string route, object? body, Auth auth, CancellationToken ct)
    {
        var userEndpoint = auth is Auth.User or Auth.UserOnDevice;
        baseUrl ??= _device.ServerBaseUrl;
        if (baseUrl is null)
        {
            return ApiErrors.Create(ApiFailureKind.NotEnrolled, ServerErrorCodes.NotEnrolled, "No server address is configured.", null);
        }

        using var request = new HttpRequestMessage(method, new Uri(baseUrl, route));
        request.Headers.TryAddWithoutValidation(SyncProtocol.ClientVersionHeader, _appInfo.AppVersion);
        if (auth is Auth.Device or Auth.UserOnDevice)
        {
            var credential = await DeviceCredentialAsync(ct);
            if (credential is null)
            {
                return ApiErrors.Create(ApiFailureKind.NotEnrolled, ServerErrorCodes.NotEnrolled, "This device is not enrolled.", null);
            }
            request.Headers.Authorization = new AuthenticationHeaderValue(SyncProtocol.DeviceAuthScheme, credential);
        }
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType(), options: SyncJson.Options);
        }

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(request, ct);
        }
        catch (HttpRequestException ex)
        {
            return ApiErrors.Create(ApiFailureKind.Transient, ServerErrorCodes.Network, ex.Message, null);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            return ApiErrors.Create(ApiFailureKind.Transient, ServerErrorCodes.Timeout, ex.Message, null);
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    var value = await response.Content.ReadFromJsonAsync<T>(SyncJson.Options, ct);
                    if (value is not null)
                    {
                        return value;
                    }
                }
                catch (JsonException)
                {
                }
                return ApiErrors.Create(ApiFailureKind.Transient, ServerErrorCodes.InvalidResponse, "The server sent an unreadable answer.", null);
            }
            return await FailureAsync(response, userEndpoint, ct);
        }
    }

    /// <summary>The stored credential, <c>{deviceId}:{secret}</c> as enrollment wrote it.</summary>
    private async Task<string?> DeviceCredentialAsync(CancellationToken ct)
    {
        var stored = await _secrets.GetAsync(SecretKeys.DeviceSecret, ct);
        return SyncProtocol.TryParseDeviceCredential(stored, out _, out _) ? stored : null;
    }

    private static async Task<Error> FailureAsync(HttpResponseMessage response, bool userEndpoint, CancellationToken ct)
    {
        ErrorResponse? body = null;
        try
        {
            body = await response.Content.ReadFromJsonAsync<ErrorResponse>(SyncJson.Options, ct);
        }
        catch (JsonException)
        {
        }

        var status = response.StatusCode;
        var code = string.IsNullOrWhiteSpace(body?.Code)
            ? status switch
            {
                HttpStatusCode.NotFound => ServerErrorCodes.NotFound,
                HttpStatusCode.Forbidden => ServerErrorCodes.Forbidden,
                _ => AuthErrorCodes.ServerError,
            }
            : body.Code;
        var kind = (int)status >= 500 ? ApiFailureKind.Transient
            : status == HttpStatusCode.Unauthorized ? (userEndpoint && code != SyncErrorCodes.DeviceUnknown ? ApiFailureKind.Unauthorized : ApiFailureKind.DeviceAuth)
            : status == HttpStatusCode.Forbidden ? code switch
            {
                SyncErrorCodes.LicenseBlocked or SyncErrorCodes.ModuleDisabled => ApiFailureKind.LicenseBlocked,
                ServerErrorCodes.NotEnrolled => ApiFailureKind.NotEnrolled,
                _ => ApiFailureKind.Forbidden,
            }
            : status == HttpStatusCode.NotFound ? ApiFailureKind.NotFound
            : ApiFailureKind.Permanent;
        var message = string.IsNullOrWhiteSpace(body?.Message) ? $"The server answered {(int)status}." : body.Message;
        return ApiErrors.Create(kind, code, message, body?.Fields);
    }
}

/// <summary>
/// The <see cref="ApiFailureKind"/> of an error <see cref="ApiClient"/> returned. Only
/// Transient may be retried.
/// </summary>
public static class ApiErrors
{
    private static readonly ConditionalWeakTable<Error, object> Kinds = new();

    /// <summary>The kind of an ApiClient error; null for an error from elsewhere.</summary>
    public static ApiFailureKind? KindOf(this Error? error)
        => error is not null && Kinds.TryGetValue(error, out var kind) ? (ApiFailureKind)kind : null;

    /// <summary>A transport failure, timeout, 5xx or unreadable answer: the server was not really reached.</summary>
    public static bool IsTransient(this Error? error) => error.KindOf() == ApiFailureKind.Transient;

    internal static Error Create(ApiFailureKind kind, string code, string message, IReadOnlyDictionary<string, string>? fields)
    {
        var error = new Error(code, message) { Fields = fields };
        Kinds.Add(error, kind);
        return error;
    }
}
