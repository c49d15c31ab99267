/*
 * Runs the program from the notification area. It builds the upload service and the updater, and
 * puts a tray icon and context menu over them whose status line, link/unlink items and restart
 * item follow their state. Events from the service and updater are queued to the UI thread through
 * a hidden control, and RefreshMenu runs there. A double-click or another launch opens the link
 * dialog when no account is linked and the settings window otherwise. Quit disposes everything and
 * ends the message loop, and static helpers read and write the per-user autostart entry.
 */
using Microsoft.Win32;
using Syrinor.Uploader.Core.Net;
using Syrinor.Uploader.Core.Service;
using Syrinor.Uploader.Core.Storage;

namespace Syrinor.Uploader.Tray;

/// <summary>
/// The running program: the upload service, the updater and the tray icon with its menu.
/// </summary>
sealed class TrayContext : ApplicationContext
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "SYRINOR Uploader";

    readonly UploaderHome _home = new();
    readonly UploadService _svc;
    readonly AppUpdater _updater;
    readonly NotifyIcon _icon;
    /// <summary>
    /// Service and updater events come on other threads; this control, whose handle is made at once
    /// on the UI thread, carries them there.
    /// </summary>
    readonly Control _ui = new();
    readonly ToolStripMenuItem _status = new() { Enabled = false };
    readonly ToolStripMenuItem _link, _unlink, _restart;
    SettingsForm? _settings;
    string? _displayName;

    public TrayContext(bool firstRun)
    {
        // BeginInvoke throws while a control has no handle, so reading Handle here lets OnUi work
        // from the first event on.
        _ = _ui.Handle;
        _svc = new UploadService(_home);
        // The updater logs through the service's Note and takes its URL from the service's
        // settings, so the service must be built first.
        _updater = new AppUpdater(_svc.Settings.EffectiveUpdateUrl, _svc.Note);

        _link = new ToolStripMenuItem(Loc.T("계정 연결", "Link account"), null, (_, _) => ShowLink());
        _unlink = new ToolStripMenuItem(Loc.T("연결 해제", "Unlink"), null, (_, _) => { _svc.Unlink(); RefreshMenu(); });
        _restart = new ToolStripMenuItem(Loc.T("다시 시작하여 업데이트", "Restart to update"), null, (_, _) => _updater.ApplyAndRestart());
        var menu = new ContextMenuStrip();
        menu.Items.AddRange([_status, new ToolStripSeparator(), _link, _unlink,
            new ToolStripMenuItem(Loc.T("설정", "Settings"), null, (_, _) => ShowSettings()),
            _restart, new ToolStripSeparator(),
            new ToolStripMenuItem(Loc.T("종료", "Quit"), null, (_, _) => Quit())]);
        _icon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
        _icon.DoubleClick += (_, _) => ShowMain();
        // A file that turns pending changes no state; the menu reads the count as it opens (under Mono
        // the icon's MouseDown comes before the menu is sized, its Opening event after).
        _icon.MouseDown += (_, _) => RefreshMenu();

        // Handlers are attached before Start, so changes raised as the service starts are not
        // missed.
        _svc.StateChanged += () => OnUi(RefreshMenu);
        _svc.Activity += e => OnUi(() =>
        {
            RefreshMenu();
            _icon.ShowBalloonTip(5000, e.File, e.Message, e.Success ? ToolTipIcon.Info : ToolTipIcon.Warning);
        });
        _updater.Changed += () => OnUi(RefreshMenu);
        // The RefreshMenu call after Start fills in the status line before any event has arrived.
        _svc.Start();
        RefreshMenu();
        // The task is discarded. LoadDisplayNameAsync catches the network, timeout and parsing
        // failures it expects, and it refreshes the menu itself when done.
        if (_svc.IsLinked) _ = LoadDisplayNameAsync();
        // The first run after install opens the window by itself once the message loop runs.
        if (firstRun) OnUi(ShowMain);
    }

    /// <summary>
    /// BeginInvoke queues the action and returns at once, so no caller on any thread waits for it,
    /// the UI thread included.
    /// </summary>
    void OnUi(Action action) => _ui.BeginInvoke(action);

    /// <summary>Called on the signal thread when the program is launched again.</summary>
    public void ShowFromAnotherLaunch() => OnUi(ShowMain);

    void ShowMain()
    {
        if (_svc.IsLinked) ShowSettings();
        else ShowLink();
    }

    void ShowLink()
    {
        // The dialog is modal. The service is told only on OK with a successful result, and the
        // menu is refreshed either way, for example after a cancel.
        using (var form = new LinkForm(_svc.Settings, _home))
            if (form.ShowDialog() == DialogResult.OK && form.Result is { Success: true })
            {
                _svc.Note("account linked");
                _svc.OnLinked();
                _ = LoadDisplayNameAsync();
            }
        RefreshMenu();
    }

    void ShowSettings()
    {
        // Only one settings window is open at a time. A second request brings the open one
        // forward, and FormClosed clears the field so the next request builds a new window.
        if (_settings is not null)
        {
            _settings.Activate();
            return;
        }
        // The update status goes in as text taken at this moment.
        _settings = new SettingsForm(_svc, UpdateStatus(_updater));
        _settings.FormClosed += (_, _) => _settings = null;
        _settings.Show();
    }

    /// <summary>
    /// A ready version takes precedence over the on/off state. UiSnapshot also calls this, which is
    /// why it is static and takes the updater as an argument.
    /// </summary>
    internal static string UpdateStatus(AppUpdater updater) =>
        updater.ReadyVersion is { } v ? Loc.T($"새 버전 {v} 준비됨 — 다시 시작하면 설치됩니다", $"Version {v} is ready; it installs on restart")
        : updater.Enabled ? Loc.T("자동 업데이트 켜짐", "Automatic updates are on")
        : Loc.T("자동 업데이트 꺼짐", "Automatic updates are off");

    async Task LoadDisplayNameAsync()
    {
        // Without a saved token or a server URL nothing is fetched and no name is shown, as before
        // linking.
        var token = new TokenStore(_home).Load();
        if (token is null || _svc.Settings.EffectiveServerUrl.Length == 0) return;
        try
        {
            using var api = new ApiClient(_svc.Settings.EffectiveServerUrl, token);
            // A null reply leaves _displayName null, which RefreshMenu skips.
            _displayName = (await api.MeAsync(CancellationToken.None))?.DisplayName;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or KeyNotFoundException)
        {
            _svc.Note("account name unavailable: " + e.Message);
        }
        OnUi(RefreshMenu);
    }

    /// <summary>
    /// Every state without its own arm gets the no-replay-folder text.
    /// </summary>
    static string StateText(ServiceState state) => state switch
    {
        ServiceState.NotLinked => Loc.T("계정 연결 필요", "Account not linked"),
        ServiceState.Watching => Loc.T("리플레이 감시 중", "Watching for replays"),
        ServiceState.Paused => Loc.T("일시 중지됨", "Paused"),
        ServiceState.NeedsConsent => Loc.T("업로드 동의(C1) 필요", "Upload consent (C1) needed"),
        ServiceState.NeedsRelink => Loc.T("다시 연결 필요", "Sign-in lost: link again"),
        _ => Loc.T("리플레이 폴더 없음", "No replay folder found"),
    };

    void RefreshMenu()
    {
        var linked = _svc.IsLinked;
        var status = StateText(_svc.State);
        var pending = _svc.PendingCount;
        // Watching with 3 pending and the name Player reads, in English, "Watching for replays · 3
        // pending · Player".
        if (pending > 0) status += " · " + Loc.T($"대기 {pending}", $"{pending} pending");
        if (linked && _displayName is { Length: > 0 }) status += " · " + _displayName;
        _status.Text = status;
        _link.Visible = !linked;
        _unlink.Visible = linked;
        // The restart item is visible only once the updater has a version ready.
        _restart.Visible = _updater.ReadyVersion is not null;
        // Windows refuses a tooltip over 63 characters.
        var tip = "SYRINOR Uploader — " + status;
        // The prefix is 19 characters, so at most 44 characters of the status survive the cut.
        _icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
    }

    void Quit()
    {
        // The updater is asked to apply on exit before anything is disposed. The icon is hidden
        // and disposed, and then ExitThread ends Application.Run.
        _updater.ApplyWhenExited();
        _svc.Dispose();
        _updater.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        ExitThread();
    }

    /// <summary>The per-user Run key: one value holding the quoted executable path.</summary>
    public static void SetAutostart(bool on)
    {
        // CreateSubKey opens or creates the key writable. The quotes keep a path with spaces as
        // one command, and removing a value that is not there is not an error.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on) key.SetValue(RunValue, $"\"{Application.ExecutablePath}\"");
        else key.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    public static bool IsAutostart()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Any string value counts as on, whatever path it holds. A missing key, a missing value or
        // a value of another type counts as off.
        return key?.GetValue(RunValue) is string;
    }
}
