using System.Globalization;

namespace Syrinor.Uploader.Tray;

/// <summary>
/// The tray app's wording, in Korean or English depending on the Windows display language.
/// </summary>
static class Loc
{
    /// <summary>
    /// Read once at startup, so changing the display language takes effect only after a restart.
    /// </summary>
    static readonly bool Ko = CultureInfo.CurrentUICulture.Name.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
    public static string T(string ko, string en) => Ko ? ko : en;
}
