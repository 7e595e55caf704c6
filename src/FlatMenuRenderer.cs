/*
 * Draws the tray menu flat in UiTheme's colours: a plain background, a tinted bar under the
 * selected item and a thin border.
 */
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Overrides four of the base renderer's paint steps; everything not overridden here, such as item
/// text and arrows, is still drawn by ToolStripProfessionalRenderer.
/// </summary>
internal sealed class FlatMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Fill for the bar under the selected item; it is private, so only this renderer uses it.
    /// </summary>
    private static readonly Color Highlight = Color.FromArgb(220, 232, 250);

    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
    {
        using var brush = new SolidBrush(UiTheme.MenuBack);
        e.Graphics.FillRectangle(brush, e.AffectedBounds);
    }

    /// <summary>
    /// The image margin gets the same plain fill as the background, so no separate icon column
    /// shows.
    /// </summary>
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) => OnRenderToolStripBackground(e);

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Items that are not selected, and disabled items even under the mouse, get no fill.
        if (!e.Item.Selected || !e.Item.Enabled)
        {
            return;
        }
        using var brush = new SolidBrush(Highlight);
        // Inset by 2 px on each side: an item 200 px wide gets a bar from x = 2 that is 196 px
        // wide.
        e.Graphics.FillRectangle(brush, new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height));
    }

    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
    {
        using var pen = new Pen(UiTheme.Border);
        // DrawRectangle covers width + 1 pixels, so one is taken off: a 150 × 80 strip gets its
        // border on columns 0 and 149 and rows 0 and 79.
        e.Graphics.DrawRectangle(pen, 0, 0, e.AffectedBounds.Width - 1, e.AffectedBounds.Height - 1);
    }
}
