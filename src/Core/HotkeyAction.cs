/*
 * Lists the eight capture actions a hotkey binding can select.
 */
namespace WelsaNo.Core;

public enum HotkeyAction
{
    Region,
    FullScreen,
    ActiveWindow,
    Element,
    RepeatLast,
    Scroll,
    Masked,
    History
}
