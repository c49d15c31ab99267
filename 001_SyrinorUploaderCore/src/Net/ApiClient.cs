/*
 * Wraps one HttpClient, set up with a base address, a 90 s timeout, a User-Agent and an optional
 * bearer token, and uses it for device-code login, identity and consent queries, and replay
 * uploads. Login takes two steps: StartDeviceAuthAsync fetches a code, then the caller calls
 * PollDeviceTokenAsync repeatedly until it stops returning Pending or SlowDown. Consent reads and
 * writes share ConsentCall, which folds 401, other failures and transport errors into a three-way
 * ConsentCheck. UploadAsync streams the file as a multipart form and passes status, body and
 * Retry-After to Classify. Transport failures there become RetryLater unless the caller's token
 * was cancelled.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Syrinor.Uploader.Core.Storage;

namespace Syrinor.Uploader.Core.Net;

/// <summary>上传端点的 HTTP 交互。</summary>
public sealed class ApiClient : IDisposable
{
    private readonly HttpClient _http;

    /// <param name="handler">自定义出站处理器：默认不传即使用系统信任库。</param>
    public ApiClient(string baseUrl, string? token = null, HttpMessageHandler? handler = null)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        _http.BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/");
        // This timeout covers the whole request, including streaming the replay body. An upload
        // slower than 90 s ends as TaskCanceledException, which UploadAsync reports as RetryLater.
        _http.Timeout = TimeSpan.FromSeconds(90);
        // Default headers are sent on every request made through this client, uploads included.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"SYRINORUploader/{BuildInfo.Version}");
        if (token is not null) _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>发起一次登录询问。调用方负责展示设备码并轮询（见 PollDeviceTokenAsync）。</summary>
    public async Task<DeviceCode> StartDeviceAuthAsync(CancellationToken ct)
    {
        using var res = await _http.PostAsync("api/auth/device-code", content: null, ct);
        res.EnsureSuccessStatusCode();
        return await res.Content.ReadFromJsonAsync<DeviceCode>(ct)!;
    }

    public enum PollState { Pending, SlowDown, Expired, Denied, Ok }

    /// <summary>单次轮询（RFC 8628）：轮询节奏由调用方维持——本法不自行延长间隔。</summary>
    public async Task<(PollState State, string? AccessToken)> PollDeviceTokenAsync(
        string deviceCode, string label, CancellationToken ct)
    {
        // Success and error replies are both read as JSON; a body that is not JSON throws to the
        // caller instead of mapping to a PollState.
        using var res = await _http.PostAsJsonAsync("api/auth/device-token",
            new { deviceCode, label }, ct);
        var body = await res.Content.ReadFromJsonAsync<JsonElement>(ct);
        if (res.IsSuccessStatusCode)
            return (PollState.Ok, body.GetProperty("access_token").GetString());
        // A missing "error" property or any unlisted value falls to Denied.
        var err = body.TryGetProperty("error", out var e) ? e.GetString() : null;
        return err switch
        {
            "authorization_pending" => (PollState.Pending, null),
            "slow_down" => (PollState.SlowDown, null),
            "expired_token" => (PollState.Expired, null),
            _ => (PollState.Denied, null),
        };
    }

    /// <summary>探针：token 是否仍有效；请求不成功时返回 null。</summary>
    public async Task<MeInfo?> MeAsync(CancellationToken ct)
    {
        using var res = await _http.GetAsync("api/me", ct);
        if (!res.IsSuccessStatusCode) return null;
        // Unlike ConsentCall, nothing here is caught, so a missing property or a non-JSON body
        // throws to the caller. A null displayName becomes "".
        var e = await res.Content.ReadFromJsonAsync<JsonElement>(ct);
        var c = e.GetProperty("consent");
        return new MeInfo(e.GetProperty("displayName").GetString() ?? "",
            c.GetProperty("c1").GetBoolean(), c.GetProperty("c2").GetBoolean(),
            c.GetProperty("c3").GetBoolean());
    }

    /// <summary>读同意/授权位。与 MeAsync 不同：这里区分「授权失效」与「查询暂时失败」。</summary>
    public Task<ConsentCheck> GetConsentAsync(CancellationToken ct) =>
        ConsentCall(() => _http.GetAsync("api/me/consent", ct), ct);

    /// <summary>写同意位：三位一并提交。</summary>
    public Task<ConsentCheck> SetConsentAsync(bool c1, bool c2, bool c3, CancellationToken ct) =>
        ConsentCall(() => _http.PutAsJsonAsync("api/me/consent", new { c1, c2, c3 }, ct), ct);

    /// <summary>
    /// The request arrives as a delegate so it starts inside the try, and failures while sending
    /// are caught too.
    /// </summary>
    private static async Task<ConsentCheck> ConsentCall(
        Func<Task<HttpResponseMessage>> call, CancellationToken ct)
    {
        try
        {
            using var res = await call();
            // Only 401 means AuthLost. Every other non-success status, 403 included, maps to
            // Unavailable.
            if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                return new ConsentCheck(ConsentKind.AuthLost);
            if (!res.IsSuccessStatusCode)
                return new ConsentCheck(ConsentKind.Unavailable);   // 5xx 不是授权问题
            var e = await res.Content.ReadFromJsonAsync<JsonElement>(ct);
            return new ConsentCheck(ConsentKind.Ok, e.GetProperty("c1").GetBoolean(),
                e.GetProperty("c2").GetBoolean(), e.GetProperty("c3").GetBoolean());
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or JsonException or KeyNotFoundException && !ct.IsCancellationRequested)
        { return new ConsentCheck(ConsentKind.Unavailable); }
    }

    /// <summary>internal 供测试：给 part 写带引号的 Content-Disposition name/filename。</summary>
    internal static HttpContent Part(HttpContent content, string name, string? fileName = null)
    {
        // The quotes are written by hand, so name "replay" goes out as name="replay" in the
        // header.
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = $"\"{name}\"" };
        if (fileName is not null) content.Headers.ContentDisposition.FileName = $"\"{fileName}\"";
        return content;
    }

    /// <summary>映射上传结局：200/201→Accepted，401→AuthLost，403 NO_CONSENT→NoConsent，413/422→Rejected，429/5xx/其余→RetryLater。
    /// 5xx 必须归 RetryLater——归 Rejected 会把好文件终局掉。</summary>
    public static UploadOutcome Classify(
        System.Net.HttpStatusCode status, string body, TimeSpan? retryAfter = null)
    {
        string? code = null, error = null;
        int? id = null;
        try
        {
            // An empty or non-JSON body throws JsonException here and leaves code, error and id
            // null.
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String) code = c.GetString();
            if (root.TryGetProperty("error", out var er) && er.ValueKind == JsonValueKind.String) error = er.GetString();
            id = root.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number ? i.GetInt32() : null;
        }
        catch (JsonException) { /* 非 JSON 错误体（网关 HTML 等）→ 按状态码定性 */ }

        // A 403 without NO_CONSENT falls through to RetryLater, not Rejected. A 429 with no
        // Retry-After header waits one hour.
        return (int)status switch
        {
            200 or 201 => new UploadOutcome(UploadVerdict.Accepted, id),
            401 => new UploadOutcome(UploadVerdict.AuthLost, Detail: error),
            403 when code == "NO_CONSENT" => new UploadOutcome(UploadVerdict.NoConsent, Detail: error),
            413 or 422 => new UploadOutcome(UploadVerdict.Rejected, Detail: code ?? error),
            429 => new UploadOutcome(UploadVerdict.RetryLater, Detail: "rate limited", RetryAfter: retryAfter ?? TimeSpan.FromHours(1)),
            >= 500 => new UploadOutcome(UploadVerdict.RetryLater, Detail: $"server error {(int)status}"),
            _ => new UploadOutcome(UploadVerdict.RetryLater, Detail: code ?? error ?? $"HTTP {(int)status}"),
        };
    }

    /// <summary>流式上传：从 FileStream 直接输出，永远不持有整个载荷。</summary>
    public async Task<UploadOutcome> UploadAsync(string path, string sha256, CancellationToken ct, bool privateOnly = false)
    {
        try
        {
            // 共享读、写、删除：不阻拦其他进程同时访问源文件。
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            using var form = new MultipartFormDataContent();
            // The StreamContent reads from the open FileStream while the request is sent;
            // disposing the form also disposes the parts.
            form.Add(Part(new StreamContent(stream), "replay", "replay.SC2Replay"));
            form.Add(Part(new StringContent(sha256), "sha256"));
            form.Add(Part(new StringContent(BuildInfo.Version), "clientVersion"));
            if (privateOnly) form.Add(Part(new StringContent("private"), "visibility"));
            using var res = await _http.PostAsync("api/uploads", form, ct);
            // The body is read whatever the status so Classify can pull code, error and id from
            // error replies too.
            var body = await res.Content.ReadAsStringAsync(ct);
            // Only the delta form of Retry-After is passed. A date-form header gives null, so a
            // 429 then waits the one-hour default.
            return Classify(res.StatusCode, body, res.Headers.RetryAfter?.Delta);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException && !ct.IsCancellationRequested)
        { return new UploadOutcome(UploadVerdict.RetryLater, Detail: ex.Message); }
    }

    public void Dispose() => _http.Dispose();
}
