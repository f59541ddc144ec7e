using System.Windows;
using ZenriTra.Core;
using ZenriTra.Shell.ViewModels;

namespace ZenriTra.Shell;

/// <summary>
/// The schedule generator. A preview dialog: Generate validates and returns the
/// rows; Cancel returns null. The rows land in the open contract's payment table only when
/// the caller applies them, so the user still reviews the table afterwards.
/// </summary>
public partial class GeneratorWindow : Window
{
    /// <summary>
    /// The view model arrives fully built; this dialog only hosts it and reads the rows back on
    /// Generate.
    /// </summary>
    public GeneratorWindow(GeneratorViewModel vm)
    {
        InitializeComponent();
        FlowDirection = UiLanguage.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        DataContext = vm;
    }

    /// <summary>The generated rows, or null when the dialog was cancelled.</summary>
    public IReadOnlyList<PaymentRow>? Result { get; private set; }

    private void OnGenerate(object sender, RoutedEventArgs e)
    {
        // A failed build leaves the dialog open with nothing set, so the user can correct the
        // inputs and try again.
        if (!((GeneratorViewModel)DataContext).TryBuild(out var rows)) return;
        Result = rows;
        DialogResult = true;
    }

    /// <summary>
    /// Setting DialogResult closes a dialog shown with ShowDialog; Result stays null, which is what
    /// the caller checks for.
    /// </summary>
    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
