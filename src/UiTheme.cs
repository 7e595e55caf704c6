/*
 * Colours and fonts shared by the tray menu and the settings dialog.
 */
using System.Drawing;

/// <summary>
/// The colours are shared static readonly values, while each font method builds a new Font on every
/// call.
/// </summary>
internal static class UiTheme
{
    public static readonly Color WindowBack = Color.FromArgb(240, 243, 248);
    public static readonly Color CardBack = Color.White;
    public static readonly Color HeaderBack = Color.FromArgb(28, 62, 112);
    public static readonly Color MenuBack = Color.FromArgb(250, 251, 253);
    public static readonly Color Border = Color.FromArgb(200, 208, 220);
    public static readonly Color Text = Color.FromArgb(33, 37, 41);
    public static readonly Color LabelText = Color.FromArgb(60, 70, 85);
    public static readonly Color TextMuted = Color.FromArgb(110, 118, 130);
    public static readonly Color Success = Color.FromArgb(40, 140, 70);
    public static readonly Color Danger = Color.FromArgb(200, 45, 45);

    /// <summary>
    /// The caller owns the returned Font and must dispose it; 9.5 points is used when no size is
    /// given.
    /// </summary>
    public static Font FontRegular(float size = 9.5f) => new Font("Segoe UI", size, FontStyle.Regular);

    /// <summary>
    /// Takes no default size, so every caller must pass one.
    /// </summary>
    public static Font FontBold(float size) => new Font("Segoe UI", size, FontStyle.Bold);
}
