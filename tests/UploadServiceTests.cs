/*
 * Runs UploadService against a FakeApi that routes by path. The consent path echoes the _c1 field,
 * the uploads path returns whatever _upload yields, and anything else gets 404. Each test writes
 * replay files into a test home, may seed the ledger beforehand, and processes files or reads
 * consent. It then checks the requests FakeApi recorded, the ledger entries read back from disk,
 * and the Activity events in _events. Since _c1 and _upload are fields read on every request, a
 * test can change the server's answer before or during a run.
 */
using System.Net;
using System.Security.Cryptography;
using Syrinor.Uploader.Core.Net;
using Syrinor.Uploader.Core.Service;
using Syrinor.Uploader.Core.Storage;

namespace Syrinor.Uploader.Tests;

public class UploadServiceTests : IDisposable
{
    /// <summary>
    /// Also used by TrayTests. This is the replay the service uploads; the replay built from other
    /// event names is skipped.
    /// </summary>
    internal static readonly byte[] SyrinorReplay = Mpq.Replay(ReplayTests.Events("SYRINOR_Ban_Marine SYRINOR_Pick_Zealot"));

    readonly TestHome _t = new(linked: true);
    bool _c1 = true;
    /// <summary>
    /// By default an upload is accepted with id 7.
    /// </summary>
    Func<HttpResponseMessage> _upload = () => FakeApi.Json(201, "{\"id\":7}");
    readonly FakeApi _api;
    readonly List<UploadEvent> _events = [];

    /// <summary>
    /// The lambda runs for every request, so later changes to _c1 or _upload take effect
    /// immediately.
    /// </summary>
    public UploadServiceTests() => _api = new FakeApi(req => req.RequestUri!.AbsolutePath switch
    {
        "/api/me/consent" => FakeApi.Json(200, $"{{\"c1\":{(_c1 ? "true" : "false")},\"c2\":false,\"c3\":true}}"),
        "/api/uploads" => _upload(),
        _ => FakeApi.Json(404, "{}"),
    });

    public void Dispose() => _t.Dispose();

    /// <summary>The service as the tray makes it, with the server answered by FakeApi and waits skipped.</summary>
    UploadService Service()
    {
        var svc = new UploadService(_t.Home, token => new ApiClient("http://syrinor.test", token, _api), (_, _) => Task.CompletedTask);
        // The handler is attached before any processing, so every Activity event is recorded.
        svc.Activity += _events.Add;
        return svc;
    }

    /// <summary>
    /// Each call opens a fresh Ledger, so it sees what the service wrote to disk.
    /// </summary>
    LedgerEntry? Entry(string path) => new Ledger(_t.Home).Get(Ledger.KeyOf(new FileInfo(path)));

    /// <summary>Puts an entry in the ledger on disk before the service reads it.</summary>
    void Remember(string path, int attempts)
        => new Ledger(_t.Home).Set(Ledger.KeyOf(new FileInfo(path)), new LedgerEntry { State = EntryState.Pending, Attempts = attempts });

    /// <summary>
    /// Passes when the time is between seconds − 10 and seconds + 1 from now. For example, 60
    /// accepts now+50 to now+61. The slack covers the time between the service setting the value
    /// and this check. A null value throws.
    /// </summary>
    static void AssertSoon(DateTime? when, int seconds)
        => Assert.InRange(when!.Value, DateTime.UtcNow.AddSeconds(seconds - 10), DateTime.UtcNow.AddSeconds(seconds + 1));

    [Fact]
    public async Task SyrinorReplay_IsUploaded_AndRemembered()
    {
        var path = _t.Write("game.SC2Replay", SyrinorReplay);
        using var svc = Service();
        // Uploading privately should send visibility "private".
        svc.SetUploadPrivately(true);

        await svc.ProcessAsync(path, default);
        // The second pass finds the ledger entry and sends nothing, so there is exactly one upload
        // and one event.
        await svc.ProcessAsync(path, default);

        // Lower-case hex SHA-256 of the replay bytes; it must match both the form field and the
        // ledger.
        var sha = BitConverter.ToString(SHA256.Create().ComputeHash(SyrinorReplay)).Replace("-", "").ToLowerInvariant();
        var upload = Assert.Single(_api.Requests, r => r.Path == "/api/uploads");
        Assert.Equal("POST", upload.Method);
        Assert.Contains("name=\"replay\"; filename=\"replay.SC2Replay\"", upload.Body);
        // Each form part must show its name, then whitespace, then its value.
        foreach (var (name, value) in new[] { ("sha256", sha), ("clientVersion", BuildInfo.Version), ("visibility", "private") })
            Assert.Matches($"name=\"{name}\"\\s+{value}\\s", upload.Body);
        var entry = Entry(path)!;
        Assert.Equal((EntryState.Uploaded, (int?)7, sha), (entry.State, entry.UploadId, entry.Sha256));
        Assert.True(Assert.Single(_events).Success);
    }

