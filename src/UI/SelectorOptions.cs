namespace WelsaNo.UI
{
  /// <summary>幕検出機構の組み合わせを表すオプション。</summary>
  public sealed record SelectorOptions(
    bool ElementOnly,
    bool Magnifier,
    bool UiAutomation,
    string? Hint = null);
}
