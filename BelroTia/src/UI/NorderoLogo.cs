using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelroTia.Shell;

namespace BelroTia.RhinoPlugin.UI;

/// <summary>The Nordero mark, drawn in code: a light gem on a rounded square in the top bar's blue.</summary>
public static class NorderoLogo
{
    // Laid out on a 1 x 1 square, so one drawing serves every size.
    private static readonly Drawing Mark = CreateMark();

    /// <summary>The mark as a size x size bitmap, for a window icon.</summary>
    public static ImageSource Icon(int size)
    {
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.PushTransform(new ScaleTransform(size, size));
            context.DrawDrawing(Mark);
        }
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>The mark as a size x size element, for beside the title.</summary>
    public static FrameworkElement Create(double size) => new Image
    {
        Source = new DrawingImage(Mark),
        Width = size,
        Height = size,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private static Drawing CreateMark()
    {
        // The top bar's selected-tab blue and its tab text colour (ZenveNia's MainWindow), as the shell's theme keeps them.
        var square = new GeometryDrawing(NorderoTheme.Brand, null,
            new RectangleGeometry(new Rect(0, 0, 1, 1), 0.22, 0.22));
        // A cut stone seen from the side: table, crown down to the girdle, pavilion to the culet.
        var gem = new GeometryDrawing(NorderoTheme.SidebarFg, null,
            Geometry.Parse("M 0.34,0.26 L 0.66,0.26 L 0.80,0.42 L 0.50,0.78 L 0.20,0.42 Z"));
        var mark = new DrawingGroup();
        mark.Children.Add(square);
        mark.Children.Add(gem);
        mark.Freeze();
        return mark;
    }
}