    [Fact]
    public async Task OtherReplay_IsNeverSent_AndRemembered()
    {
        var path = _t.Write("ladder.SC2Replay", Mpq.Replay(ReplayTests.Events("UnitBorn Marine")));
        using var svc = Service();

        await svc.ProcessAsync(path, default);

        // No request is made at all, not even for consent.
        Assert.Empty(_api.Requests);
        Assert.Equal(EntryState.NotSyrinor, Entry(path)!.State);
    }

    [Fact]
    public async Task WithoutSignIn_ReplayWaits_AndStateSaysNotLinked()
    {
        new TokenStore(_t.Home).Clear();
        var path = _t.Write("game.SC2Replay", SyrinorReplay);
        using var svc = Service();

        await svc.ProcessAsync(path, default);

        Assert.Empty(_api.Requests);
        Assert.Equal(ServiceState.NotLinked, svc.State);
        // Without a token nothing is sent, and the entry waits with the reason "not linked".
        Assert.Equal((EntryState.Pending, "not linked"), (Entry(path)!.State, Entry(path)!.Reason));
    }

    [Fact]
    public async Task ConsentC1Off_ReplayWaits_AndStateSaysNeedsConsent_UntilC1IsOn()
    {
        _c1 = false;
        var path = _t.Write("game.SC2Replay", SyrinorReplay);
        using var svc = Service();

        await svc.ProcessAsync(path, default);

        // Consent is read, but with c1 off no upload follows. The entry waits about ten minutes.
        Assert.DoesNotContain(_api.Requests, r => r.Path == "/api/uploads");
        Assert.Equal(ServiceState.NeedsConsent, svc.State);
        Assert.Equal(1, svc.PendingCount);
        AssertSoon(Entry(path)!.NextTryUtc, 600);
        _c1 = true;
        // Reading consent with c1 on again clears the wait, so the entry can be retried at once.
        await svc.GetConsentAsync();
        Assert.Null(Entry(path)!.NextTryUtc);
    }

    [Fact]
    public async Task LostSignIn_ClearsToken_AndStateSaysNeedsRelink()
    {
        // A 401 on upload drops the token; the entry stays pending for after a relink.
        _upload = () => FakeApi.Json(401, "{\"error\":\"unauthorized\"}");
        var path = _t.Write("game.SC2Replay", SyrinorReplay);
        using var svc = Service();

        await svc.ProcessAsync(path, default);

        Assert.False(svc.IsLinked);
        Assert.Equal(ServiceState.NeedsRelink, svc.State);
        Assert.Equal(EntryState.Pending, Entry(path)!.State);
    }

    [Fact]
    public async Task ServerErrors_BackOff_ThenGiveUpAtMaxAttempts()
    {
        _upload = () => FakeApi.Json(503, "<html>busy</html>");
        var first = _t.Write("first.SC2Replay", SyrinorReplay);
        var last = _t.Write("last.SC2Replay", SyrinorReplay);
        // This entry starts one attempt short of the limit, so this failure is its last.
        Remember(last, UploadService.MaxAttempts - 1);
        using var svc = Service();

        await svc.ProcessAsync(first, default);
        await svc.ProcessAsync(last, default);

        Assert.Equal((EntryState.Pending, 1), (Entry(first)!.State, Entry(first)!.Attempts));
        AssertSoon(Entry(first)!.NextTryUtc, 60);
        Assert.Equal(EntryState.Rejected, Entry(last)!.State);
        // The first file's retry raises no event; only giving up on the last one does, and it
        // reports failure.
        Assert.False(Assert.Single(_events).Success);
    }

    [Fact]
    public async Task RateLimit_KeepsRetryAfter_EvenWhenConsentIsRead_AndNeverGivesUp()
    {
        // 429 with a 300-second Retry-After. The entry starts at MaxAttempts − 1 yet stays
        // pending, and the consent read afterwards must not clear the wait.
        _upload = () =>
        {
            var res = FakeApi.Json(429, "{}");
            res.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(300));
            return res;
        };
        var path = _t.Write("game.SC2Replay", SyrinorReplay);
        Remember(path, UploadService.MaxAttempts - 1);
        using var svc = Service();

