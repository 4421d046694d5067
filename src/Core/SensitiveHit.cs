/*
 * Holds one text match with its pattern name, WPF bounding rectangle and a settable exclusion
 * flag.
 */
using System.Text.Json;
using System.Windows;

namespace WelsaNo.Core;

public sealed class SensitiveHit
{
    public string PatternName { get; init; } = "";
    public string Text { get; init; } = "";
    public Rect Box { get; set; }
    public bool Excluded { get; set; }
}
