using System.Drawing;
using System.Windows.Forms;

internal static class IconUtil
{
    /// <summary>
    /// The icon embedded in the program's exe, or the system's application icon when it has none
    /// or it cannot be read.
    /// </summary>
    public static Icon GetAppIconOrFallback()
    {
        try
        {
            return Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }
}