        await svc.ProcessAsync(path, default);
        await svc.GetConsentAsync();

        Assert.Equal(EntryState.Pending, Entry(path)!.State);
        AssertSoon(Entry(path)!.NextTryUtc, 300);
    }

    [Fact]
    public async Task UnreadableReplay_IsRetried_ThenRejectedOnTheFourthTry()
    {
        // Sixty-four zero bytes cannot be read as a replay. A fresh file waits about 20 seconds,
        // while a file already tried three times is rejected. Neither reaches the server.
        var fresh = _t.Write("fresh.SC2Replay", new byte[64]);
        var tried = _t.Write("tried.SC2Replay", new byte[64]);
        Remember(tried, 3);
        using var svc = Service();

        await svc.ProcessAsync(fresh, default);
        await svc.ProcessAsync(tried, default);

        AssertSoon(Entry(fresh)!.NextTryUtc, 20);
        Assert.Equal(EntryState.Rejected, Entry(tried)!.State);
        Assert.Empty(_api.Requests);
    }

    [Fact]
    public async Task EmptyOrMissingFile_NeverCountsAsStable()
    {
        var empty = _t.Write("empty.SC2Replay", []);
        var full = _t.Write("full.SC2Replay", SyrinorReplay);
        using var svc = Service();

        // An empty file never settles within 20 checks; a missing path returns false; a written
        // replay counts as stable.
        Assert.False(await svc.WaitUntilStableAsync(empty, default, maxChecks: 20));
        Assert.False(await svc.WaitUntilStableAsync(empty + ".gone", default));
        Assert.True(await svc.WaitUntilStableAsync(full, default));
    }

    [Theory]
    [InlineData(201, "{\"id\":5}", UploadVerdict.Accepted)]
    [InlineData(401, "", UploadVerdict.AuthLost)]
    [InlineData(403, "{\"code\":\"NO_CONSENT\"}", UploadVerdict.NoConsent)]
    [InlineData(403, "{\"code\":\"BANNED\"}", UploadVerdict.RetryLater)]
    [InlineData(422, "{\"code\":\"HASH_MISMATCH\"}", UploadVerdict.Rejected)]
    [InlineData(429, "", UploadVerdict.RetryLater)]
    [InlineData(502, "<html>bad gateway</html>", UploadVerdict.RetryLater)]
    public void Classify_MapsEveryStatus(int status, string body, UploadVerdict verdict)
    {
        var outcome = ApiClient.Classify((HttpStatusCode)status, body);

        Assert.Equal(verdict, outcome.Verdict);
        // Only 201 yields an id, taken from the body.
        Assert.Equal(status == 201 ? 5 : null, outcome.UploadId);
        // Only the 429 case gets a one-hour RetryAfter. It carries no header here, and BANNED and
        // 502 also map to RetryLater with no RetryAfter.
        Assert.Equal(status == 429 ? TimeSpan.FromHours(1) : null, outcome.RetryAfter);
    }

    [Fact]
    public async Task Consent_IsReadAndWritten_ThroughTheService()
    {
        using var svc = Service();

        var read = await svc.GetConsentAsync();
        var written = await svc.SetConsentAsync(true, false, true);

        // The read returns the bits as served, with c1 on by default. The write sends all three
        // bits in one PUT.
        Assert.Equal(new ConsentCheck(ConsentKind.Ok, true, false, true), read);
        Assert.Equal(ConsentKind.Ok, written!.Kind);
        Assert.Contains(("PUT", "/api/me/consent", "{\"c1\":true,\"c2\":false,\"c3\":true}"), _api.Requests);
        new TokenStore(_t.Home).Clear();
        // Once the token is cleared, consent reads give null.
        Assert.Null(await svc.GetConsentAsync());
    }

    [Fact]
    public async Task Consent_AuthLost_ClearsToken()
    {
        using var svc = new UploadService(_t.Home,
            token => new ApiClient("http://syrinor.test", token, new FakeApi(_ => FakeApi.Json(401, "{}"))));

        Assert.Equal(ConsentKind.AuthLost, (await svc.GetConsentAsync())!.Kind);
        Assert.False(svc.IsLinked);
        Assert.Equal(ServiceState.NeedsRelink, svc.State);
    }
}
