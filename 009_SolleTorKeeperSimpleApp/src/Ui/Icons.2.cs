/*
 * Builds small stroked shield icons from path-data strings and returns each one inside a square
 * Viewbox. Each public method joins the shared shield outline with one inner mark into a single
 * data string. Build parses that string into a Path, applies the caller's brush and fixed rounded
 * stroke styling, and wraps the result at the requested size.
 */
using System.Collections.Concurrent;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace SolleTor.Keeper.SimpleApp.Ui;

public static class Icons
{
    public static Viewbox ShieldCheck(Brush stroke, double size) =>
        Build(ShieldBody + " " + CheckMark, stroke, size);

    public static Viewbox ShieldLock(Brush stroke, double size) =>
        Build(ShieldBody + " " + LockBody, stroke, size);

    public static Viewbox ShieldWarn(Brush stroke, double size) =>
        Build(ShieldBody + " " + Bang, stroke, size);

    const string ShieldBody = "M12 3l7 3v6c0 4.4-3 7.6-7 9-4-1.4-7-4.6-7-9V6l7-3z";
    const string CheckMark = "M9 12l2 2 4-4";
    const string LockBody = "M9.2 10 L14.8 10 L14.8 14.8 L9.2 14.8 Z M10.2 10 V8.8 a1.8 1.8 0 0 1 3.6 0 V10";
    const string Bang = "M12 8.5 L12 13.2 M12 15.8 L12 16.2";

    static Viewbox Build(string data, Brush stroke, double size)
    {
        string xaml =
            $"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"{data}\" />";
        // Path data goes through XamlReader so the XAML parser turns the string into geometry. The
        // cast depends on the markup's root element being a Path.
        Path path = (Path)XamlReader.Load(xaml);
        path.Stroke = stroke;
        path.StrokeThickness = 1.8;
        path.StrokeLineJoin = Microsoft.UI.Xaml.Media.PenLineJoin.Round;
        path.StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round;
        path.StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round;
        path.Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform;
        return new Viewbox { Width = size, Height = size, Child = path };
    }
}
