using System.Drawing.Drawing2D;
using System.Reflection;

namespace FenraVan;

internal static class ThemeAssets
{
    /// <summary>
    /// Loads an image embedded in the exe under its resource name, such as "assets.azrael.png".
    /// </summary>
    internal static Bitmap Bitmap(string name)
    {
        using var stream = Resource(name);
        // Copied so the bitmap does not depend on the stream, which GDI+ would otherwise keep open.
        using var image = new Bitmap(stream);
        return new Bitmap(image);
    }

    internal static Icon Icon()
    {
        using var stream = Resource("assets.omicron.ico");
        return new Icon(stream);
    }

    /// <summary>
    /// A rounded rectangle; the caller disposes it.
    /// </summary>
    internal static GraphicsPath Round(Rectangle bounds, int radius)
    {
        var diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static Stream Resource(string name) =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream(name) ?? throw new InvalidDataException("Missing theme resource: " + name);
}

/// <summary>
/// A button drawn in the card's palette: a dark fill, a gold border and gold text, dimmed when
/// disabled.
/// </summary>
internal sealed class OmicronButton : Button
{
    public OmicronButton()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        Cursor = Cursors.Hand;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Color.FromArgb(24, 23, 22));
        using var path = ThemeAssets.Round(new Rectangle(0, 0, Width - 1, Height - 1), Math.Min(6, Height / 3));
        using var fill = new LinearGradientBrush(ClientRectangle, Color.FromArgb(40, 36, 31), Color.FromArgb(18, 18, 20), 90);
        g.FillPath(fill, path);
        using var border = new Pen(Enabled ? Color.FromArgb(131, 106, 67) : Color.FromArgb(74, 64, 48));
        g.DrawPath(border, path);
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Enabled ? Color.FromArgb(232, 207, 151) : Color.FromArgb(110, 102, 90),
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>
/// A progress bar drawn in the card's palette: a dark track filled in gold up to Value.
/// </summary>
internal sealed class OmicronProgress : Control
{
    private int _value;

    public OmicronProgress()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    public int Minimum { get; set; }
    public int Maximum { get; set; } = 100;

    public int Value
    {
        get => _value;
        set { _value = value; Invalidate(); }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Parent?.BackColor ?? Color.FromArgb(24, 23, 22));
        var radius = Math.Min(6, Height / 2);
        using (var track = ThemeAssets.Round(new Rectangle(0, 0, Width - 1, Height - 1), radius))
        using (var trackBrush = new SolidBrush(Color.FromArgb(17, 18, 20)))
        using (var border = new Pen(Color.FromArgb(74, 64, 48)))
        {
            g.FillPath(trackBrush, track);
            g.DrawPath(border, track);
        }
        var span = Math.Max(1, Maximum - Minimum);
        var filled = (int)((Width - 5L) * Math.Max(0, Math.Min(span, Value - Minimum)) / span);
        if (filled > 2 * radius)
        {
            using var bar = ThemeAssets.Round(new Rectangle(2, 2, filled, Height - 5), radius);
            using var barBrush = new LinearGradientBrush(new Rectangle(0, 0, Width, Height), Color.FromArgb(232, 207, 151), Color.FromArgb(153, 126, 78), 90);
            g.FillPath(barBrush, bar);
        }
    }
}
