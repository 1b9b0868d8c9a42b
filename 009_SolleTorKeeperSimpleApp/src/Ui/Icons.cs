/*
 * Builds small stroked line icons as WinUI elements from path geometry strings. Each public method
 * hands a geometry string to Build; some strings join a shared shield fragment with a second
 * fragment. Build parses that string into a fresh Path through XamlReader, styles its stroke, and
 * wraps it in a square Viewbox. Every call returns new elements, so the same icon can be placed in
 * several parents.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

namespace SolleTor.Keeper.SimpleApp.Ui;

public static class Icons
{
    /// <summary>
    /// These fragments make up the composite icons below.
    /// </summary>
    private const string ShieldBody = "M12 3l7 3v6c0 4.4-3 7.6-7 9-4-1.4-7-4.6-7-9V6l7-3z";
    private const string CheckMark = "M9 12l2 2 4-4";
    private const string LockBody = "M9.2 10 L14.8 10 L14.8 14.8 L9.2 14.8 Z M10.2 10 V8.8 a1.8 1.8 0 0 1 3.6 0 V10";
    private const string Bang = "M12 8.5 L12 13.2 M12 15.8 L12 16.2";

    public static Viewbox ShieldCheck(Brush stroke, double size) =>
        Build(ShieldBody + " " + CheckMark, stroke, size);
    public static Viewbox ShieldLock(Brush stroke, double size) =>
        Build(ShieldBody + " " + LockBody, stroke, size);
    public static Viewbox ShieldWarn(Brush stroke, double size) =>
        Build(ShieldBody + " " + Bang, stroke, size);

    public static Viewbox ShieldOutline(Brush stroke, double size) =>
        Build(ShieldBody, stroke, size);

    public static Viewbox LockOutline(Brush stroke, double size) =>
        Build("M7 11 H17 V19 H7 Z M9 11 V8 a3 3 0 0 1 6 0 V11", stroke, size);

    public static Viewbox SignInArrow(Brush stroke, double size) =>
        Build("M11 4 H18 V20 H11 M4 12 H14 M10 8 L14 12 L10 16", stroke, size);

    public static Viewbox ClockOutline(Brush stroke, double size) =>
        Build("M12 4 A8 8 0 1 0 12 20 A8 8 0 1 0 12 4 M12 8 V12 L15 14", stroke, size);

    public static Viewbox PersonOutline(Brush stroke, double size) =>
        Build("M12 5 A3 3 0 1 0 12 11 A3 3 0 1 0 12 5 M6 19 C6 15.5 8.5 14 12 14 C15.5 14 18 15.5 18 19", stroke, size);

    public static Viewbox CheckOnly(Brush stroke, double size) =>
        Build("M5 12.5 L10 17.5 L19 7.5", stroke, size);

    private static Viewbox Build(string data, Brush stroke, double size)
    {
        // The geometry is placed inside a Data attribute of XAML markup, so it must not contain
        // quotes or other characters that XML would need escaped.
        var path = (Microsoft.UI.Xaml.Shapes.Path)XamlReader.Load(
            $"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"{data}\" />");
        path.Stroke = stroke;
        // The Viewbox scales the whole Path, so this stroke width grows and shrinks in proportion
        // with size.
        path.StrokeThickness = 1.8;
        path.StrokeLineJoin = PenLineJoin.Round;
        path.StrokeStartLineCap = PenLineCap.Round;
        path.StrokeEndLineCap = PenLineCap.Round;
        // Uniform stretch keeps the icon's aspect ratio while it fills the square Viewbox set to
        // size by size.
        path.Stretch = Stretch.Uniform;
        return new Viewbox
        {
            Width = size,
            Height = size,
            Child = path,
        };
    }
}
