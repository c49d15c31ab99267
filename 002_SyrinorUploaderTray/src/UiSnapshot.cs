using System.Drawing.Imaging;
using Syrinor.Uploader.Core.Service;
using Syrinor.Uploader.Core.Storage;

namespace Syrinor.Uploader.Tray;

/// <summary>
/// SYRINOR_UI_SNAPSHOT mode: pictures of the windows, taken without a message loop, so no window's
/// Shown handler (and no network call) runs.
/// </summary>
static class UiSnapshot
{
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var home = new UploaderHome();
        using var svc = new UploadService(home);
        using var updater = new AppUpdater(svc.Settings.EffectiveUpdateUrl, svc.Note);
        using (var settings = new SettingsForm(svc, TrayContext.UpdateStatus(updater)))
        {
            var host = Host(settings);
            string[] names = ["settings-sharing", "settings-folders", "settings-program"];
            for (var page = 0; page < names.Length; page++)
            {
                settings.SelectSnapshotPage(page);
                Save(host, Path.Combine(folder, names[page] + ".png"));
            }
        }
        using (var link = new LinkForm(svc.Settings, home))
            Save(Host(link), Path.Combine(folder, "link.png"));
    }

    /// <summary>
    /// Under Mono every control of a form that isn't shown reads as invisible, and showing a form
    /// runs its Shown handler at once: the form's controls move to a plain panel of its size.
    /// </summary>
    static Panel Host(Form form)
    {
        var host = new Panel { Size = form.ClientSize, BackColor = form.BackColor, ForeColor = form.ForeColor, Font = form.Font };
        host.Controls.AddRange(form.Controls.Cast<Control>().ToArray());
        return host;
    }

    static void Save(Control host, string path)
    {
        using var picture = new Bitmap(host.Width, host.Height);
        using (var g = Graphics.FromImage(picture))
            Draw(host, g, new Rectangle(Point.Empty, host.Size), Point.Empty);
        picture.Save(path, ImageFormat.Png);
    }

    /// <summary>
    /// Mono's DrawToBitmap paints a control without its children, so each visible child is painted
    /// in turn, back to front, clipped to its parent.
    /// </summary>
    static void Draw(Control control, Graphics g, Rectangle clip, Point at)
    {
        if (!control.Visible || control.Width <= 0 || control.Height <= 0) return;
        using (var image = new Bitmap(control.Width, control.Height))
        {
            control.DrawToBitmap(image, new Rectangle(Point.Empty, control.Size));
            g.SetClip(clip);
            g.DrawImage(image, at);
        }
        var inner = Rectangle.Intersect(clip, new Rectangle(at, control.Size));
        for (var i = control.Controls.Count - 1; i >= 0; i--)
        {
            var child = control.Controls[i];
            Draw(child, g, inner, new Point(at.X + child.Left, at.Y + child.Top));
        }
    }
}
