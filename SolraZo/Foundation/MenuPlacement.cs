using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;

namespace SolraZo.Foundation;

/// Where menus open: a drop-down under its button, kept on the window's side the button is on; a
/// context menu at the pointer when clicked, and under the focused row when asked for from the
/// keyboard (Shift+F10 or the menu key), where the pointer may be anywhere.
public static class MenuPlacement
{
    /// Gives the menus controls carry themselves, such as a text box's, the same keyboard rule.
    public static void Install(Application application)
    {
        // Tunnel, so the placement is set before the control opens its own menu on the way back up.
        InputElement.ContextRequestedEvent.AddClassHandler<Control>((control, e) =>
        {
            var keyboard = !e.TryGetPosition(control, out _);
            if (control.ContextMenu is { } menu)
            {
                menu.PlacementRect = null;
                menu.Placement = keyboard ? PlacementMode.BottomEdgeAlignedLeft : PlacementMode.Pointer;
            }
            else if (control.ContextFlyout is PopupFlyoutBase flyout)
                flyout.Placement = keyboard ? PlacementMode.BottomEdgeAlignedLeft : PlacementMode.Pointer;
        }, RoutingStrategies.Tunnel);
    }

    /// Opens the menu under the anchor. A button in the right half of its window aligns the menu's
    /// right edge with its own, so the menu doesn't run off the window.
    public static void ShowDropDown(MenuFlyout menu, Control anchor)
    {
        var right = TopLevel.GetTopLevel(anchor) is { } top &&
                    anchor.TranslatePoint(new Point(anchor.Bounds.Width / 2, 0), top) is { } centre &&
                    centre.X > top.Bounds.Width / 2;
        menu.Placement = right ? PlacementMode.BottomEdgeAlignedRight : PlacementMode.BottomEdgeAlignedLeft;
        menu.ShowAt(anchor);
    }

    /// Opens a context menu for the request on target: at the pointer when there is one, otherwise
    /// under keyboardAnchor (in target's coordinates), else under the focused element inside target,
    /// else under target itself.
    public static void OpenContext(ContextMenu menu, Control target, ContextRequestedEventArgs e, Rect? keyboardAnchor = null)
    {
        e.Handled = true;
        menu.Placement = PlacementMode.BottomEdgeAlignedLeft;
        menu.PlacementRect = e.TryGetPosition(target, out var point)
            ? new Rect(point, new Size(1, 1))
            : keyboardAnchor ?? FocusedBounds(target);
        menu.Open(target);
    }

    static Rect? FocusedBounds(Control target)
    {
        if (TopLevel.GetTopLevel(target)?.FocusManager?.GetFocusedElement() is not Visual focused ||
            focused == target || !target.IsVisualAncestorOf(focused))
            return null;
        return focused.TranslatePoint(new Point(), target) is { } p ? new Rect(p, focused.Bounds.Size) : null;
    }
}
