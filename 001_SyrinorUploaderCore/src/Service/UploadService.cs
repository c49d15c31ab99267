/*
 * Queues replay files, uploads them, and records each file's outcome in a ledger that also drives
 * retries. The watcher's callbacks and a periodic retry timer both feed paths to Enqueue. Enqueue
 * filters them and drops duplicates, then writes them to an unbounded channel. A single background
 * loop reads the channel and runs ProcessAsync for one file at a time. ProcessAsync waits for the
 * file to stop changing, inspects it, checks the link token and consent, hashes it, uploads it,
 * and writes the ledger entry that decides whether the file is retried, and when. State is
 * recomputed from the token, the pause flag and the folder list, and StateChanged fires only when
 * it changes.
 */
using System.Security.Cryptography;
using System.Threading.Channels;
using Syrinor.Uploader.Core.Net;
using Syrinor.Uploader.Core.Replay;
using Syrinor.Uploader.Core.Storage;
using Syrinor.Uploader.Core.Watching;

namespace Syrinor.Uploader.Core.Service;

public sealed class UploadService : IDisposable
{
    /// <summary>
    /// Passed to ReplayWatcher in Start as its periodic rescan interval.
    /// </summary>
    public static readonly TimeSpan RescanEvery = TimeSpan.FromSeconds(45);

    // 이 횟수를 넘기면 고치지 않아도 안 붙을 자료다(예: 파일 손상으로 인식 못 시킴) —
    // 무한루프 대신 원장에 거부로 적어 둔다.
    internal const int MaxAttempts = 8;

    private readonly UploaderHome _home;
    private readonly Ledger _ledger;
    private readonly TokenStore _tokens;
    /// <summary>
    /// Builds a client for a given token. Each caller disposes the client it gets, so a new client
    /// is made for every server call.
    /// </summary>
    private readonly Func<string, ApiClient> _apiFactory;
    /// <summary>
    /// Used only by WaitUntilStableAsync for its one-second polls, and replaceable through the
    /// constructor.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// SingleReader holds because ProcessLoopAsync is the only reader.
    /// </summary>
    private readonly Channel<string> _queue = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Paths that are queued or being processed, guarded by _gate. A path is removed in the loop's
    /// finally block, so the watcher and the retry timer cannot queue the same path twice at once.
    /// </summary>
    private readonly HashSet<string> _enqueued = new();
    private readonly Lock _gate = new();
    private readonly Logger _log;
    private readonly CancellationTokenSource _cts = new();

    private ReplayWatcher? _watcher;
    private Task? _loop;
    private Timer? _retryTimer;

    public Settings Settings { get; private set; }
    public ServiceState State { get; private set; }

    public event Action? StateChanged;
    public event Action<UploadEvent>? Activity;

    public UploadService(
        UploaderHome home,
        Func<string, ApiClient>? apiFactory = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _home = home;
        _ledger = new Ledger(home);
        _tokens = new TokenStore(home);
        _log = new Logger(home.LogFile);
        Settings = Settings.Load(home);
        // The default factory reads Settings.EffectiveServerUrl each time it runs, so after
        // OnLinked reloads Settings, new clients use the reloaded URL.
        _apiFactory = apiFactory ?? (token => new ApiClient(Settings.EffectiveServerUrl, token));
        _delay = delay ?? Task.Delay;
        // Folders are not discovered yet, so folders are assumed present here. Start recomputes
        // the state with the real folder count.
        State = ComputeState(hasFolders: true);
    }

    public int PendingCount => _ledger.CountPending();
    public bool IsLinked => _tokens.Load() is not null;

    public string LogFile => _home.LogFile;

    public void Note(string message) => _log.Info(message);

    public void Start()
    {
        _loop = Task.Run(ProcessLoopAsync);
        _watcher = new ReplayWatcher(
            () => ReplayFolders.Discover(Settings.ExtraReplayFolders),
            Enqueue,
            RescanEvery);

        // The first run is after 10 seconds, then it repeats every 30 seconds, requeueing ledger
        // entries whose retry time has passed.
        _retryTimer = new Timer(_ => EnqueueDuePending(), null,
            TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30));

