/*
 * Defines the editable annotations drawn over an image: rectangles and ellipses, lines and arrows,
 * freehand pen and highlighter strokes, text, and numbered pins. Each subclass keeps its geometry
 * in plain properties and creates one WPF element lazily through Element. Refresh copies colour,
 * thickness and geometry onto that element and positions it on a Canvas, so callers must call
 * Refresh after any change. Bounds, HitTest, Move and ResizeTo work only on the stored geometry.
 * Clone returns an independent copy, and the copy still needs its own Refresh.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WelsaNo.UI.Editing;

/// <summary>
/// 주석 하나. Build로 만든 WPF 요소(Element)는 한 번만 만들고,
/// 위치·모양은 Refresh로 반영한다.
/// </summary>
public abstract class Annotation
{
    private UIElement? _element;

    public Color Color { get; set; } = Colors.Red;
    public double Thickness { get; set; } = 4;

    /// <summary>
    /// Build runs on the first read only, and later reads return the same element. Refresh
    /// therefore updates that element instead of replacing it.
    /// </summary>
    public UIElement Element => _element ??= Build();

    /// <summary>
    /// Each read creates a new brush from the current Color, so a Refresh picks up a changed
    /// colour.
    /// </summary>
    protected Brush Stroke => new SolidColorBrush(Color);

    protected abstract UIElement Build();
    public abstract void Refresh();
    public abstract Rect Bounds { get; }
    public abstract void Move(Vector delta);
    /// <summary>경계 상자에 맞춰 조정한다(핸들 드래그).</summary>
    public virtual void ResizeTo(Rect bounds) { }
    public virtual bool Resizable => true;

    public virtual bool HitTest(Point p)
    {
        var b = Bounds;
        // The margin is at least 4 on each side. Thickness 2 inflates by 4, and Thickness 10
        // inflates by 10.
        b.Inflate(Math.Max(4, Thickness), Math.Max(4, Thickness));
        return b.Contains(p);
    }

    public abstract Annotation Clone();

    /// <summary>
    /// Only Color and Thickness are copied here. Each Clone override copies its own fields and does
    /// not copy the built element.
    /// </summary>
    protected void CopyBaseTo(Annotation other)
    {
        other.Color = Color;
        other.Thickness = Thickness;
    }

    /// <summary>
    /// Any two opposite corners give the same rectangle. For example, (10,20) and (4,5) give X 4, Y
    /// 5, W 6, H 15.
    /// </summary>
    protected static Rect RectOf(Point a, Point b)
        => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    /// <summary>point를 from 사각형에서의 상대 위치 그대로 to 사각형 안에 놓는다.</summary>
    protected static Point MapPoint(Point p, Rect from, Rect to)
    {
        // A source narrower or lower than 0.001 maps to the middle of the target. For example, p.X
        // 15 in a source at X 10 with width 10 gives u 0.5, and a target at X 100 with width 40
        // then gives 120.
        var u = from.Width > 0.001 ? (p.X - from.X) / from.Width : 0.5;
        var v = from.Height > 0.001 ? (p.Y - from.Y) / from.Height : 0.5;
        return new Point(to.X + u * to.Width, to.Y + v * to.Height);
    }

    /// <summary>선 굵기만큼 안쪽으로 들여쓴 사각형(1 미만으로는 내리지 않음).</summary>
    protected static Rect Shrink(Rect r, double by)
    {
        // Never below 1, so a box smaller than twice the inset still gives a positive target. The
        // target stays centred in the box, so a flat line's Bounds map it back onto itself.
        var w = Math.Max(1, r.Width - by * 2);
        // For r (0,0,10,10) with by 4, w and h are 2 and the box starts at (4,4). With by 6, w and
        // h are 1 and the box starts at (4.5,4.5).
        var h = Math.Max(1, r.Height - by * 2);
        return new Rect(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
    }
}

/// <summary>사각형·타원.</summary>
public sealed class ShapeAnnotation : Annotation
{
    public bool Ellipse { get; init; }
    public Point A { get; set; }
    public Point B { get; set; }

    protected override UIElement Build()
    {
        // Ellipse is init-only and Build runs once, so the element type never changes after
        // construction.
        Shape s = Ellipse ? new System.Windows.Shapes.Ellipse() : new System.Windows.Shapes.Rectangle();
        s.Fill = null;
        s.SnapsToDevicePixels = true;
        return s;
    }

    public override void Refresh()
    {
        var s = (Shape)Element;
        var r = RectOf(A, B);
        s.Stroke = Stroke;
        s.StrokeThickness = Thickness;
        s.Width = r.Width;
        s.Height = r.Height;
        Canvas.SetLeft(s, r.X);
        Canvas.SetTop(s, r.Y);
    }

    /// <summary>
    /// Unlike LineAnnotation, these Bounds are not inflated by the stroke thickness.
    /// </summary>
    public override Rect Bounds => RectOf(A, B);

    public override void Move(Vector d)
    {
        A += d;
        B += d;
    }

    /// <summary>
    /// A becomes the top-left corner and B the bottom-right, so the direction in which the shape
    /// was first dragged is not kept.
    /// </summary>
    public override void ResizeTo(Rect bounds)
    {
        A = new Point(bounds.Left, bounds.Top);
        B = new Point(bounds.Right, bounds.Bottom);
    }

    public override Annotation Clone()
    {
        var copy = new ShapeAnnotation { Ellipse = Ellipse, A = A, B = B };
        CopyBaseTo(copy);
        return copy;
    }
}

/// <summary>직선·화살표. 화살표는 끝단에 계산된 삼각형 화살 촉을 붙인다.</summary>
public sealed class LineAnnotation : Annotation
{
    public bool Arrow { get; init; }
    public Point A { get; set; }
    public Point B { get; set; }

    protected override UIElement Build()
        => new System.Windows.Shapes.Path { SnapsToDevicePixels = true };

    /// <summary>직선은 양 끝 둥근 캡, 화살표는 시작 둥근 캡 + 끝에서 닫는 삼각형 화살 촉으로 그린다.</summary>
    public override void Refresh()
    {
        var s = (System.Windows.Shapes.Path)Element;
        s.Stroke = Stroke;
        // The fill only affects the closed head triangle, because the shaft LineGeometry encloses
        // no area.
        s.Fill = Arrow ? Stroke : null;
        s.StrokeThickness = Thickness;
        s.StrokeStartLineCap = PenLineCap.Round;
        s.StrokeEndLineCap = Arrow ? PenLineCap.Flat : PenLineCap.Round;

        var g = new GeometryGroup();
        if (!Arrow)
        {
            g.Children.Add(new LineGeometry(A, B));
        }
        else
        {
            // The head length is at least 8. Thickness 4 gives 12.8.
            var head = Math.Max(8, Thickness * 3.2);
            var dir = B - A;
            var len = dir.Length;
            // A zero-length line falls back to pointing right, so a head is still drawn at B.
            if (len < 0.01) dir = new Vector(1, 0);
            else dir /= len;
            var side = new Vector(-dir.Y, dir.X);
            var tip = B;
            var baseCenter = B - dir * head;
            // The shaft stops a quarter of the way into the head, so its flat end sits under the
            // filled triangle. With A (0,0), B (100,0) and head 12.8, the shaft ends at 90.4 and
            // the base spans y ±5.76 at x 87.2.
            g.Children.Add(new LineGeometry(A, baseCenter + dir * (head * .25)));
            var fig = new PathFigure { StartPoint = tip, IsClosed = true, IsFilled = true };
            fig.Segments.Add(new LineSegment(baseCenter + side * (head * .45), true));
            fig.Segments.Add(new LineSegment(baseCenter - side * (head * .45), true));
            var pg = new PathGeometry();
            pg.Figures.Add(fig);
            g.Children.Add(pg);
        }
        s.Data = g;
    }

    public override Rect Bounds
    {
        get
        {
            var r = RectOf(A, B);
            // The box is inflated by the full Thickness on every side. ResizeTo shrinks by the
            // same amount.
            r.Inflate(Thickness, Thickness);
            return r;
        }
    }

    public override bool HitTest(Point p)
    {
        // 선분까지의 거리 기반 판정(바운딩 박스보다 대각선 위에 정확하다).
        var ab = B - A;
        var len2 = ab.LengthSquared;
        // t is the projection of p onto AB, clamped to the segment. A line shorter than about 0.1
        // uses A alone.
        var t = len2 < .01 ? 0 : Math.Clamp((p - A) * ab / len2, 0, 1);
        var closest = A + ab * t;
        return (p - closest).Length <= Math.Max(6, Thickness * 1.5);
    }

    public override void Move(Vector d) { A += d; B += d; }

    public override void ResizeTo(Rect bounds)
    {
        var from = RectOf(A, B);
        // The endpoints are the corners of from and map to the corners of to. After resizing,
        // RectOf(A, B) inflated by Thickness equals the handle box whenever that box is wider and
        // taller than 2×Thickness. A flat line has a zero-size side, which maps to the middle of
        // the target.
        var to = Shrink(bounds, Thickness);
        A = MapPoint(A, from, to);
        B = MapPoint(B, from, to);
    }

    public override Annotation Clone()
    {
        var copy = new LineAnnotation { Arrow = Arrow, A = A, B = B };
        CopyBaseTo(copy);
        return copy;
    }
}

/// <summary>펜·형광펜(자유 곡선).</summary>
public sealed class StrokeAnnotation : Annotation
{
    public bool Highlighter { get; init; }
    /// <summary>
    /// Refresh copies this list into a new PointCollection, so edits made directly to it appear
    /// only after the next Refresh.
    /// </summary>
    public List<Point> Points { get; set; } = [];

    protected override UIElement Build() => new Polyline();

    public override void Refresh()
    {
        var s = (Polyline)Element;
        s.Stroke = Stroke;
        s.StrokeThickness = Thickness;
        // The highlighter is drawn at half opacity with flat caps. The pen is drawn opaque with
        // round caps.
        s.Opacity = Highlighter ? 0.5 : 1;
        s.StrokeLineJoin = PenLineJoin.Round;
        s.StrokeStartLineCap = s.StrokeEndLineCap = Highlighter ? PenLineCap.Flat : PenLineCap.Round;
        s.Points = new PointCollection(Points);
        // The points are absolute canvas coordinates, so the polyline is anchored at the origin.
        Canvas.SetLeft(s, 0);
        Canvas.SetTop(s, 0);
    }

    public override Rect Bounds
    {
        get
        {
            // A stroke with no points has Rect.Empty bounds, and ResizeTo does nothing for it.
            if (Points.Count == 0) return Rect.Empty;
            var minX = Points.Min(p => p.X);
            var maxX = Points.Max(p => p.X);
            var minY = Points.Min(p => p.Y);
            var maxY = Points.Max(p => p.Y);
            var r = new Rect(minX, minY, maxX - minX, maxY - minY);
            // Half the thickness is added on each side, the width the stroke reaches beyond its
            // points. ResizeTo shrinks by the same half.
            r.Inflate(Thickness / 2, Thickness / 2);
            return r;
        }
    }

    public override bool HitTest(Point p)
    {
        var limit = Math.Max(6, Thickness);
        // Only the stored points are tested, each within max(6, Thickness) of p.
        return Points.Any(q => (q - p).Length <= limit);
    }

    public override void Move(Vector d)
    {
        for (var i = 0; i < Points.Count; i++) Points[i] += d;
    }

    public override void ResizeTo(Rect bounds)
    {
        if (Points.Count == 0) return;
        var minX = Points.Min(p => p.X);
        var maxX = Points.Max(p => p.X);
        var minY = Points.Min(p => p.Y);
        var maxY = Points.Max(p => p.Y);
        var from = new Rect(minX, minY, maxX - minX, maxY - minY);
        var to = Shrink(bounds, Thickness / 2);

        for (var i = 0; i < Points.Count; i++)
            Points[i] = MapPoint(Points[i], from, to);
    }

    public override Annotation Clone()
    {
        var copy = new StrokeAnnotation
        {
            Highlighter = Highlighter,
            Points = new List<Point>(Points)
        };
        CopyBaseTo(copy);
        return copy;
    }

    /// <summary>펜 스트로크의 점을 더글라스-패커 방식으로 솎아낸다(허용 오차 = 화면 px).</summary>
    public void Simplify(double tolerance = 1.0)
    {
        if (Points.Count < 3) return;
        var keep = new bool[Points.Count];
        // The first and last points are always kept. The recursion marks which interior points
        // survive.
        keep[0] = keep[^1] = true;
        Simplify(0, Points.Count - 1, tolerance, keep);
        // Points is replaced with a new list in the original order, holding only the marked
        // points.
        Points = [.. Points.Where((_, i) => keep[i])];
    }

    private void Simplify(int first, int last, double tolerance, bool[] keep)
    {
        // A span with no interior points has nothing to drop.
        if (last <= first + 1) return;
        var a = Points[first];
        var ab = Points[last] - a;
        var len = ab.Length;
        var maxDist = -1.0;
        var worst = first;
        for (var i = first + 1; i < last; i++)
        {
            var v = Points[i] - a;
            // 선분까지의 직각 거리(외적의 크기를 길이로 나눈 값).
            var d = len < .01 ? v.Length : Math.Abs(v.X * ab.Y - v.Y * ab.X) / len;
            if (d > maxDist) { maxDist = d; worst = i; }
        }
        // If every interior point lies within tolerance, all of them are dropped for this span.
        if (maxDist <= tolerance) return;
        keep[worst] = true;
        // Both halves share the worst point as an endpoint, and it is already marked as kept.
        Simplify(first, worst, tolerance, keep);
        Simplify(worst, last, tolerance, keep);
    }
}

/// <summary>글자. 왼쪽 위 모서리가 Position.</summary>
public sealed class TextAnnotation : Annotation
{
    public Point Position { get; set; }
    public string Text { get; set; } = "";
    public double FontSize { get; set; } = 20;
    public bool Plate { get; set; }

    protected override UIElement Build()
    {
        var border = new Border();
        border.Child = new TextBlock();
        return border;
    }

    public override void Refresh()
    {
        var border = (Border)Element;
        var tb = (TextBlock)border.Child;
        tb.Text = Text;
        tb.FontSize = FontSize;
        tb.Foreground = Stroke;
        tb.FontFamily = new FontFamily("Malgun Gothic, Segoe UI");
        // 바탕 표시: 캡처 결과 위에서 글자가 읽히도록 불투명 흰 바탕.
        border.Background = Plate ? Brushes.White : Brushes.Transparent;
        // The plate adds 3 px of padding around the text. Without the plate, the text sits flush
        // at Position.
        border.Padding = new Thickness(Plate ? 3 : 0);
        Canvas.SetLeft(border, Position.X);
        Canvas.SetTop(border, Position.Y);
    }

    public override Rect Bounds
    {
        get
        {
            var element = Element;
            // The measurement reflects the text and font size applied by the last Refresh. When
            // the measured width is zero, as with empty text, a FontSize-sized square is used
            // instead.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var size = element.DesiredSize;
            return new Rect(Position, size.Width > 0 ? size : new Size(FontSize, FontSize));
        }
    }

    public override void Move(Vector d) => Position += d;

    public override void ResizeTo(Rect bounds)
    {
        // 글자는 높이를 글자 크기로 환산해 실제로 키우고, 왼쪽 위 모서리를 박스에 맞춘다.
        var bh = Bounds.Height;
        // Only the height ratio scales the font, and the box width is ignored. For example,
        // FontSize 20, measured height 30 and box height 60 give 40, clamped to the range 6 to
        // 400.
        if (bh > 1 && bounds.Height > 1)
            FontSize = Math.Clamp(FontSize * (bounds.Height / bh), 6, 400);
        Position = new Point(bounds.X, bounds.Y);
    }

    public override Annotation Clone()
    {
        var copy = new TextAnnotation
        {
            Position = Position,
            Text = Text,
            FontSize = FontSize,
            Plate = Plate
        };
        CopyBaseTo(copy);
        return copy;
    }
}

/// <summary>번호 핀. 원 안에 번호를 표시한다.</summary>
public sealed class NumberAnnotation : Annotation
{
    public int Number { get; set; } = 1;
    public Point Center { get; set; }

    /// <summary>
    /// For example, Thickness 4 gives a 32 px circle, and Refresh sets the digit size to 0.55 of
    /// that, which is 17.6.
    /// </summary>
    public double Diameter => 20 + Thickness * 3;

    protected override UIElement Build()
    {
        var border = new Border();
        border.Child = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        return border;
    }

    public override void Refresh()
    {
        var border = (Border)Element;
        var tb = (TextBlock)border.Child;
        var d = Diameter;
        border.Width = border.Height = d;
        border.CornerRadius = new CornerRadius(d / 2);
        border.Background = Stroke;
        // The invariant culture keeps the digits in plain ASCII form regardless of the system
        // locale.
        tb.Text = Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        tb.FontSize = d * 0.55;
        tb.FontFamily = new FontFamily("Segoe UI");
        // The circle is centred on Center, which matches Bounds.
        Canvas.SetLeft(border, Center.X - d / 2);
        Canvas.SetTop(border, Center.Y - d / 2);
    }

    public override Rect Bounds => new(Center.X - Diameter / 2, Center.Y - Diameter / 2, Diameter, Diameter);

    public override void Move(Vector d) => Center += d;

    public override bool Resizable => false; // 번호는 항상 같은 크기의 원이다.

    public override Annotation Clone()
    {
        // Diameter comes from Thickness, which CopyBaseTo copies, so the copy has the same size.
        var copy = new NumberAnnotation { Center = Center, Number = Number };
        CopyBaseTo(copy);
        return copy;
    }
}
