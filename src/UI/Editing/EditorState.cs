using System.Windows.Media.Imaging;

namespace WelsaNo.UI.Editing;

/// <summary>
/// One immutable editor state, as <see cref="UndoStack"/> keeps it: the frozen picture. States
/// that share one raster object share its memory.
/// </summary>
public sealed record EditorState(BitmapSource Raster)
{
    /// <summary>The picture's size in memory: four bytes a pixel.</summary>
    public long RasterBytes => (long)Raster.PixelWidth * Raster.PixelHeight * 4;
}
