/*
 * Moves a window to the center of its display's work area, using the primary display as a
 * fallback.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace Drametia.Infrastructure;

public static class WindowPlacement
{
    public static void CenterOnScreen(Window window)
    {
        var displayArea = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary);
        var area = displayArea.WorkArea;
        var size = window.AppWindow.Size;

        // A window larger than the work area is clamped to the area's left or top edge.
        var x = area.X + Math.Max(0, (area.Width - size.Width) / 2);
        var y = area.Y + Math.Max(0, (area.Height - size.Height) / 2);

        window.AppWindow.Move(new PointInt32(x, y));
    }
}
