using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using ZenriTra.Core;
using ZenriTra.Shell.ViewModels;

namespace ZenriTra.Shell;

/// <summary>
/// Paints a field by its review status: Edited and Accepted have their own colours, the
/// others the colour of their confidence.
/// </summary>
public sealed class FieldStatusToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // An unknown status and a non-status value both fall back to the High colour.
        string key = value is FieldStatus s ? s switch
        {
            FieldStatus.Edited => "Cell.Edited",
            FieldStatus.Accepted => "Cell.Accepted",
            FieldStatus.High => "Cell.High",
            FieldStatus.Medium => "Cell.Medium",
            FieldStatus.Low => "Cell.Low",
            _ => "Cell.High",
        } : "Cell.High";
        // A missing resource or the lack of a running Application gives a transparent brush, not
        // an exception.
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

public sealed class ConfidenceToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unlike the status converter, an unlisted confidence is painted Low, so an unexpected
        // value draws attention; a non-confidence value still gets High.
        string key = value is Confidence c ? c switch
        {
            Confidence.Medium => "Cell.Medium",
            Confidence.High => "Cell.High",
            _ => "Cell.Low",
        } : "Cell.High";
        return Application.Current?.TryFindResource(key) as Brush ?? Brushes.Transparent;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>
/// A field whose extracted value is Arabic is shown right to left.
/// </summary>
public sealed class StringToFlowDirectionConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string s && ArabicText.Contains(s) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>
/// Collapses an empty-state panel when the list it describes has rows in it.
/// </summary>
public sealed class CountToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-int value counts as zero rows.
        bool showWhen = value is int n && n > 0;
        // A parameter of "invert" collapses when the count is non-zero - for a panel that
        // should make room for something else once that something exists.
        if (parameter as string == "invert")
        {
            showWhen = !showWhen;
        }
        return showWhen ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>
/// A non-empty string shows its host element; an empty one (or no value at all) collapses
/// it, so it no longer takes part in layout or hit-testing.
/// </summary>
public sealed class StringToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// A whitespace-only string has length above zero and still shows the element.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is string s && s.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>
/// A bool shows its host element; false collapses it. A parameter of "invert" turns
/// that around.
/// </summary>
public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null or non-bool value is treated as false, so with "invert" it shows the element.
        bool show = value is bool b && b;
        if (parameter as string == "invert")
        {
            show = !show;
        }
        return show ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>
/// Shows a value by the label <see cref="EnumLabels"/> gives it.
/// </summary>
public sealed class EnumLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        EnumLabels.For(value);

    public object ConvertBack(object value, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
