// Stand-in for the FontAwesome6 WPF package (icon font controls), which the registry does not serve.
// Only what Solvedex uses: the EFontAwesomeIcon values it names and the ImageAwesome control with its
// Icon and PrimaryColor. It has no icon font: it draws the icon's name in small text.
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.com/icons/fonts", "FontAwesome6")]
[assembly: XmlnsDefinition("http://schemas.fontawesome.com/icons/svg", "FontAwesome6")]

namespace FontAwesome6;

public enum EFontAwesomeIcon
{
    None,
    Solid_Eye,
    Solid_EyeSlash,
    Solid_Filter,
    Solid_CircleQuestion,
    Solid_TriangleExclamation,
    Solid_CircleInfo,
    Solid_ArrowRightArrowLeft,
    Solid_PaperPlane,
    Solid_UserCheck,
    Solid_FileInvoiceDollar,
    Solid_Sitemap,
}

public class ImageAwesome : FrameworkElement
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(EFontAwesomeIcon), typeof(ImageAwesome),
        new FrameworkPropertyMetadata(EFontAwesomeIcon.None, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PrimaryColorProperty = DependencyProperty.Register(
        nameof(PrimaryColor), typeof(Brush), typeof(ImageAwesome),
        new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public EFontAwesomeIcon Icon
    {
        get => (EFontAwesomeIcon)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Brush PrimaryColor
    {
        get => (Brush)GetValue(PrimaryColorProperty);
        set => SetValue(PrimaryColorProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var name = Icon.ToString();
        var text = new FormattedText(name[(name.IndexOf('_') + 1)..], CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 8, PrimaryColor, 1.0);
        drawingContext.DrawText(text, new Point(0, 0));
    }
}
