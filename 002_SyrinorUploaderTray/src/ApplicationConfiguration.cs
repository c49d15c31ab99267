namespace Syrinor.Uploader.Tray;

/// <summary>
/// What the .NET 6+ generated ApplicationConfiguration does, for net48: visual styles on and the
/// GDI+ text rendering default off.
/// </summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
