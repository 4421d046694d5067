/*
 * Lists the eleven editing tools an editor can switch between.
 */
namespace WelsaNo.UI.Editing;

public enum ToolKind
{
    Select, Rect, Ellipse, Line, Arrow, Pen, Highlight, Text, Number, Mosaic, Crop,
}
