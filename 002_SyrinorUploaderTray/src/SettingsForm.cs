/*
 * A three-page settings window for sharing consents, watched replay folders and program options,
 * with a left navigation rail that switches between the pages. The constructor builds the header,
 * rail and pages, then reads consent state from the upload service once the form is shown. The
 * consent switches stay disabled until that read returns Ok. After that, each switch change sends
 * all three consent values to the service, with a sequence counter that discards out-of-date
 * replies and a loading flag that keeps programmatic updates from saving. The folder and program
 * controls call the service or the tray context directly, and links open through the shell.
 */
using Syrinor.Uploader.Core.Net;
using Syrinor.Uploader.Core.Service;
using Syrinor.Uploader.Core.Storage;
using System.Diagnostics;
using System.Drawing;

namespace Syrinor.Uploader.Tray;

internal sealed class SettingsForm : Form
{
    private const int TextWidth = 500;
    private readonly UploadService _svc;
    private readonly string _updateStatus;
    /// <summary>
    /// Save sequence number. Each SaveAsync takes the next value, and a reply is applied only if no
    /// later save has started. For example, two quick toggles take 1 and 2, so when reply 1 arrives
    /// _seq is already 2 and that reply is dropped.
    /// </summary>
    private int _seq;
    private readonly Panel _pageHost = new() { Dock = DockStyle.Fill, BackColor = UiTheme.Back, Padding = new Padding(24) };
    /// <summary>
    /// Indexed 0 for sharing, 1 for folders and 2 for program. SelectPage walks _pages and _nav
    /// together, so both arrays must keep the same length and order.
    /// </summary>
    private readonly Panel[] _pages = new Panel[3];
    private readonly Button[] _nav = new Button[3];

    /// <summary>
    /// The three consent switches are saved together through SaveAsync. The private-upload switch
    /// is stored through the service on its own.
    /// </summary>
    private readonly SyrinorSwitch _c1 = new(), _c2 = new(), _c3 = new(), _private = new();
    private readonly Label _status = UiTheme.Label("", 9f, color: UiTheme.Muted);
    /// <summary>
    /// Starts true and is only cleared at the end of Set, so no consent save can run before consent
    /// state has been applied once.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Last consent state applied to the switches, and null until the first Set. SaveAsync
    /// dereferences it on failure, which is sound because _loading blocks saving until Set has run.
    /// </summary>
    private ConsentCheck? _shown;

    /// <summary>
    /// Display-only list of detected folders. Only _extra, the user-added list, can be selected,
    /// and a selection there enables _remove.
    /// </summary>
    private readonly ListBox _auto = new() { Height = 64, Width = 500, Enabled = false, HorizontalScrollbar = true };
    private readonly ListBox _extra = new() { Height = 88, Width = 500, HorizontalScrollbar = true };
    private readonly Button _remove = UiTheme.Button("");
    private readonly Label _folderMsg = UiTheme.Label("", 9f, color: UiTheme.Muted);

    private readonly SyrinorSwitch _autostart = new(), _paused = new();

    public SettingsForm(UploadService svc, string updateStatus)
    {
        _svc = svc;
        _updateStatus = updateStatus;
        Text = Loc.T("SYRINOR 업로더 설정", "SYRINOR Uploader settings");
        Font = new Font("Segoe UI", 9f);
        BackColor = UiTheme.Back;
        ForeColor = UiTheme.Text;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(840, 600);

        var header = Header();
        var nav = Navigation();
        var content = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Back };
        // WinForms docks controls from the last-added one backwards. Adding nav after _pageHost
        // makes the rail take the left edge and the page host fill the rest, and adding header
        // last makes it take the top before content fills.
        content.Controls.Add(_pageHost);
        content.Controls.Add(nav);
        Controls.Add(content);
        Controls.Add(header);
        _pages[0] = SharingPage();
        _pages[1] = FoldersPage();
        _pages[2] = ProgramPage();
        foreach (var page in _pages)
        {
            page.Dock = DockStyle.Fill;
            _pageHost.Controls.Add(page);
        }
        // Shows the sharing page first, before any consent data has loaded.
        SelectPage(0);

