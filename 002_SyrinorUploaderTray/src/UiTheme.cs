namespace Syrinor.Uploader.Tray;

/// <summary>
/// The dark theme shared by the tray's windows, and the small factories that build its controls.
/// </summary>
static class UiTheme
{
    public static readonly Color Back = Color.FromArgb(13, 22, 28);
    public static readonly Color Surface = Color.FromArgb(19, 33, 41);
    public static readonly Color SurfaceHover = Color.FromArgb(28, 47, 57);
    public static readonly Color Line = Color.FromArgb(41, 64, 75);
    public static readonly Color Text = Color.FromArgb(229, 237, 240);
    public static readonly Color Muted = Color.FromArgb(138, 157, 166);
    public static readonly Color Accent = Color.FromArgb(72, 201, 222);
    public static readonly Color Good = Color.FromArgb(86, 204, 125);

    public static Label Label(string text, float size, Color color, bool bold = false) => new()
    {
        Text = text,
        AutoSize = true,
        UseMnemonic = false,
        ForeColor = color,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular),
    };

    public static Button Button(string text, bool primary = false)
    {
        var button = new Button
        {
            AutoSize = true,
            MinimumSize = new Size(96, 34),
            Padding = new Padding(10, 0, 10, 0),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Accent : Surface,
            ForeColor = primary ? Back : Text,
            Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
        };
        button.FlatAppearance.BorderColor = primary ? Accent : Line;
        button.FlatAppearance.MouseOverBackColor = primary ? ControlPaint.Light(Accent) : SurfaceHover;
        // Sized from its text at once, even before it has a parent, so a caller can place the next
        // control by its Right.
        button.TextChanged += (_, _) => button.Size = button.GetPreferredSize(Size.Empty);
        button.Text = text;
        return button;
    }

    /// <summary>A Surface panel with a Line border.</summary>
    public static Panel Card()
    {
        var card = new Panel { BackColor = Surface };
        card.Paint += (_, e) => ControlPaint.DrawBorder(e.Graphics, card.ClientRectangle, Line, ButtonBorderStyle.Solid);
        return card;
    }

    /// <summary>No logo art ships: the name stands in for it.</summary>
    public static Label Logo(int width, int height) => new()
    {
        Text = "SYRINOR",
        AutoSize = false,
        Size = new Size(width, height),
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Accent,
        BackColor = Color.Transparent,
        Font = new Font("Segoe UI", height * 0.45f, FontStyle.Bold),
    };

    public static Font Mono(float size) => new(FontFamily.GenericMonospace, size, FontStyle.Bold);
}
