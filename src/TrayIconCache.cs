/*
 * The tray icons, drawn once at run time as coloured discs: grey for Idle, green for Ready, blue
 * for Running and red for Error, plus a dim red for the other phase of the Error blink.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal sealed class TrayIconCache : IDisposable
{
    private readonly Icon _idle = Draw(Color.FromArgb(140, 140, 140));
    private readonly Icon _ready = Draw(Color.FromArgb(40, 160, 70));
    private readonly Icon _running = Draw(Color.FromArgb(40, 110, 210));

    public Icon Red { get; } = Draw(Color.FromArgb(215, 40, 40));

    public Icon RedDim { get; } = Draw(Color.FromArgb(110, 45, 45));

    public Icon GetIcon(BackupState state)
    {
        switch (state)
        {
            case BackupState.Ready: return _ready;
            case BackupState.Running: return _running;
            case BackupState.Error: return Red;
            default: return _idle;
        }
    }

    private static Icon Draw(Color color)
    {
        using var bmp = new Bitmap(32, 32);
        using (Graphics g = Graphics.FromImage(bmp))
        using (var brush = new SolidBrush(color))
        using (var pen = new Pen(Color.White, 2f))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(brush, 2, 2, 28, 28);
            g.DrawEllipse(pen, 2, 2, 28, 28);
        }
        return Icon.FromHandle(bmp.GetHicon());
    }

    public void Dispose()
    {
        foreach (Icon icon in new[] { _idle, _ready, _running, Red, RedDim })
        {
            icon.Dispose();
        }
    }
}
