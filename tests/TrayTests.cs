/*
 * Drives the tray icon, the link window and the settings window in-process, against a loopback
 * HTTP server or a FakeApi. Tests find controls by walking the control tree with All<T>. They
 * reach private tray members through reflection. Because the windows update themselves after
 * server replies arrive, each test pumps window messages with PumpUntil until the expected text or
 * state shows. Dispose closes any forms a test left open, then removes the test home.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Syrinor.Uploader.Core.Net;
using Syrinor.Uploader.Core.Service;
using Syrinor.Uploader.Core.Storage;
using Syrinor.Uploader.Tray;

namespace Syrinor.Uploader.Tests;

public class TrayTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own linked home.
    /// </summary>
    readonly TestHome _t = new(linked: true);

    public void Dispose()
    {
        // The open forms are copied to a list first, because disposing a form removes it from
        // Application.OpenForms while the loop would still be enumerating it.
        foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose();
        _t.Dispose();
    }

    /// <summary>
    /// Depth-first and leaving out root itself, with each control ahead of its children, in
    /// Controls order. Tests pick switches by position in this order (first, last, [4], [5]), so
    /// moving controls in a form changes which switch they get.
    /// </summary>
    static IEnumerable<T> All<T>(Control root) where T : Control
        => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Array.Empty<T>()).Concat(All<T>(c)));

    /// <summary>Runs the window messages until the condition holds.</summary>
    static void PumpUntil(Func<bool> done)
    {
        // Twenty seconds bounds every wait, so a state that never arrives fails the assertion
        // instead of hanging the run.
        var end = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            // DoEvents lets queued work on this UI thread run; the short sleep keeps the loop from
            // spinning at full speed.
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    [Fact]
    public void Tray_Starts_ShowsItselfToASecondLaunch_Unlinks_AndCountsPendingWhenOpened()
    {
        // /api/me returns the display name with the consent bits; every other path returns the
        // bits alone.
        using var server = new LoopbackServer((path, _) => path == "/api/me"
            ? (200, "{\"displayName\":\"Raynor\",\"consent\":{\"c1\":true,\"c2\":false,\"c3\":false}}")
            : (200, "{\"c1\":true,\"c2\":false,\"c3\":false}"));
        Environment.SetEnvironmentVariable("SYRINOR_SERVER_URL", server.Url);
        _t.Multiplayer();
        using var tray = new TrayContext(firstRun: false);
        // The icon is held in a private field, so reflection is the only way to reach its context
        // menu.
        var icon = (NotifyIcon)typeof(TrayContext).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
        var menu = icon.ContextMenuStrip!.Items.Cast<ToolStripItem>().ToList();
        ToolStripItem Item(string text) => menu.First(i => i.Text == text);

        // The name arrives only after the server reply, so the test waits for it before checking
        // the exact header text.
        PumpUntil(() => menu[0].Text.Contains("Raynor"));
        Assert.Equal("Watching for replays · Raynor", menu[0].Text);
        // While linked, "Link account" is hidden and "Unlink" is shown.
        Assert.Equal((false, true), (Item("Link account").Available, Item("Unlink").Available));

        tray.ShowFromAnotherLaunch();
        PumpUntil(() => Application.OpenForms.OfType<SettingsForm>().Any());
        // In the settings window the last switch in tree order is the pause switch.
        var pause = All<SyrinorSwitch>(Application.OpenForms.OfType<SettingsForm>().Single()).Last();
        pause.Checked = true;
        PumpUntil(() => menu[0].Text == "Paused · Raynor");
        // Turning pause back off means the later menu checks see the unpaused text.
        pause.Checked = false;

        // Unlink takes effect at once: the header, the menu items and the stored token are checked
        // without pumping.
        Item("Unlink").PerformClick();
        Assert.Equal("Account not linked", menu[0].Text);
        Assert.Equal((true, false), (Item("Link account").Available, Item("Unlink").Available));
        Assert.Null(new TokenStore(_t.Home).Load());

        // A replay that waits for a link changes no state: the count shows when the icon is pressed.
        File.WriteAllBytes(Path.Combine(_t.Multiplayer(), "new.SC2Replay"), UploadServiceTests.SyrinorReplay);
        // OnMouseDown is protected, so it is invoked through reflection to simulate a right click.
        // The loop keeps pressing until the new replay has been seen and counted.
        var mouseDown = typeof(NotifyIcon).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
        PumpUntil(() =>
        {
            mouseDown.Invoke(icon, [new MouseEventArgs(MouseButtons.Right, 1, 0, 0, 0)]);
            return menu[0].Text == "Account not linked · 1 pending";
        });
        Item("Quit").PerformClick();
        // Quitting comes first; then the log must hold the start line naming the Multiplayer
        // folder.
        Assert.Contains("started; folders: " + _t.Multiplayer(), File.ReadAllText(_t.Home.LogFile));
    }

    [Fact]
    public void LinkWindow_ShowsTheCode_ClosesWithOkOnApproval_AndStoresTheToken()
    {
        new TokenStore(_t.Home).Clear();
        // The device-code request returns LinkingTests.CodeJson, and every other request returns a
        // token at once, so the first poll counts as approval.
        using var server = new LoopbackServer((path, _) => path == "/api/auth/device-code"
            ? (200, LinkingTests.CodeJson)
            : (200, "{\"access_token\":\"tok-5\"}"));
        using var form = new LinkForm(new Settings { ServerUrl = server.Url }, _t.Home);
        // If approval never comes, this timer closes the dialog after 30 seconds. ShowDialog then
        // returns Cancel rather than OK, and the test fails instead of blocking.
        using var guard = new System.Windows.Forms.Timer { Interval = 30000, Enabled = true };
        guard.Tick += (_, _) => form.Close();

        Assert.Equal(DialogResult.OK, form.ShowDialog());
        // The form is closed but not yet disposed, so its labels can still be read.
        Assert.Contains(All<Label>(form), l => l.Text == "WXYZ-1234");
        Assert.True(form.Result!.Success);
        Assert.Equal("tok-5", new TokenStore(_t.Home).Load());
    }

    [Fact]
    public void SharingPage_ShowsTheServersBits_AndFlippingC1_SendsThemAll()
    {
        // GET returns c1 off and c2 on. PUT echoes the three bits the flip should send.
        var api = new FakeApi(req => FakeApi.Json(200, req.Method == HttpMethod.Put
            ? "{\"c1\":true,\"c2\":true,\"c3\":false}"
            : "{\"c1\":false,\"c2\":true,\"c3\":false}"));
        using var svc = new UploadService(_t.Home, token => new ApiClient("http://syrinor.test", token, api));
        using var form = new SettingsForm(svc, "");
        var switches = All<SyrinorSwitch>(form).ToList();

        form.Show();
        // The first switch stays disabled until the consent reply has loaded.
        PumpUntil(() => switches[0].Enabled);
        Assert.Equal([false, true, false], switches.Take(3).Select(s => s.Checked));

        switches[0].Checked = true;
        // After the flip the switch is disabled until the PUT reply arrives. The last request must
        // carry all three bits, with c2 still on from the server.
        PumpUntil(() => switches[0].Enabled);
        Assert.Equal(("PUT", "{\"c1\":true,\"c2\":true,\"c3\":false}"), api.Requests.Select(r => (r.Method, r.Body)).Last());
    }

    [Fact]
    public void ProgramPage_StartsWithWindows_AndPausesUploading()
    {
        _t.Multiplayer();
        using var svc = new UploadService(_t.Home);
        using var form = new SettingsForm(svc, "");
        var switches = All<SyrinorSwitch>(form).ToList();
        var (autostart, paused) = (switches[4], switches[5]);

        // Turning the switch on writes the quoted executable path under the current user's Run
        // key. Turning it off again removes the autostart, so the test does not leave it behind.
        autostart.Checked = true;
        using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            Assert.Equal($"\"{Application.ExecutablePath}\"", run!.GetValue("SYRINOR Uploader"));
        Assert.True(TrayContext.IsAutostart());
        autostart.Checked = false;
        Assert.False(TrayContext.IsAutostart());

        // Pause changes the service state and is also saved to the settings file.
        paused.Checked = true;
        Assert.Equal(ServiceState.Paused, svc.State);
        Assert.True(Settings.Load(_t.Home).Paused);
        paused.Checked = false;
        Assert.Equal(ServiceState.Watching, svc.State);
    }

    [Fact]
    public void SnapshotMode_PaintsEachWindowWithItsControls()
    {
        var dir = Path.Combine(_t.Dir, "shots");

        UiSnapshot.Run(dir);

        Assert.Equal(["link.png", "settings-folders.png", "settings-program.png", "settings-sharing.png"],
            Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f));
        foreach (var file in Directory.GetFiles(dir))
        {
            using var picture = new Bitmap(file);
            // Every fifth pixel in each direction is sampled. For example, a 400×300 image gives
            // 80×60 = 4800 samples. More than 20 distinct colours shows that controls were
            // painted, not a blank window.
            var colours = Enumerable.Range(0, picture.Width / 5)
                .SelectMany(x => Enumerable.Range(0, picture.Height / 5).Select(y => picture.GetPixel(x * 5, y * 5)))
                .Distinct().Count();
            Assert.True(colours > 20, $"{file} shows {colours} colours");
        }
    }
}
