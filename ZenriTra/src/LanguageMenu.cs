using System.Windows.Controls;
using ZenriTra.Shell.ViewModels;

namespace ZenriTra.Shell;

/// <summary>
/// The language list, built as a plain <see cref="ContextMenu"/> in code so it is built in
/// one place. Each entry shows its mark from the choice itself; a click runs the choice's
/// command rather than toggling the mark.
/// </summary>
internal static class LanguageMenu
{
    /// <summary>
    /// The options are read once here, so a menu that stays open does not follow later changes to
    /// the choice.
    /// </summary>
    public static ContextMenu Build(LanguageChoiceViewModel vm)
    {
        var menu = new ContextMenu();

        // IsCheckable is false so a click cannot flip the mark; the mark reflects only what the
        // option reports.
        foreach (var option in vm.Options)
            menu.Items.Add(new MenuItem
            {
                Header = option.Label,  // the language's own name
                IsCheckable = false,
                IsChecked = option.IsChecked,
                Command = option.ChooseCommand,
            });

        // The caption and Restart are not choices, so they sit under a divider.
        menu.Items.Add(new Separator());
        // Disabled so the caption reads as text and cannot be clicked.
        menu.Items.Add(new MenuItem { Header = vm.AppliesCaption, IsEnabled = false });
        // Restart goes through the choice's own command, so whatever it does stays with the view
        // model.
        menu.Items.Add(new MenuItem { Header = Strings.Language_RestartNow, Command = vm.RestartNowCommand });
        return menu;
    }
}
