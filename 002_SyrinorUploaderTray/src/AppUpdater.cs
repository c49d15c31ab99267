using Velopack;

namespace Syrinor.Uploader.Tray;

/// <summary>
/// Keeps the installed copy up to date. The tray only has to ask for a check, show the restart item
/// once an update is ready, and apply it when the user asks or when the app exits.
/// Updates are downloaded in the background and never installed while the app is running.
/// </summary>
sealed class AppUpdater : IDisposable
{
    /// <summary>
    /// Six hours between checks; the first check runs 30 seconds after startup so launch isn't
    /// slowed by network work.
    /// </summary>
    static readonly TimeSpan Every = TimeSpan.FromHours(6);

    readonly global::Velopack.UpdateManager? _mgr;
    readonly System.Threading.Timer? _timer;
    /// <summary>
    /// Set only after the download finishes, so a non-null value always means the files are on disk
    /// and can be applied.
    /// </summary>
    UpdateInfo? _ready;
    /// <summary>
    /// 0 or 1, swapped atomically so timer ticks and manual checks never overlap.
    /// </summary>
    int _busy;
    readonly Action<string> _log;

    /// <summary>The tray needs to redraw when this changes; raised from a background thread.</summary>
    public event Action? Changed;

    public AppUpdater(string url, Action<string> log)
    {
        _log = log;
        if (url.Length == 0) return;                                       // dev runs: nothing to check
        try
        {
            var mgr = new global::Velopack.UpdateManager(url);
            // A dev or portable copy has nothing to update, so the manager and timer are left null
            // and Enabled stays false.
            if (!mgr.IsInstalled)
            {
                _log("updates: not an installed copy, automatic updates are off");
                return;
            }
            _mgr = mgr;
            _log($"updates: checking {url} every {Every.TotalHours:0} h (running {mgr.CurrentVersion})");
            // The timer callback discards the task; CheckAsync catches its own exceptions, so a
            // failed check never escapes onto the thread pool.
            _timer = new System.Threading.Timer(_ => _ = CheckAsync(), null, TimeSpan.FromSeconds(30), Every);
        }
        catch (Exception e) { _log("updates: setup failed (" + e.Message + ")"); }
    }

    public bool Enabled => _mgr != null;
    public string? ReadyVersion => _ready?.TargetFullRelease.Version.ToString();

    /// <summary>Ignored while a check is already running or an update is already ready.</summary>
    public async Task CheckAsync()
    {
        // Once an update is ready there is nothing more to fetch, so checks stop until the app
        // restarts.
        if (_mgr == null || _ready != null || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            var info = await _mgr.CheckForUpdatesAsync();
            if (info == null) return;                                      // already on the latest
            _log($"updates: downloading {info.TargetFullRelease.Version}");
            await _mgr.DownloadUpdatesAsync(info);
            _ready = info;
            _log($"updates: {info.TargetFullRelease.Version} is ready; it installs on restart or exit");
            // Raised on the thread the download finished on; subscribers must marshal to the UI
            // thread.
            Changed?.Invoke();
        }
        catch (Exception e) { _log($"updates: check failed ({e.GetType().Name}: {e.Message})"); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    public void ApplyAndRestart()
    {
        if (_mgr != null && _ready != null) _mgr.ApplyUpdatesAndRestart(_ready.TargetFullRelease);
    }

    /// <summary>
    /// Installs the ready update silently once this process has exited, without restarting the app.
    /// </summary>
    public void ApplyWhenExited()
    {
        // The flags mean silent and no restart, so the app stays closed after the exit install.
        if (_mgr != null && _ready != null) _mgr.WaitExitThenApplyUpdates(_ready.TargetFullRelease, true, false, null);
    }

    public void Dispose() => _timer?.Dispose();
}
