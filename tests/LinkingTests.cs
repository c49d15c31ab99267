/*
 * Tests DeviceLinker's device-code linking against a LoopbackServer that returns a fixed code
 * reply and then one queued reply per poll. Waits are recorded instead of slept, so the backoff
 * can be checked in seconds and the tests run at once.
 */
using Syrinor.Uploader.Core.Net;
using Syrinor.Uploader.Core.Storage;

namespace Syrinor.Uploader.Tests;

public class LinkingTests : IDisposable
{
    /// <summary>
    /// The 1-second interval here is the server's request that the waits checked below are measured
    /// against.
    /// </summary>
    internal const string CodeJson = "{\"device_code\":\"dev-1\",\"user_code\":\"WXYZ-1234\",\"verification_uri\":\"http://127.0.0.1:9/link\","
        + "\"verification_uri_complete\":\"http://127.0.0.1:9/link?code=WXYZ-1234\",\"expires_in\":600,\"interval\":1}";

    readonly TestHome _t = new();
    readonly List<TimeSpan> _waits = [];

    public void Dispose() => _t.Dispose();

    /// <summary>Links against a server that answers each poll with the next of the given replies.</summary>
    async Task<(LinkResult Result, Settings Settings)> Link(params string[] polls)
    {
        var replies = new Queue<string>(polls);
        // A token JSON is answered with 200, a reply starting with < stands for a gateway's HTML
        // page and is sent with 502, and any other text is sent as an error field with 400.
        using var server = new LoopbackServer((path, _) => path switch
        {
            "/api/auth/device-code" => (200, CodeJson),
            _ when replies.Peek().StartsWith("{\"access_token\"") => (200, replies.Dequeue()),
            _ when replies.Peek().StartsWith("<") => (502, replies.Dequeue()),
            _ => (400, $"{{\"error\":\"{replies.Dequeue()}\"}}"),
        });
        var settings = new Settings { ServerUrl = server.Url };
        DeviceCode? shown = null;
        // The wait callback records each delay and returns a completed task, so nothing sleeps.
        var result = await DeviceLinker.LinkAsync(settings, _t.Home, c => shown = c, default,
            (wait, _) => { _waits.Add(wait); return Task.CompletedTask; });
        Assert.Equal("WXYZ-1234", shown?.UserCode);
        return (result, settings);
    }

    [Fact]
    public async Task PendingGatewayPageThenSlowDown_ThenTheTokenIsSaved()
    {
        var before = DateTime.UtcNow;

        var (result, _) = await Link("authorization_pending", "<html>bad gateway</html>", "slow_down", "{\"access_token\":\"tok-9\"}");

        Assert.True(result.Success);
        // Although the server asks for 1 second, each of the first three waits is expected to be 2
        // seconds, across a pending reply and a gateway page. The wait after slow_down grows by 5
        // to 7.
        Assert.Equal([2, 2, 2, 7], _waits.Select(w => w.TotalSeconds));
        Assert.Equal("tok-9", new TokenStore(_t.Home).Load());
        // Linking must also record a watch start no earlier than the test's start.
        Assert.True(Settings.Load(_t.Home).WatchSinceUtc >= before);
    }

    [Theory]
    [InlineData("expired_token", "코드가 만료되었습니다. 다시 시도하세요.")]
    [InlineData("access_denied", "연결이 거부되었습니다.")]
    public async Task ExpiredOrDenied_EndsWithItsMessage(string error, string message)
    {
        var (result, _) = await Link(error);

        // The failure message is compared exactly, and no token may be saved.
        Assert.Equal(new LinkResult(false, message), result);
        Assert.Null(new TokenStore(_t.Home).Load());
    }

    [Fact]
    public async Task WithoutServerUrl_NothingIsAsked()
    {
        // The code callback throws, so the test fails if a code is ever requested and shown.
        var result = await DeviceLinker.LinkAsync(new Settings(), _t.Home, _ => throw new InvalidOperationException(), default);

        Assert.False(result.Success);
        Assert.Contains("SYRINOR_SERVER_URL", result.Message);
    }
}