        // Loading waits for Shown so the window appears before the network call. LoadAsync handles
        // service errors itself.
        Shown += async (_, _) => await LoadAsync();
    }

    private Control Header()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 78, BackColor = UiTheme.Surface, Padding = new Padding(20, 12, 18, 12) };
        header.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, header.ClientRectangle, UiTheme.Line, ButtonBorderStyle.Solid);
        var logo = UiTheme.Logo(220, 44);
        logo.Location = new Point(16, 16);
        var title = UiTheme.Label(Loc.T("업로더 설정", "UPLOADER SETTINGS"), 9f, color: UiTheme.Muted, bold: true);
        title.Location = new Point(250, 19);
        title.Font = UiTheme.Mono(9f);
        var subtitle = UiTheme.Label(Loc.T("리플레이 자동 업로드와 공유 범위", "REPLAY WATCHING & SHARING"), 10f, color: UiTheme.Text);
        subtitle.Location = new Point(250, 39);
        header.Controls.AddRange([logo, title, subtitle]);
        return header;
    }

    private Control Navigation()
    {
        var rail = new Panel { Dock = DockStyle.Left, Width = 175, BackColor = UiTheme.Surface, Padding = new Padding(12, 22, 12, 12) };
        rail.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, rail.ClientRectangle, UiTheme.Line, ButtonBorderStyle.Solid);
        string[] labels = [Loc.T("공유", "Sharing"), Loc.T("리플레이 폴더", "Replay folders"), Loc.T("프로그램", "Program")];
        // Top-docked buttons stack so that the last one added sits highest. Adding in reverse
        // order therefore puts the buttons in label order from the top down.
        for (var i = labels.Length - 1; i >= 0; i--)
        {
            // The copy is needed because the lambda captures a variable. Capturing i itself would
            // leave every button selecting index -1, the value i holds after the loop.
            var index = i;
            var b = new Button
            {
                Text = labels[i],
                Dock = DockStyle.Top,
                Height = 48,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(13, 0, 0, 0),
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0, MouseOverBackColor = UiTheme.SurfaceHover },
                BackColor = UiTheme.Surface,
                ForeColor = UiTheme.Muted,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            b.Click += (_, _) => SelectPage(index);
            rail.Controls.Add(b);
            _nav[i] = b;
        }
        return rail;
    }

    /// <summary>
    /// Shows only the page at index and highlights its rail button. There is no bounds check, and
    /// an index other than 0 to 2 hides every page.
    /// </summary>
    private void SelectPage(int index)
    {
        for (var i = 0; i < _pages.Length; i++)
        {
            _pages[i].Visible = i == index;
            _nav[i].BackColor = i == index ? Color.FromArgb(25, 61, 73) : UiTheme.Surface;
            _nav[i].ForeColor = i == index ? UiTheme.Accent : UiTheme.Muted;
        }
    }

    internal void SelectSnapshotPage(int index) => SelectPage(index);

    private static Panel Page() => new() { BackColor = UiTheme.Back, AutoScroll = true };
    private static FlowLayoutPanel Stack() => new() { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top };

    private static Label Note(string text)
    {
        var label = UiTheme.Label(text, 9f, color: UiTheme.Muted);
        // Caps the width at TextWidth and leaves the height unlimited (0), so long notes grow
        // downward instead of widening the page.
        label.MaximumSize = new Size(TextWidth, 0);
        return label;
    }

    private Panel SharingPage()
    {
        var page = Page();
        // Padding 66 at the top pushes the stack down past the space taken by the status band.
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = UiTheme.Back, Padding = new Padding(0, 66, 0, 0) };
        var flow = Stack();
        var notice = StatusBand();
        notice.Dock = DockStyle.Top;
        var title = UiTheme.Label(Loc.T("공유 설정", "Sharing"), 23f, color: UiTheme.Text, bold: true);
        title.Margin = new Padding(0, 18, 0, 4);
        var intro = Note(Loc.T(
            "C1~C3는 서로 독립적인 선택 동의이며 기본값은 꺼짐입니다. 변경 사항은 즉시 저장되고 언제든 철회할 수 있습니다.",
            "C1–C3 are independent optional consents and are off by default. Changes are saved immediately and can be withdrawn at any time."));
        intro.Margin = new Padding(0, 0, 0, 16);

        // All three handlers share SaveAsync, which sends the full set of values and not just the
        // switch that changed.
        _c1.CheckedChanged += async (_, _) => await SaveAsync();
        _c2.CheckedChanged += async (_, _) => await SaveAsync();
        _c3.CheckedChanged += async (_, _) => await SaveAsync();
        (_c2.Enabled, _c3.Enabled, _c1.Enabled) = (false, false, false);
        // The initial value is set before the handler is attached, so loading the form does not
        // write UploadPrivately back to the service.
        _private.Checked = _svc.Settings.UploadPrivately;
        _private.CheckedChanged += (_, _) => _svc.SetUploadPrivately(_private.Checked);
        var account = UiTheme.Button(Loc.T("웹 계정 설정 열기", "Open account settings"));
        account.Click += (_, _) => OpenSite("/account");

        flow.Controls.AddRange([
            notice, title, intro,
            SettingRow(Loc.T("[선택] 분석용 업로드 (C1)", "[Optional] Analysis upload (C1)"),
                Loc.T("원본 리플레이와 경기 기록을 저장해 나만 볼 수 있는 분석을 만듭니다. 직접 삭제·회원 탈퇴·최대 보관기간까지 보관합니다. 끄면 새 업로드가 중단됩니다.",
                    "Stores the original replay and game records to create analysis visible only to you. Retained until deletion, account closure or the maximum retention period. Turning it off stops new uploads."), _c1),
            SettingRow(Loc.T("[선택] 공개·익명 통계 (C2)", "[Optional] Public view & anonymous stats (C2)"),
                Loc.T("이름·프로필 핸들·채팅을 뺀 분석과 재생을 공개하고 익명 통계에 반영합니다. 원본 파일은 공개하지 않습니다.",
                    "Publishes analysis and playback without names, profile handles or chat and includes it in anonymous statistics. The original file is never shared."), _c2),
            SettingRow(Loc.T("[선택] AI 학습 활용 (C3)", "[Optional] AI training use (C3)"),
                Loc.T("향후 식별정보를 제거한 게임 기록을 학습 후보로 사용할 수 있습니다. 현재 학습 파이프라인은 운영하지 않습니다.",
                    "Allows future use of gameplay with identifiers removed as a training candidate. No training pipeline is currently operating."), _c3),
            SettingRow(Loc.T("지금부터 올리는 경기는 비공개로", "Upload new games as private"),
                Loc.T("켜 두면 이후 업로드되는 경기는 공개 목록·통계·AI 학습에서 제외됩니다. 프로게이머 연습처럼 노출되면 안 되는 경기에 쓰세요. 이미 올린 경기는 웹의 내 리플레이에서 바꿉니다.",
                    "While on, games uploaded from now on stay off the public pages, statistics and AI training. Use it for games that must not be exposed, such as practice matches. Change games you already uploaded in My replays on the website."),
                _private),
            _status,
            Note(Loc.T(
                "Battle.net 계정 식별자·표시 이름과 동의 이력은 기본 서비스 제공을 위해 회원 탈퇴 시까지 처리합니다. 자세한 보유기간과 철회·삭제 방법은 웹의 개인정보 처리방침에서 확인하세요.",
                "Your Battle.net account identifier, display name and consent history are processed until account deletion to provide the basic service. See the Privacy Policy on the website for retention, withdrawal and deletion details.")),
            Note(Loc.T("연결된 기기 관리, 자료 내려받기와 계정 삭제는 웹 계정 설정에서 할 수 있습니다.", "Manage linked devices, download data and delete your account in web account settings.")),
            account
        ]);
        scroll.Controls.Add(flow);
        page.Controls.Add(scroll);
        // A control has only one parent, so adding notice here moves it out of flow. It then stays
        // docked at the top of the page while the scroll panel fills the rest.
        page.Controls.Add(notice);
        return page;
    }

    private Panel StatusBand()
    {
        var band = new Panel { BackColor = UiTheme.Surface, Height = 58, Padding = new Padding(16, 12, 16, 12) };
        band.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, band.ClientRectangle, UiTheme.Line, ButtonBorderStyle.Solid);
        var marker = new Panel { Size = new Size(10, 10), Location = new Point(17, 20), BackColor = UiTheme.Good };
        marker.Paint += (_, e) =>
        {
            using var brush = new SolidBrush(UiTheme.Good);
            e.Graphics.FillEllipse(brush, 0, 0, 10, 10);
        };
        var text = UiTheme.Label(Loc.T("리플레이 감시 상태와 공유 범위를 관리합니다", "Manage replay watching and sharing"), 10f, color: UiTheme.Text, bold: true);
        text.Location = new Point(38, 15);
        band.Controls.AddRange([marker, text]);
        return band;
    }

    /// <summary>
    /// The switch sits 70 pixels in from the card's right edge. The Resize handler keeps it there
    /// when the card width changes, and each switch instance can belong to only one card.
    /// </summary>
    private static Panel SettingRow(string title, string description, SyrinorSwitch toggle)
    {
        var card = UiTheme.Card();
        card.Size = new Size(580, 92);
        var heading = UiTheme.Label(title, 11f, color: UiTheme.Text, bold: true);
        heading.Location = new Point(20, 17);
        var detail = Note(description);
        detail.Location = new Point(20, 41);
        detail.MaximumSize = new Size(420, 0);
        toggle.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        toggle.Location = new Point(card.Width - 70, 30);
        card.Resize += (_, _) => toggle.Left = card.Width - 70;
        card.Controls.AddRange([heading, detail, toggle]);
        return card;
    }

    private async Task LoadAsync()
    {
        ConsentCheck? c;
        // Any exception becomes an Unavailable result, so the user sees the "could not reach the
        // server" message instead of an unhandled fault.
        try { c = await _svc.GetConsentAsync(); }
        catch (Exception) { c = new ConsentCheck(ConsentKind.Unavailable, false, false, false); }
        // The form may have closed during the await, and writing to disposed controls would fail.
        if (IsDisposed) return;
        // A null result leaves the switches disabled and unchanged.
        if (c is null) { _status.Text = Loc.T("계정을 먼저 연결하세요.", "Link your account first."); return; }
        switch (c.Kind)
        {
            case ConsentKind.Ok:
                Set(c);
                EnableConsent(true);
                _status.Text = "";
                break;
            // The switches stay disabled and keep their current values after the link is lost.
            case ConsentKind.AuthLost:
                _status.Text = Loc.T("연결이 해제되었습니다. 트레이 메뉴에서 다시 연결하세요.", "The link was removed. Link again from the tray menu.");
                break;
            default:
                _status.Text = Loc.T("서버에 연결하지 못했습니다. 나중에 다시 열어 주세요.", "Could not reach the server. Open this again later.");
                break;
        }
    }

    /// <summary>
    /// Raises _loading around the writes so that any CheckedChanged they cause returns early in
    /// SaveAsync instead of starting a new save. It also records c as the state to fall back to.
    /// </summary>
    private void Set(ConsentCheck c)
    {
        _loading = true;
        _shown = c;
        _c1.Checked = c.C1;
        _c2.Checked = c.C2;
        _c3.Checked = c.C3;
        _loading = false;
    }

    /// <summary>
    /// The chained assignment gives all three consent switches the same enabled state.
    /// </summary>
    private void EnableConsent(bool on) => _c2.Enabled = _c3.Enabled = _c1.Enabled = on;

    private async Task SaveAsync()
    {
        if (_loading) return;
        // Taken before the await, so any save that starts later makes this one out of date.
        var mine = ++_seq;
        // The values are captured before disabling and awaiting, so the request reflects exactly
        // what the user had set.
        var requested = (c1: _c1.Checked, c2: _c2.Checked, c3: _c3.Checked);
        // Disabled during the request so the user cannot toggle again while the save is in flight.
        EnableConsent(false);
        _status.Text = Loc.T("저장 중…", "Saving…");
        ConsentCheck? saved;
        try { saved = await _svc.SetConsentAsync(requested.c1, requested.c2, requested.c3); }
        catch (Exception) { saved = null; }
        // A closed form or a newer save means this reply is ignored. The newer save then owns the
        // status text and the enabled state.
        if (IsDisposed || mine != _seq) return;
        if (saved is not null && saved.Kind == ConsentKind.Ok)
        {
            Set(saved);
            // The status reflects what the server stored, not what was requested. For example, a
            // reply with C1 false reads "Saved. Uploading is stopped."
            _status.Text = Loc.T("저장되었습니다.", "Saved.") + (saved.C1 ? "" : " " + Loc.T("업로드가 중단되었습니다.", "Uploading is stopped."));
        }
        else
        {
            // On failure the switches go back to the values last read or saved, then are reloaded
            // from the server, so they do not keep showing a value that was not saved, even when the
            // reload fails too. LoadAsync sets _status.Text, and the next line puts the failure
            // prefix in front of that message.
            Set(_shown!);
            // LoadAsync already turns service errors into a status message, and this empty catch
            // absorbs anything else it throws.
            try { await LoadAsync(); }
            catch (Exception) { }
            _status.Text = Loc.T("저장하지 못했습니다. ", "Could not save. ") + _status.Text;
        }
        // The switches are enabled again unless the server reported the device as unlinked. A null
        // result (an exception) still enables them, because its Kind is not AuthLost. Note that
        // LoadAsync only enables them on Ok.
        EnableConsent(saved?.Kind != ConsentKind.AuthLost);
    }

    private Panel FoldersPage()
    {
        var page = Page();
        var flow = Stack();
        var title = UiTheme.Label(Loc.T("리플레이 폴더", "Replay folders"), 23f, color: UiTheme.Text, bold: true);
        title.Margin = new Padding(0, 18, 0, 4);
        var note = Note(Loc.T("자동으로 찾은 폴더와 직접 추가한 폴더를 관리합니다.", "Manage automatically found and manually added folders."));
        note.Margin = new Padding(0, 0, 0, 16);

        _remove.Text = Loc.T("선택한 폴더 제거", "Remove selected");
        _remove.Enabled = false;
        var add = UiTheme.Button(Loc.T("폴더 추가", "Add folder"), primary: true);
        add.Click += (_, _) => AddFolder();
        _remove.Click += (_, _) => RemoveSelected();
        // Removal needs a selected user-added folder, since SelectedIndex is -1 when nothing is
        // selected.
        _extra.SelectedIndexChanged += (_, _) => _remove.Enabled = _extra.SelectedIndex >= 0;
        var buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 0, 0, 12) };
        buttons.Controls.AddRange([add, _remove]);

        // Fills both lists while the page is being built, before it is first shown.
        RefreshFolders();
        flow.Controls.AddRange([title, note,
            SectionLabel(Loc.T("자동으로 찾음", "Found automatically")), _auto,
            SectionLabel(Loc.T("직접 추가한 폴더", "Folders you added")), _extra,
            buttons,
            _folderMsg,
            Note(Loc.T("기본 위치가 아니라면 StarCraft II 폴더 또는 Replays\\Multiplayer 폴더를 선택하세요.", "If your files are elsewhere, select the StarCraft II folder or Replays\\Multiplayer."))]);
        page.Controls.Add(flow);
        return page;
    }

    private static Label SectionLabel(string text)
    {
        var l = UiTheme.Label(text, 9f, color: UiTheme.Accent, bold: true);
        l.Font = UiTheme.Mono(9f);
        l.Margin = new Padding(0, 8, 0, 5);
        return l;
    }

    /// <summary>
    /// Rebuilds both lists from the service. An empty detected list shows a placeholder line, and
    /// _remove is disabled because clearing _extra drops its selection.
    /// </summary>
    private void RefreshFolders()
    {
        _auto.Items.Clear();
        foreach (var f in _svc.AutoFolders)
            _auto.Items.Add(f);
        if (_auto.Items.Count == 0)
            _auto.Items.Add(Loc.T("(찾지 못함)", "(none found)"));
        _extra.Items.Clear();
        foreach (var f in _svc.ExtraFolders)
            _extra.Items.Add(f);
        _remove.Enabled = false;
    }

    private void AddFolder()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = Loc.T("리플레이가 저장되는 폴더를 고르세요.", "Pick the folder where replays are saved."),
            ShowNewFolderButton = false
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        // Any result other than Added or AlreadyWatched gets the "no replay folder found" message.
        // The lists are refreshed afterwards in every case.
        _folderMsg.Text = _svc.AddFolder(dialog.SelectedPath) switch
        {
            AddFolderResult.Added => Loc.T("추가되었습니다. 지금부터 이 폴더를 감시합니다.", "Added. This folder is watched from now on."),
            AddFolderResult.AlreadyWatched => Loc.T("이미 감시 중인 폴더입니다.", "Already watched."),
            _ => Loc.T("리플레이 폴더를 찾지 못했습니다. 다른 폴더를 골라 보세요.", "No replay folder found there. Try another folder.")
        };
        RefreshFolders();
    }

    private void RemoveSelected()
    {
        // Returns when nothing is selected, so RemoveFolder only ever receives a string entry from
        // the list.
        if (_extra.SelectedItem is not string folder)
            return;
        _svc.RemoveFolder(folder);
        _folderMsg.Text = Loc.T("제거되었습니다.", "Removed.");
        RefreshFolders();
    }

    private Panel ProgramPage()
    {
        var page = Page();
        var flow = Stack();
        var title = UiTheme.Label(Loc.T("프로그램", "Program"), 23f, color: UiTheme.Text, bold: true);
        title.Margin = new Padding(0, 18, 0, 4);
        var note = Note(Loc.T("시작 및 업로드 동작을 관리합니다.", "Control startup and uploading behavior."));
        note.Margin = new Padding(0, 0, 0, 16);
        // Both initial values are set before the handlers are attached, so opening the form does
        // not rewrite autostart or the pause state.
        _autostart.Checked = TrayContext.IsAutostart();
        _paused.Checked = _svc.Settings.Paused;
        _autostart.CheckedChanged += (_, _) => TrayContext.SetAutostart(_autostart.Checked);
        _paused.CheckedChanged += (_, _) => _svc.SetPaused(_paused.Checked);

        // Shows the build version and the update status text the constructor received.
        var versionLabel = Note($"SYRINOR Uploader {BuildInfo.Version}\n{_updateStatus}");
        versionLabel.Margin = new Padding(0, 8, 0, 12);
        var log = UiTheme.Button(Loc.T("로그 열기", "Open log"));
        log.Click += (_, _) => Open(_svc.LogFile);
        var folder = UiTheme.Button(Loc.T("설정 폴더", "Open settings folder"));
        folder.Click += (_, _) => Open(Path.GetDirectoryName(_svc.LogFile));
        var site = UiTheme.Button(Loc.T("웹사이트", "Open website"));
        site.Click += (_, _) => OpenSite("");
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange([log, folder, site]);

        flow.Controls.AddRange([title, note,
            SettingRow(Loc.T("Windows와 함께 시작", "Start with Windows"), Loc.T("로그인할 때 업로더를 자동으로 시작합니다.", "Start the uploader automatically when you sign in."), _autostart),
            SettingRow(Loc.T("업로드 일시 중지", "Pause uploading"), Loc.T("감시와 업로드를 멈춥니다. 다시 끄면 재개합니다.", "Stops watching and uploading. Turn it off to resume."), _paused),
            versionLabel, buttons]);
        page.Controls.Add(flow);
        return page;
    }

    /// <summary>
    /// Builds the site address from the service's server URL and does nothing when that URL is
    /// empty. A non-empty path gets a locale segment: a UI culture starting with "ko" gives
    /// {base}/ko/account, and any other culture gives {base}/en/account. An empty path opens the
    /// base URL as is.
    /// </summary>
    private void OpenSite(string path)
    {
        var baseUrl = _svc.Settings.EffectiveServerUrl;
        if (baseUrl.Length == 0) return;
        var culture = System.Globalization.CultureInfo.CurrentUICulture.Name;
        var locale = culture.StartsWith("ko", StringComparison.OrdinalIgnoreCase) ? "ko" : "en";
        Open(path.Length == 0 ? baseUrl : $"{baseUrl}/{locale}{path}");
    }

    /// <summary>
    /// Opens a file, folder or URL through the shell. A Win32Exception or FileNotFoundException is
    /// swallowed so a missing target does nothing, and any other exception propagates.
    /// </summary>
    private static void Open(string? target)
    {
        try { Process.Start(new ProcessStartInfo(target!) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or FileNotFoundException) { }
    }

}
