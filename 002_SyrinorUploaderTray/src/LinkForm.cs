/*
 * Links this client to an account through a device code flow. When the form is first shown it
 * starts DeviceLinker.LinkAsync, whose callback posts the user code and verification link onto the
 * UI thread, enables the open button and opens the browser once. Closing the form by any path
 * cancels the shared token, and the Shown handler then returns without touching Result. On success
 * Result is set and the dialog closes with OK; on failure the form stays open showing the message
 * with the code cleared.
 */
using System.Diagnostics;
using Syrinor.Uploader.Core.Net;
using Syrinor.Uploader.Core.Storage;

namespace Syrinor.Uploader.Tray;

/// <summary>
/// Links this client to the user's account: show the code, open the page, wait for approval.
/// </summary>
sealed class LinkForm : Form
{
    /// <summary>
    /// Null until the link callback runs, so the open button does nothing before a code arrives,
    /// besides being disabled.
    /// </summary>
    string? _url;
    public LinkResult? Result { get; private set; }
    readonly Label _status = UiTheme.Label("", 10, UiTheme.Muted);
    readonly Label _code = UiTheme.Label("…", 28, UiTheme.Accent, bold: true);
    readonly Button _open = UiTheme.Button("", primary: true);
    /// <summary>
    /// Shared by LinkAsync and FormClosed: closing the window is how a pending link is cancelled.
    /// </summary>
    readonly CancellationTokenSource _cts = new();

    public LinkForm(Settings settings, UploaderHome home)
    {
        Text = Loc.T("SYRINOR 계정 연결", "Link SYRINOR account");
        BackColor = UiTheme.Back;
        ForeColor = UiTheme.Text;
        Font = new Font("Segoe UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(500, 365);

        var header = new Panel { Dock = DockStyle.Top, Height = 80, BackColor = UiTheme.Surface };
        header.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, header.ClientRectangle,
            UiTheme.Line, ButtonBorderStyle.Solid);
        var logo = UiTheme.Logo(200, 42);
        logo.Location = new Point(18, 17);
        header.Controls.Add(logo);

        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(26, 22, 26, 22), BackColor = UiTheme.Back };
        var title = UiTheme.Label(Loc.T("계정 연결", "Link your account"), 20, UiTheme.Text, bold: true);
        title.Location = new Point(26, 20);
        _status.Location = new Point(26, 58);
        // Height 0 leaves the height unlimited, so only the width of the long approval text is
        // capped at 440 pixels.
        _status.MaximumSize = new Size(440, 0);

        var codeBox = UiTheme.Card();
        codeBox.Location = new Point(26, 130);
        codeBox.Size = new Size(448, 76);
        codeBox.Padding = new Padding(18, 10, 18, 10);
        var cap = UiTheme.Label(Loc.T("연결 코드", "LINK CODE"), 9, UiTheme.Muted, bold: true);
        cap.Font = UiTheme.Mono(9);
        cap.Location = new Point(18, 13);
        _code.Location = new Point(17, 29);
        codeBox.Controls.AddRange([cap, _code]);

        _open.Text = Loc.T("브라우저에서 열기", "Open in browser");
        _open.Location = new Point(26, 230);
        _open.Enabled = false;
        var cancel = UiTheme.Button(Loc.T("취소", "Cancel"));
        cancel.Location = new Point(_open.Right + 8, 230);

        body.Controls.AddRange([title, _status, codeBox, _open, cancel]);
        // Order matters for docking: the header, added last, is docked first at the top, and the
        // filled body takes what remains instead of sitting under it.
        Controls.Add(body);
        Controls.Add(header);
        _status.Text = Loc.T("연결 코드를 받는 중…", "Getting a link code…");

        _open.Click += (_, _) => { if (_url != null) Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true }); };
        cancel.Click += (_, _) => Close();
        FormClosed += (_, _) => _cts.Cancel();

        Shown += async (_, _) =>
        {
            var result = await DeviceLinker.LinkAsync(settings, home, c =>
            {
                // BeginInvoke posts these updates to the UI thread, whatever thread the callback
                // runs on.
                BeginInvoke(() =>
                {
                    _url = c.VerificationUriComplete;
                    _code.Text = c.UserCode;
                    _status.Text = Loc.T("브라우저에서 코드를 확인하고 동의 항목을 선택하세요. 승인되면 이 창이 자동으로 닫힙니다.",
                                         "Confirm this code in your browser and choose what to agree to. This window closes when approved.");
                    _open.Enabled = true;
                    Process.Start(new ProcessStartInfo(_url) { UseShellExecute = true });
                });
            }, _cts.Token);
            // A closed form leaves Result null and its controls untouched.
            if (_cts.IsCancellationRequested) return;
            // Set on failure too, so the caller can read the message.
            Result = result;
            if (result.Success)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                _status.Text = result.Message ?? Loc.T("연결하지 못했습니다.", "Could not link.");
                _code.Text = "—";
                _open.Enabled = false;
            }
        };
    }
}