        SetState(ComputeState(hasFolders: ReplayFolders.Discover(Settings.ExtraReplayFolders).Count > 0));
        _log.Info("started; folders: " + string.Join(" | ", ReplayFolders.Discover(Settings.ExtraReplayFolders)));
    }

    /// <summary>자동으로 잡힌 폴더(추가한 것과 따로 보여야 사용자가 지울 수 있다).</summary>
    public IReadOnlyList<string> AutoFolders => ReplayFolders.Discover([]);

    /// <summary>사용자가 추가한 폴더.</summary>
    public IReadOnlyList<string> ExtraFolders => Settings.ExtraReplayFolders;

    /// <summary>
    /// 폴더를 넣는다. 입력은 폴더든 리플레이 파일 경로든 받는다 —
    /// 사람들은 폴더를 고를 줄 알면 파일을 고른다. 결정은 순수 로직 쪽에 맡긴다.
    /// </summary>
    public AddFolderResult AddFolder(string path)
    {
        // An empty result means no replay folder could be derived from the input.
        IReadOnlyList<string> target = ReplayFolders.Resolve(path);
        if (target.Count == 0)
            return AddFolderResult.NoReplaysFound;

        // 이미 보고 있는 폴더는 다시 넣지 않는다.
        // 등록 목록이 아니라 "지금 열려 있는 폴더"와 대조해야 한다 — 넣은 게 직후에
        // 없거나 건너뛰는 폴더면 리플레이는 하나도 안 건드려지는데 폴더는 이미
        // 등록돼 있어, 목록 대조만으로는 이후 시도가 전부 AlreadyWatched로 빠진다.
        IReadOnlyList<string> watched = ReplayFolders.Discover(Settings.ExtraReplayFolders);
        // Comparison ignores case, so a folder differing only in letter case counts as already
        // watched.
        List<string> toAdd = target.Where(f => !watched.Contains(f, StringComparer.OrdinalIgnoreCase)).ToList();
        if (toAdd.Count == 0)
            return AddFolderResult.AlreadyWatched;

        Settings.ExtraReplayFolders =
            [.. Settings.ExtraReplayFolders, .. toAdd];
        Settings.Save(_home);
        _log.Info("folder added: " + string.Join(" | ", toAdd));
        FoldersChanged();
        return AddFolderResult.Added;
    }

    public void RemoveFolder(string path)
    {
        var next = Settings.ExtraReplayFolders
            .Where(f => !f.Equals(path, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // If nothing was removed, the count is unchanged and the method returns without saving,
        // logging or refreshing. Only user-added folders can be removed here.
        if (next.Count == Settings.ExtraReplayFolders.Count) return;

        Settings.ExtraReplayFolders = next;
        Settings.Save(_home);
        _log.Info("folder removed: " + path);
        FoldersChanged();
    }

    private void FoldersChanged()
    {
        // The watcher is null before Start, so calling this earlier only updates the state.
        _watcher?.Refresh();
        _watcher?.Rescan();
        // Only Watching and NoFolders are switched here, so NotLinked, Paused, NeedsConsent and
        // NeedsRelink are left alone by folder edits.
        if (State is ServiceState.Watching or ServiceState.NoFolders)
            SetState(ReplayFolders.Discover(Settings.ExtraReplayFolders).Count > 0
                ? ServiceState.Watching
                : ServiceState.NoFolders);
    }

    public void SetUploadPrivately(bool on)
    {
        Settings.UploadPrivately = on;
        Settings.Save(_home);
        _log.Info($"upload privately: {on}");
    }

    public void SetPaused(bool paused)
    {
        Settings.Paused = paused;
        Settings.Save(_home);
        SetState(ComputeState(hasFolders: ReplayFolders.Discover(Settings.ExtraReplayFolders).Count > 0));
        // Enqueue drops every path while paused, so resuming rescans to pick up files written in
        // the meantime.
        if (!paused) _watcher?.Rescan();
    }

    /// <summary>연결 후 호출 — 설정을 다시 읽고 상태를 새로 계산한다.</summary>
    public void OnLinked()
    {
        Settings = Settings.Load(_home);
        // Called without a reason filter, unlike OnConsentChanged, which wakes only entries marked
        // "no consent".
        _ledger.WakePending();
        SetState(ComputeState(hasFolders: true));
        _watcher?.Refresh();
        _watcher?.Rescan();
        EnqueueDuePending();
    }

    /// <summary>
    /// 동의 상태를 서버에서 읽는다. 토큰이 없으면 null을,
    /// 서버에 닿지 못하면 Unavailable을 돌려준다.
    /// </summary>
    public async Task<ConsentCheck?> GetConsentAsync(CancellationToken ct = default)
    {
        return await ConsentAsync(api => api.GetConsentAsync(ct));
    }

    /// <summary>동의 항목을 서버에 보낸다.</summary>
    public async Task<ConsentCheck?> SetConsentAsync(bool c1, bool c2, bool c3, CancellationToken ct = default)
    {
        ConsentCheck? result = await ConsentAsync(api => api.SetConsentAsync(c1, c2, c3, ct));
        if (result?.Kind == ConsentKind.Ok) OnConsentChanged(result.C1);
        return result;
    }

    /// <summary>
    /// Returns null without a token, and Unavailable on URI, HTTP or timeout failures. AuthLost
    /// clears the token and moves the state to NeedsRelink. An Ok result is applied through
    /// OnConsentChanged.
    /// </summary>
    private async Task<ConsentCheck?> ConsentAsync(Func<ApiClient, Task<ConsentCheck>> call)
    {
        string? token = _tokens.Load();
        if (token is null) return null;

        ConsentCheck result;
        try
        {
            // 호출마다 만들고 닫는다.
            using var api = _apiFactory(token);
            result = await call(api);
        }
        catch (Exception ex) when (ex is UriFormatException or HttpRequestException or TaskCanceledException)
        {
            return new ConsentCheck(ConsentKind.Unavailable);
        }

        if (result.Kind == ConsentKind.AuthLost)
        {
            _tokens.Clear();
            SetState(ServiceState.NeedsRelink);
        }
        else if (result.Kind == ConsentKind.Ok)
        {
            OnConsentChanged(result.C1);
        }
        return result;
    }

    private void OnConsentChanged(bool c1)
    {
        if (c1)
        {
            // Granting consent leaves every state other than NeedsConsent as it is. Entries waiting
            // for consent are woken so they retry now rather than after their 10-minute wait; the
            // others keep their backoff or Retry-After.
            if (State == ServiceState.NeedsConsent) SetState(ComputeState(hasFolders: true));
            _ledger.WakePending("no consent");
            EnqueueDuePending();
        }
        else if (State == ServiceState.Watching)
        {
            SetState(ServiceState.NeedsConsent);
        }
    }

    public void Unlink()
    {
        _tokens.Clear();
        // The token was just cleared, so this always yields NotLinked.
        SetState(ComputeState(hasFolders: true));
    }

    public void Enqueue(string path)
    {
        // A cancelled token means Dispose has begun, and new paths are ignored from then on.
        if (Settings.Paused || _cts.IsCancellationRequested) return;

        FileInfo info;
        // The FileInfo constructor throws on malformed paths; such paths are silently dropped.
        try { info = new FileInfo(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return; }
        if (!info.Exists) return;

        // Files last written before the optional WatchSinceUtc cutoff are never queued.
        if (Settings.WatchSinceUtc is { } since && info.LastWriteTimeUtc < since) return;

        LedgerEntry? entry = _ledger.Get(Ledger.KeyOf(info));
        // Only files that are unknown or still Pending are queued. Uploaded, Rejected and
        // NotSyrinor entries are final.
        if (entry is not null && entry.State != EntryState.Pending) return;

        using (_gate.EnterScope())
        {
            // Add returns false when the path is already queued or in progress.
            if (!_enqueued.Add(path)) return;
        }
        // TryWrite on an unbounded channel fails only after Dispose has completed the writer.
        _queue.Writer.TryWrite(path);
    }

    private void EnqueueDuePending()
    {
        if (Settings.Paused) return;
        // Ledger keys begin with the file path followed by '|', so the first segment is the path
        // handed to Enqueue.
        foreach (var (key, _) in _ledger.Pending(DateTime.UtcNow))
            Enqueue(key.Split('|')[0]);
    }

    private async Task ProcessLoopAsync()
    {
        try
        {
            await foreach (string path in _queue.Reader.ReadAllAsync(_cts.Token))
            {
                try { await ProcessAsync(path, _cts.Token); }
                catch (OperationCanceledException) when (_cts.IsCancellationRequested) { break; }
                catch (Exception ex)
                {
                    // 한 건의 실패가 처리 루프 전체를 멈추면 안 된다.
                    _log.Error($"unexpected error for {path}: {ex}");
                }
                finally
                {
                    // Removing the path in finally lets a later rescan or the retry timer queue it
                    // again, whatever the outcome.
                    using (_gate.EnterScope()) _enqueued.Remove(path);
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    internal async Task ProcessAsync(string path, CancellationToken ct)
    {
        // If the file never settles or disappears, no ledger entry is written and a later scan may
        // queue it again.
        if (!await WaitUntilStableAsync(path, ct)) return;

        var fileInfo = new FileInfo(path);
        string key = Ledger.KeyOf(fileInfo);
        LedgerEntry? entry = _ledger.Get(key);
        // Checked again after the wait, because the entry may have changed while this file was
        // queued.
        if (entry is not null && entry.State != EntryState.Pending) return;

        // An entry that is not due is left unchanged. The retry timer requeues it once NextTryUtc
        // passes.
        if (entry?.NextTryUtc is { } due && due > DateTime.UtcNow) return;

        var result = ReplayInspector.Inspect(path);

        if (result.Kind == ReplayKind.Unreadable)
        {
            // 바로 거부로 굳히지 않고 몇 번 더 본다.
            int attempts = (entry?.Attempts ?? 0) + 1;
            // Attempts 1 to 3 retry after 20, 40 and 60 seconds, and the fourth unreadable result
            // rejects the file.
            if (attempts >= 4)
                _ledger.Set(key, new LedgerEntry { State = EntryState.Rejected, Reason = "unreadable: " + result.Error, Attempts = attempts });
            else
                _ledger.Set(key, new LedgerEntry
                {
                    State = EntryState.Pending,
                    Reason = "unreadable",
                    Attempts = attempts,
                    NextTryUtc = DateTime.UtcNow.AddSeconds(20 * attempts),
                });
            return;
        }

        // 게임 리플레이가 아닌 파일은 영구히 건너뛴다.
        if (result.Kind == ReplayKind.NotSyrinor)
        {
            // NotSyrinor is a final state, so the file is never inspected again.
            _ledger.Set(key, new LedgerEntry { State = EntryState.NotSyrinor });
            _log.Info("skip (not a SYRINOR game): " + Path.GetFileName(path));
            return;
        }

        string? token = _tokens.Load();
        if (token is null)
        {
            // Keeps the previous attempt count, so waiting for a link does not use up upload
            // retries.
            _ledger.Set(key, new LedgerEntry { State = EntryState.Pending, Reason = "not linked", Attempts = entry?.Attempts ?? 0,
                NextTryUtc = DateTime.UtcNow.AddMinutes(5) });
            SetState(ServiceState.NotLinked);
            return;
        }

        ConsentCheck consent;
        // A separate client is made and disposed for the consent check and another for the upload.
        using (var api = _apiFactory(token))
            consent = await api.GetConsentAsync(ct);

        if (consent.Kind == ConsentKind.AuthLost)
        {
            _tokens.Clear();
            // Attempts is not carried over, so the backoff count starts again at zero after
            // relinking.
            _ledger.Set(key, new LedgerEntry { State = EntryState.Pending, Reason = "auth lost",
                NextTryUtc = DateTime.UtcNow.AddMinutes(5) });
            SetState(ServiceState.NeedsRelink);
            return;
        }
        // Only an Ok answer with C1 false stops here. Any other consent result goes on to the
        // upload, where the server's verdict decides.
        if (consent.Kind == ConsentKind.Ok && !consent.C1)
        {
            _ledger.Set(key, new LedgerEntry { State = EntryState.Pending, Reason = "no consent",
                NextTryUtc = DateTime.UtcNow.AddMinutes(10) });
            SetState(ServiceState.NeedsConsent);
            return;
        }

        // The hash is sent with the upload and stored in the ledger entry.
        string sha = await Sha256Async(path, ct);

        UploadOutcome outcome;
        using (var api = _apiFactory(token))
            outcome = await api.UploadAsync(path, sha, ct, Settings.UploadPrivately);
        string name = Path.GetFileName(path);

        switch (outcome.Verdict)
        {
            case UploadVerdict.Accepted:
                _ledger.Set(key, new LedgerEntry { State = EntryState.Uploaded, Sha256 = sha, UploadId = outcome.UploadId });
                _log.Info($"uploaded {name} -> #{outcome.UploadId}");
                Activity?.Invoke(new UploadEvent(name, $"업로드 완료 (#{outcome.UploadId})", Success: true));
                // 연결이나 동의를 기다리던 상태였다면 다시 계산한다.
                if (State is ServiceState.NotLinked or ServiceState.NeedsRelink or ServiceState.NeedsConsent)
                    SetState(ComputeState(hasFolders: true));
                break;
            case UploadVerdict.Rejected:
                _ledger.Set(key, new LedgerEntry { State = EntryState.Rejected, Sha256 = sha, Reason = outcome.Detail });
                _log.Warn($"rejected {name}: {outcome.Detail}");
                Activity?.Invoke(new UploadEvent(name, "서버가 거부함: " + outcome.Detail, Success: false));
                break;
            case UploadVerdict.AuthLost:
                _tokens.Clear();
                _ledger.Set(key, new LedgerEntry { State = EntryState.Pending, Sha256 = sha, Reason = "auth lost",
                    NextTryUtc = DateTime.UtcNow.AddMinutes(5) });
                SetState(ServiceState.NeedsRelink);
                break;
            case UploadVerdict.NoConsent:
                _ledger.Set(key, new LedgerEntry { State = EntryState.Pending, Sha256 = sha, Reason = "no consent",
                    NextTryUtc = DateTime.UtcNow.AddMinutes(10) });
                SetState(ServiceState.NeedsConsent);
                break;
            default:
                // Every verdict not handled above is treated as a retryable failure.
                int nextAttempts = (entry?.Attempts ?? 0) + 1;

                // A server-supplied RetryAfter always means another retry, even past MaxAttempts.
                if (nextAttempts >= MaxAttempts && outcome.RetryAfter is null)
                {
                    _ledger.Set(key, new LedgerEntry { State = EntryState.Rejected, Sha256 = sha,
                        Reason = $"gave up after {nextAttempts} tries: {outcome.Detail}", Attempts = nextAttempts });
                    _log.Warn($"giving up on {name}: {outcome.Detail}");
                    Activity?.Invoke(new UploadEvent(name, "업로드 실패(재시도 한도): " + outcome.Detail, Success: false));
                    break;
                }

                // Without RetryAfter, the wait is 30·2^n seconds capped at 3600. For example, n=1
                // gives 60 s, n=3 gives 240 s, and n=7 gives 3840 s, which is capped to 3600.
                TimeSpan wait = outcome.RetryAfter
                    ?? TimeSpan.FromSeconds(Math.Min(3600, 30 * Math.Pow(2, Math.Min(nextAttempts, 7))));

                _ledger.Set(key, new LedgerEntry { State = EntryState.Pending, Sha256 = sha, Reason = outcome.Detail,
                    Attempts = nextAttempts, NextTryUtc = DateTime.UtcNow + wait });
                _log.Warn($"upload of {name} failed ({outcome.Detail}); retry in {wait.TotalSeconds:0}s");
                break;
        }
    }

    /// <summary>
    /// 파일 크기와 수정 시각이 잠시 변하지 않는지 본다.
    /// 게임은 리플레이 파일을 처음 만들 때 크기 0으로 두고 꽤 뒤에 채우기 때문에
    /// 이걸 건너뛰면 빈 파일을 보내고 Rejected로 굳히게 된다.
    /// </summary>
    internal async Task<bool> WaitUntilStableAsync(string path, CancellationToken ct,
        int stableChecks = 3, int maxChecks = 120)
    {
        // Starting at -1 ensures the first pass only records a baseline and never counts as
        // stable.
        long lastSize = -1;
        DateTime lastWrite = default;
        int stable = 0;

        for (int i = 0; i < maxChecks; i++)
        {
            try
            {
                var info = new FileInfo(path);
                if (!info.Exists) return false;

                // A pass counts as stable only when size and write time match the previous pass
                // and the file is not empty.
                if (info.Length == lastSize && info.LastWriteTimeUtc == lastWrite && info.Length > 0)
                {
                    // 파일을 읽기용으로 열 수 있는지 확인한다.
                    using var probe = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete);
                    // With stableChecks=3, the earliest success is on the fourth pass (baseline,
                    // then 1, 2, 3 matches), after about three one-second delays.
                    if (++stable >= stableChecks) return true;
                }
                else
                {
                    stable = 0;
                }

                lastSize = info.Length;
                lastWrite = info.LastWriteTimeUtc;
            }
            catch (IOException)
            {
                stable = 0;
            }

            await _delay(TimeSpan.FromSeconds(1), ct);
        }
        // Reached after maxChecks passes, about 120 seconds at the default, without enough
        // consecutive stable passes.
        return false;
    }

    private static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        // The sharing flags let the game keep writing to or deleting the file while it is hashed.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        byte[] hash = await SHA256.HashDataAsync(fs, ct);
        // Produces 64 lowercase hex characters.
        return Convert.ToHexStringLower(hash);
    }

    private ServiceState ComputeState(bool hasFolders)
    {
        // Priority order is: not linked first, then paused, then no folders.
        if (_tokens.Load() is null) return ServiceState.NotLinked;
        if (Settings.Paused) return ServiceState.Paused;
        if (!hasFolders) return ServiceState.NoFolders;
        return ServiceState.Watching;
    }

    private void SetState(ServiceState s)
    {
        // Setting the same state again raises no event.
        if (State == s) return;
        State = s;
        StateChanged?.Invoke();
    }

    public void Dispose()
    {
        // Cancelling first makes Enqueue ignore new paths and stops the loop's read. The loop gets
        // up to three seconds to finish, and a fault it ends with is swallowed.
        _cts.Cancel();
        _retryTimer?.Dispose();
        _watcher?.Dispose();
        _queue.Writer.TryComplete();
        try { _loop?.Wait(TimeSpan.FromSeconds(3)); }
        catch (AggregateException) { }
        _cts.Dispose();
        _log.Dispose();
    }
}

internal static class OptionExtensions
{
    /// <summary>
    /// True for any non-null string, including an empty one.
    /// </summary>
    public static bool IsSome(this string? s) => s is not null;
}
