/*
 * Links this machine to the server through an OAuth device flow: it requests a device code, passes
 * it to the caller's show callback, then polls for a token until the code's lifetime ends. On
 * success it saves the token and stamps WatchSinceUtc before saving the settings. Network and
 * parse faults while polling are retried, but those on the first request end the attempt.
 */
using System.Net.Http;
using System.Text.Json;
using Syrinor.Uploader.Core.Storage;

namespace Syrinor.Uploader.Core.Net;

/// <summary>
/// OAuth device flow 클라이언트.
/// </summary>
public static class DeviceLinker
{
    public static async Task<LinkResult> LinkAsync(
        Settings settings,
        UploaderHome home,
        Action<DeviceCode> show,
        CancellationToken ct,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        // Waits default to Task.Delay; a caller can pass its own delay function to control them.
        delay ??= Task.Delay;
        if (settings.EffectiveServerUrl.Length == 0)
            return new LinkResult(false, "서버 주소가 설정되지 않았습니다 (settings.json의 ServerUrl 또는 SYRINOR_SERVER_URL).");

        using var api = new ApiClient(settings.EffectiveServerUrl, null, null);

        DeviceCode code;
        // The filter lets cancellation through ct surface as an exception rather than as a
        // connection-failure result.
        try { code = await api.StartDeviceAuthAsync(ct); }
        catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
        { return new LinkResult(false, "서버에 연결할 수 없습니다: " + ex.Message); }

        show(code);

        // The interval has a floor of 2 seconds, so a server value of 0 becomes 2 and 5 stays 5.
        var interval = TimeSpan.FromSeconds(Math.Max(code.Interval, 2));
        var deadline = DateTime.UtcNow.AddSeconds(code.ExpiresIn);
        while (DateTime.UtcNow < deadline)
        {
            await delay(interval, ct);
            try
            {
                var (state, tok) = await api.PollDeviceTokenAsync(code.DeviceCodeValue, Environment.MachineName, ct);
                switch (state)
                {
                    case ApiClient.PollState.Ok:
                        // 세션 기준선 — 연결 전 파일을 신규로 세지 않는다.
                        new TokenStore(home).Save(tok!);
                        settings.WatchSinceUtc = DateTime.UtcNow;
                        settings.Save(home);
                        return new LinkResult(true, null!);
                    case ApiClient.PollState.SlowDown:
                        // Each SlowDown adds 5 seconds for the rest of the loop, e.g. 2 then 7
                        // then 12.
                        interval += TimeSpan.FromSeconds(5);
                        break;
                    case ApiClient.PollState.Expired:
                        return new LinkResult(false, "코드가 만료되었습니다. 다시 시도하세요.");
                    case ApiClient.PollState.Denied:
                        return new LinkResult(false, "연결이 거부되었습니다.");
                    default:
                        // Any other state keeps polling at the current interval.
                        break;
                }
            }
            // A reply that is not JSON (an empty body or a gateway's error page) is a passing fault too.
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException or JsonException) && !ct.IsCancellationRequested)
            { /* 일시 장애 — 만료까지 계속 폴링 */ }
        }
        // Reached once the deadline passes with no decisive reply.
        return new LinkResult(false, "코드가 만료되었습니다. 다시 시도하세요.");
    }
}
