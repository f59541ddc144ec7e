using System.Windows;
using System.Windows.Controls;
using ZenriTra.Shell.ViewModels;
using Microsoft.Win32;

namespace ZenriTra.Shell;

public partial class KeyDatesWindow : Window
{
    public KeyDatesWindow(KeyDatesViewModel vm)
    {
        InitializeComponent();
        FlowDirection = UiLanguage.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        DataContext = vm;

        // The view model asks for a file path through this delegate, so it never opens a file
        // dialog itself.
        vm.PickCalendarPath = PickCalendarPath;
        // Activated fires each time this window comes forward, so edits made in the main window
        // meanwhile are shown here.
        Activated += (_, _) => vm.Refresh();  // pick up a deadline or column just changed
    }

    private string? PickCalendarPath()
    {
        var dlg = new SaveFileDialog
        {
            Title = Strings.KeyDates_SaveCalendar,
            FileName = "key-dates.ics",
            DefaultExt = ".ics",
            Filter = Strings.KeyDates_FileType + " (*.ics)|*.ics",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Owned by this window so the save dialog sits over it; a cancelled dialog yields null.
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    /// <summary>
    /// The note icon opens the clause and marks the deadline's place in the main window, so
    /// that window comes forward rather than staying behind this one.
    /// </summary>
    private void OnShowSource(object sender, RoutedEventArgs e)
    {
        if (DataContext is not KeyDatesViewModel vm) return;
        // The button's DataContext is the templated row, which is how the clicked row is found.
        if ((sender as FrameworkElement)?.DataContext is not KeyDateRowViewModel row) return;

        vm.ShowSource(row);
        // Owner is null only if the window was shown without one; the null check keeps that case
        // quiet.
        Owner?.Activate();
    }
}
