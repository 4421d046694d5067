using System.Windows.Media;

namespace WelsaNo;

/// <summary>The app's name, its UI font and the texts built from the strings.</summary>
public static class Lang
{
    public const string AppName = "MoCapture";

    /// <summary>Segoe UI for Latin text, Malgun Gothic for the glyphs it lacks.</summary>
    public static FontFamily UiFont => new("Segoe UI, Malgun Gothic");

    /// <summary>"1 capture" or "N captures".</summary>
    public static string Captures(int count)
        => count == 1 ? Strings.Count_CaptureOne : string.Format(Strings.Count_CaptureMany, count);
}
