/*
 * Carries a WPF BitmapSource with a frame count, an integer height and a free-text note as one
 * immutable value.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;
using DrawingImage = System.Drawing.Image;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;

namespace WelsaNo.Core;

public sealed record ScrollResult(
    BitmapSource Image,
    int Frames,
    int Height,
    string Note);
