namespace Stairs;

using System.Drawing;
using System.Windows.Forms;

/// <summary>Shows a stored infill's drawing scaled to fit, or a message in its place.</summary>
internal sealed class InfillLibraryPreviewControl : Control
{
    private StoredInfillFile? definition;
    private string message = "";

    public InfillLibraryPreviewControl()
    {
        DoubleBuffered = true;
        BackColor = Color.White;
        SetStyle(ControlStyles.ResizeRedraw, true);
    }


    public void FillText(string text)
    {
        definition = null; message = text ?? "";
        Invalidate();
    }

    public void ShowDefinition(StoredInfillFile value)
    {
        definition = value; message = "";
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.Clear(BackColor);
        if (definition == null)
        {
            TextRenderer.DrawText(e.Graphics, message, Font, ClientRectangle, Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        // One scale for both axes inside a 12 px margin; Y is flipped because screen Y grows
        // downwards. A flat drawing (zero width or height) is scaled by its other side.
        const float margin = 12;
        float scale = (float)Math.Min(definition.Width > 0 ? (Width - 2 * margin) / definition.Width : double.MaxValue, definition.Height > 0 ? (Height - 2 * margin) / definition.Height : double.MaxValue);
        float left = (float)((Width - definition.Width * scale) / 2), bottom = (float)((Height + definition.Height * scale) / 2);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        foreach (var outline in definition.Outlines)
            e.Graphics.DrawLines(Pens.SteelBlue, outline.Select(p => new PointF(left + (float)((p.X - definition.MinX) * scale), bottom - (float)((p.Y - definition.MinY) * scale))).ToArray());
    }
}
